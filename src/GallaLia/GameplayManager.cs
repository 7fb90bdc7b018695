/*
 * Runs one gameplay scene of a 2D Unity game as a single static instance: it loads the level,
 * spawns the player, turns input into movement, aiming and actions, and keeps the HUD and the
 * shared GameState in step. Start runs Setup, which wires input, triggers and menus and then
 * chains SetupGameState, InstantiateLevelObjects, SpawnPlayer and FinishLevelLoading;
 * IsLevelLoading stays true until that chain ends. Update polls input handlers whose callbacks
 * store axis values in fields that FixedUpdate and UpdateReticle read. Gravity levels, jetpack
 * fuel, damage, pausing and the bullet and grenade pools also run through here.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using GallaLia;
using GallaLia.Core;
using static GallaLia.Core.AssetBundleManager;
using GallaLia.Data;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using QuataNia.Core;
using static QuataNia.Core.InputWrapper;

namespace GallaLia
{
    public class GameplayManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake once the map references are found. OnDestroy clears it only if it still
        /// points at this object. A second manager logs an error but still takes over the
        /// reference.
        /// </summary>
        public static GameplayManager instance { get; private set; }

        /// <summary>
        /// Starts as the inspector value and is replaced in SetupPlayer by whatever CameraBehavior
        /// FindObjectOfType returns, which also receives the player's camera anchor there.
        /// </summary>
        public CameraBehavior CameraControl
        {
            get
            {
                return _cameraControl;
            }
        }

        /// <summary>
        /// Dead zone for the movement axes. In ground movement a horizontal value below it gives
        /// zero speed, and in zero gravity a value at or below it lets the velocity on that axis
        /// decay. With 0.25, a stick at 0.2 does not move the player.
        /// </summary>
        [Header("Controls")]
        [SerializeField] [Tooltip("Override dead zone for movement to limit minimum speed when moving with gamepad")]
        public float MinimumGamepadSpeed = 0.25f;

        /// <summary>
        /// Null until SpawnPlayer instantiates the hero prefab, and null again after
        /// BeginLevelTransition. PlayerExists mirrors this so Update and FixedUpdate can skip work
        /// without touching Player.
        /// </summary>
        public Player Player { get; private set; }
        public bool PlayerExists { get; private set; }
        /// <summary>
        /// Taken from the parent object in Awake. Its Grid holds the Objects and Play children, and
        /// it also supplies the initial gravity and the reticle scale.
        /// </summary>
        public DeltaMap DeltaMap { get; private set; }

        /// <summary>
        /// Parent of the level's world objects. Each direct child is sent LevelReady and
        /// LevelUnready, and the children are scanned for checkpoints near a saved spawn position.
        /// </summary>
        public Transform WorldObjectContainer { get; private set; }
        /// <summary>
        /// Its bounds define the play area. A living player more than 100 units outside them on any
        /// axis is killed in Update.
        /// </summary>
        public CompositeCollider2D PlayLayer { get; private set; }

        /// <summary>
        /// Dead zone applied to the movement axes before they are passed to the player during an
        /// interaction: a value of 0.3 becomes 0, while 0.4 passes through unchanged.
        /// </summary>
        private const float AXIS_MOVE_THRESHOLD_DIGITAL = 0.33f;
        /// <summary>
        /// Read only in UpgradeMaxHealth, where it is the minimum health gain needed for the HUD
        /// pickup effect to play.
        /// </summary>
        private const float AXIS_CENTER_THRESHOLD_DIGITAL = 0.25f;

        /// <summary>
        /// Reticle under the player's Camera Anchor. It is found in SpawnPlayer and SetupPlayer,
        /// moved every frame by UpdateReticle, and shown or hidden by ResumeGame and PauseGame.
        /// </summary>
        private Transform _reticleT;
        private Rigidbody2D _reticleBody;
        private SpriteRenderer _reticleRenderer;

        private List<Transform> _objectsToFollow;

        /// <summary>
        /// Status message key shown whenever a heat-based weapon is overheated.
        /// </summary>
        private const string OVERHEAT_MSG = "ui/overheat";

        [Header("Camera Settings")]
        [SerializeField] private Camera _camera;
        [SerializeField] private CameraBehavior _cameraControl;

        /// <summary>
        /// FMOD events played by ChangeGravity: the off event when the new gravity is zero, and the
        /// on event otherwise.
        /// </summary>
        [SerializeField]
        [FMODUnity.EventRef]
        private string GravityOnSoundEvent;
        [SerializeField]
        [FMODUnity.EventRef]
        private string GravityOffSoundEvent;

        [SerializeField]
        private TileLightPrefab[] _tileLightPrefabs;

        /// <summary>
        /// Inspector entry for one bullet type. InstantiateBullets loads the named bullet and hit
        /// prefabs from the weapons bundle and gives each pool Count instances; an empty name skips
        /// that half.
        /// </summary>
        [Serializable]
        private class BulletPoolSpec
        {
            public string BulletPrefabName;
            public string BulletHitPrefabName;
            public int Count = 30;
        }
        [Header("GameObject Prefabs")]
        [SerializeField]
        [Tooltip("Bullets with corresponding hit prefabs")]
        private BulletPoolSpec[] _bulletPoolSpecs;

        [SerializeField]
        [Tooltip("Grenade Prefab")]
        private string _grenadePrefabName;

        [SerializeField]
        [FMODUnity.EventRef]
        private string weaponOverheatSoundEvent;

        /// <summary>
        /// Handles only the pause button. Update checks it even while paused so the game can be
        /// unpaused, whereas the handlers in _buttonState are checked only while the game runs.
        /// </summary>
        private IControlHandler _cancelHandler;
        /// <summary>
        /// Every gameplay input handler built in Setup, polled in list order on each unpaused frame
        /// by Update. Each callback returns a bool, and the ones wired here always return true.
        /// </summary>
        [SerializeField]
        List<IControlHandler> _buttonState = new List<IControlHandler>(5);

        /// <summary>
        /// Rebuilt as an empty dictionary by ConnectElevators on each level load; nothing in this
        /// class adds entries to it.
        /// </summary>
        public Dictionary<string, Vector3[]> ElevatorSwitches;

        /// <summary>
        /// Holds the five inactive grenades built by InstantiateGrenades. GiveGrenade pops one, or
        /// returns null when none are left, and ResetAndReturnGrenade pushes it back.
        /// </summary>
        private Stack<GameObject> _grenades;
        /// <summary>
        /// Unscaled time of the last contact damage. MonsterTouch compares it with
        /// _monsterDamageInterval to limit how often touching a monster hurts.
        /// </summary>
        private float _lastMonsterDamageTime = 0;

        /// <summary>
        /// When set in the inspector, OnAdjustGravity ignores every gravity change request.
        /// </summary>
        [SerializeField]
        private bool _cannotUseGravityOnStart = false;

        /// <summary>
        /// Multipliers on the level's default gravity, indexed by the integer value of
        /// GravityLevel; OnAdjustGravity rejects any level outside this array. With a default
        /// gravity of (0, -20), index 2 gives (0, -5) and index 3 gives zero, which switches the
        /// player to jetpack movement.
        /// </summary>
        [SerializeField] private float[] _gravityScaleFactors = new float[] { 2f, 1f, 0.25f, 0f };

        public readonly GravityLevel DefaultGravityLevel = GravityLevel.Normal;

        private Vector2 _playerVelocity;
        /// <summary>
        /// Built in Setup from DeltaMap.InitialGravity. Every gravity level scales this base rather
        /// than the current Physics2D.gravity, so successive changes do not compound.
        /// </summary>
        private Vector2 _defaultGravity;
        public bool DisableGravityToggle;
        private int _lastGravityToggleAxisState;

        /// <summary>
        /// Latest values reported by the analog axis handlers, with the vertical ones stored
        /// negated. Movement and aim read them in later frames, so they keep their last reported
        /// value until a handler reports again.
        /// </summary>
        private float _horizAxis = 0;
        private float _verticalAxis = 0;
        private float _horizAim = 0;
        private float _verticalAim = 0;
        private float _mouseX = 0;
        private float _mouseY = 0;
        /// <summary>
        /// Set in CheckForDeath so the death sequence runs only once. OnMainMenu reads it to skip
        /// the exit confirmation.
        /// </summary>
        private bool _gameOver = false;

        protected string _sceneToLoad = null;
        /// <summary>
        /// Set before SaveGameManager.LoadLevel and cleared in its callback;
        /// InstantiateLevelObjects waits on this flag.
        /// </summary>
        private bool _isLoadingLevelData = false;

        /// <summary>
        /// GameState.instance cached in Setup. Most methods read and write player state through it,
        /// while a few call GameState.instance directly.
        /// </summary>
        private GameState gameState;

        /// <summary>
        /// Track which fuel warning is on screen, so UpdateFuelStatus shows each message once and
        /// removes it when the fuel moves into another band.
        /// </summary>
        private bool _showedFuelLowWarning;
        private bool _showedFuelCriticalWarning;
        private bool _showedFuelEmptyWarning;

        /// <summary>
        /// Seconds the player stays invincible once TurnOnInvulnerability has switched
        /// invincibility on.
        /// </summary>
        [Header("Invulnerability Variables")]
        [SerializeField] private float _InvulnerabilityDuration = 0.25f;

        /// <summary>
        /// True from PauseGame until ResumeGame. While it is set, Update polls only the pause
        /// handler.
        /// </summary>
        private bool _paused = false;
        /// <summary>
        /// Seconds left before a paused game resumes. ResumeWithDelay sets 0.3 and Update counts it
        /// down in unscaled time, because PauseGame sets timeScale to zero. While it is positive,
        /// OnPause ignores presses. GameOverDialogDismissed sets -1, which neither counts down nor
        /// blocks OnPause.
        /// </summary>
        private float _resumeDelay = 0.0f;
        /// <summary>
        /// Time of the last mouse-driven reticle update. Stick aim within 0.5 seconds of it leaves
        /// the reticle visible.
        /// </summary>
        private float _lastMouseMove = 0f;
        /// <summary>
        /// Distance of the stick-driven reticle from its anchor, set to DeltaMap.FaxelsPerGridUnit
        /// during level loading.
        /// </summary>
        private float _constrainedReticleScale = 1f;
        /// <summary>
        /// True while stick input drives zero-gravity movement. It is cleared when fuel runs out or
        /// the gravity changes.
        /// </summary>
        private bool _moving0G = false;

        /// <summary>
        /// Weapon cycling is ignored until WEAPON_CHANGE_DELAY seconds have passed since the last
        /// change: with a change at 10.0, a request at 10.2 is dropped and one at 10.4 goes
        /// through.
        /// </summary>
        private float _lastWeaponChangeTime = 0f;
        private const float WEAPON_CHANGE_DELAY = 0.33f;

        private float _cameraPanStartTime = 0;

        /// <summary>
        /// Fraction of maximum fuel that RecoverFuel refills up to; fuel above this level is not
        /// recovered. With a maximum of 100 and 0.5, recovery stops at 50.
        /// </summary>
        [Range(0f, 1f)]
        public float JetpackFuelReserve = 0.5f;
        /// <summary>
        /// Seconds needed to refill the whole reserve from empty.
        /// </summary>
        public float JetpackFuelRechargeTime = 5f;
        /// <summary>
        /// Seconds spent below the reserve without using the jetpack before refilling starts.
        /// </summary>
        public float JetpackFuelRechargeDelay = 10f;
        /// <summary>
        /// Percentages of maximum fuel that bound the critical and low warning bands. With a
        /// maximum of 80, the critical band ends at 20 and the low band at 40.
        /// </summary>
        [SerializeField]
        [Range(0f, 100f)]
        private float JetpackCriticalPercentage = 25;
        [SerializeField]
        [Range(0f, 100f)]
        private float JetpackLowPercentage = 50;
        /// <summary>
        /// Seconds accumulated below the reserve while the jetpack is not in use. Only
        /// ChangeGravity resets it, when it switches to nonzero gravity.
        /// </summary>
        private float _fuelReserveRechargeDelay = 0f;
        /// <summary>
        /// Recovery time carried over from frames whose computed recovery was zero or less; it is
        /// added to the next frame's delta.
        /// </summary>
        private float _fractionalFuelRecoveryTime = 0f;

        /// <summary>
        /// Aim assist falls back to a circle cast of this radius when a straight ray along the
        /// gun's aim does not hit a monster first.
        /// </summary>
        [Space(5)]
        [Header("Aim Assist Variables")]
        [Tooltip("Determines how big we want our aim assist raycast to be")]
        [Range(0, 5)]
        [SerializeField] private float _aimAssistRadius;
        /// <summary>
        /// Single-slot buffer for the non-allocating casts, so only the nearest hit is ever
        /// examined.
        /// </summary>
        private readonly RaycastHit2D[] _aimAssistsHits = new RaycastHit2D[1];
        /// <summary>
        /// Gun transform the casts start from. It is set on the first AimAssist call, which then
        /// returns without casting.
        /// </summary>
        private Transform _castOrigin;
        /// <summary>
        /// Monster hit by the most recent AimAssist cast, or null. AimAssitAngle points toward it.
        /// </summary>
        private GameObject _aimAssistTarget;

        /// <summary>
        /// Bounds for the factor that flattens the vertical part of stick aim in UpdateReticle.
        /// </summary>
        private float _minClampY = 0.01f;
        private float _maxClampY = 0.18f;

        /// <summary>
        /// Unscaled time at which the loading overlay was shown. FinishLevelLoading keeps the
        /// overlay up until two seconds have passed since then.
        /// </summary>
        private float _loadStartTime;

        /// <summary>
        /// Object the player spawned at: a hero spawner, a checkpoint or a level exit. A checkpoint
        /// or exit plays an entry animation in FinishLevelLoading; anything else falls back to a
        /// plain fade-in.
        /// </summary>
        private GameObject _initialSpawnMarker = null;

        /// <summary>
        /// Where SpawnPlayer places the player. A zero value there is logged as a missing spawn
        /// point.
        /// </summary>
        public Vector3 currentSpawnPosition = Vector3.zero;
        /// <summary>
        /// Save slot name used for the automatic checkpoint game, both when saving and when
        /// loading.
        /// </summary>
        public const string CHECKPOINT = "checkpoint";
        /// <summary>
        /// Index into _gravityScaleFactors for the gravity now in effect.
        /// </summary>
        public GravityLevel currentGravityLevel = GravityLevel.Normal;
        UIManager _ui;
        Hud _hud;
        Rigidbody2D _playerRB;

        /// <summary>
        /// Handle of the looping jetpack sound, or -1 when none is playing. The sound starts when
        /// gravity becomes zero and stops on nonzero gravity or on death.
        /// </summary>
        int _jetpackSoundId = -1;

        /// <summary>
        /// Reset at the start of each InstantiateLevelObjects and again in OnDestroy.
        /// </summary>
        readonly BulletPool _bulletPool = new BulletPool();

        public UIManager UI { get { return _ui; } }

        public bool IsLevelLoading { get; set; }
        public bool IsAtMaxHealth { get { return gameState.health >= gameState.maxHealth; } }
        public bool IsAtMaxFuel { get { return gameState.JetpackFuel >= gameState.MaxJetpackFuel; } }
        /// <summary>
        /// Fuel bands as fractions of maximum fuel. With a maximum of 100, critical 25 and low 50,
        /// fuel 30 is low but not critical, 20 is both, and 60 is stable. UpdateFuelStatus tests
        /// critical before low, so the stronger warning wins.
        /// </summary>
        public bool IsFuelStable { get { return gameState.JetpackFuel > JetpackCriticalPercentage/100 * gameState.MaxJetpackFuel; } }
        public bool IsFuelCritical { get { return gameState.JetpackFuel <= JetpackCriticalPercentage/100 * gameState.MaxJetpackFuel; } }
        public bool IsFuelLow { get { return gameState.JetpackFuel <= JetpackLowPercentage/100 * gameState.MaxJetpackFuel; } }

        public BulletPool BulletPool { get { return _bulletPool; } }

        public HashSet<string> LevelFlags = new HashSet<string>();

        /// <summary>
        /// Cleared by PauseGame and set again by ResumeGame.
        /// </summary>
        public bool EnableGunRot = true;

        /// <summary>
        /// Scale factor of the current gravity level, not the gravity vector itself.
        /// </summary>
        public float Gravity
        {
            get
            {
                return _gravityScaleFactors[(int)currentGravityLevel];
            }
        }

        public Vector2 DefaultGravity
        {
            get
            {
                return _defaultGravity;
            }
        }

        /// <summary>
        /// True from the call to SaveGlobalState until its completion callback runs.
        /// </summary>
        bool _isSavingGlobalState = false;
        /// <summary>
        /// Trigger to fire when the current comm dialog finishes; it is cleared before being fired.
        /// </summary>
        string _commDialogCompleteTrigger;

        /// <summary>
        /// Counter behind GetEnemyID.
        /// </summary>
        public int _enemyID { get; set; }

        /// <summary>
        /// Input handler set pushed onto the input stack in Setup and popped in OnDestroy; nulling
        /// it there prevents a second pop.
        /// </summary>
        HandlerSet _handlerSet;

        /// <summary>
        /// Level name used as the key for per-level keys and flags.
        /// </summary>
        string _currentScene {
            get
            {
                return SceneManager.instance.CurrentLevel;
            }
        }

        public GameObject InitialSpawnMarker {
            get
            {
                return _initialSpawnMarker;
            }
        }

        /// <summary>
        /// Looks up the map and its Objects and Play children first, then publishes the instance.
        /// </summary>
        void Awake()
        {
            if (instance)
            {
                Debug.LogError("There should be only one GameplayManager in a scene.");
            }

            // The manager has to sit under an object with a DeltaMap whose Grid has children named
            // Objects and Play, the latter carrying a CompositeCollider2D; otherwise these lookups
            // fail with a null reference.
            DeltaMap = transform.parent.GetComponent<DeltaMap>();
            WorldObjectContainer = DeltaMap.Grid.transform.Find("Objects");
            PlayLayer = DeltaMap.Grid.transform.Find("Play").GetComponent<CompositeCollider2D>();

            instance = this;
        }

        /// <summary>
        /// Setup runs as a coroutine because it has to wait for the app and the settings to be
        /// ready before it touches the shared singletons.
        /// </summary>
        void Start()
        {
            StartCoroutine(Setup());
        }

        /// <summary>
        /// Waits for AppManager, builds the input handlers, waits for Settings, pushes the gameplay
        /// input set, sets gravity, and registers the triggers and menu callbacks. It then marks
        /// the level as loading and starts SetupGameState.
        /// </summary>
        IEnumerator Setup()
        {
            yield return new WaitUntil(() => { return AppManager.IsReady; });

            gameState = GameState.instance;
            _ui = UIManager.Instance;
            MiniMap.Reset();
            _hud = _ui.Hud;

            // The pause handler is kept apart from the other handlers so that Update can poll it
            // while the game is paused.
            _cancelHandler = new ButtonStateHandler(ControlId.ButtonPause) { released = () => { return OnPause(); } };

            _buttonState.Add(new ButtonStateHandler(ControlId.ButtonFire) { pressed = () => { return OnFireWeapon(); }, released = () => { return  OnStopFiringWeapon(); } });
            _buttonState.Add(new ButtonStateHandler(ControlId.ButtonGrenade) { pressed = () => { return OnFireGrenade(); } });
            _buttonState.Add(new ButtonStateHandler(ControlId.ButtonJump) { pressed = () => { return OnJump(); }, released = () => { return OnStopJump(); } });
            _buttonState.Add(new ButtonStateHandler(ControlId.ButtonToggleBoots) { pressed = () => { return OnToggleBoots(); } });
            _buttonState.Add(new ButtonStateHandler(ControlId.ButtonInteract) { pressed = () => { return OnInteractPress(); }, released = () => { return OnInteractRelease(); } });

            // Digital axes call positive or negative depending on the direction of the axis. The
            // gravity axis maps positive to OnDecreaseGravity and negative to OnIncreaseGravity.
            _buttonState.Add(new DigitalAxisHandler(ControlId.AxisCycleWeapon) { positive = () => { return OnCycleWeaponRight(); }, negative = () => { return OnCycleWeaponLeft(); } });
            _buttonState.Add(new DigitalAxisHandler(ControlId.AxisGravity) { positive = () => { return OnDecreaseGravity(); }, negative = () => { return OnIncreaseGravity(); } });

            _buttonState.Add(new ButtonStateHandler(ControlId.ButtonCrouch) { pressed = () => { return OnStartCrouching(); }, released = () => { return OnStopCrouching(); } });


            // These analog callbacks only store the value. Movement is applied later in
            // FixedUpdate and aiming in UpdateReticle.
            _buttonState.Add(new AnalogAxisHandler(ControlId.AxisHorizontal) { changed = (value) => { return OnUpdateHorizontalMoveAxis(value); } });
            _buttonState.Add(new AnalogAxisHandler(ControlId.AxisVertical) { changed = (value) => { return OnUpdateVerticalMoveAxis(value); } });

            _buttonState.Add(new AnalogAxisHandler(ControlId.AxisAimHorizontal) { changed = (value) => { return OnUpdateHorizontalAimAxis(value); } });
            _buttonState.Add(new AnalogAxisHandler(ControlId.AxisAimVertical) { changed = (value) => { return OnUpdateVerticalAimAxis(value); } });

            _buttonState.Add(new AnalogAxisHandler(ControlId.AxisMouseX) { changed = (value) => { return OnUpdateMouseX(value); } });
            _buttonState.Add(new AnalogAxisHandler(ControlId.AxisMouseY) { changed = (value) => { return OnUpdateMouseY(value); } });

            _buttonState.Add(new ButtonStateHandler(ControlId.ButtonToggleHud) { pressed = null, released = () => { return OnToggleHUD(); } });

            // Each handler is reset before Update polls it for the first time.
            foreach (var e in _buttonState)
            {
                e.ResetState();
            }

            // Required for unity framerate
            QualitySettings.vSyncCount = 0;
            // The system cursor stays hidden during play; PauseGame and the options menu show it
            // again.
            Cursor.visible = false;

            Debug.LogFormat("Initialize settings");
            Settings.instance.Initialize();
            yield return new WaitUntil(() => { return Settings.instance.IsReady; });

            // Taken after the settings are ready, so the minimum overlay time in
            // FinishLevelLoading counts from this point.
            _loadStartTime = Time.unscaledTime;

            _ui.FadeInstant();
            _ui.ShowLoadingOverlay();

            // Setup the default inputs for the gameplay scene
            _handlerSet = new HandlerSet("Gameplay", "GameplayManager");
            InputWrapper.Instance.PushHandlerSet(_handlerSet);

            // Gravity starts at the map's default level. _defaultGravity keeps that value as the
            // base for later gravity levels.
            _defaultGravity = new Vector2(0, DeltaMap.InitialGravity);
            Physics2D.gravity = _defaultGravity;
            currentGravityLevel = DefaultGravityLevel;

            // These triggers carry the flag name as their data object, and the handlers cast it to
            // string.
            TriggerSystem.instance.RegisterTriggerHandler("Set Global Flag", OnSetGlobalFlag);
            TriggerSystem.instance.RegisterTriggerHandler("Clear Global Flag", OnClearGlobalFlag);
            TriggerSystem.instance.RegisterTriggerHandler("Set Level Flag", OnSetLevelFlag);
            TriggerSystem.instance.RegisterTriggerHandler("Clear Level Flag", OnClearLevelFlag);

            var escMenu = _ui.EscMenu;
            escMenu.quit.AddListener(OnQuit);
            escMenu.resume.AddListener(OnResume);
            escMenu.exitToMainMenu.AddListener(OnMainMenu);
            escMenu.showOptionsMenu.AddListener(OnShowOptions);

            var exitWarning = _ui.ExitProgressWarning;
            exitWarning.confirm.AddListener(OnConfirmExitToMainMenu);
            exitWarning.cancel.AddListener(OnCancelExitToMainMenu);

            // Quit from the game over menu goes to the main menu without a confirmation, because
            // _gameOver is set by then; restart resumes from the last checkpoint.
            var gameOverMenu = _ui.GameOverMenu;
            gameOverMenu.quit.AddListener(OnMainMenu);
            gameOverMenu.restart.AddListener(OnResumeFromCheckpoint);
            _gameOver = false;

            // Update returns early until FinishLevelLoading clears this flag.
            IsLevelLoading = true;

            StartCoroutine(SetupGameState());
        }

        /// <summary>
        /// Undoes what Setup registered with objects that outlive this scene. It clears the static
        /// instance if that is still this object, pops the input set, removes the menu listeners,
        /// and sets the time scale back to 1 so a scene left while paused does not leave time
        /// frozen.
        /// </summary>
        void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }

            // InstanceNoConstruct is checked so that teardown does not create an input wrapper;
            // Instance is then used for the pop.
            if(_handlerSet != null && InputWrapper.InstanceNoConstruct != null)
            {
                InputWrapper.Instance.PopHandlerSet(_handlerSet);
                _handlerSet = null;
            }

            // The UI lives across levels: drop the listeners Setup added to its menus.
            if (_ui != null)
            {
                _ui.EscMenu.quit.RemoveListener(OnQuit);
                _ui.EscMenu.resume.RemoveListener(OnResume);
                _ui.EscMenu.exitToMainMenu.RemoveListener(OnMainMenu);
                _ui.EscMenu.showOptionsMenu.RemoveListener(OnShowOptions);
                _ui.ExitProgressWarning.confirm.RemoveListener(OnConfirmExitToMainMenu);
                _ui.ExitProgressWarning.cancel.RemoveListener(OnCancelExitToMainMenu);
                _ui.GameOverMenu.quit.RemoveListener(OnMainMenu);
                _ui.GameOverMenu.restart.RemoveListener(OnResumeFromCheckpoint);
            }

            Time.timeScale = 1;

            _bulletPool.Reset();
        }

        /// <summary>
        /// Handles a loaded save that belongs to a different level by starting that level instead
        /// and stopping. Level objects are instantiated only when there is no save, or when the
        /// save and the current level agree.
        /// </summary>
        IEnumerator SetupGameState()
        {
            // If we have a loaded game, and the loaded ganme's current level
            // doesn't match what the SceneManger thinks the current level is,
            // fix the problem.
            //
            // This should only happen if we were invoked with the start game for
            // a specific level.
            string expectedLevel = SceneManager.instance.CurrentLevel;
            if (SaveGameManager.Instance.LoadedGame != null &&
                SaveGameManager.Instance.LoadedGame.CurrentLevel != expectedLevel)
            {
                Debug.LogFormat("Checkpoint level doesn't match current level - restoring to {0}",
                                SaveGameManager.Instance.LoadedGame.CurrentLevel);
                SceneManager.instance.LoadAndStartGameLevel(SaveGameManager.Instance.LoadedGame.CurrentLevel);
                yield break;
            }

            // Otherwise it's safe to just go ahead and load it.
            yield return StartCoroutine(InstantiateLevelObjects());

            yield break;
        }

        /// <summary>
        /// Loads a level in a fixed order: pools, saved global data, level data, saved world state,
        /// world objects, elevators, HUD, then the player. Later steps depend on earlier ones.
        /// Elevators need the activated world objects, SpawnPlayer scans world objects for
        /// checkpoints, and SetupPlayer restores player data only while the loaded game is still
        /// set.
        /// </summary>
        public IEnumerator InstantiateLevelObjects()
        {
            // Pools from a previous load are dropped before the new ones are built.
            _bulletPool.Reset();

            yield return StartCoroutine(InstantiateBullets());
            yield return StartCoroutine(InstantiateGrenades());

            // Kick this off now in case we're in a boss fight and need to have it ready.
            _ui.HideBossHealth();

            // If there's a loaded game, restore it's assets before setting up levels objects, chests
            // and the player.
            if (SaveGameManager.Instance.LoadedGame != null)
            {
                Debug.LogFormat("LOAD: Begin restoring saved data.");
                yield return StartCoroutine(SaveGameManager.Instance.LoadedGame.RestoreSaveData());
                Debug.LogFormat("LOAD: Completed restoring save data.");
            }

            // Always load the level and restore it's assets if saved so that the level
            // assets are in place and correct when the player is spawned.
            string loadLevel = SceneManager.instance.CurrentLevel;
            // LoadLevel reports back through a callback, so a flag bridges it to this coroutine.
            // The success value is not read; a failed load shows up as LoadedLevel being null.
            _isLoadingLevelData = true;
            float levelLoadStart = Time.realtimeSinceStartup;
            SaveGameManager.Instance.LoadLevel(GameplayManager.CHECKPOINT, loadLevel, (bool success) =>
            {
                _isLoadingLevelData = false;
            });
            yield return new WaitUntil(() =>
            {
                return !_isLoadingLevelData;
            });

            if (SaveGameManager.Instance.LoadedLevel != null)
            {
                Debug.LogFormat("Loaded level {0} in {1}s",
                                loadLevel,
                                Time.realtimeSinceStartup - levelLoadStart);
            }

            // This needs to be set before we restore game data below
            bool hasSavedLevelData = SaveGameManager.Instance.LoadedLevel != null;

            // Restore the state of world objects if applicable.
            if (hasSavedLevelData)
            {
                float restoreStart = Time.realtimeSinceStartup;
                yield return StartCoroutine(SaveGameManager.Instance.LoadedLevel.RestoreSaveData());
                Debug.LogFormat("Restored saved data in {0}",
                                Time.realtimeSinceStartup - restoreStart);
            }

            // The end-of-frame waits spread restoring, activating objects and wiring elevators
            // over separate frames.
            yield return new WaitForEndOfFrame();

            // An inactive Objects container is activated here, before ConnectElevators searches by
            // tag, because FindGameObjectsWithTag returns only active objects.
            if (!WorldObjectContainer.gameObject.activeSelf)
            {
                WorldObjectContainer.gameObject.SetActive(true);
            }

            yield return new WaitForEndOfFrame();

            // The flag tells ConnectElevators whether elevators keep their restored positions or
            // are reset to their defaults.
            ConnectElevators(hasSavedLevelData);

            yield return new WaitForEndOfFrame();

            // Initialize the data on the HUD object.
            _hud.Health = gameState.health;
            _hud.SetHasBoots(gameState.HasMagBoots);
            _hud.KeysChanged();
            _hud.EnableBoots(gameState.EquippedMagBoots);
            _hud.ShipParts = GameState.instance.ShipParts;
            _hud.Gravity = GravityLevel.Normal;

            _constrainedReticleScale = DeltaMap.FaxelsPerGridUnit;

            // Set up the player.
            yield return StartCoroutine(SpawnPlayer());

            //
            // Now the game scene is loaded and ready if needed.
            //
            bool wasLoaded = SaveGameManager.Instance.LoadedGame != null;
            // The loaded game is cleared only after SpawnPlayer, because spawn selection and
            // SetupPlayer both read it.
            if (wasLoaded)
            {
                // We now have a player - time to restore their state.
                SaveGameManager.Instance.ClearLoadedGame();
            }

            // Have to wait for spaceship to update and set speed
            yield return new WaitForSecondsRealtime(0.5f);

            yield return new WaitForEndOfFrame();

            yield return FinishLevelLoading(wasLoaded);

            // All done!
        }

        /// <summary>
        /// Pre-increments the counter, so the first call returns 1, then 2, 3 and so on. Nothing
        /// here resets it, although the public setter can change it.
        /// </summary>
        public int GetEnemyID()
        {
            ++this._enemyID;
            return this._enemyID;
        }

        /// <summary>
        /// Picks a spawn position, taken from the saved player position when a game was loaded and
        /// otherwise from the HeroSpawner objects. It then loads and places the hero prefab, sets
        /// its facing, mirrors the reticle and calls SetupPlayer.
        /// </summary>
        public IEnumerator SpawnPlayer()
        {
            if (this.Player != null)
            {
                Debug.LogError("Spawning player: already have a player?!?");
            }

            bool faceLeft = false;
            bool positionFoundFromSave = false;

            //
            // Determine a spawn position from a saved game, if necessary.
            //
            if (SaveGameManager.Instance.LoadedGame != null)
            {
                // For a loaded game the saved position is used as it is, and the scan below looks
                // for a checkpoint within range of that position.
                currentSpawnPosition = SaveGameManager.Instance.LoadedGame.PlayerObject.Position;

                for (var i = 0; i < WorldObjectContainer.childCount; ++i)
                {
                    // If the saved position is inside a checkpoint, pretend that's where we started.
                    CheckpointBehavior c = WorldObjectContainer.GetChild(i).GetComponent<CheckpointBehavior>();
                    if (c != null)
                    {
                        Vector2 diff = c.transform.position - currentSpawnPosition;
                        // A checkpoint counts as the spawn point when it is less than one unit off
                        // vertically and its squared distance is under 2, which means closer than
                        // about 1.41 units. An offset of (1.2, 0.5) gives 1.69 and matches; (1.4,
                        // 0.3) gives 2.05 and does not.
                        if(Mathf.Abs(diff.y) < 1 && diff.sqrMagnitude < 2)
                        {
                            _initialSpawnMarker = c.gameObject;
                            break;
                        }
                    }
                }

                positionFoundFromSave = true;
            }

            _initialSpawnMarker = null;

            //
            // Now figure out a place to spawn in based on scene transitions and
            // certain heroSpawn choices as looking that way first makes things simpler.
            if (!positionFoundFromSave)
            {
                // Look for a startup point that says it starts at the correct scene.
                HeroSpawner[] spawners = UnityEngine.Object.FindObjectsOfType<HeroSpawner>();

                // Tells whether the player arrived from another scene. Without a source scene, any
                // spawner with no source scene of its own, or one marked as a valid default, is
                // taken at once.
                bool hasLevelSource = !string.IsNullOrEmpty(GameState.instance.LevelSource);

                // Selection in loop order. A spawner whose source scene equals LevelSource wins
                // and ends the search. With no level source, the first spawner without a source or
                // marked valid default wins. Otherwise the first valid default is remembered and
                // the loop continues, so a later exact match can still replace it but a later
                // valid default cannot.
                for (int i = 0; i < spawners.Length; ++i)
                {
                    HeroSpawner spawner = spawners[i];

                    if (spawner.SourceScene == GameState.instance.LevelSource)
                    {
                        currentSpawnPosition = spawner.transform.position;
                        _initialSpawnMarker = spawner.gameObject;
                        faceLeft = spawner.FaceLeft;
                        positionFoundFromSave = true;
                        break; // found it so we're done
                    }
                    else if ((string.IsNullOrEmpty(spawner.SourceScene) || spawner.ValidDefault) && !hasLevelSource)
                    {
                        // Coming from a no level source so this is the one
                        currentSpawnPosition = spawner.transform.position;
                        _initialSpawnMarker = spawner.gameObject;
                        faceLeft = spawner.FaceLeft;
                        positionFoundFromSave = true;
                        break;
                    }
                    else if(!positionFoundFromSave && spawner.ValidDefault)
                    {
                        // No source found yet, we'll just come from a valid default if we don't find a source.
                        currentSpawnPosition = spawner.transform.position;
                        _initialSpawnMarker = spawner.gameObject;
                        faceLeft = spawner.FaceLeft;
                        positionFoundFromSave = true;
                    }
                }

                // This shouldn't happen - just take the first one
                if(!positionFoundFromSave)
                {
                    Debug.LogErrorFormat("Failed to find a spawn position for source {0} and no default positions available.", GameState.instance.LevelSource ?? "(null)");
                    // Without any match the first spawner found is used, and faceLeft stays false.
                    if(spawners.Length > 0)
                    {
                        currentSpawnPosition = spawners[0].transform.position;
                        _initialSpawnMarker = spawners[0].gameObject;
                        Debug.LogWarningFormat("Selecting fallback position {0} from {1}", currentSpawnPosition, _initialSpawnMarker.gameObject.name);
                    }
                }
            }

            // Vector3.zero doubles as the not-found value, so a spawn point placed exactly at the
            // origin also logs this error.
            if(currentSpawnPosition == Vector3.zero)
            {
                Debug.LogError("ERROR: NO HERO SPAWN POINT FOUND.");
            }

            // Set up player.
            PrefabAssetLoader playerLoader = new PrefabAssetLoader("hero", AssetBundleManager.PREFAB_ASSET_ROOT + AssetBundleManager.WORLD_OBJECT_ROOT + "Hero Prefab.prefab");
            yield return playerLoader;

            if (playerLoader.asset != null)
            {
                GameObject playerObj = GameObject.Instantiate(playerLoader.asset, transform);
                this.Player = playerObj.GetComponent<Player>();
                this.Player.LockAim = true;
                PlayerExists = true;
            }
            else
            {
                Debug.LogError("Failed to load player prefab from asset bundle.");
            }

            Transform playerT = Player.transform;
            playerT.position = currentSpawnPosition;

            // Set the player up facing the right direction at the start
            this.Player.AimDir.Set(faceLeft ? -1 : 1, 0);
            this.Player.AimDir.Normalize();

            Player.Facing playerFacing;
            Player.WallAttraction playerAttraction;

            // UpdateFacing is called for its effect on the player; both out values are discarded.
            this.Player.UpdateFacing(out playerFacing, out playerAttraction);

            _reticleT = playerT.Find("Camera Anchor/Reticle").transform;
            // For a left-facing start the reticle's local x is negated, which puts it on the side
            // the player faces.
            _reticleT.localPosition = new Vector3(_reticleT.localPosition.x * (faceLeft ? -1f : 1f), _reticleT.localPosition.y, _reticleT.localPosition.z);

            SetupPlayer();

            // Set spawn position based on saved player data if applicable
            if ((SaveGameManager.Instance.LoadedGame != null) && (_initialSpawnMarker == null))
            {
                for (var i = 0; i < WorldObjectContainer.childCount; ++i)
                {
                    // If the saved position is inside a checkpoint, pretend that's where we started.
                    CheckpointBehavior c = WorldObjectContainer.GetChild(i).GetComponent<CheckpointBehavior>();
                    if (c != null)
                    {
                        Vector2 diff = c.transform.position - currentSpawnPosition;
                        if(Mathf.Abs(diff.y) < 1 && diff.sqrMagnitude < 2)
                        {
                            _initialSpawnMarker = c.gameObject;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wires elevators to their switches and doors by elevator name, then resets every named
        /// elevator to its default position unless a saved game was loaded. Only active objects
        /// carrying the ELEVATOR, ELEVATOR_SWITCH and LOCK tags take part. Tagged objects without
        /// the expected component are logged and skipped.
        /// </summary>
        public void ConnectElevators(bool isLoadedGame)
        {
            // Find all the non-level elevators and register them in a dictionary
            // by their elevator names.
            ElevatorSwitches = new Dictionary<string, Vector3[]>();

            GameObject[] elevators = GameObject.FindGameObjectsWithTag("ELEVATOR");
            var elevatorsByName = new Dictionary<string, ElevatorBehavior>();
            foreach (GameObject elevatorObject in elevators)
            {
                ElevatorBehavior antElevator = elevatorObject.GetComponent<ElevatorBehavior>();

                if(antElevator == null)
                {
                    Debug.LogErrorFormat("Object {0} (id {1}) tagged ELEVATOR but has no elevator component!", elevatorObject.name, elevatorObject.GetInstanceID());
                    continue;
                }

                // When two elevators share a name, the first one found keeps it and the others get
                // no switches or doors.
                if (!elevatorsByName.ContainsKey(antElevator.ElevatorName))
                {
                    elevatorsByName.Add(antElevator.ElevatorName, antElevator);
                }
            }

            // Make elevator switches known to their respective elevators
            // so the can move the elevators when activated.
            GameObject[] elevatorSwitches = GameObject.FindGameObjectsWithTag("ELEVATOR_SWITCH");
            foreach (GameObject switchObject in elevatorSwitches)
            {
                ElevatorSwitchBehavior elevatorSwitch = switchObject.GetComponent<ElevatorSwitchBehavior>();

                if(elevatorSwitch == null)
                {
                    Debug.LogWarningFormat("{0} does not have a switch behavior", switchObject.name);
                    continue;
                }

                if (elevatorsByName.ContainsKey(elevatorSwitch.ElevatorName))
                {
                    // The switch's floor is placed two units below the switch's own y, so a switch
                    // at y = 14 puts that floor at 12.
                    elevatorsByName[elevatorSwitch.ElevatorName].SetFloorCoordinate(elevatorSwitch.SwitchFloor, switchObject.transform.position.y - 2);
                    elevatorSwitch.AttachElevator(elevatorsByName[elevatorSwitch.ElevatorName]);
                }
                else
                {
                    Debug.LogErrorFormat("Could not find elevator '{0}' attached to switch {1}", elevatorSwitch.ElevatorName, switchObject.name);
                }
            }

            // Make Elevator doors known to their elevators - floors in levels aren't bound to named elevators
            // so they'll take care of attaching themselves.
            GameObject[] elevatorDoors = GameObject.FindGameObjectsWithTag("LOCK");
            foreach (GameObject doorObject in elevatorDoors)
            {
                DoorBehavior door = doorObject.GetComponent<DoorBehavior>();
                if (door == null)
                {
                    Debug.LogErrorFormat("Object {0} (id {1}) tagged LOCK has no door component", doorObject.name, doorObject.GetInstanceID());
                    continue;
                }

                // Doors with ElevatorFloor -1 are not elevator doors and are left alone.
                if (door.ElevatorFloor != -1)
                {
                    ElevatorBehavior elevator;
                    if (elevatorsByName.TryGetValue(door.ElevatorName, out elevator))
                    {
                        elevator.ConnectDoor(door);
                    }
                    else
                    {
                        Debug.LogErrorFormat("Failed to find elevator for door {0} elevator {1} floor {2}", door.name, door.ElevatorName, door.ElevatorFloor);
                    }
                }
            }

            // Reset all elevators in a named scene to their default locations
            if (!isLoadedGame)
            {
                // ResetToDefault(true) runs only for fresh loads; with saved data the restored
                // positions are kept.
                foreach (ElevatorBehavior antElevator in elevatorsByName.Values)
                {
                    antElevator.ResetToDefault(true);
                }
            }
        }

        /// <summary>
        /// Holds the overlay up to a two-second minimum, then tells world objects and triggers that
        /// the level is ready and may save an initial checkpoint. Next it starts the spawn marker's
        /// entry animation or fires StartLevel directly. Finally it clears IsLevelLoading, hides
        /// the overlay and fades in.
        /// </summary>
        IEnumerator FinishLevelLoading(bool wasLoaded)
        {
            // Wait at least 2 seconds to show loading overlay
            // Kind of have to do this because things like Sprite Atlasing
            // aren't working, so can't control pre-loading assets
            float loadTotal = Time.unscaledTime - _loadStartTime;
            // With the load started at 3.0 and the time now 3.7, loadTotal is 0.7 and the wait is
            // 1.3 seconds of real time, which passes even when timeScale is zero.
            if (loadTotal < 2f)
            {
                yield return new WaitForSecondsRealtime(2f - loadTotal);
            }

            for (var i = 0; i < WorldObjectContainer.childCount; ++i)
            {
                // SendMessage with DontRequireReceiver lets any component on a direct child react
                // to LevelReady without every child having to implement it; grandchildren are not
                // reached.
                WorldObjectContainer.GetChild(i).gameObject.SendMessage("LevelReady", SendMessageOptions.DontRequireReceiver);
            }

            TriggerSystem.instance.Trigger(null, null, "LevelLoaded", null);

            yield return new WaitForEndOfFrame();

            // Make initial save game if snapshot wasn't loaded
            if ((!wasLoaded) && (!string.IsNullOrEmpty(GameState.instance.LevelSource)))
            {
                // Save a checkpoint based on the hero spawn position - this
                // prevents the player from seeing spurious checkpoints initially
                // being loaded from the save file.
                StartCoroutine(SaveInitialCheckpoint());
            }

            // Tell the initial checkpoint spawn location that it's the initial checkpoint spawn location
            // This has to happen after world objects are set active
            bool needFadeIn = true;

            // A checkpoint or level exit plays an entry animation, and
            // WaitForInitialContextualAnimation fires StartLevel afterward. Any other marker, or
            // no marker at all, gets StartLevel right away below.
            if (_initialSpawnMarker != null)
            {
                // See if it's a checkpoint first.
                CheckpointBehavior checkpoint = _initialSpawnMarker.GetComponent<CheckpointBehavior>();
                if (checkpoint != null)
                {
                    // Starting at a checkpoint sets the checkpoint-used stat.
                    GameState.instance.Stats.SetStat(GameStatId.CheckpointUsed);
                    checkpoint.InitAsPlayerStartLocation();
                    StartCoroutine(WaitForInitialContextualAnimation());
                    needFadeIn = false;
                }
                else
                {
                    // Not a checkpoint, see if it's a level exit (probably came from the overworld)
                    LevelExitBehavior exit = _initialSpawnMarker.GetComponent<LevelExitBehavior>();
                    if (exit != null)
                    {
                        exit.InitAsPlayerStartLocation();

                        StartCoroutine(WaitForInitialContextualAnimation());
                        needFadeIn = false;
                    }
                    else
                    {
                        Debug.LogWarningFormat("Unknown spawn marker: {0}", _initialSpawnMarker.name);
                    }
                }
            }

            // The player's aim stays locked from SpawnPlayer until StartLevel fires, either here
            // or at the end of the entry animation.
            if(needFadeIn)
            {
                Player.LockAim = false;
                TriggerSystem.instance.Trigger(null, null, "StartLevel", null);
            }

            // All done!
            IsLevelLoading = false;

            // Trigger a fade in since we're all loaded and ready to go.
            _ui.HideLoadingOverlay();
            // Time scale is set to 1 here so the level starts running whatever state time was left
            // in before.
            Time.timeScale = 1;
            _ui.FadeIn(() =>
            {
            });
        }

        /// <summary>
        /// Blocks player movement while the entry animation plays. For a checkpoint whose
        /// Interactable is disabled, it then deactivates the checkpoint and waits another 2.5
        /// scaled seconds. After that it releases movement, unlocks aim and fires StartLevel.
        /// </summary>
        IEnumerator WaitForInitialContextualAnimation()
        {
            Player.RestrictMovement = true;

            yield return new WaitWhile(() =>
            {
                return Player.ContextualAnimationInProgress;
            });

            if (_initialSpawnMarker != null)
            {
                // Make sure checkpoint behind trigger is deactivated, if it has one
                CheckpointBehavior checkpoint = _initialSpawnMarker.GetComponent<CheckpointBehavior>();
                if (checkpoint != null)
                {
                    var interact = checkpoint.GetComponent<Interactable>();
                    if (!interact.enabled)
                    {
                        checkpoint.DeactivateCheckpoint(true);
                        // Wait for delay in contextual animation!
                        yield return new WaitForSeconds(2.5f);
                    }
                }
            }

            Player.RestrictMovement = false;

            Player.LockAim = false;
            TriggerSystem.instance.Trigger(null, null, "StartLevel", null);
        }

        /// <summary>
        /// Completion callback for SaveGlobalState; it ends the wait in SaveInitialCheckpoint.
        /// </summary>
        void OnSaveGlobalStateDone()
        {
            _isSavingGlobalState = false;
        }

        /// <summary>
        /// Shows the saving overlay for two real seconds or until the save reports completion,
        /// whichever is later. A save that finishes at 0.5 s still shows the overlay for 2 s; one
        /// that finishes at 3 s shows it for 3 s.
        /// </summary>
        IEnumerator SaveInitialCheckpoint()
        {
            _ui.ShowSavingOverlay();
            _isSavingGlobalState = true;
            SaveGameManager.Instance.SaveGlobalState(GameplayManager.CHECKPOINT, OnSaveGlobalStateDone);
            yield return new WaitForSecondsRealtime(2f);

            yield return new WaitWhile(() => { return _isSavingGlobalState; });
            _ui.HideSavingOverlay();
        }

        /// <summary>
        /// Marks the level as loading so Update stops, then tells the container's direct children
        /// and the trigger listeners that the level is going away. Last it drops the references to
        /// the HUD, the player and the container. Methods that use _hud or Player are not to be
        /// called again until a new load sets them.
        /// </summary>
        public void BeginLevelTransition()
        {
            IsLevelLoading = true;

            for (var i = 0; i < WorldObjectContainer.childCount; ++i)
            {
                WorldObjectContainer.GetChild(i).gameObject.SendMessage("LevelUnready", SendMessageOptions.DontRequireReceiver);
            }

            TriggerSystem.instance.Trigger(null, null, "LevelUnloaded", null);

            _hud = null;
            this.Player = null;
            PlayerExists = false;
            WorldObjectContainer = null;
        }

        /// <summary>
        /// Runs input and per-frame player logic only once loading has finished and an initialized
        /// player exists. It polls the pause handler first and, when the game is not paused, every
        /// gameplay handler. It then moves the reticle, kills a player who is far out of bounds,
        /// spends or recovers jetpack fuel and applies crouch requests.
        /// </summary>
        void Update()
        {
            if (IsLevelLoading)
            {
                return;
            }

            if (!PlayerExists)
            {
                return;
            }

            if (!this.Player.HasBeenInitialized)
            {
                return;
            }

            // The resume countdown runs in unscaled time because timeScale is zero while paused;
            // 0.3 seconds at 60 fps is about 18 frames.
            if (_paused && _resumeDelay > 0)
            {
                _resumeDelay -= Time.unscaledDeltaTime;
                if (_resumeDelay <= 0)
                {
                    ResumeGame();
                }
            }

            _cancelHandler.CheckInput();
            if (_paused)
            {
                return;
            }

            // The mouse deltas are cleared before polling, so a nonzero value afterward can only
            // come from this frame's callbacks. UpdateReticle treats such a value as mouse
            // movement.
            _mouseX = 0;
            _mouseY = 0;
            // Process control states.
            foreach (IControlHandler e in _buttonState)
            {
                e.CheckInput();
            }

            if(this.Player.IsInteracting)
            {
                // During an interaction, the movement axes are forwarded to the player with the
                // digital dead zone applied, instead of moving the player.
                this.Player.SetInteractAxis(Mathf.Abs(_horizAxis) > AXIS_MOVE_THRESHOLD_DIGITAL ? _horizAxis : 0,
                                            Mathf.Abs(_verticalAxis) > AXIS_MOVE_THRESHOLD_DIGITAL ? _verticalAxis : 0);
            }

            UpdateReticle();

            if (!this.Player.IsDead)
            {
                // The player dies only when more than 100 units beyond an edge of the play layer's
                // bounds: with min x at 0, x = -150 kills and x = -50 does not. The return skips
                // the rest of the frame.
                if (((this.Player.transform.position.x < PlayLayer.bounds.min.x) && (PlayLayer.bounds.min.x - this.Player.transform.position.x > 100)) ||
                    ((this.Player.transform.position.y < PlayLayer.bounds.min.y) && ((PlayLayer.bounds.min.y - this.Player.transform.position.y > 100))) ||
                    ((this.Player.transform.position.x > PlayLayer.bounds.max.x) && (this.Player.transform.position.x - PlayLayer.bounds.max.x > 100)) ||
                    ((this.Player.transform.position.y > PlayLayer.bounds.max.y) && (this.Player.transform.position.y - PlayLayer.bounds.max.y > 100)))
                {
                    OneHitKill();
                    return;
                }

                // Zero vertical gravity means zero-gravity movement. The jetpack is in use then,
                // unless mag boots are on and the player is attached to a surface.
                bool hasCustomGravity = Mathf.Abs(Physics2D.gravity.y) < Mathf.Epsilon;
                bool useJetpack = hasCustomGravity;
                if (gameState.EquippedMagBoots)
                {
                    if (this.Player.AttractDirection.sqrMagnitude > Mathf.Epsilon)
                    {
                        useJetpack = false;
                    }
                }

                if (!useJetpack)
                {
                    // Fuel recovers only while the jetpack is not in use, and setting jetState to
                    // 0 keeps the jetpack sound quiet.
                    RecoverFuel(Time.deltaTime);

                    if (_jetpackSoundId != -1)
                    {
                        AudioManager.SetLoopingSFXParameter(this.Player.JetpackSoundEvent, _jetpackSoundId, "jetState", 0);
                    }
                }
                else
                {
                    if (_jetpackSoundId != -1)
                    {
                        Vector2 velocity = _playerRB.velocity;
                        // jetState is the player's speed as a fraction of CurrentSpeed, clamped to
                        // 0..1: moving at 3 with a speed of 6 gives 0.5.
                        float jetState = Mathf.Clamp(velocity.magnitude / this.Player.CurrentSpeed, 0, 1);
                        AudioManager.SetLoopingSFXParameter(this.Player.JetpackSoundEvent, _jetpackSoundId, "jetState", jetState);
                    }

                    // Fuel use grows with how far the movement stick is pushed. With axes of 0.6
                    // and 0.8 the magnitude is 1, so at 0.02 s per frame and a consumption rate of
                    // 5 each frame burns 0.1. A rate of 0 set by UnlockUnlimitedFuel makes the
                    // cost zero.
                    float fuelUse = Mathf.Sqrt(_horizAxis * _horizAxis + _verticalAxis * _verticalAxis);

                    fuelUse *= Time.deltaTime;
                    fuelUse *= GameState.instance.JetFuelConsumptionRate;

                    gameState.JetpackFuel -= fuelUse;
                    // The HUD is refreshed only when fuel was actually spent.
                    if (fuelUse > Mathf.Epsilon)
                    {
                        UpdateJetpackDisplay(gameState.JetpackFuel);
                    }

                    gameState.Stats.AddToStat(GameStatId.TimeSpentInZeroGravity, Time.deltaTime);
                }

                // Crouching follows the WantsToCrouch flag set by the crouch button.
                // StartCrouching and StopCrouching can refuse, for example when CanCrouch or
                // CanStopCrouching is false, so the check repeats every frame until the state
                // matches the flag.
                if(this.Player.WantsToCrouch && !this.Player.IsCrouching)
                {
                    StartCrouching();
                }
                else if(!this.Player.WantsToCrouch && this.Player.IsCrouching)
                {
                    StopCrouching();
                }
            }
        }

        /// <summary>
        /// Computes the player's velocity on each physics step from the stored axis values and
        /// passes it to the player and the camera. It does nothing while the player is hurt, in a
        /// contextual animation or restricted. A dead player gets zero velocity, and a player in a
        /// non-automatic interaction gets no update at all.
        /// </summary>
        void FixedUpdate()
        {
            if (!PlayerExists)
            {
                return;
            }

            if (!this.Player.HasBeenInitialized)
            {
                return;
            }

            if (this.Player.Hurting)
            {
                return;
            }

            if (this.Player.ContextualAnimationInProgress || this.Player.RestrictMovement)
            {
                return;
            }

            Vector3 vel = Vector3.zero;
            Vector2 desiredVelocity = (Vector2)Vector3.zero;
            if (!this.Player.IsDead)
            {
                if (this.Player.IsInteracting && !this.Player.Interactable.Automatic)
                {
                    return;
                }

                // Picks the movement mode. A player attached to a surface with mag boots uses
                // surface movement whatever the gravity; otherwise zero gravity uses jetpack
                // movement and any other gravity uses ground movement.
                bool hasCustomGravity = Mathf.Abs(Physics2D.gravity.y) < Mathf.Epsilon;
                if (gameState.EquippedMagBoots)
                {
                    if (this.Player.AttractDirection.sqrMagnitude > Mathf.Epsilon)
                    {
                        UpdateMovement(ref vel, ref desiredVelocity);
                    }
                    else
                    {
                        if (hasCustomGravity)
                        {
                            vel = UpdateMovement0G();
                        }
                        else
                        {
                            UpdateMovement(ref vel, ref desiredVelocity);
                        }
                    }
                }
                else
                {
                    if (hasCustomGravity)
                    {
                        vel = UpdateMovement0G();
                    }
                    else
                    {
                        UpdateMovement(ref vel, ref desiredVelocity);
                    }
                }
            }

            this.Player.UpdateMovementVelocity(vel, desiredVelocity);
            _cameraControl.SetVelocity(vel);
        }

        /// <summary>
        /// Keeps at most one fuel warning on screen, matching the current band; the bands are
        /// checked in the order empty, critical, low, stable. Entering a band removes the other
        /// bands' messages, and the empty and critical warnings also play their sound once on
        /// entry. Fuel falling from 30 to 20 with a maximum of 100 removes the low warning and
        /// shows the critical one.
        /// </summary>
        void UpdateFuelStatus()
        {
            if (gameState.JetpackFuel < Mathf.Epsilon)
            {
                if (_showedFuelCriticalWarning)
                {
                    _showedFuelCriticalWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_critical");
                }

                if (_showedFuelLowWarning)
                {
                    _showedFuelLowWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_low");
                }

                if (!_showedFuelEmptyWarning)
                {
                    _showedFuelEmptyWarning = true;
                    AudioManager.PlaySFX(this.Player.JetpackEmptySoundEvent, 1);
                    _ui.ShowWarningMessage("ui/jetpack_fuel_empty");
                }
            }
            else if (IsFuelCritical)
            {
                if (_showedFuelLowWarning)
                {
                    _showedFuelLowWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_low");
                }

                if (_showedFuelEmptyWarning)
                {
                    _showedFuelEmptyWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_empty");
                }

                if (!_showedFuelCriticalWarning)
                {
                    _showedFuelCriticalWarning = true;
                    AudioManager.PlaySFX(this.Player.JetpackCriticalSoundEvent, 1);
                    _ui.ShowWarningMessage("ui/jetpack_fuel_critical");
                }
            }
            else if (IsFuelLow)
            {
                if (_showedFuelEmptyWarning)
                {
                    _showedFuelEmptyWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_empty");
                }

                if (_showedFuelCriticalWarning)
                {
                    _showedFuelCriticalWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_critical");
                }

                if (!_showedFuelLowWarning)
                {
                    _showedFuelLowWarning = true;
                    _ui.ShowWarningMessage("ui/jetpack_fuel_low");
                }
            }
            else if (IsFuelStable)
            {
                if (_showedFuelEmptyWarning)
                {
                    _showedFuelEmptyWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_empty");
                }

                if (_showedFuelCriticalWarning)
                {
                    _showedFuelCriticalWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_critical");
                }

                if (_showedFuelLowWarning)
                {
                    _showedFuelLowWarning = false;
                    _ui.RemoveWarningMessage("ui/jetpack_fuel_low");
                }
            }
        }

        /// <summary>
        /// Refills fuel up to the reserve level, but only after JetpackFuelRechargeDelay seconds
        /// below it. With maximum 100, reserve 0.5, recharge time 5 and delay 10, the reserve is
        /// 50; after 10 seconds refilling adds 10 per second, or 0.2 per 0.02 s frame, capped at
        /// 50. Fuel above the reserve is left alone, and the warnings are refreshed on every call.
        /// </summary>
        void RecoverFuel(float deltaTime)
        {
            float reserveFuel = gameState.MaxJetpackFuel * JetpackFuelReserve;
            if (gameState.JetpackFuel < reserveFuel)
            {
                _fuelReserveRechargeDelay += deltaTime;
                if(_fuelReserveRechargeDelay >= JetpackFuelRechargeDelay)
                {
                    float adjustedDeltaTime = deltaTime + _fractionalFuelRecoveryTime;
                    float recoveryTimeRate = reserveFuel / JetpackFuelRechargeTime;
                    float recoveryAmount = recoveryTimeRate * adjustedDeltaTime;

                    // A non-positive amount, such as with a zero reserve, carries the time forward
                    // to the next frame; a positive amount clears the carry.
                    if (recoveryAmount <= 0)
                    {
                        _fractionalFuelRecoveryTime += deltaTime;
                    }
                    else
                    {
                        _fractionalFuelRecoveryTime = 0;
                    }

                    gameState.JetpackFuel = Mathf.Min(reserveFuel, gameState.JetpackFuel + recoveryAmount);
                    UpdateJetpackDisplay(gameState.JetpackFuel);
                }
            }

            UpdateFuelStatus();
        }

        /// <summary>
        /// Starts from the rigidbody's velocity and replaces one axis with stick input times
        /// CurrentSpeed, leaving the other axis to physics. desiredVelocity gets the same values,
        /// except that it is zeroed on the other axis when the player is grounded and the stick has
        /// no input on that axis.
        /// </summary>
        void UpdateMovement(ref Vector3 velocity, ref Vector2 desiredVelocity)
        {
            if (this.Player.ContextualAnimationInProgress || this.Player.RestrictMovement)
            {
                return;
            }

            velocity = (Vector3)_playerRB.velocity;
            desiredVelocity = (Vector2)velocity;
            // The normal layout applies unless mag boots hold the player to a side wall, in which
            // case the roles of the axes swap.
            if (!gameState.EquippedMagBoots || Mathf.Abs(this.Player.AttractDirection.x) < Mathf.Epsilon)
            {
                // Below the dead zone the horizontal speed is set to zero rather than left to
                // decay: an axis of 0.2 gives 0, and an axis of 0.5 with speed 6 gives 3.
                if (Mathf.Abs(_horizAxis) >= MinimumGamepadSpeed)
                {
                    // ApplyVelocityChange.
                    velocity.x = _horizAxis * this.Player.CurrentSpeed;
                }
                else
                {
                    velocity.x = 0;
                }
                desiredVelocity = (Vector2)velocity;

                if (!this.Player.IsJumping && this.Player.OnGround)
                {
                    // On the ground and not jumping, any upward velocity is removed and only
                    // downward motion is kept.
                    velocity.y = Mathf.Min(velocity.y, 0);
                    desiredVelocity.y = velocity.y;
                    if (Mathf.Abs(_verticalAxis) < Mathf.Epsilon)
                    {
                        desiredVelocity.y = 0;
                    }
                }
            }
            else
            {
                velocity.y = _verticalAxis * this.Player.CurrentSpeed;
                desiredVelocity.y = velocity.y;

                if (!this.Player.IsJumping && this.Player.OnGround)
                {
                    velocity.x = Mathf.Min(velocity.x, 0);
                    desiredVelocity.x = velocity.x;
                    if (Mathf.Abs(_horizAxis) < Mathf.Epsilon)
                    {
                        desiredVelocity.x = 0;
                    }
                }
            }
        }

        /// <summary>
        /// With fuel, stick input above the dead zone sets a velocity of CurrentSpeed in the
        /// normalized stick direction, and an idle axis brakes by 2 × CurrentSpeed per second until
        /// it stops. Without fuel the player drifts, keeping 1 − 2 × fixedDeltaTime of its velocity
        /// each step (96% at a 0.02 s step). Fuel itself is spent in Update, not here.
        /// </summary>
        Vector3 UpdateMovement0G()
        {
            Vector3 velocity = Vector3.zero;
            if (gameState.JetpackFuel > 0)
            {
                if (Mathf.Abs(_horizAxis) > MinimumGamepadSpeed)
                {
                    velocity.x = _horizAxis;
                }
                if (Mathf.Abs(_verticalAxis) > MinimumGamepadSpeed)
                {
                    velocity.y = _verticalAxis;
                }
                if (velocity.sqrMagnitude > Mathf.Epsilon)
                {
                    velocity.Normalize();
                    velocity *= this.Player.CurrentSpeed;
                }

                if (Mathf.Abs(_horizAxis) <= MinimumGamepadSpeed)
                {
                    // Braking example: with x velocity 5, CurrentSpeed 4 and a 0.02 s step, the
                    // step is 0.16 and x becomes 4.84. Once |x| is smaller than the step, x
                    // becomes 0 instead of changing sign.
                    float speedDelta = Mathf.Abs(_playerRB.velocity.x) - Mathf.Min(2 * this.Player.CurrentSpeed * Time.fixedDeltaTime,
                                                                                   Mathf.Abs(_playerRB.velocity.x));
                    velocity.x = Mathf.Sign(_playerRB.velocity.x) * speedDelta;
                }

                if (Mathf.Abs(_verticalAxis) <= MinimumGamepadSpeed)
                {
                    float speedDelta = Mathf.Abs(_playerRB.velocity.y) - Mathf.Min(2 * this.Player.CurrentSpeed * Time.fixedDeltaTime,
                                                                                   Mathf.Abs(_playerRB.velocity.y));
                    velocity.y = Mathf.Sign(_playerRB.velocity.y) * speedDelta;
                }

                bool inputActive = (Mathf.Abs(_horizAxis) + Mathf.Abs(_verticalAxis)) > Mathf.Epsilon;

                _moving0G = inputActive;
            }
            else
            {
                // Apply inertia, using velocity vector:
                velocity.x = Mathf.Lerp(_playerRB.velocity.x, 0, Time.fixedDeltaTime * 2);
                velocity.y = Mathf.Lerp(_playerRB.velocity.y, 0, Time.fixedDeltaTime * 2);

                if (_moving0G)
                {
                    _moving0G = false;
                }
            }

            UpdateFuelStatus();

            return velocity;
        }

        /// <summary>
        /// Mouse movement, or standing still without a gamepad, puts the reticle at the mouse's
        /// world point and aims the gun at it. Otherwise, a right stick pushed past 0.9 of its
        /// range places the reticle on a ring around the anchor and aims along the stick. A stick
        /// held below that leaves both the reticle and the aim unchanged.
        /// </summary>
        private void UpdateReticle()
        {
            if (this.Player.ContextualAnimationInProgress || this.Player.RestrictMovement)
            {
                return;
            }

            if (_camera == null || _camera.gameObject == null)
            {
                return;
            }

            if (Mathf.Abs(_mouseX) > Mathf.Epsilon ||
                Mathf.Abs(_mouseY) > Mathf.Epsilon ||
                (Mathf.Approximately(_playerRB.velocity.magnitude, 0) &&
                 !LocalizationManager.Instance.IsUsingGamepad))

            {
                // Mouse or other device move - this always wins
                _reticleRenderer.enabled = true;
                _reticleT.position = _camera.ScreenToWorldPoint(Input.mousePosition);
                _cameraControl.IsMouseMove = true;
                _lastMouseMove = Time.time;

                // The aim direction runs from the gun, not the player centre, to the mouse point.
                Vector2 aimDir = (Vector2)(_reticleT.position - this.Player.GunTransform.position);
                aimDir.Normalize();

                if (!this.Player.LockAim)
                {
                    this.Player.AimDir.Set(aimDir.x, aimDir.y);
                }
            }
            else
            {
                float horizAim = _horizAim;
                // Stick values of 0.001 or less are treated as zero before the magnitude test.
                if (Mathf.Abs(horizAim) <= 0.001f)
                {
                    horizAim = 0;
                }

                float verticalAim = _verticalAim;
                if (Mathf.Abs(verticalAim) <= 0.001f)
                {
                    verticalAim = 0;
                }


                if (Mathf.Sqrt(horizAim * horizAim + verticalAim * verticalAim) > 0.9f)
                {
                    // Under stick aim the reticle stays visible only if it was already visible and
                    // the mouse moved within the last half second.
                    _reticleRenderer.enabled = _reticleRenderer.enabled && (Time.time - _lastMouseMove) <= 0.5f;

                    // The y scale is negated when the player is upside down, which mirrors the
                    // reticle's local y.
                    Vector3 aimScale = new Vector3(_constrainedReticleScale, this.Player.IsUpsideDown ? -_constrainedReticleScale : _constrainedReticleScale, _constrainedReticleScale);

                    Vector3 target = new Vector3(horizAim, verticalAim, _reticleT.position.z).normalized;
                    target.Scale(aimScale);
                    _reticleT.localPosition = target;

                    // The vertical aim is multiplied by its own value clamped to 0.01..0.18 in
                    // magnitude, which flattens the shot. Stick (0.86, 0.5) becomes (0.86, 0.09)
                    // before normalizing, about 6 degrees above horizontal, and (0.86, -0.5)
                    // becomes (0.86, -0.09). Values under 0.01, zero included, take the second
                    // branch.
                    float direction = verticalAim < _minClampY ? -1 : 1;

                    // Non-mouse move - right joystick move only counts if we haven't just had a mouse move occur.
                    if (!this.Player.LockAim)
                    {
                        if (direction > 0)
                        {
                            this.Player.AimDir.Set(horizAim, verticalAim * Mathf.Clamp(verticalAim, _minClampY, _maxClampY));
                        }
                        else
                        {
                            this.Player.AimDir.Set(horizAim, -1 * verticalAim * Mathf.Clamp(verticalAim, -_maxClampY, -_minClampY));
                        }

                        this.Player.AimDir.Normalize();

                        AimAssist();
                    }

                    _cameraControl.IsMouseMove = false;
                }
            }
        }

        /// <summary>
        /// Looks for a monster along the current gun's aim, first with a 400-unit ray. If the ray
        /// hits nothing, or hits a non-monster first, it tries a circle cast of _aimAssistRadius
        /// along the same line. Only the first hit is kept, and _aimAssistTarget becomes that
        /// object if it is on the monster layer and null otherwise.
        /// </summary>
        void AimAssist()
        {
            if (_castOrigin == null)
            {
                _castOrigin = Player.GunTransform;

                return;
            }

            LayerMask mask = LayerMask.GetMask(new string[] { "Monster", "Default", "Bullet", "Environmental" });

            //Setting up reticle raycast
            Vector3 direction = this.Player.CurrentGun.AimDir;
            direction.z = 0;
            int numResults = Physics2D.RaycastNonAlloc(_castOrigin.position, direction, _aimAssistsHits,
                                                        400, mask);

            // Setting up Aim Assistance Raycast
            //If raycast doesn't hit anything, then attempt Aim Assistance
            if (numResults == 0 || _aimAssistsHits[0].collider.gameObject.layer != Layers.MONSTER)
            {
                numResults = Physics2D.CircleCastNonAlloc(_castOrigin.position, _aimAssistRadius, direction,
                                        _aimAssistsHits, 400, mask);
            }

            // Resetting our current target for this frame and seeing
            // if one exists
            _aimAssistTarget = null;

            // Checking if we currently have a target
            if (numResults > 0 && _aimAssistsHits[0].collider.gameObject.layer == Layers.MONSTER)
            {
                _aimAssistTarget = _aimAssistsHits[0].collider.gameObject;
            }
        }

        /// <summary>
        /// Returns the unit vector from the cast origin to the current target, or a zero vector
        /// when there is no target; dividing by the distance normalizes it.
        /// </summary>
        public Vector3 AimAssitAngle()
        {
            Vector3 angle = Vector3.zero;

            if (_aimAssistTarget != null)
            {
                angle = (_aimAssistTarget.transform.position - _castOrigin.position) / Vector3.Distance(_castOrigin.position, _aimAssistTarget.transform.position);
            }

            return angle;
        }

        /// <summary>
        /// Caches the player's rigidbody and reticle parts, copies capacities and current values
        /// into the HUD, and restores saved player data when a game is loaded. It then hands the
        /// camera anchor to the camera and tells the contextual animation manager that the player
        /// is ready.
        /// </summary>
        public void SetupPlayer()
        {
            Transform playerT = Player.transform;

            // Get our components/variables
            _playerRB = Player.GetComponent<Rigidbody2D>();

            _reticleT = playerT.Find("Camera Anchor/Reticle").transform;
            _reticleBody = _reticleT.GetComponent<Rigidbody2D>();
            _reticleRenderer = _reticleT.GetComponent<SpriteRenderer>();

            _hud.MaxGrenades = gameState.MaxGrenades;
            _hud.Grenades = gameState.Grenades;
            _hud.MaxHealth = gameState.maxHealth;
            _hud.Health = gameState.health;
            _hud.MaxJetpackFuel = gameState.MaxJetpackFuel;
            _hud.Fuel = gameState.JetpackFuel;

            _hud.FuelConsumption = gameState.JetFuelConsumptionRate;

            if (SaveGameManager.Instance.LoadedGame != null)
            {
                SaveGameManager.Instance.LoadedGame.RestorePlayerData();
            }

            // Move Camera to its proper initial position and track the Player character
            FindObjectOfType<CameraBehavior>().PlayerReady(playerT.Find("Camera Anchor"));
            // The camera field is replaced with the camera behavior found in the scene.
            _cameraControl = FindObjectOfType<CameraBehavior>();

            ContextualAnimationManager.instance.PlayerReady();
        }

        bool OnToggleHUD()
        {
            _ui.ToggleHUD();
            return true;
        }

        /// <summary>
        /// Pause button release; it does nothing while a resume countdown runs or the level is
        /// loading. Otherwise it closes the escape menu and starts the resume delay, or advances an
        /// open comm dialog while paused. When no menu is open and the player is alive, it pauses
        /// and opens the escape menu. It always returns true.
        /// </summary>
        bool OnPause()
        {
            // Check if we're trying to pause or unpause - which happens when the user presses the handler's button
            if(_resumeDelay > 0)
            {
                return true;
            }

            if (IsLevelLoading)
            {
                return true;
            }

            if(_paused && _ui.IsEscMenuVisible())
            {
                _ui.HideEscMenu();
                ResumeWithDelay();
            }
            else if(_paused && _ui.IsCommDialogVisible())
            {
                _ui.AdvanceCommDialog();
            }
            else if(!_ui.AreAnyMenusVisible())
            {
                if (this.Player.IsDead)
                {
                    return true;
                }

                PauseGame();
                _ui.ShowEscMenu();
            }

            return true;
        }

        /// <summary>
        /// Same toggling as OnPause, without the comm dialog and loading checks. The menu is hidden
        /// before the countdown check, so a press during the countdown still closes it.
        /// </summary>
        void OnPauseResume()
        {
            if (_paused && _ui.IsEscMenuVisible())
            {
                _ui.HideEscMenu();
                if(_resumeDelay > 0)
                {
                    return;
                }

                ResumeWithDelay();
            }
            else if(!_ui.AreAnyMenusVisible())
            {
                if(_resumeDelay > 0)
                {
                    return;
                }

                PauseGame();
                _ui.ShowEscMenu();
            }
        }

        bool OnJump()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            if (this.Player.RestrictMovement)
            {
                return true;
            }

            // Any crouch is ended before jumping. If CanStopCrouching is false the crouch stays
            // on, and the jump is requested anyway.
            StopCrouching();
            Jump();
            return true;
        }

        bool OnStopJump()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            CancelJump();
            return true;
        }

        bool OnFireWeapon()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            if (this.Player.RestrictMovement)
            {
                return true;
            }

            // Pressing fire while the laser is active stops the gun and turns the laser off first,
            // then normal firing starts.
            if (this.Player.IsLaserActive)
            {
                this.Player.CurrentGun.StopFiring();
                this.Player.DeactivateLaser();
            }

            this.Player.CurrentGun.StartFiring();

            return true;
        }

        bool OnStopFiringWeapon()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            this.Player.CurrentGun.StopFiring();

            // We may be releasing a trigger which has been deferred - in this case we come in with the button already released, so make sure we fire.
            if (this.Player.WantsLaserFire)
            {
                this.Player.ActivateLaser();
                this.Player.CurrentGun.StartFiring();
            }

            return true;
        }

        bool OnFireGrenade()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            if (this.Player.RestrictMovement)
            {
                return true;
            }

            // A grenade is fired only when the count is positive; this method does not change the
            // count.
            if (gameState.Grenades > 0)
            {
                this.Player.FireGrenade();
            }

            return true;
        }

        bool OnIncreaseGravity()
        {
            if (this.Player.RestrictMovement)
            {
                return true;
            }

            // The gravity axis maps its negative direction to this method, which moves one step up
            // the _gravityScaleFactors index.
            OnAdjustGravity(true);

            return true;
        }

        bool OnDecreaseGravity()
        {
            if (this.Player.RestrictMovement)
            {
                return true;
            }

            OnAdjustGravity(false);

            return true;
        }

        /// <summary>
        /// Moves the gravity level one index step, up for true and down for false. The change
        /// applies only if the player is free, gravity use is not disabled on start, gravity
        /// control is enabled, the new index lies inside _gravityScaleFactors and
        /// GravityControlLevels marks it available; on any refusal the previous level is restored.
        /// With the default factors, a step up from index 1 (factor 1) gives index 2 (factor 0.25),
        /// and a step up from index 3 is refused.
        /// </summary>
        private void OnAdjustGravity(bool increase)
        {
            if (this.Player.RestrictMovement)
            {
                return;
            }

            if (_cannotUseGravityOnStart)
            {
                return;
            }

            // Only do it if gravity control is enabled.
            if (!GameState.instance.GravityControlEnabled)
            {
                return;
            }

            // Check that we're at a valid level:
            GravityLevel lastLevel = currentGravityLevel;
            if (increase)
            {
                currentGravityLevel += 1;
            }
            else
            {
                currentGravityLevel -= 1;
            }

            if ((int)currentGravityLevel < 0 || (int)currentGravityLevel >= _gravityScaleFactors.Length)
            {
                currentGravityLevel = lastLevel;
                return;
            }

            if (!gameState.GravityControlLevels[(int)currentGravityLevel])
            {
                currentGravityLevel = lastLevel;
                return;
            }

            ChangeGravity(currentGravityLevel);
        }

        bool OnToggleBoots()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            if (this.Player.RestrictMovement)
            {
                return true;
            }

            // Check if we have boots:
            if (gameState.HasMagBoots)
            {
                // The rigidbody's gravity scale is saved before toggling. The attraction direction
                // becomes the first argument to UpdateGravity when the boots come off and the
                // second when they go on.
                this.Player.SavedGravity = this.Player.GetComponent<Rigidbody2D>().gravityScale;
                gameState.EquippedMagBoots = !gameState.EquippedMagBoots;
                _hud.EnableBoots(gameState.EquippedMagBoots);
                this.Player.UpdateGravity(gameState.EquippedMagBoots ? Vector2.zero : this.Player.AttractDirection, gameState.EquippedMagBoots ? this.Player.AttractDirection : Vector2.zero);
            }

            return true;
        }

        bool OnInteractPress()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            // Determine if near a interactable object:
            if (this.Player.Interactable != null)
            {
                // A non-automatic interactable starts an interaction on press; automatic ones are
                // not started here.
                if(!this.Player.Interactable.Automatic)
                {
                    this.Player.BeginInteract();
                }
                return true;
            }

            return true;
        }

        bool OnInteractRelease()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            // Release finishes the interaction unless the current interactable is automatic; with
            // no interactable at all, FinishInteract is still called.
            if (this.Player.Interactable == null || !this.Player.Interactable.Automatic)
            {
                this.Player.FinishInteract();
            }

            return true;
        }

        /// <summary>
        /// Cycling is ignored while the player is dead or restricted, while the laser is active, or
        /// within WEAPON_CHANGE_DELAY of the last change. Otherwise the gun changes, and
        /// WeaponChanged updates the HUD and the saved gun state.
        /// </summary>
        bool OnCycleWeaponRight()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            if (this.Player.RestrictMovement)
            {
                return true;
            }

            if(this.Player.IsLaserActive)
            {
                return true;
            }

            if((Time.time - _lastWeaponChangeTime) < WEAPON_CHANGE_DELAY)
            {
                return true;
            }

            _lastWeaponChangeTime = Time.time;

            this.Player.ChangeCurrentGun(true);
            WeaponChanged();

            return true;
        }

        /// <summary>
        /// Same checks as OnCycleWeaponRight, stepping through the guns in the other direction.
        /// </summary>
        bool OnCycleWeaponLeft()
        {
            if (this.Player.IsDead)
            {
                return true;
            }

            if (this.Player.RestrictMovement)
            {
                return true;
            }

            if(this.Player.IsLaserActive)
            {
                return true;
            }

            if((Time.time - _lastWeaponChangeTime) < WEAPON_CHANGE_DELAY)
            {
                return true;
            }

            _lastWeaponChangeTime = Time.time;

            this.Player.ChangeCurrentGun(false);
            WeaponChanged();

            return true;
        }

        /// <summary>
        /// The crouch buttons only record intent; Update calls StartCrouching or StopCrouching when
        /// the intent differs from the current state.
        /// </summary>
        bool OnStartCrouching()
        {
            if (this.Player.RestrictMovement)
            {
                return true;
            }

            this.Player.WantsToCrouch = true;
            return true;
        }

        bool OnStopCrouching()
        {
            this.Player.WantsToCrouch = false;
            return true;
        }

        /// <summary>
        /// Crouching is refused while dead, when CanCrouch is false, when already crouching, or in
        /// zero gravity.
        /// </summary>
        void StartCrouching()
        {
            if (this.Player.IsDead)
            {
                return;
            }

            if (!this.Player.CanCrouch)
            {
                return;
            }

            if(this.Player.IsCrouching)
            {
                return;
            }

            if (Mathf.Abs(Physics2D.gravity.y) < Mathf.Epsilon)
            {
                return;
            }

            this.Player.IsCrouching = true;
        }

        /// <summary>
        /// Standing up happens only when CanStopCrouching allows it. Otherwise the player stays
        /// crouched, and Update tries again next frame for as long as WantsToCrouch is false.
        /// </summary>
        void StopCrouching()
        {
            if (this.Player.IsDead)
            {
                return;
            }

            if(!this.Player.IsCrouching)
            {
                return;
            }

            if (this.Player.CanStopCrouching)
            {
                this.Player.IsCrouching = false;
            }
        }

        /// <summary>
        /// Flips both the crouch request and the crouch state in one call, subject to the same
        /// checks.
        /// </summary>
        void ToggleCrouching()
        {
            if (this.Player.IsDead)
            {
                return;
            }

            if (!this.Player.CanCrouch)
            {
                return;
            }

            if(this.Player.IsCrouching)
            {
                this.Player.WantsToCrouch = false;
                StopCrouching();
            }
            else
            {
                this.Player.WantsToCrouch = true;
                StartCrouching();
            }
        }

        bool OnUpdateHorizontalMoveAxis(float value)
        {
            _horizAxis = value;
            return true;
        }

        bool OnUpdateVerticalMoveAxis(float value)
        {
            // Inverted axis here due to how Rewired thinks about axes
            _verticalAxis = -value;
            return true;
        }

        bool OnUpdateHorizontalAimAxis(float value)
        {
            _horizAim = value;
            return true;
        }

        bool OnUpdateVerticalAimAxis(float value)
        {
            // Inverted axis here due to how Rewired thinks about axes
            _verticalAim = -value;
            return true;
        }

        /// <summary>
        /// Mouse values last only for the frame in which they arrive, because Update clears them
        /// before polling.
        /// </summary>
        bool OnUpdateMouseX(float value)
        {
            _mouseX = value;
            return true;
        }

        bool OnUpdateMouseY(float value)
        {
            _mouseY = value;
            return true;
        }

        /// <summary>
        /// Raises maximum health and heals by the same amount, capped at the new maximum. With 8 of
        /// 10 health and an increase of 5, the maximum becomes 15 and health 13; the gain of 5
        /// exceeds 0.25, so the pickup effect plays. Increases of zero or less do nothing.
        /// </summary>
        public void UpgradeMaxHealth(int increase)
        {
            if (increase > 0)
            {
                gameState.maxHealth += increase;
                // Health should increase commensurate to cap. upgrade.
                float newHealth = Mathf.Min(gameState.health + increase, gameState.maxHealth);
                float diff = newHealth - gameState.health;
                gameState.health = newHealth;
                if (diff > AXIS_CENTER_THRESHOLD_DIGITAL)
                {
                    _hud.Pickup(PickupType.HEALTH, false);
                }

                _hud.Health = gameState.health;
                _hud.MaxHealth = gameState.maxHealth;
            }
        }

        /// <summary>
        /// Adds the increase to both the maximum and the current grenade count.
        /// </summary>
        public void UpgradeMaxGrenades(int increase)
        {
            if (increase > 0)
            {
                _hud.Pickup(PickupType.GRENADE, false);
                gameState.MaxGrenades += increase;
                gameState.Grenades += increase;

                _hud.MaxGrenades = gameState.MaxGrenades;
                _hud.Grenades = gameState.Grenades;
            }
        }

        /// <summary>
        /// Raises the maximum and adds the same amount of fuel, so a full tank stays full: 80 of 80
        /// with an increase of 20 becomes 100 of 100.
        /// </summary>
        public void UpgradeMaxFuel(int increase)
        {
            if (increase > 0)
            {
                gameState.MaxJetpackFuel += increase;
                _hud.MaxJetpackFuel = gameState.MaxJetpackFuel;
                _hud.Pickup(PickupType.FUEL, false);

                AddJetpackFuel(increase);
            }
        }

        /// <summary>
        /// Only the first gun named exactly Rifle is changed: its maximum rises, its clip is
        /// refilled to the new maximum, and then the HUD is refreshed.
        /// </summary>
        public void UpgradeMaxRifleAmmo(Player player, int increase)
        {
            if (increase > 0)
            {
                gameState.MaxRifleAmmo += increase;
                foreach (GunBehavior gun in player.Guns)
                {
                    if (gun.GunName.Equals("Rifle"))
                    {
                        gun.MaxAmmo += increase;
                        gun.SetAmmoInClip(gun.MaxAmmo);
                        // Update hud:
                        WeaponChanged();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds fuel with no cap and refreshes the HUD; the fuel warnings update on the next call
        /// to UpdateFuelStatus.
        /// </summary>
        public void AddJetpackFuel(float amt)
        {
            gameState.JetpackFuel += amt;

            UpdateJetpackDisplay(gameState.JetpackFuel);
        }

        /// <summary>
        /// Zero consumption makes Update's fuel cost zero from now on, and the tank receives a full
        /// maximum's worth of fuel on top of its current amount.
        /// </summary>
        public void UnlockUnlimitedFuel()
        {
            gameState.JetFuelConsumptionRate = 0;
            AddJetpackFuel(gameState.MaxJetpackFuel);
            _hud.FuelConsumption = 0;
        }

        /// <summary>
        /// Loads the prefabs named by each pool spec from the weapons bundle, in order, and builds
        /// a pool of Count instances for each prefab that loads. An empty name or an asset that
        /// fails to load skips that pool without logging.
        /// </summary>
        public IEnumerator InstantiateBullets()
        {
            string bulletRoot = AssetBundleManager.PREFAB_ASSET_ROOT + AssetBundleManager.WEAPON_ASSET_ROOT;

            for(int specIndex = 0; specIndex < _bulletPoolSpecs.Length; ++specIndex)
            {
                BulletPoolSpec spec = _bulletPoolSpecs[specIndex];

                if (!String.IsNullOrEmpty(spec.BulletPrefabName))
                {
                    // Load Bullet Prefabs
                    PrefabAssetLoader loader = new PrefabAssetLoader("weapons", bulletRoot + spec.BulletPrefabName + ".prefab");
                    yield return loader;

                    if (loader.asset != null)
                    {
                        _bulletPool.InitBulletPool(transform, loader.asset.GetComponent<BulletBehavior>(), spec.Count);
                    }
                }

                if(!string.IsNullOrEmpty(spec.BulletHitPrefabName))
                {
                    // Bullet Hit Prefab
                    PrefabAssetLoader loader = new PrefabAssetLoader("weapons", bulletRoot + spec.BulletHitPrefabName + ".prefab");
                    yield return loader;

                    if (loader.asset != null)
                    {
                        _bulletPool.InitHitPool(loader.asset.GetComponent<BulletHitBehavior>(), spec.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Builds five inactive grenades parented to this manager at the origin. If the name is
        /// empty or the prefab fails to load, _grenades is left as it was.
        /// </summary>
        public IEnumerator InstantiateGrenades()
        {
            if (!String.IsNullOrEmpty(_grenadePrefabName))
            {
                PrefabAssetLoader loader = new PrefabAssetLoader("weapons", AssetBundleManager.PREFAB_ASSET_ROOT + AssetBundleManager.WORLD_OBJECT_ROOT + _grenadePrefabName + ".prefab");
                yield return loader;

                if (loader.asset != null)
                {
                    _grenades = new Stack<GameObject>();
                    for (int i = 0; i < 5; i++)
                    {
                        GameObject grenade = GameObject.Instantiate(loader.asset);
                        grenade.transform.SetParent(transform);
                        grenade.transform.position = Vector3.zero;
                        grenade.SetActive(false);
                        _grenades.Push(grenade);
                    }
                }
            }
        }

        /// <summary>
        /// Clears velocity and moves the object to the origin; the object needs a Rigidbody2D.
        /// </summary>
        public void PrepGameObjectForPool(GameObject g)
        {
            g.GetComponent<Rigidbody2D>().velocity = (Vector2)Vector3.zero;
            g.transform.position = Vector3.zero;
        }

        public GameObject GiveGrenade()
        {
            return _grenades.Count > 0 ? _grenades.Pop() : null;
        }

        public void ResetAndReturnGrenade(GameObject grenade)
        {
            PrepGameObjectForPool(grenade);
            grenade.SetActive(false);
            _grenades.Push(grenade);
        }

        void CheckForDeath()
        {
            // Runs the death sequence once, and only when the player is alive, health is at or
            // below zero and no game over has started yet. It stops the camera shake and both
            // looping sounds, and clears the jetpack sound handle.
            if (!this.Player.IsDead && gameState.health <= 0 && !_gameOver)
            {
                _gameOver = true;
                this.Player.Die();
                CameraControl.StopShaking(_gameOver);

                AudioManager.StopLoopingSFX(this.Player.JetpackSoundEvent, _jetpackSoundId);
                AudioManager.StopLoopingSFX(weaponOverheatSoundEvent, _overheatSoundId);
                _jetpackSoundId = -1;
            }
        }

        /// <summary>
        /// Called when the death sequence completes. A visible escape menu gets a resume countdown;
        /// then the UI is told and the game-over sequence starts.
        /// </summary>
        public void PlayerDeathComplete()
        {
            if (_ui.IsEscMenuVisible())
            {
                ResumeWithDelay();
            }
            _ui.PlayerDied();
            GameOver();
        }

        public void OneHitKill()
        {
            gameState.health = 0;
            CheckForDeath();
        }

        /// <summary>
        /// Contact damage applies at most once per _monsterDamageInterval of unscaled time. With
        /// the interval at 0.25, touches at 1.00, 1.10 and 1.30 deal damage at 1.00 and 1.30. Each
        /// hit requests invulnerability.
        /// </summary>
        public void MonsterTouch(float damage, Vector2 _touchPosition)
        {
            if (this.Player.IsInvincible)
            {
                return;
            }

            if (Time.unscaledTime > _lastMonsterDamageTime + _monsterDamageInterval)
            {
                PlayerReceivesDamage(damage, true, _touchPosition, DamageType.Melee);
                _lastMonsterDamageTime = Time.unscaledTime;
            }
        }

        private float _monsterDamageInterval = 0.25f; // once every quarter second (while touching a monster)

        /// <summary>
        /// Applies damage unless the player is invincible or already hurting. The damage stat
        /// counts only what the remaining health could absorb, while health drops by the full
        /// amount: at 10 health, a hit of 15 adds 10 to the stat and leaves -5, which CheckForDeath
        /// then handles. A surviving player gets the hurt marquee and, when requested,
        /// invulnerability after 0.2 s.
        /// </summary>
        public void PlayerReceivesDamage(float damage, bool _activateInvulnerability, Vector2 _bulletPosition, DamageType damageType)
        {
            if (this.Player.IsInvincible)
            {
                return;
            }

            if (this.Player.Hurting)
            {
                return;
            }

            if (!this.Player.IsDead)
            {
                this.Player.ShowDamage(_bulletPosition);
            }

            float damageTaken = Mathf.Max(0, Mathf.Min(gameState.health, damage));

            if(damageTaken > 0)
            {
                GameState.instance.Stats.AddToStat(GameStatId.DamageTaken, damageTaken);
            }

            gameState.health -= damage;

            _hud.Health = gameState.health;
            CheckForDeath();

            if (!this.Player.IsDead)
            {
                if (_activateInvulnerability)
                {
                    StartCoroutine(TurnOnInvulnerability(0.2f));
                }

                _ui.ShowHurtMarquee();
            }
        }

        /// <summary>
        /// No cap against maximum health is applied here.
        /// </summary>
        public void AddHealth(float val)
        {
            gameState.health += val;
            _hud.Health = gameState.health;
        }

        /// <summary>
        /// A key counts if it was collected for the current level or its bit is set in the
        /// universal mask; key 3 tests the bit with value 8.
        /// </summary>
        public bool HasKey(int keyIndex)
        {
            return gameState.HasLevelKey(_currentScene, keyIndex) ||
                   (gameState.UniversalKeys & (1 << keyIndex)) != 0;
        }

        public void AddLevelKey(int keyIndex)
        {
            // Accepts indices 1 to 15; 0 and anything above 15 are logged and ignored.
            if (keyIndex > 0 && keyIndex < 16)
            {
                gameState.AddLevelKey(_currentScene, keyIndex);
            }
            else
            {
                Debug.LogErrorFormat("Key Index is not within bounds - must be between [0,15]; this index: {0}", keyIndex);
            }
        }

        public void AddUniversalKey(int keyIndex)
        {
            if (keyIndex > 0 && keyIndex < 16)
            {
                // Sets bit keyIndex in the universal mask (index 5 sets the value 32), then
                // refreshes the HUD keys and flashes that key.
                gameState.UniversalKeys |= 1 << keyIndex;
                _hud.KeysChanged();
                _hud.BlinkKey(keyIndex);
            }
            else
            {
                Debug.LogErrorFormat("Key Index is not within bounds - must be between [0,15]; this index: {0}", keyIndex);
            }
        }

        public bool HasUsedLevelKey(int keyIndex)
        {
            // Returns false until Setup has cached the game state.
            if (gameState == null)
            {
                return false;
            }

            return gameState.HasUsedLevelKey(_currentScene, keyIndex);
        }

        public void AddGrenades(int howMany)
        {
            gameState.Grenades += howMany;

            // Sync up with HUD.
            _hud.Grenades = gameState.Grenades;
        }

        public void SubGrenade()
        {
            // OnFireGrenade checks that the count is positive before the player fires.
            gameState.Grenades--;

            // Sync up with HUD.
            _hud.Grenades = gameState.Grenades;
        }

        /// <summary>
        /// Invulnerability starts after a delay and lasts _InvulnerabilityDuration. With 0.2 and
        /// 0.25, a hit at t = 5 makes the player invincible from 5.2 to 5.45. Both waits use scaled
        /// time, so they stop while the game is paused.
        /// </summary>
        private IEnumerator TurnOnInvulnerability(float SecondsToTurnOn)
        {
            // Wait some seconds after a hit:
            yield return new WaitForSeconds(SecondsToTurnOn);

            // Turn On:
            this.Player.IsInvincible = true;

            // Wait some seconds:
            StartCoroutine(TurnOffInvulnerability(_InvulnerabilityDuration));
        }

        private IEnumerator TurnOffInvulnerability(float SecondsToTurnOff)
        {
            // Wait some seconds:
            yield return new WaitForSeconds(SecondsToTurnOff);

            // Turn off:
            this.Player.IsInvincible = false;
        }

        /// <summary>
        /// Finishes on the first frame in which any key is pressed.
        /// </summary>
        IEnumerator WaitForAnyKey()
        {
            while (!Input.anyKeyDown)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Rebuilds the saved gun list from the obtained guns and their current ammo, then records
        /// the current gun's name.
        /// </summary>
        public void UpdateSavedState()
        {
            gameState.guns.Clear();
            foreach (GunBehavior gun in this.Player.Guns)
            {
                if (gun.Obtained)
                {
                    gameState.guns[gun.GunName] = gun.CurrentAmmo;
                }
            }

            gameState.currentGun = this.Player.CurrentGun.GunName;
        }

        /// <summary>
        /// Marks the game complete and records the stat and gun state. It then stops gameplay
        /// updates, sets time running, destroys the shared UI and fades to the outro scene.
        /// </summary>
        public void Win()
        {
            gameState.GameComplete = true;
            gameState.Stats.SetStat(GameStatId.FinishedGame);
            UpdateSavedState();
            IsLevelLoading = true;
            Time.timeScale = 1;

            UIManager.Destroy();
            _ui = null;

            SceneManager.instance.FadeToScene("Outro");
        }

        /// <summary>
        /// Pauses and fades to black. The fade callback shows the game over dialog, and dismissing
        /// that dialog shows the game over menu.
        /// </summary>
        public void GameOver()
        {
            Debug.LogFormat("==== GAME OVER ====");
            PauseGame();

            _ui.FadeToBlack(GameOverFadeComplete);
        }

        void GameOverFadeComplete()
        {
            _ui.ShowCommDialog(new DialogEntry[]
                {
                    new DialogEntry() { CharacterName = "JOULE", DialogBody = "Dialog/GameOver" }
                }, true, GameOverDialogDismissed);
        }

        void GameOverDialogDismissed()
        {
            _ui.HideCommDialog();
            _ui.ShowGameOverMenu();
            // -1 ends any resume countdown without blocking OnPause.
            _resumeDelay = -1;
        }

        /// <summary>
        /// Clears game state and reloads the level with time running.
        /// </summary>
        void RestartLevel()
        {
            gameState.ResetState();
            Time.timeScale = 1;
            IsLevelLoading = true;
            SceneManager.instance.ReloadCurrentLevel();
        }

        /// <summary>
        /// Loads the checkpoint save; if it belongs to the current level, the level reloads with
        /// it. If it belongs to another level, the checkpoint is deleted. In that case, or when
        /// loading fails, game state is reset and the level reloads from scratch.
        /// </summary>
        void ResumeFromCheckpoint()
        {
            Time.timeScale = 1;

            SaveGameManager.Instance.LoadGame(CHECKPOINT, (success) =>
            {
                if (success)
                {
                    Debug.Log("Reloading from checkpoint.");
                    if (SaveGameManager.Instance.LoadedGame.CurrentLevel == SceneManager.instance.CurrentLevel)
                    {
                        SceneManager.instance.ReloadCurrentLevel();
                        return;
                    }

                    Debug.LogWarningFormat("Found a checkpoint for {0} but current level is {1} - discarding checkpoint.",
                                    SaveGameManager.Instance.LoadedGame.CurrentLevel, SceneManager.instance.CurrentLevel);
                    SaveGameManager.Instance.RemoveSavedGame(GameplayManager.CHECKPOINT, () =>
                    {
                    });
                }

                // Restart level:
                gameState.ResetState();
                SceneManager.instance.ReloadCurrentLevel();
                _hud.ShipParts = GameState.instance.ShipParts;
            });
        }

        /// <summary>
        /// A pausing dialog hides the gameplay UI and pauses the game first. completedTrigger is
        /// stored for OnCommDialogComplete to fire, and a second call before completion replaces
        /// it.
        /// </summary>
        public void ShowDialog(DialogEntry[] entries, bool pauseGame, string completedTrigger)
        {
            if(pauseGame)
            {
                _ui.HideGameplayUI();
                PauseGame();
            }
            _commDialogCompleteTrigger = completedTrigger;
            _ui.ShowCommDialog(entries, pauseGame, OnCommDialogComplete);
            _ui.HideStatusDialog();
        }

        public void OnConfirmCommDialog()
        {
            _ui.HideCommDialog();
            // This is active when the dialog is unpausable - a button press will just dismiss it.
            ResumeWithDelay();
        }

        //since dialog boxes fire an event, oncomplete
        //for dialog boxes triggers that happen like bosses, we should call here to trigger it
        public void OnCommDialogComplete()
        {
            _ui.HideCommDialog();
            ResumeWithDelay();
            if (!string.IsNullOrEmpty(_commDialogCompleteTrigger))
            {
                // The trigger is cleared before firing, so a handler that opens another dialog can
                // store its own trigger without it being wiped afterward.
                string completedTrigger = _commDialogCompleteTrigger;
                _commDialogCompleteTrigger = null;
                TriggerSystem.instance.Trigger(null, null, completedTrigger, null);
            }
        }

        void Jump()
        {
            if (this.Player.IsDead)
            {
                return;
            }

            this.Player.Jump();
        }

        void CancelJump()
        {
            if (this.Player.IsDead)
            {
                return;
            }

            this.Player.StopJump();
        }

        /// <summary>
        /// Goes straight to ChangeGravity, so unlike OnAdjustGravity it skips the unlock and range
        /// checks; SetGravityLevel works the same way.
        /// </summary>
        public void ResetGravityToDefault()
        {
            ChangeGravity(DefaultGravityLevel);
        }

        public void SetGravityLevel(GravityLevel newLevel)
        {
            ChangeGravity(newLevel);
        }

        /// <summary>
        /// Applies a gravity level by scaling _defaultGravity by its factor and setting
        /// Physics2D.gravity. Zero gravity plays the off sound and restarts the looping jetpack
        /// sound; any other gravity stops that sound, plays the on sound and resets the fuel
        /// recovery counters. The player's gravity, its gravity menu and the HUD are updated last.
        /// </summary>
        private void ChangeGravity(GravityLevel newLevel)
        {
            currentGravityLevel = newLevel;
            float gravityFactor = _gravityScaleFactors[(int)newLevel];
            Vector2 gravity = _defaultGravity * gravityFactor;

            if (Mathf.Abs(gravity.y) < Mathf.Epsilon)
            {
                AudioManager.PlaySFX(GravityOffSoundEvent, 1);
                _moving0G = false;
                // An existing jetpack loop is stopped first so only one handle is live.
                if (_jetpackSoundId != -1)
                {
                    AudioManager.StopLoopingSFX(this.Player.JetpackSoundEvent, _jetpackSoundId);
                }
                _jetpackSoundId = AudioManager.PlayLoopingSFX(this.Player.JetpackSoundEvent);
            }
            else
            {
                if (_moving0G)
                {
                    _moving0G = false;
                }
                AudioManager.StopLoopingSFX(this.Player.JetpackSoundEvent, _jetpackSoundId);
                _jetpackSoundId = -1;
                AudioManager.PlaySFX(GravityOnSoundEvent, 1);

                // Clear out fuel information state
                _fuelReserveRechargeDelay = 0;
                _fractionalFuelRecoveryTime = 0;
            }

            Physics2D.gravity = gravity;
            // Update gravity scale in rigidbody:
            this.Player.UpdateGravity(gameState.EquippedMagBoots ? this.Player.AttractDirection : Vector2.zero, gameState.EquippedMagBoots ? this.Player.AttractDirection : Vector2.zero);
            this.Player.gravityMenu.UpdateGravity();
            _hud.Gravity = newLevel;
        }

        void OnIgnoreStatusMessageDone()
        {
        }

        public void UpdateJetpackDisplay(float value)
        {
            _hud.Fuel = value;
        }

        /// <summary>
        /// weaponHeat is the heat as a fraction of capacity: 30 of 60 sets 0.5.
        /// </summary>
        public void UpdateHeatDisplay(float current, int capacity)
        {
            _hud.MaxAmmo = capacity;
            _hud.Heat = current;
            if (_overheatSoundId != -1)
            {
                AudioManager.SetLoopingSFXParameter(weaponOverheatSoundEvent, _overheatSoundId, "weaponHeat", current / capacity);
            }
        }

        public void UpdateBulletDisplay(int current, int capacity)
        {
            _hud.MaxAmmo = capacity;
            _hud.Bullets = current;
        }

        int _overheatSoundId = -1;
        /// <summary>
        /// The overheat loop starts only when none is playing and stops when overheating ends, so
        /// repeated calls do not stack sounds. Every call with overheated set shows the status
        /// message.
        /// </summary>
        public void SetWeaponOverheated(bool overheated)
        {
            _hud.SetWeaponOverheated(overheated);

            if (overheated)
            {
                if (_overheatSoundId == -1)
                {
                    _overheatSoundId = AudioManager.PlayLoopingSFX(weaponOverheatSoundEvent);
                    AudioManager.SetLoopingSFXParameter(weaponOverheatSoundEvent, _overheatSoundId, "weaponHeat", 1);
                }
                _ui.ShowStatusDialog(OVERHEAT_MSG, OnIgnoreStatusMessageDone);
            }
            else
            {
                if (_overheatSoundId != -1)
                {
                    AudioManager.StopLoopingSFX(weaponOverheatSoundEvent, _overheatSoundId);
                    _overheatSoundId = -1;
                }
            }
        }

        /// <summary>
        /// Refreshes the HUD for the current gun in one of three forms: heat, ammo, or name only.
        /// For heat weapons it keeps the overheat sound in step. It then saves the gun state.
        /// </summary>
        public void WeaponChanged()
        {
            if (this.Player == null)
            {
                return;
            }

            if (this.Player.CurrentGun.UseHeat)
            {
                _hud.SetWeapon(this.Player.CurrentGun.GunName, this.Player.CurrentGun.CurrentHeat, this.Player.CurrentGun.MaxHeat, this.Player.CurrentGun.Overheated);
                if (this.Player.CurrentGun.Overheated)
                {
                    if (_overheatSoundId == -1)
                    {
                        _overheatSoundId = AudioManager.PlayLoopingSFX(weaponOverheatSoundEvent);
                        AudioManager.SetLoopingSFXParameter(weaponOverheatSoundEvent, _overheatSoundId, "weaponHeat", 1);
                    }
                    _ui.ShowStatusDialog(OVERHEAT_MSG, OnIgnoreStatusMessageDone);
                }
                else
                {
                    if (_overheatSoundId != -1)
                    {
                        AudioManager.StopLoopingSFX(weaponOverheatSoundEvent, _overheatSoundId);
                        _overheatSoundId = -1;
                    }
                }
            }
            else if (this.Player.CurrentGun.UseAmmo)
            {
                _hud.SetWeapon(this.Player.CurrentGun.GunName, this.Player.CurrentGun.CurrentAmmo, this.Player.CurrentGun.MaxAmmo);
            }
            else
            {
                _hud.SetWeapon(this.Player.CurrentGun.GunName);

            }
            UpdateSavedState();
        }

        /// <summary>
        /// Freezes time, stops gun rotation and camera shake, hides the reticle and shows the
        /// cursor. Resetting _resumeDelay cancels any pending resume.
        /// </summary>
        public void PauseGame()
        {
            _paused = true;
            _resumeDelay = 0;
            // Disable gun following
            EnableGunRot = false;
            // Disable rendering of Reticle
            _reticleT.GetComponent<SpriteRenderer>().enabled = false;
            Cursor.visible = true;

            CameraControl.StopShaking(false);

            Time.timeScale = 0;
        }

        /// <summary>
        /// Only a paused game gets the 0.3-second delay; Update calls ResumeGame when the delay
        /// runs out.
        /// </summary>
        public void ResumeWithDelay()
        {
            if (_paused)
            {
                _resumeDelay = 0.3f;
            }
            else
            {
                _resumeDelay = 0;
            }
        }

        /// <summary>
        /// Reverses each step of PauseGame and clears any pending delay.
        /// </summary>
        public void ResumeGame()
        {
            _resumeDelay = 0;
            Time.timeScale = 1;
            EnableGunRot = true;
            // Enable rendering of Reticle
            _reticleT.GetComponent<SpriteRenderer>().enabled = true;
            Cursor.visible = false;

            CameraControl.ResumeShaking();

            _paused = false;
        }

        public void OnQuit()
        {
            Application.Quit();
        }

        public void OnResume()
        {
            _ui.HideEscMenu();
            ResumeWithDelay();
        }

        public void OnShowOptions()
        {
            Cursor.visible = true;
            _ui.ShowOptions();
        }

        /// <summary>
        /// A dead player exits at once with no confirmation; otherwise the escape menu is replaced
        /// by the progress-loss warning.
        /// </summary>
        public void OnMainMenu()
        {
            // If the player is dead, we don't need to do a confirmation - the checkpoint save resume will complete
            if(_gameOver)
            {
                OnConfirmExitToMainMenu();
                return;
            }

            _ui.HideEscMenu();
            _ui.ShowExitProgressWarning();
        }

        /// <summary>
        /// Resets game state, destroys the shared UI and loads the start menu; _ui is null
        /// afterward.
        /// </summary>
        public void OnConfirmExitToMainMenu()
        {
            Cursor.visible = true;
            gameState.ResetState();
            Time.timeScale = 1;

            UIManager.Destroy();
            _ui = null;

            SceneManager.instance.FadeToScene("Start Menu");
        }

        /// <summary>
        /// Cancelling returns to the escape menu.
        /// </summary>
        public void OnCancelExitToMainMenu()
        {
            _ui.HideExitProgressWarning();
            _ui.ShowEscMenu();
        }

        public void OnRestartLevel()
        {
            _ui.HideGameOverMenu();
            RestartLevel();
        }

        public void OnResumeFromCheckpoint()
        {
            _ui.HideGameOverMenu();
            ResumeFromCheckpoint();
        }

        /// <summary>
        /// The trigger data has to be a string flag name, since the cast fails for any other type.
        /// </summary>
        void OnSetGlobalFlag(GameObject actor, GameObject source, string triggerName, object data)
        {
            string flag = (string)data;
            GameState.instance.GlobalFlags.Add(flag);
        }

        void OnClearGlobalFlag(GameObject actor, GameObject source, string triggerName, object data)
        {
            string flag = (string)data;
            GameState.instance.GlobalFlags.Remove(flag);
        }

        /// <summary>
        /// Level flags are stored under the current level's name.
        /// </summary>
        void OnSetLevelFlag(GameObject actor, GameObject source, string triggerName, object data)
        {
            string flag = (string)data;
            GameState.instance.PerLevelFlags.Set(_currentScene, flag);
        }

        void OnClearLevelFlag(GameObject actor, GameObject source, string triggerName, object data)
        {
            string flag = (string)data;
            GameState.instance.PerLevelFlags.Unset(_currentScene, flag);
        }
    }
}
