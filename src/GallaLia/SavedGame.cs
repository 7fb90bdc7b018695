using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
  /// <summary>
  /// Stores a snapshot of the players game progress
  /// </summary>
  [Serializable]
  public class SavedGame
  {
    /// <summary>
    /// Path to the players current level
    /// </summary>
    public string CurrentLevel;

    /// <summary>
    /// Serialized game state as a whole
    /// </summary>
    public GlobalStateData GlobalState = new GlobalStateData();

    /// <summary>
    /// The state of the player object
    /// </summary>
    public PlayerState PlayerObject = new PlayerState();

    /// <summary>
    /// Portion of the save game containing just the game state
    /// </summary>
    [Serializable]
    public class GlobalStateData
    {
      /// <summary>
      /// Gun and ammo data struct for easy serialization
      /// </summary>
      [Serializable]
      public class GunAndAmmo
      {
        public GunAndAmmo(string gun, int ammo) {
          this.gun = gun;
          this.ammo = ammo;
        }

        public string gun;
        public int ammo;
      }

      /// <summary>
      /// Per-level flag for easy serialization
      /// </summary>
      [Serializable]
      public class LevelAndFlags
      {
        public string level;
        public List<string> flags = new List<string>();
      }

      /// <summary>
      /// Per-level keys for easy serialization
      /// </summary>
      [Serializable]
      public class LevelAndKeys
      {
        public string level;
        public int keys;
      }

      public float MaxHealth;
      public float Health;
      public string CurrentGun;

      public bool HasMagBoots;
      public bool EquippedMagBoots;
      public bool[] GravityControlLevels = new bool[4] { false, true, false, false };

      public int MaxGrenades = GameState.DEFAULT_MAX_GRENADES;
      public int Grenades;
      public int MaxRifleAmmo = GameState.DEFAULT_MAX_RIFLEAMMO;

      public float JetFuelConsumptionRate = GameState.DEFAULT_JETFUEL_CONSUMPTION_RATE;
      public int ShipParts;
      public float MaxJetpackFuel = GameState.DEFAULT_MAX_JETPACK_FUEL;
      public float JetpackFuel;

      public float PlayerSpeed;
      public string LevelSource;
      public int UniversalKeys;

      public List<GunAndAmmo> Guns;
      public List<string> GlobalFlags;
      public List<LevelAndFlags> LevelFlags = new List<LevelAndFlags>();
      public List<LevelAndKeys> LevelKeys = new List<LevelAndKeys>();

      public GameStats Stats = new GameStats();

      /// <summary>
      /// Snapshot the current game state
      /// </summary>
      public void InitState() {
        MaxHealth = GameState.instance.maxHealth;
        Health = GameState.instance.health;
        CurrentGun = GameState.instance.currentGun;

        HasMagBoots = GameState.instance.HasMagBoots;
        EquippedMagBoots = GameState.instance.EquippedMagBoots;
        GravityControlLevels = GameState.instance.GravityControlLevels;

        MaxGrenades = GameState.instance.MaxGrenades;
        Grenades = GameState.instance.Grenades;
        MaxRifleAmmo = GameState.instance.MaxRifleAmmo;

        JetFuelConsumptionRate = GameState.instance.JetFuelConsumptionRate;
        ShipParts = GameState.instance.ShipParts;
        MaxJetpackFuel = GameState.instance.MaxJetpackFuel;
        JetpackFuel = GameState.instance.JetpackFuel;

        PlayerSpeed = GameState.instance.PlayerSpeed;
        LevelSource = GameState.instance.LevelSource;
        UniversalKeys = GameState.instance.UniversalKeys;

        Guns = new List<GunAndAmmo>(GameState.instance.guns.Count);
        foreach (KeyValuePair<string, int> pair in GameState.instance.guns) {
          Guns.Add(new GunAndAmmo(pair.Key, pair.Value));
        }

        GlobalFlags = new List<string>(GameState.instance.GlobalFlags.Count);
        foreach (string flag in GameState.instance.GlobalFlags) {
          GlobalFlags.Add(flag);
        }

        LevelFlags = new List<LevelAndFlags>(GameState.instance.PerLevelFlags.levelFlags.Count);
        foreach (KeyValuePair<string, GameState.Flags> levelPair in GameState.instance.PerLevelFlags.levelFlags) {
          LevelAndFlags newLevelFlags = new LevelAndFlags() { level = levelPair.Key };
          newLevelFlags.flags = new List<string>(levelPair.Value.Count);
          foreach (string flag in levelPair.Value) {
            newLevelFlags.flags.Add(flag);
          }
          LevelFlags.Add(newLevelFlags);
        }

        LevelKeys = new List<LevelAndKeys>(GameState.instance.LevelKeys.Count);
        foreach (KeyValuePair<string, int> levelKeyPair in GameState.instance.LevelKeys) {
          LevelAndKeys newLevelKeys = new LevelAndKeys() { level = levelKeyPair.Key, keys = levelKeyPair.Value };
          LevelKeys.Add(newLevelKeys);
        }

        Stats.CopyFrom(GameState.instance.Stats);
      }

      /// <summary>
      /// Restore the game state from serialized format
      /// </summary>
      public void ApplyState() {
        GameState.instance.ResetState();

        GameState.instance.maxHealth = MaxHealth;
        GameState.instance.health = Health;
        GameState.instance.currentGun = CurrentGun;

        GameState.instance.HasMagBoots = HasMagBoots;
        GameState.instance.EquippedMagBoots = EquippedMagBoots;
        GameState.instance.GravityControlLevels = GravityControlLevels;

        GameState.instance.MaxGrenades = MaxGrenades;
        GameState.instance.Grenades = Grenades;
        GameState.instance.MaxRifleAmmo = MaxRifleAmmo;

        GameState.instance.JetFuelConsumptionRate = JetFuelConsumptionRate;
        GameState.instance.ShipParts = ShipParts;
        GameState.instance.MaxJetpackFuel = MaxJetpackFuel;
        GameState.instance.JetpackFuel = JetpackFuel;

        GameState.instance.PlayerSpeed = PlayerSpeed;
        GameState.instance.LevelSource = LevelSource;
        GameState.instance.UniversalKeys = UniversalKeys;

        GameState.instance.guns.Clear();
        foreach (GunAndAmmo gun in Guns) {
          GameState.instance.guns.Add(gun.gun, gun.ammo);
        }

        GameState.instance.GlobalFlags.Clear();
        foreach (string flag in GlobalFlags) {
          GameState.instance.GlobalFlags.Add(flag);
        }

        GameState.instance.PerLevelFlags.levelFlags.Clear();
        foreach (LevelAndFlags levelFlag in LevelFlags) {
          foreach (string flag in levelFlag.flags) {
            GameState.instance.PerLevelFlags.Set(levelFlag.level, flag);
          }
        }

        GameState.instance.LevelKeys = new Dictionary<string, int>();
        foreach (LevelAndKeys levelKey in LevelKeys) {
          GameState.instance.LevelKeys.Add(levelKey.level, levelKey.keys);
        }

        GameState.instance.Stats.Reset();
        GameState.instance.Stats.CopyFrom(Stats);
      }
    }

    /// <summary>
    //// Portion of the save game containing only information about the player object
    /// </summary>
    [Serializable]
    public class PlayerState
    {
      public string Name;
      public Vector3 Position;
      public Quaternion Rotation;

      public string SerializedData;
    }

    /// <summary>
    /// Serialize the current game state to a new instance of this save data
    /// </summary>
    private void InitPlayerData() {
      Transform player = GameplayManager.instance.Player.transform;

      ISavedObject savedObject = player.GetComponent<ISavedObject>();

      PlayerObject.Name = player.name;
      PlayerObject.Position = player.transform.position;
      PlayerObject.Rotation = player.transform.rotation;
      PlayerObject.SerializedData = savedObject.Save();
    }

    /// <summary>
    /// Snapshot the current game state to this objects
    /// </summary>
    public void InitializeSaveData() {
      CurrentLevel = SceneManager.instance.CurrentLevel;
      GlobalState.InitState();
      InitPlayerData();
    }

    public void RestorePlayerData() {
      Transform player = GameplayManager.instance.Player.transform;
      ISavedObject savedObject = player.GetComponent<ISavedObject>();

      savedObject.Restore(PlayerObject.SerializedData);

      player.name = PlayerObject.Name;
      player.position = PlayerObject.Position;
      player.rotation = PlayerObject.Rotation;

      savedObject.PostRestore();
    }

    /// <summary>
    /// Restore the current game state from this saved state after a scene reloads
    /// </summary>
    public IEnumerator RestoreSaveData() {
      GlobalState.ApplyState();

      // Allow the scene to update with our new game state
      yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Convert this save game to a JSON string
    /// </summary>
    public string ToJSON() {
      return JsonUtility.ToJson(this);
    }

    /// <summary>
    /// Update the object with data from a JSON string
    /// </summary>
    public void FromJSON(string data) {
      JsonUtility.FromJsonOverwrite(data, this);
    }
  }
}
