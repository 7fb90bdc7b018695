/*
 * Holds the player's progress as one lazily created, serializable object: health, weapons,
 * grenades, jetpack fuel, upgrades, string flags, keys, tracked enemies and stats. Clamped
 * properties keep health, grenades and fuel within their current maximums, so each maximum must be
 * set before its value, as the constructor and ResetState do. Keys and enemies are stored per
 * level name as 32-bit masks, one bit per id. ResetState restores the defaults and also clears
 * stats, which the constructor does not touch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
    [System.Serializable]
    public class GameState
    {
        /// <summary>
        /// These defaults are static but not readonly and are read by the constructor and
        /// ResetState, so changing them at runtime changes what later resets produce.
        /// </summary>
        public static float DEFAULT_MAX_HEALTH = 3f;
        public static int DEFAULT_MAX_GRENADES = 2;
        public static float DEFAULT_MAX_JETPACK_FUEL = 10f;
        public static float DEFAULT_JETFUEL_CONSUMPTION_RATE = 1f;
        public static float DEFAULT_PLAYER_SPEED = 18f;
        public static int DEFAULT_MAX_RIFLEAMMO = 15;
        
        private static GameState _instance;
        /// <summary>
        /// Created on first access; the same object is returned afterwards.
        /// </summary>
        public static GameState instance
        {
            get
            {
                return _instance ?? (_instance = new GameState());
            }
        }
        public float maxHealth = DEFAULT_MAX_HEALTH;
        [SerializeField]
        private float _health = 7;
        public float health { 
            get { return _health; }
            // Clamps into 0..maxHealth: with maxHealth 3, setting 5 stores 3 and setting -1 stores
            // 0. Lowering maxHealth later does not re-clamp the stored value until the next set.
            set { _health = Mathf.Clamp(value, 0, maxHealth); }
        }

        public bool DEV_Invulnerable { get; set; }

        // Pistol is always there
        public Dictionary<string, int> guns = new Dictionary<string, int>();
        public string currentGun = "Pistol";
        public bool HasMagBoots = false;
        public bool EquippedMagBoots = false;
        /// <summary>
        /// Index 1 starts true, and the constructor and ResetState write the same four values back.
        /// </summary>
        public bool[] GravityControlLevels = new bool[4] {false, true, false, false};
        public bool GravityControlEnabled = true;
        public int MaxGrenades = DEFAULT_MAX_GRENADES;

        public int MaxRifleAmmo = DEFAULT_MAX_RIFLEAMMO;
        [SerializeField]
        private int _grenades = 0;
        public int Grenades
        {
            get { return _grenades; }
            set
            {
                // Clamps into 0..MaxGrenades: with MaxGrenades 2, setting 5 stores 2.
                _grenades = Math.Min(MaxGrenades, Math.Max(0, value));
            }
        }

        public int ShipParts = 0;
        [SerializeField] 
        private float _jetpackFuel = DEFAULT_MAX_JETPACK_FUEL;

        public float JetFuelConsumptionRate = DEFAULT_JETFUEL_CONSUMPTION_RATE;
        
        public float MaxJetpackFuel = DEFAULT_MAX_JETPACK_FUEL;

        public float PlayerSpeed = DEFAULT_PLAYER_SPEED;

        public float JetpackFuel
        {
            get
            {
                return _jetpackFuel;
            }
            set
            {
                // Uses the same clamp as health, against MaxJetpackFuel.
                _jetpackFuel = Mathf.Clamp(value, 0, MaxJetpackFuel);
            }
        }

        public int MaxLaserHeat = -1;
        public int MaxPistolHeat = -1;

        // The corresponding level source file name for the active game state, if any.
        public string LevelSource = "";
        
        /// <summary>
        /// A named set of string flags. GlobalFlags holds game-wide ones, and PerLevelFlags holds
        /// one set per level.
        /// </summary>
        public class Flags : HashSet<string> {}
        public Flags GlobalFlags = new Flags();

        public class LevelFlags
        {
            public readonly Dictionary<string, Flags> levelFlags = new Dictionary<string, Flags>();

            /// <summary>
            /// A level's set is created when its first flag is added. Adding the same flag twice
            /// has no further effect.
            /// </summary>
            public void Set(string level, string flag)
            {
                Flags l = null;
                if (!levelFlags.TryGetValue(level, out l))
                {
                    l = new Flags();
                    levelFlags.Add(level, l);
                }
                l.Add(flag);
            }

            /// <summary>
            /// Unset on an unknown level does nothing and IsSet returns false for it, so neither
            /// call creates an entry.
            /// </summary>
            public void Unset(string level, string flag)
            {
                Flags l = null;
                if (levelFlags.TryGetValue(level, out l))
                {
                    l.Remove(flag);
                }
            }

            public bool IsSet(string level, string flag)
            {
                bool set = false;
                Flags l = null;
                if (levelFlags.TryGetValue(level, out l))
                {
                    set = l.Contains(flag);
                }
                return set;
            }
        }

        public LevelFlags PerLevelFlags;
        public int UniversalKeys;
        public Dictionary<string, int> LevelKeys;
        public Dictionary<string, int> UsedLevelKeys;

        /// <summary>
        /// Bit key of the level's mask marks that key as held: a mask of 5 (binary 101) holds keys
        /// 0 and 2. C# masks int shift counts to five bits, so key 32 addresses the same bit as key
        /// 0.
        /// </summary>
        public bool HasLevelKey(string level, int key)
        {
            if (LevelKeys.TryGetValue(level, out var keys))
            {
                return (keys & (1 << key)) != 0;
            }
            return false;
        }

        /// <summary>
        /// Adding key 0 and then key 2 to a new level gives a mask of 1 and then 5.
        /// </summary>
        public void AddLevelKey(string level, int key)
        {
            if (LevelKeys.TryGetValue(level, out var keys))
            {
                LevelKeys[level] = (keys | (1 << key));
            }
            else
            {
                LevelKeys[level] = 1 << key;
            }
        }

        /// <summary>
        /// Clears only that bit; a level with no entry is left without one.
        /// </summary>
        public void RemoveLevelKey(string level, int key)
        {
            if (LevelKeys.TryGetValue(level, out var keys))
            {
                LevelKeys[level] = keys & ~(1 << key);
            }
        }

        /// <summary>
        /// Used keys are kept in a separate mask from held keys, so removing a held key leaves its
        /// used state unchanged.
        /// </summary>
        public bool HasUsedLevelKey(string level, int key)
        {
            bool used = false;
            if (UsedLevelKeys.TryGetValue(level, out var keys))
            {
                used = (keys & (1 << key)) != 0;
            }
            return used;            
        }

        public void AddUsedLevelKey(string level, int key)
        {
            if (UsedLevelKeys.TryGetValue(level, out var keys))
            {
                UsedLevelKeys[level] = (keys | (1 << key));
            }
            else
            {
                UsedLevelKeys[level] = 1 << key;
            }
        }

        /// <summary>
        /// Per-level mask of enemy ids, read and written with the same bit rules as the key masks.
        /// </summary>
        public Dictionary<string, int> Enemies;

        public bool HasEnemy(string level, int enemyId)
        {
            bool used = false;
            if (Enemies.TryGetValue(level, out var idmask))
            {
                used = (idmask & (1 << enemyId)) != 0;
            }
            return used;
        }

        public void AddEnemy(string level, int enemyId)
        {
            if (Enemies.TryGetValue(level, out var idmask))
            {
                Enemies[level] = (idmask | (1 << enemyId));
            }
            else
            {
                Enemies[level] = 1 << enemyId;
            }
        }

        public void RemoveEnemy(string level, int enemyId)
        {
            if (Enemies.TryGetValue(level, out var idmask))
            {
                Enemies[level] = idmask & ~(1 << enemyId);
            }
        }

        public GameStats Stats = new GameStats();

        public bool GameComplete = false;

        /// <summary>
        /// Sets each maximum before its clamped value, so health, fuel and grenades are clamped
        /// against the default limits.
        /// </summary>
        public GameState()  {
            guns.Add("Pistol", 0);
            maxHealth = DEFAULT_MAX_HEALTH;
            health = DEFAULT_MAX_HEALTH;
            MaxJetpackFuel = DEFAULT_MAX_JETPACK_FUEL;
            JetpackFuel = DEFAULT_MAX_JETPACK_FUEL;
            JetFuelConsumptionRate = DEFAULT_JETFUEL_CONSUMPTION_RATE;
            MaxGrenades = DEFAULT_MAX_GRENADES;
            PlayerSpeed = DEFAULT_PLAYER_SPEED;
            MaxRifleAmmo = DEFAULT_MAX_RIFLEAMMO;

            Grenades = 0;
            HasMagBoots = false;
            EquippedMagBoots = false;
            GravityControlLevels[0] = false;
            GravityControlLevels[1] = true;
            GravityControlLevels[2] = false;
            GravityControlLevels[3]= false;
            LevelSource = "";
            GlobalFlags = new Flags();
            PerLevelFlags = new LevelFlags();
            UniversalKeys = 0;
            LevelKeys = new Dictionary<string, int>();
            UsedLevelKeys = new Dictionary<string, int>();
            Enemies = new Dictionary<string, int>();
            GameComplete = false;
            DEV_Invulnerable = false;
        }
        
        public void LoadState()
        {
            
        }

        /// <summary>
        /// Clears guns in place but replaces the flag, key and enemy containers with new objects,
        /// so any references to the old containers stop reflecting this state. Unlike the
        /// constructor, it also resets currentGun, GravityControlEnabled, ShipParts and Stats.
        /// </summary>
        public void ResetState()
        {
            guns.Clear();
            guns.Add("Pistol", 0);
            currentGun = "Pistol";
            maxHealth = DEFAULT_MAX_HEALTH;
            health = DEFAULT_MAX_HEALTH;
            HasMagBoots = false;
            EquippedMagBoots = false;
            GravityControlLevels[0] = false;
            GravityControlLevels[1] = true;
            GravityControlLevels[2] = false;
            GravityControlLevels[3]= false;
            GravityControlEnabled = true;
            MaxGrenades = DEFAULT_MAX_GRENADES;
            PlayerSpeed = DEFAULT_PLAYER_SPEED;
            MaxRifleAmmo = DEFAULT_MAX_RIFLEAMMO;

            Grenades = 0;
            ShipParts = 0;
            MaxJetpackFuel = DEFAULT_MAX_JETPACK_FUEL;
            JetpackFuel = DEFAULT_MAX_JETPACK_FUEL;
            JetFuelConsumptionRate = DEFAULT_JETFUEL_CONSUMPTION_RATE;
            LevelSource = "";
            GlobalFlags = new Flags();
            PerLevelFlags = new LevelFlags();
            UniversalKeys = 0;
            LevelKeys = new Dictionary<string, int>();
            UsedLevelKeys = new Dictionary<string, int>();
            Enemies = new Dictionary<string, int>();
            GameComplete = false;
            DEV_Invulnerable = false;
            Stats.Reset();
        }
    }
}
