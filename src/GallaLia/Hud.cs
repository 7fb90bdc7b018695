using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GallaLia {
  public class Hud : MonoBehaviour {
    // Hud components
    [SerializeField] private HealthDisplay _healthDisplay;            ///< Component controlling the health display
    [SerializeField] private GrenadeDisplay _grenadeDisplay;          ///< Component controlling the grenade display
    [SerializeField] private HeatMeterDisplay _heatMeterDisplay;      ///< Component controlling the heat meter display (for lasers)
    [SerializeField] private JetpackMeterDisplay _jetpackMeterDisplay;///< Component controlling the fuel display
    [SerializeField] private BulletDisplay _bulletDisplay;            ///< Component controlling the bullet ammo display
    [SerializeField] private Animator _weaponIconAnimator;            ///< Animator controlling the weapon icon
    [SerializeField] private KeyDisplay _keyDisplay;                  ///< Component controlling the keys display
    [SerializeField] private GameObject _bootsArea;                   ///< Space that hides the boots indicator when the player hasn't found the boots
    [SerializeField] private CanvasGroup _bootsIndicator;             ///< Indicates whether the magnetic boots are active or not
    [SerializeField] private GravityDisplay _gravityDisplay;          ///< Component controlling the gravity display (causes additional grenade damage)
    [SerializeField] private ShipPartsDisplay _shipPartsDisplay;      ///< Component controlling the ship parts display (indicates how many parts the player has collected)
    
    [Header("Pickups")]
    [SerializeField] private RectTransform _pickupCenterAnchor;       ///< Position of the pickup display above the player's head
    [SerializeField] private Image _pickupLargeImage;                 ///< Image displayed above the player's head when picking up an item
    [SerializeField] private Sprite[] _largeKeySprites;               ///< Large key introduction icon for each key
    [SerializeField] private RectTransform _healthPickupAnchor;       ///< Targeting position for health pickup indicator
    [SerializeField] private Sprite _healthSmallSprite;               ///< Image for a small health pack icon
    [SerializeField] private Sprite _healthLargeSprite;               ///< Image for a large health pack icon
    [SerializeField] private RectTransform _grenadePickupAnchor;      ///< Targeting position for grenade pickup indicator
    [SerializeField] private Sprite _grenadePickupSprite;             ///< Image for a grenade icon
    [SerializeField] private PickupInfo[] _pickupInfo;                ///< Pickup data container
    private Queue<GameObject> _pickupImages = new Queue<GameObject>(4);///< Queue for pickup images                                   
    private float _lastPickupTime;                                    ///< Last time the player picked up an item

    // Updates with a delay if items are currently being collected by the player
    private DelayedUpdateValue<float> HealthVal = new DelayedUpdateValue<float>();
    private DelayedUpdateValue<float> MaxHealthVal = new DelayedUpdateValue<float>();
    private DelayedUpdateValue<int> GrenadesVal = new DelayedUpdateValue<int>();
    private DelayedUpdateValue<int> MaxGrenadesVal = new DelayedUpdateValue<int>();
    private DelayedUpdateValue<float> FuelVal = new DelayedUpdateValue<float>();
    private DelayedUpdateValue<float> MaxFuelVal = new DelayedUpdateValue<float>();
    private DelayedUpdateValue<float> FuelConsumptionVal = new DelayedUpdateValue<float>();
    private DelayedUpdateValue<int> MaxAmmoVal = new DelayedUpdateValue<int>();
    private DelayedUpdateValue<int> BulletsVal = new DelayedUpdateValue<int>();
    private DelayedUpdateValue<int> ShipPartsVal = new DelayedUpdateValue<int>();
    private float _heat;
    private int _maxAmmo;
    private int _bullets;

    // Properties

    public Sprite[] LargeKeySprites { get { return _largeKeySprites; } }
    public float Health { set { HealthVal.SetValue(value); } }
    public float MaxHealth { set { MaxHealthVal.SetValue(value); } }
    public int Grenades { set { GrenadesVal.SetValue(value); } }
    public int MaxGrenades { set { MaxGrenadesVal.SetValue(value); } }
    public float Fuel { set { FuelVal.SetValue(value); } }
    public float MaxJetpackFuel { set { MaxFuelVal.SetValue(value); } }
    public float FuelConsumption { set { FuelConsumptionVal.SetValue(value); } }
    public float Heat {
      get {
        return _heat;
      }
      set {
        _heat = value;
        _heatMeterDisplay.Meter = value;
      }
    }
    public int MaxAmmo {
      get {
        return _maxAmmo;
      }
      set {
        _maxAmmo = value;
        MaxAmmoVal.SetValue(value);
      }
    }
    public int Bullets {
      set {
        _bullets = value;
        BulletsVal.SetValue(value);
      }
    }
    public int ShipParts { set { ShipPartsVal.SetValue(value); } }
    public GravityLevel Gravity { set { _gravityDisplay.SetGravity(value); } }

    // Methods

    private void OnEnable() {
      // Bind display update methods to delayed value update containers
      HealthVal.CommitValue = (val) => _healthDisplay.Health = val;
      MaxHealthVal.CommitValue = (val) => _healthDisplay.MaxHealth = val;
      GrenadesVal.CommitValue = (val) => _grenadeDisplay.CurrentGrenades = val;
      MaxGrenadesVal.CommitValue = (val) => _grenadeDisplay.MaxGrenades = val;
      FuelVal.CommitValue = (val) => _jetpackMeterDisplay.Fuel = val;
      MaxFuelVal.CommitValue = (val) => _jetpackMeterDisplay.SetMaxFuel(val);
      FuelConsumptionVal.CommitValue = (val) => _jetpackMeterDisplay.SetFuelConsumption(val);
      MaxAmmoVal.CommitValue = (val) => {
        if (_heatMeterDisplay.gameObject.activeSelf) {
          _heatMeterDisplay.SetMaxHeat(val);
        }
        else {
          _bulletDisplay.MaxAmmo = val;
        }
      };
      BulletsVal.CommitValue = (val) => _bulletDisplay.Bullets = val;
      ShipPartsVal.CommitValue = (val) => _shipPartsDisplay.SetPartCount(val);
    }

    private void OnDisable() {
      // Unbind display update methods from delayed value update containers
      HealthVal.CommitValue = null;
      MaxHealthVal.CommitValue = null;
      GrenadesVal.CommitValue = null;
      MaxGrenadesVal.CommitValue = null;
      FuelVal.CommitValue = null;
      MaxFuelVal.CommitValue = null;
      FuelConsumptionVal.CommitValue = null;
      MaxAmmoVal.CommitValue = null;
      BulletsVal.CommitValue = null;
      ShipPartsVal.CommitValue = null;
    }

    /// <summary>
    /// Displays the bullet counter. Used when a gun is equipped with multiple bullets.
    /// </summary>
    public void ShowBulletDisplay(string gunName, int bullets, int maxAmmo) {
      _heatMeterDisplay.gameObject.SetActive(false);
      _bulletDisplay.gameObject.SetActive(true);
      _bulletDisplay.CurrentGun = gunName;
      _bulletDisplay.MaxAmmo = maxAmmo;
      _bulletDisplay.Bullets = bullets;
    }

    /// <summary>
    /// Displays the heat meter display. Used when the player has a laser equipped.
    /// </summary>
    public void ShowHeatMeter(string gunName, float currentHeat, float maxHeat, bool overheated) {
      _heatMeterDisplay.gameObject.SetActive(true);
      _bulletDisplay.gameObject.SetActive(false);
      _heatMeterDisplay.CurrentGun = gunName;
      _heatMeterDisplay.SetMaxHeat(maxHeat);
      _heatMeterDisplay.Overheated = overheated;
      Heat = currentHeat;
    }

    /// <summary>
    /// Sets the current gun. (This is currently used when the player has a bullet-based weapon)
    /// </summary>
    public void SetWeapon(string gunName, int currentAmmo, int capacity) {
      _weaponIconAnimator.SetTrigger(gunName);
      ShowBulletDisplay(gunName, currentAmmo, capacity);
      _bulletDisplay.CurrentGun = gunName;
      MaxAmmo = capacity;
      Bullets = currentAmmo;
    }

    /// <summary>
    /// Sets the current gun. (This is currently used when the player has a laser, with an associated heat meter)
    /// </summary>
    public void SetWeapon(string gunName, float currentHeat, float maxHeat, bool overheated) {
      _weaponIconAnimator.SetTrigger(gunName);
      ShowHeatMeter(gunName, currentHeat, maxHeat, overheated);
    }

    /// <summary>
    /// Sets the player's weapon. This method is used when the player does not currently have a gun equipped (e.g., unarmed). No additional HUD is displayed.
    /// </summary>
    public void SetWeapon(string gunName) {
      _weaponIconAnimator.SetTrigger(gunName);
      _bulletDisplay.gameObject.SetActive(false);
      _heatMeterDisplay.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sets whether the laser is overheated. This causes the heat meter to flash.
    /// </summary>
    public void SetWeaponOverheated(bool overheated) {
      _heatMeterDisplay.Overheated = overheated;
    }

    /// <summary>
    /// Adds a pickup item to the queue and begins animation the pickup when it is next in line.
    /// </summary>
    /// <param name="pickupSprite">The icon to use</param>
    /// <param name="target">The target anchor (where the pickup moves to after appearing)</param>
    private LTSeq Pickup(Sprite pickupSprite, RectTransform target) {
      LTSeq sequence = LeanTween.sequence(true);

      float deltaPickupTime = Time.time - _lastPickupTime;
      if (deltaPickupTime < 1.1f) {
        float waitTime = 0.75f - deltaPickupTime;
        sequence.append(waitTime);
        _lastPickupTime = Time.time + waitTime;
      }
      else {
        _lastPickupTime = Time.time;
      }

      // Grab the pickup from the queue
      if (_pickupImages.Count == 0) {
        _pickupImages.Enqueue(Instantiate(_pickupLargeImage, _pickupLargeImage.transform.parent).gameObject);
      }
      Image pickupImage = _pickupImages.Dequeue().GetComponent<Image>();
      pickupImage.gameObject.SetActive(true);

      // Reset the pickup image
      pickupImage.color = new Color(1, 1, 1, 0);
      pickupImage.transform.position = _pickupCenterAnchor.position;
      pickupImage.sprite = pickupSprite;
      RectTransform tweenTarget = pickupImage.transform as RectTransform;
      tweenTarget.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, pickupSprite.rect.width);
      tweenTarget.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, pickupSprite.rect.height);
      tweenTarget.localScale = Vector3.forward;
      sequence.append(LeanTween.scale(pickupImage.gameObject, Vector3.forward, 0).updateNow());
      sequence.append(LeanTween.alpha(pickupImage.gameObject, 0, 0).updateNow());

      // Animate the pickup
      sequence.append(0.35f);
      sequence.append(LeanTween.alpha(tweenTarget, 1f, 0f));
      sequence.append(LeanTween.scale(pickupImage.gameObject, new Vector3(1, 1, 1), 0.25f).setEaseInQuad());
      sequence.append(0.5f);
      sequence.append(() => {
        LeanTween.move(pickupImage.gameObject, target, 0.75f).setEaseInOutExpo();
        LeanTween.scale(pickupImage.gameObject, new Vector3(0.25f, 0.25f, 1), 0.75f);
      });
      sequence.append(0.75f);
      sequence.append(() => {
        pickupImage.gameObject.SetActive(false);
        _pickupImages.Enqueue(pickupImage.gameObject);
      });

      return sequence;
    }

    /// <summary>
    /// Updates keys display
    /// </summary>
    public void KeysChanged() {
      _keyDisplay.KeysChanged();
    }

    /// <summary>
    /// Hints at the given key the player can open
    /// </summary>
    public void BlinkKey(int keyId) {
      _keyDisplay.BlinkKey(keyId);
    }

    /// <summary>
    /// Pickups a new key, displays the pop-up above the player's head, and targets it to the key display
    /// </summary>
    public void PickupKey(int keyId) {
      Pickup(_largeKeySprites[keyId], _keyDisplay.Keys[keyId].Anchor).append(KeysChanged);
    }

    /// <summary>
    /// Pickups a new item, displays the pop-up above the player's head, and targets it to the item display
    /// </summary>
    public void Pickup(PickupType pickupType, bool small) {
      for (int i = 0; i < _pickupInfo.Length; i++) {
        PickupInfo pickup = _pickupInfo[i];
        if (pickup.PickupType == pickupType && pickup.Small == small) {
          // Increment relevant pickup delays
          BeforePickup(pickupType);
          // Pickup animation
          Pickup(pickup.Sprite, pickup.TargetAnchor).append(ob => OnPickupComplete((PickupType)ob), pickupType);
          return;
        }
      }
    }

    /// <summary>
    /// Increment relevant pickup delay for displays
    /// </summary>
    private void BeforePickup(PickupType pickupType) {
      switch (pickupType) {
        case PickupType.GRENADE: {
          GrenadesVal.IncrementDelay();
          break;
        }
        case PickupType.FUEL: {
          FuelVal.IncrementDelay();
          break;
        }
        case PickupType.RIFLE_AMMO: {
          BulletsVal.IncrementDelay();
          break;
        }
        case PickupType.HEALTH: {
          HealthVal.IncrementDelay();
          break;
        }
        case PickupType.SHIP_PART: {
          ShipPartsVal.IncrementDelay();
          break;
        }
        case PickupType.SHOTGUN_AMMO: {
          BulletsVal.IncrementDelay();
          break;
        }
        case PickupType.MAX_FUEL: {
          MaxFuelVal.IncrementDelay();
          break;
        }
        case PickupType.MAX_GRENADES: {
          MaxGrenadesVal.IncrementDelay();
          break;
        }
        case PickupType.MAX_HEALTH: {
          MaxHealthVal.IncrementDelay();
          break;
        }
        case PickupType.MAX_RIFLE_AMMO: {
          MaxAmmoVal.IncrementDelay();
          break;
        }
        case PickupType.MAX_SHOTGUN_AMMO: {
          MaxAmmoVal.IncrementDelay();
          break;
        }
        case PickupType.UNLIMITED_FUEL: {
          MaxFuelVal.IncrementDelay();
          break;
        }
      }
    }

    /// <summary>
    /// Decrement relevant pickup delay for displays
    /// </summary>
    private void OnPickupComplete(PickupType pickupType) {
      switch (pickupType) {
        case PickupType.GRENADE: {
          GrenadesVal.DecrementDelay();
          break;
        }
        case PickupType.FUEL: {
          FuelVal.DecrementDelay();
          break;
        }
        case PickupType.RIFLE_AMMO: {
          BulletsVal.DecrementDelay();
          break;
        }
        case PickupType.HEALTH: {
          HealthVal.DecrementDelay();
          break;
        }
        case PickupType.SHIP_PART: {
          ShipPartsVal.DecrementDelay();
          break;
        }
        case PickupType.SHOTGUN_AMMO: {
          BulletsVal.DecrementDelay();
          break;
        }
        case PickupType.MAX_FUEL: {
          MaxFuelVal.DecrementDelay();
          break;
        }
        case PickupType.MAX_GRENADES: {
          MaxGrenadesVal.DecrementDelay();
          break;
        }
        case PickupType.MAX_HEALTH: {
          MaxHealthVal.DecrementDelay();
          break;
        }
        case PickupType.MAX_RIFLE_AMMO: {
          MaxAmmoVal.DecrementDelay();
          break;
        }
        case PickupType.MAX_SHOTGUN_AMMO: {
          MaxAmmoVal.DecrementDelay();
          break;
        }
        case PickupType.UNLIMITED_FUEL: {
          MaxFuelVal.DecrementDelay();
          break;
        }
      }
    }

    /// <summary>
    /// Hides the boots indicator when the player does not have the boots
    /// </summary>
    public void SetHasBoots(bool hasBoots) {
      if (hasBoots) {
        LeanTween.scaleX(_bootsArea, 1f, 0.25f);
      }
      else {
        LeanTween.scaleX(_bootsArea, 0f, 0.25f);
      }
    }

    /// <summary>
    /// Shows whether the boots are currently in use
    /// </summary>
    public void EnableBoots(bool bootsActive) {
      if (bootsActive) {
        LeanTween.alphaCanvas(_bootsIndicator, 1f, 0.25f);
      }
      else {
        LeanTween.alphaCanvas(_bootsIndicator, 0, 0.25f);
      }
    }

    /// <summary>
    /// Hacky wrapper that stores a single value, used to delay sidebar updates if the player is currently picking up items.
    /// If the player picks up multiple delayed items within a second each other, the delayed value is only set once.
    /// The last delayed value is the value that is used by the bar.
    /// </summary>
    /// <typeparam name="T">Value type</typeparam>
    public class DelayedUpdateValue<T> {
      private int _delayCount;            ///< The bar is only updated when the delay count reaches zero
      public System.Action<T> CommitValue;///< The action to update the appropriate value on the bar
      private T _delayedValue;            ///< The delayed value to set during update

      /// <summary>
      /// Increments the delay count, delaying updating the bar
      /// </summary>
      public void IncrementDelay() {
        _delayCount += 1;
      }

      /// <summary>
      /// Decrements the delay count, to sync up with display pickup animations
      /// </summary>
      public void DecrementDelay() {
        _delayCount = Mathf.Max(_delayCount - 1, 0);
        if (_delayCount == 0) {
          // Reached zero delays (animations); commit the value
          SetValue(_delayedValue);
        }
      }

      /// <summary>
      /// Sets the value, optionally delays updating all together
      /// </summary>
      public void SetValue(T value) {
        if (_delayCount > 0) {
          _delayedValue = value;
        }
        else {
          CommitValue?.Invoke(value);
          if (CommitValue == null) {
            Debug.LogErrorFormat("Error: no commit value when setting value");
          }
        }
      }
    }

    /// <summary>
    /// Hacky; pairs a pickup type with a display
    /// </summary>
    [Serializable]
    public class PickupInfo {
      public PickupType PickupType;
      public bool Small;
      public RectTransform TargetAnchor;
      public Sprite Sprite;
    }
  }
}
