/*
 * Implements a collectable pickup. When a living player touches it, Pickup applies the effect for
 * its PickupType through GameplayManager, GameState, the HUD and the player's guns. It then fires
 * named TriggerSystem events, plays a sound and starts the "Pick Up" animation. PickupAnimComplete
 * later raises PickedUp and destroys the object. Start prepares the Animator and renderers for the
 * type, and hides keys that GameplayManager reports as used. LootFountain can launch the item with
 * physics before it behaves as a normal trigger pickup; the _pickedUp flag and the inspector
 * fields travel through the save string.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using GallaLia.Core;
using GallaLia.Data;

namespace GallaLia
{
    /// <summary>
    /// Implements ISavedComponent through SaveVersion, Save, Restore and PostRestore at the end of
    /// the class.
    /// </summary>
    public class Item : MonoBehaviour, ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField] private PickupType        _itemType;
        /// <summary>
        /// Passed to the Animator's "Small" bool for consumable types and to hud.Pickup as the size
        /// of the pickup message.
        /// </summary>
        [SerializeField] private bool              _small = true;
        /// <summary>
        /// Meaning depends on the type: the amount added for health, fuel, ammo and grenades, the
        /// starting ammo for a gun pickup, and the key id for KEY, where it also indexes
        /// StaticGameData.KeyColors.
        /// </summary>
        [SerializeField] private int               _value = 1;
        /// <summary>
        /// Names an Animator bool that Start sets to true for every type.
        /// </summary>
        [SerializeField] private string            _animation = "Health";
        [FMODUnity.EventRef]
        public           string                    _pickupSound;
        
        private Animator                           _anim;
        /// <summary>
        /// Set once a pickup succeeds, or in Start for a key already used; it blocks any further
        /// pickup and is saved.
        /// </summary>
        private bool                               _pickedUp;

        /// <summary>
        /// Raised from PickupAnimComplete just before the object is destroyed; ItemSpawner
        /// subscribes here to count its live items.
        /// </summary>
        public Action<Item>                        PickedUp;
        public PickupType                          ItemType { get { return _itemType; } }
        /// <summary>
        /// Set by ItemSpawner to its GameObject name and saved, so the spawner can find this item
        /// again after a restore.
        /// </summary>
        public string                              SpawnerName { get; set; }
        private void Awake()
        {
        }

        /// <summary>
        /// The Animator is fetched here rather than in Awake, so Animator calls only work from
        /// Start onward; this switch touches only visuals and gameplay effects wait for Pickup.
        /// </summary>
        private void Start()
        {
            _anim = GetComponent<Animator>();

            switch (_itemType)
            {
                case PickupType.KEY:
                    Color itemColor = Color.white;
                    // Keys can show an optional child named Background, tinted with the key's
                    // colour.
                    var background  = transform.Find("Background");
                    if (background != null)
                    {
                        var backgroundObject = background.gameObject;
                        backgroundObject.SetActive(true);

                        SpriteRenderer backgroundRenderer            = backgroundObject.GetComponent<SpriteRenderer>();
                        Color[]        keyColors                     = StaticGameData.KeyColors;
                        // An out-of-range id keeps white: with four key colours, _value 2 uses the
                        // third colour while _value 7 leaves the background white.
                        if (_value >= 0 && _value < keyColors.Length)
                        {
                            itemColor = keyColors[_value];
                        }

                        backgroundRenderer.color = itemColor;
                        // Background at sorting order 0 and the key sprite at 5 keep the key drawn
                        // above its tint.
                        backgroundRenderer.sortingOrder = 0;
                    }

                    var itemRenderer = GetComponent<SpriteRenderer>();
                    itemRenderer.sortingOrder = 5;
                    if (GameplayManager.instance.HasUsedLevelKey(_value))
                    {
                        // If we've already picked up this key, disable our collider.
                        _pickedUp = true;
                    }

                    _anim.SetInteger("KeyId", _value);
                    break;
                case PickupType.HEALTH:
                    _anim.SetBool("Small", _small);
                    break;
                case PickupType.FUEL:
                    _anim.SetBool("Small", _small);
                    break;
                case PickupType.RIFLE_AMMO:
                    _anim.SetBool("Small", _small);
                    break;
                case PickupType.SHOTGUN_AMMO:
                    _anim.SetBool("Small", _small);
                    break;
                case PickupType.MAG_BOOTS:
                    break;
                case PickupType.LASER:
                    break;
                case PickupType.SHIP_PART:
                    break;
            }

            // Runs after the switch for every type, including types that have no case above.
            _anim.SetBool(_animation, true);

            // A used key is deactivated rather than destroyed, after the Animator setup, so it
            // receives no further contact callbacks.
            if (_pickedUp)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Each branch either applies its effect and breaks to the shared tail, or returns early.
        /// An early return leaves _pickedUp false, so the item stays in the world and can be tried
        /// again. A return at full capacity still fires a "Pick Up &lt;TYPE&gt; Full" trigger, with
        /// a null augment.
        /// </summary>
        public void Pickup(Player player)
        {
            if (_pickedUp)
            {
                return;
            }

            if (player.IsDead)
            {
                return;
            }

            Hud hud = GameplayManager.instance.UI.Hud;
            // Passes _value as text to trigger handlers; it stays null for types that never set
            // it, such as MAG_BOOTS and SHIP_PART.
            string triggerAugment = null;

            switch (_itemType)
            {
                case PickupType.HEALTH:
                    // At max health nothing is consumed; only the Full trigger fires.
                    if (GameplayManager.instance.IsAtMaxHealth)
                    {
                        TriggerSystem.instance.Trigger(player.gameObject, this.gameObject, "Pick Up HEALTH Full", triggerAugment);
                        return;
                    }

                    hud.Pickup(_itemType, _small);

                    GameplayManager.instance.AddHealth(_value);
                    triggerAugment = _value.ToString();
                    break;
                case PickupType.FUEL:
                    if (GameplayManager.instance.IsAtMaxFuel)
                    {
                        TriggerSystem.instance.Trigger(player.gameObject, this.gameObject, "Pick Up FUEL Full", triggerAugment);
                        return;
                    }

                    hud.Pickup(_itemType, _small);

                    GameplayManager.instance.AddJetpackFuel(_value);
                    triggerAugment = _value.ToString();
                    break;
                case PickupType.RIFLE_AMMO:
                    // Ammo for a rifle the player has not obtained is ignored silently, with no
                    // trigger and no state change.
                    if (!player.Guns.Any(g => g.GunName.Equals("Rifle") && g.Obtained))
                    {
                        return;
                    }
                    // Uses the first gun named Rifle. At or above MaxAmmo, for example 30 of 30,
                    // it returns without adding; otherwise break leaves only the foreach, and the
                    // outer break reaches the shared tail.
                    foreach (var gun in player.Guns)
                    {
                        if (gun.GunName.Equals("Rifle"))
                        {
                            if (gun.CurrentAmmo >= gun.MaxAmmo)
                            {
                                TriggerSystem.instance.Trigger(player.gameObject, this.gameObject, "Pick Up RIFLE_AMMO Full", triggerAugment);
                                return;
                            }

                            hud.Pickup(_itemType, _small);
                            triggerAugment = _value.ToString();
                            gun.AddAmmoToClip(_value);
                            break;
                        }
                    }
                    break;
                case PickupType.SHOTGUN_AMMO:
                    if (!player.Guns.Any(g => g.GunName.Equals("Shotgun") && g.Obtained))
                    {
                        return;
                    }
                    // Same flow as the rifle branch, matched on the gun name Shotgun.
                    foreach (var gun in player.Guns)
                    {
                        if (gun.GunName.Equals("Shotgun"))
                        {
                            if (gun.CurrentAmmo >= gun.MaxAmmo)
                            {
                                TriggerSystem.instance.Trigger(player.gameObject, this.gameObject, "Pick Up SHOTGUN_AMMO Full", triggerAugment);
                                return;
                            }

                            hud.Pickup(_itemType, _small);
                            triggerAugment = _value.ToString();
                            gun.AddAmmoToClip(_value);
                            break;
                        }
                    }
                    break;
                case PickupType.GRENADE:
                    // Capacity is read from GameState directly, while health and fuel use
                    // GameplayManager's IsAtMax properties.
                    if (GameState.instance.Grenades >= GameState.instance.MaxGrenades)
                    {
                        TriggerSystem.instance.Trigger(player.gameObject, this.gameObject, "Pick Up GRENADE Full", triggerAugment);
                        return;
                    }

                    hud.Pickup(_itemType, _small);
                    triggerAugment = _value.ToString();
                    GameplayManager.instance.AddGrenades(_value);
                    break;
                // Keys have no capacity check, so this branch always succeeds and passes the key
                // id to both the HUD and GameplayManager.
                case PickupType.KEY:
                    triggerAugment = _value.ToString();
                    hud.PickupKey(_value);
                    GameplayManager.instance.AddLevelKey(_value);
                    break;
                case PickupType.MAG_BOOTS:
                    hud.Pickup(_itemType, _small);

                    GameState.instance.HasMagBoots = true;
                    GameState.instance.Stats.SetStat(GameStatId.AcquiredMagBoots);
                    GameplayManager.instance.UI.Hud.SetHasBoots(true);
                    break;
                // A gun pickup adds the gun with _value ammo and records the same amount in
                // GameState.guns under that gun's name.
                case PickupType.RIFLE:
                    hud.Pickup(_itemType, _small);

                    player.AddGunWithAmmo("Rifle", _value, true);
                    GameState.instance.guns["Rifle"] = _value;
                    GameState.instance.Stats.SetStat(GameStatId.AcquiredRifle);
                    break;
                case PickupType.SHOTGUN:
                    hud.Pickup(_itemType, _small);

                    player.AddGunWithAmmo("Shotgun", _value, true);
                    GameState.instance.guns["Shotgun"] = _value;
                    GameState.instance.Stats.SetStat(GameStatId.AcquiredShotgun);
                    break;
                // Unlike the rifle and shotgun branches, LASER shows no hud.Pickup message.
                case PickupType.LASER:
                    player.AddGunWithAmmo("Laser", _value, true);
                    GameState.instance.guns["Laser"] = _value;
                    GameState.instance.Stats.SetStat(GameStatId.AcquiredLaser);
                    break;
                case PickupType.SHIP_PART:
                    hud.Pickup(_itemType, _small);

                    // Clamped to StaticGameData.MaxShipParts: with a maximum of 5, going from 4
                    // gives 5 and a further part keeps 5, while the stat below still increments.
                    GameState.instance.ShipParts = Math.Min(GameState.instance.ShipParts + 1, StaticGameData.MaxShipParts);
                    hud.ShipParts = GameState.instance.ShipParts;
                    GameState.instance.Stats.IncrementStat(GameStatId.ShipPartsCollected);
                    break;
                // A missing SuitUpgrade component only logs an error; the shared tail still runs,
                // so the item is consumed with no effect.
                case PickupType.SUIT_UPGRADE:
                    var suitUpgrade = GetComponent<SuitUpgrade>();
                    if (suitUpgrade == null)
                    {
                        Debug.LogErrorFormat("Suit Upgrade pickup {0} missing SuitUpgrade component.", gameObject.name);
                    }
                    else
                    {
                        // Each positive increase shows its own HUD message, but the Upgrade calls
                        // below run in every case, even with zero increases.
                        if (suitUpgrade.MaxHealthIncrease > 0)
                        {
                            hud.Pickup(PickupType.MAX_HEALTH, false);
                        }
                        if (suitUpgrade.MaxGrenadesIncrease > 0)
                        {
                            hud.Pickup(PickupType.MAX_GRENADES, false);
                        }
                        if (suitUpgrade.MaxFuelIncrease > 0)
                        {
                            hud.Pickup(PickupType.MAX_FUEL, false);
                        }
                        if (suitUpgrade.MaxRifleAmmoIncrease > 0)
                        {
                            hud.Pickup(PickupType.MAX_RIFLE_AMMO, false);
                        }
                        if (suitUpgrade.UnlockUnlimitedFuel)
                        {
                            hud.Pickup(PickupType.UNLIMITED_FUEL, false);
                        }

                        GameplayManager.instance.UpgradeMaxHealth(suitUpgrade.MaxHealthIncrease);
                        GameplayManager.instance.UpgradeMaxGrenades(suitUpgrade.MaxGrenadesIncrease);
                        GameplayManager.instance.UpgradeMaxFuel(suitUpgrade.MaxFuelIncrease);
                        GameplayManager.instance.UpgradeMaxRifleAmmo(player, suitUpgrade.MaxRifleAmmoIncrease);
                        if (suitUpgrade.UnlockUnlimitedFuel)
                        {
                            GameplayManager.instance.UnlockUnlimitedFuel();
                        }
                        GameState.instance.Stats.IncrementStat(GameStatId.SuitUpgrades);
                    }
                    break;
            }

            // Shared tail for every successful branch; the trigger name uses the enum name, for
            // example "Pick Up HEALTH".
            TriggerSystem.instance.Trigger(player.gameObject, this.gameObject, "Pick Up " + _itemType, triggerAugment);

            if (_itemType == PickupType.SHIP_PART)
            {
                // A second trigger carries the new total, for example "Pick Up 3 SHIP_PART", so
                // handlers can be registered for a particular count.
                TriggerSystem.instance.Trigger(player.gameObject, this.gameObject, "Pick Up " + GameState.instance.ShipParts + " " + _itemType, triggerAugment);
            }

            // Set before the sound and animation, so any contact during the pick-up animation is
            // rejected.
            _pickedUp = true;

            AudioManager.PlaySFX(_pickupSound, gameObject);

            // Only starts the animation; removal happens later in PickupAnimComplete.
            _anim.SetTrigger("Pick Up");
        }

        /// <summary>
        /// Raises PickedUp before destroying the object, so subscribers still receive a live item.
        /// </summary>
        protected void PickupAnimComplete()
        {
            PickedUp?.Invoke(this);
            Destroy(gameObject);
        }

        /// <summary>
        /// Normal contact path while the collider is a trigger. It repeats Pickup's guards and
        /// expects any Player-tagged object to carry a Player component.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D c)
        {
            if (_pickedUp)
            {
                return;
            }

            if (!c.CompareTag("Player"))
            {
                return;
            }

            var otherPlayer = c.gameObject.GetComponent<Player>();
            if (otherPlayer.IsDead)
            {
                return;
            }

            Pickup(otherPlayer);
        }

        /// <summary>
        /// Collision path used while LaunchAndWaitForLootToLand has made the collider solid, so the
        /// player can still collect loot that is in flight.
        /// </summary>
        private void OnCollisionEnter2D(Collision2D c)
        {
            if (_pickedUp)
            {
                return;
            }

            if (!c.collider.CompareTag("Player"))
            {
                return;
            }

            var otherPlayer = c.collider.gameObject.GetComponent<Player>();
            if (otherPlayer.IsDead)
            {
                return;
            }

            Pickup(otherPlayer);
        }

        /// <summary>
        /// Starts the launch coroutine; the item is pushed by initialImpulse and becomes an
        /// ordinary trigger pickup once it stops.
        /// </summary>
        public void LootFountain(Vector2 initialImpulse)
        {
            StartCoroutine(LaunchAndWaitForLootToLand(initialImpulse));
        }

        /// <summary>
        /// While flying, the item sits on the BULLET layer with a solid collider; when its speed
        /// reaches zero it goes back to the Default layer with a trigger collider.
        /// </summary>
        private IEnumerator LaunchAndWaitForLootToLand(Vector2 initialImpulse)
        {
            // cache this so we can re-enable it after we've finished physics.
            var lootCollider = gameObject.GetComponent<Collider2D>();

            // Add a rigidbody so we can apply simple physics.
            var rbody = gameObject.AddComponent<Rigidbody2D>();
            // Rotation is frozen so the sprite stays upright while it flies.
            rbody.angularDrag = 0;
            rbody.constraints = RigidbodyConstraints2D.FreezeRotation;

            // Apply the force.
            rbody.AddForce(initialImpulse, ForceMode2D.Impulse);

            // Disable the collider trigger
            lootCollider.isTrigger = false;

            // Shift to the physics layer.
            gameObject.layer = Layers.BULLET;

            // Wait a moment for the force to be applied.
            yield return new WaitForSeconds(0.1f);

            // Wait for the object to finish moving.
            while (Mathf.Abs(rbody.velocity.sqrMagnitude) > Mathf.Epsilon)
            {
                // Checks once per frame, so an item that never fully comes to rest keeps the
                // coroutine running and stays solid.
                yield return null;
            }

            // Cleanup our physics setup, and restore it for pickup
            gameObject.layer = Layers.DEFAULT;
            // The Rigidbody2D stays attached, so freezing X and Y pins the item where it landed
            // instead of letting it keep falling or being pushed.
            rbody.constraints = RigidbodyConstraints2D.FreezeRotation | RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezePositionY;
            lootCollider.isTrigger = true;

            // finish the coroutine.
            yield return null;
        }

        /// <summary>
        /// Save keys are positions in this list, for example _value is written under key "2";
        /// reordering or inserting entries would make existing saves load into the wrong fields.
        /// </summary>
        private static readonly List<string> SaveKeyLookup = new List<string>() { "_itemType", "_small", "_value", "_animation", "_pickupSound", "_pickedUp", "SpawnerName" };

        /// <summary>
        /// Names not found in the list are returned unchanged.
        /// </summary>
        private static string TranslateKey(string key)
        {
            int keyIndex = SaveKeyLookup.IndexOf(key);
            if (keyIndex >= 0)
            {
                key = keyIndex.ToString();
            }
            return key;
        }

        public int SaveVersion
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Writes every field in a fixed order under its index key and joins the entries with
        /// commas.
        /// </summary>
        public string Save()
        {
            List<string> dataFields = new List<string>(SaveKeyLookup.Count);

            SaveUtils.AddValue(TranslateKey(nameof(_itemType)), _itemType, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_small)), _small, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_value)), _value, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_animation)), _animation, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_pickupSound)), _pickupSound, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(_pickedUp)), _pickedUp, ref dataFields);
            SaveUtils.AddValue(TranslateKey(nameof(SpawnerName)), SpawnerName, ref dataFields);

            return string.Join(",", dataFields);
        }

        /// <summary>
        /// The key callback maps saved index keys back through SaveKeyLookup, and the switch then
        /// matches field names; unrecognised keys fall to default and are ignored. The version
        /// argument is not consulted.
        /// </summary>
        public void Restore(int version, string data)
        {
            SaveUtils.ProcessSavedValues(data, (string key) => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
                (key, value) =>
                {
                    switch (key)
                    {
                        case nameof(_itemType):
                            SaveUtils.ParseValue(ref _itemType, value);
                            break;
                        case nameof(_small):
                            SaveUtils.ParseValue(ref _small, value);
                            break;
                        case nameof(_value):
                            SaveUtils.ParseValue(ref _value, value);
                            break;
                        case nameof(_animation):
                            SaveUtils.ParseValue(ref _animation, value);
                            break;
                        case nameof(_pickupSound):
                            SaveUtils.ParseValue(ref _pickupSound, value);
                            break;
                        case nameof(_pickedUp):
                            SaveUtils.ParseValue(ref _pickedUp, value);
                            break;
                        // A property cannot be passed by ref, so the value is parsed into a local
                        // first.
                        case nameof(SpawnerName):
                            {
                                string spawnerName = null;
                                SaveUtils.ParseValue(ref spawnerName, value);
                                SpawnerName = spawnerName;
                            }
                            break;
                        default:
                            break;
                    }
                }
            );
        }

        /// <summary>
        /// Nothing happens here; ItemSpawner.PostRestore links restored items back to their spawner
        /// through SpawnerName.
        /// </summary>
        public void PostRestore()
        {
            
        }
    }
}
