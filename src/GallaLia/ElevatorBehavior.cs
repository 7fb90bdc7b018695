using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.Events;

namespace GallaLia
{
    [RequireComponent(typeof(Powered))]
    [RequireComponent(typeof(Animator))]
    [RequireComponent(typeof(Interactable))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class ElevatorBehavior : MonoBehaviour, ISavedComponent
    {
        public delegate void ArrivalHandler();

        public const int MAX_FLOORS = 16;

        [Header("Instance Properties")]
        [SerializeField, Tooltip("The elevator's speed.")]
        private float _speed = 10.0f;

        [SerializeField, Tooltip("The floor the elevator should start on.")]
        private int _defaultFloor;

        [SerializeField, Tooltip("Trigger fired on arrival at floor '{0}'")]
        private string _arrivalTrigger;

        [SerializeField, Tooltip("Trigger fired on departure from floor '{0}'")]
        private string _departureTrigger;

        [Header("Audio")]
        [EventRef] 
        public string ArrivalSoundEvent;

        [EventRef] 
        public string MovingSoundEvent;
        private int _movingSoundEventId = -1;

        private readonly List<DoorBehavior> _connectedDoors = new List<DoorBehavior>();

        private readonly float[] _floors = new float[MAX_FLOORS];
        private readonly bool[] _floorValid = new bool[MAX_FLOORS];
        private bool _activated = false;
        
        private Rigidbody2D _rb;

        private float _velY = 0.0f;
        private bool _moving = false;
        private bool _movingUp = true; // True - Forward, False - Backward
        
        private Rigidbody2D _playerBody = null;

        // The y-coordinate of the floor we are travelling towards
        private float _goalY = 0.0f;

        // Speed addition for forced floor transitions
        private float _additionalSpeed = 0.0f;

        private int _floorCount;
        public int CurrentFloor
        {
            get;
            set;
        }

        public bool InRange
        {
            get;
            set;
        }

        public string ElevatorName
        {
            get
            {
                return this.name;
            }
        }

        public ArrivalHandler arrived;

        private Powered _powered;
        private Animator _animator;
        private Interactable _interactable;

        // Type keys for savedata are stored as indexes to save space
        // This list should only have items appended to the end as new keys discovered
        private static readonly List<string> SaveKeyLookup = new List<string>()
        {
            "name",
            "_moving",
            "_goalY",
            "_activated",
            "_additionalSpeed",
            "_movingUp",
            "InRange",
            "CurrentFloor",
            "_arrivalTrigger",
            "_departureTrigger",
        };

        // Initialize
        private void Awake()
        {
            _rb = GetComponent<Rigidbody2D>();
            _rb.constraints = _rb.constraints | RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezeRotation;
            
            _powered = GetComponent<Powered>();
            _powered.PowerApplied.AddListener(this.PowerApplied);
            _powered.PowerRemoved.AddListener(this.PowerRemoved);

            _animator = GetComponent<Animator>();

            _interactable = GetComponent<Interactable>();
            _interactable.activate.AddListener(this.ActivateForActor);
            _interactable.deactivate.AddListener(this.DeactivateForActor);
        }

        private void Start()
        {
            if (!_powered.HasPower)
            {
                _animator.SetTrigger("Damaged");
            }
        }

        // Update the position of the elevator over time
        private void FixedUpdate()
        {
            if (_moving)
            {
                this.UpdateMovement();
            }
        }

        // Prevent crushing the player (and other monsters, but that's incidental) between the floor and our elevator
        private void OnCollisionEnter2D(Collision2D c)
        {
            foreach (ContactPoint2D point in c.contacts)
            {
                // Are we above the thing and touching it, and moving downwards?
                if (point.point.y < transform.position.y && _rb.velocity.y < -0.01)
                {
                    c.gameObject.SendMessage("TakeDamage", new DamageEventData {damageAmount = 100f, sourcePosition = transform.position, damageType = DamageType.Crushing}, SendMessageOptions.DontRequireReceiver);

                    if (c.gameObject.CompareTag("MONSTER"))
                    {
                        var enemy = c.gameObject.GetComponent<Enemy>();
                        if (enemy != null && enemy.Type == EnemyType.MidTier)
                            GameState.instance.Stats.IncrementStat(GameStatId.SmashDridWithElevator);
                    }

                    break;
                }
            }
        }

        // Keep crushing whatever stays beneath the descending elevator while the player is on it
        private void OnCollisionStay2D(Collision2D c)
        {
            if (!_activated)
            {
                return;
            }

            foreach (ContactPoint2D point in c.contacts)
            {
                // Are we above the thing and touching it, and moving downwards?
                if (point.point.y < transform.position.y && _rb.velocity.y < -0.01)
                {
                    c.gameObject.SendMessage("TakeDamage", new DamageEventData {damageAmount = 100f, sourcePosition = point.point, damageType = DamageType.Crushing}, SendMessageOptions.DontRequireReceiver);
                    break;
                }
            }
        }

        // Update the movement of the elevator and attached player to the target height
        private void UpdateMovement()
        {
            float deltaHeight = _goalY - _rb.position.y;
            if (Mathf.Abs(deltaHeight) > Mathf.Epsilon) // Not at goal
            {
                float dir = Mathf.Sign(deltaHeight);
                _velY = dir * Mathf.Max(0.1f, (_speed + _additionalSpeed));

                float offsetY = _rb.position.y + _velY * Time.fixedDeltaTime;
                if ((dir > 0 && offsetY > _goalY) || (dir < 0 && offsetY < _goalY)) // Next update will bring us beyond goal
                {
                    // Calculate velocity that will reach goal in a single frame
                    float oldVelY = _velY;
                    _velY = deltaHeight / Time.fixedDeltaTime;

                    // Set our y velocity and set that in the player so they stick until they hop off
                    _rb.velocity = new Vector2(0, _velY);
                    if (_activated && _playerBody != null
                        && Mathf.Abs(oldVelY - _playerBody.velocity.y) < 0.01f)
                    {
                        GameplayManager.instance.CameraControl.ForceRecenter();
                        _playerBody.velocity = new Vector2(_playerBody.velocity.x, _velY);
                    }
                }
                else // Moving toward goal will not consume it
                {
                    if (Mathf.Abs(_rb.velocity.y) < Mathf.Epsilon) // Start moving
                    {
                        // Start movement on player
                        if (_activated && _playerBody != null && Mathf.Abs(_playerBody.velocity.y) < Mathf.Epsilon)
                        {
                            GameplayManager.instance.CameraControl.ForceRecenter();
                            _playerBody.velocity = new Vector2(_playerBody.velocity.x, _velY);
                        }

                        _rb.velocity = new Vector2(0, _velY);

                        // Start animation
                        _animator.SetTrigger("Start Moving");
                    }

                    else if (Mathf.Abs(Mathf.Sign(_rb.velocity.y) - Mathf.Sign(_velY)) > Mathf.Epsilon) // We have moved past our goal
                    {
                        // Place us at the goal exactly
                        _rb.MovePosition(new Vector2(_rb.position.x, _goalY));

                        // Arrive at exact destination
                        this.Arrive();
                    }
                    else
                    {
                        _rb.velocity = new Vector2(0, _velY);
                    }
                }
            }
            else // At goal
            {
                // Stop at destination
                this.Arrive();
            }
        }

        // Stop the moving animation effect
        private void Stop()
        {
            // Stop animation
            _animator.SetTrigger("Stop Moving");

            // Stop the player along with us if they are riding
            if (_activated && _playerBody != null && Mathf.Abs(_playerBody.velocity.y - _rb.velocity.y) < 0.01f)
            {
                _playerBody.velocity = new Vector2(_playerBody.velocity.x, 0);
            }

            _rb.velocity = Vector2.zero;
            _velY = 0f;
        }

        private void SetUpInteractButtons()
        {
            // only show call if there is floor above us
            if (this.findNextFloor(false) < this._floorCount)
                _interactable.AddInteraction(Interactable.InteractionDirection.Up, this.OnInteract);

            if (this.findNextFloor(true) >= 0)
                _interactable.AddInteraction(Interactable.InteractionDirection.Down, this.OnInteract);

            _interactable.ShowOnSingleOption = true;
        }

        private void CleanUpInteractable()
        {
            _interactable.RemoveInteraction(Interactable.InteractionDirection.Up, this.OnInteract);
            _interactable.RemoveInteraction(Interactable.InteractionDirection.Down, this.OnInteract);
            _interactable.ShowOnSingleOption = false;
        }

        // Stop at the desired floor
        private void Arrive()
        {
            AudioManager.PlaySFX(ArrivalSoundEvent);

            this.Stop();

            if (this._moving)
            {
                AudioManager.StopLoopingSFX(MovingSoundEvent, gameObject, _movingSoundEventId);

                if (_activated && _playerBody != null)
                {
                    this.SetUpInteractButtons();
                    this._interactable.BecomeActive(this._playerBody.gameObject);
                }
            }

            foreach (DoorBehavior door in this._connectedDoors)
            {
                door.SetElevatorAtCurrentFloor(door.ElevatorFloor == this.CurrentFloor);
            }

            if (!string.IsNullOrEmpty(_arrivalTrigger))
            {
                TriggerSystem.instance.Trigger(gameObject, gameObject, string.Format(_arrivalTrigger, CurrentFloor));
            }

            this.arrived?.Invoke();
            this._moving = false;
        }

        // Set the coordinates wherever the elevator should go
        public void SetFloorCoordinate(int floor, float y)
        {
            if (floor < 0 || floor >= MAX_FLOORS)
            {
                return;
            }

            _floors[floor] = y;
            _floorValid[floor] = true;
            _floorCount = System.Math.Max(_floorCount, floor + 1);

            // If we are already at the floor, set current floor to this floor
            if (Mathf.Abs(y - transform.position.y) <= 0.01f)
            {
                CurrentFloor = floor;
            }
        }

        // Tell the elevator to come to a given floor
        public void SummonElevator(int floor, float additionalSpeed)
        {
            if (!_powered.HasPower)
            {
                return;
            }

            // Do nothing if we are already targeting that floor
            if (floor == CurrentFloor)
            {
                return;
            }

            // Do nothing if the floor we are targeting is out of range
            if (floor < 0 || floor >= _floorCount || !_floorValid[floor])
            {
                return;
            }

            // Update connected doors
            foreach (DoorBehavior door in _connectedDoors)
            {
                // Close doors on current floor
                if (door.ElevatorFloor == CurrentFloor)
                {
                    door.SetElevatorAtCurrentFloor(false);
                }
            }
            
            if (!string.IsNullOrEmpty(_departureTrigger))
            {
                TriggerSystem.instance.Trigger(gameObject, gameObject, string.Format(_departureTrigger, CurrentFloor));
            }

            // Set new current floor and goal
            CurrentFloor = floor;
            _goalY = _floors[CurrentFloor];
            _additionalSpeed = additionalSpeed;

            // Start moving
            var deltaHeight = (_goalY - transform.position.y);
            if (Mathf.Abs(deltaHeight) > 0.01f) // Only start if we are moving. Otherwise we arrive instantaneously
            {
                if (!_moving)
                {
                    _movingUp = deltaHeight < 0.0f;

                    if (_playerBody != null)
                    {
                        // Disable interactivity
                        _interactable.BecomeInactive(_playerBody.gameObject);
                        this.CleanUpInteractable();
                    }

                    _movingSoundEventId = AudioManager.PlayLoopingSFX(MovingSoundEvent, gameObject);
                    AudioManager.SetLoopingSFXParameter(MovingSoundEvent, _movingSoundEventId, gameObject, "elevatorSpeed", 0.95f);
                }
                else
                {
                    this.Stop();
                }

                _moving = true;
            }
            else
            {
                foreach (DoorBehavior door in _connectedDoors)
                {
                    door.SetElevatorAtCurrentFloor(door.ElevatorFloor == CurrentFloor);
                }
            }
        }

        // Move to the next floor in the elevator
        // Ignores floors which do not have coordinates assigned.
        private void MoveUp(float additionalSpeed)
        {
            int newFloor = CurrentFloor;
            do
            {
                newFloor++;
            } while (newFloor < _floorCount && !_floorValid[newFloor]);

            SummonElevator(newFloor, additionalSpeed);
        }

        // Move to the previous floor in the elevator
        // Will not move to floors that are disabled
        private void MoveDown(float additionalSpeed)
        {
            int newFloor = CurrentFloor;
            do
            {
                newFloor--;
            } while (newFloor >= 0 && !_floorValid[newFloor]);

            SummonElevator(newFloor, additionalSpeed);
        }

        // find the next floor in the forward or backward direction
        private int findNextFloor(bool up)
        {
            int newFloor = CurrentFloor;
            do
            {
                // Travel in one of two directions
                if (up)
                {
                    newFloor--;
                }
                else
                {
                    newFloor++;
                }
            } while (newFloor < _floorCount && newFloor >= 0 && !_floorValid[newFloor]);

            return newFloor;
        }

        // Move the elevator in its current direction or reverse it if it's at one end of its travel
        private void MoveNext(float additionalSpeed)
        {
            int newFloor = findNextFloor(_movingUp);
            if (newFloor >= _floorCount || newFloor < 0)
            {
                newFloor = findNextFloor(!_movingUp);
            }

            SummonElevator(newFloor, additionalSpeed);
        }

        public void ConnectDoor(DoorBehavior door)
        {
            _connectedDoors.Add(door);
            // We only need to sort at connect - after that we are unchanging.
            _connectedDoors.Sort((DoorBehavior door1, DoorBehavior door2) =>
            {
                return door1.ElevatorFloor - door2.ElevatorFloor;
            });

            // Initialize door to correct state if elevator is on the same floor
            door.SetElevatorAtCurrentFloor(door.ElevatorFloor == CurrentFloor);
            if (door.ElevatorFloor == CurrentFloor)
            {
                door.TryOpen();
            }
            else
            {
                door.TryClose();
            }
        }

        public void ResetToDefault(bool instant = true)
        {
            // Skip if we are already at the default floor
            if (CurrentFloor == _defaultFloor
                && Mathf.Abs(_rb.position.y - _floors[_defaultFloor]) < 0.01f)
            {
                return;
            }

            // If instant, just instantaniously drop the elevator at the floor we want
            if (instant)
            {
                CurrentFloor = _defaultFloor;
                _rb.MovePosition(new Vector2(_rb.position.x, _floors[_defaultFloor]));

                // Update connected doors
                foreach (DoorBehavior door in _connectedDoors)
                {
                    door.SetElevatorAtCurrentFloor(door.ElevatorFloor == CurrentFloor);
                }
            }
            // If not instant, move at a higher speed and enable player input when it is done
            else
            {
                SummonElevator(_defaultFloor, 5.0f);
            }
        }

        private void UpdatePowered()
        {
            // If we lose power, stop moving immediately
            if (this._moving && !_powered.HasPower)
            {
                this.Stop();
                AudioManager.StopLoopingSFX(MovingSoundEvent, gameObject, _movingSoundEventId);

                this._moving = false;
            }

            _animator.ResetTrigger(_powered.HasPower ? "Damaged" : "Repaired");
            _animator.SetTrigger(_powered.HasPower ? "Repaired" : "Damaged");

            // If player is near us and standing still, give or remove interaction buttons
            if (_activated)
            {
                if (!this._moving && this._powered.HasPower)
                {
                    if (this._playerBody != null)
                    {
                        this.SetUpInteractButtons();
                        this._interactable.BecomeActive(this._playerBody.gameObject);
                    }
                }
                else if (!this._moving && !this._powered.HasPower && this._playerBody != null)
                {
                    this.CleanUpInteractable();
                    this._interactable.BecomeInactive(this._playerBody.gameObject);
                }
            }
        }

        // Fix the elevator if it is broken
        private void PowerApplied(GameObject actor, GameObject source, string triggerName)
        {
            this.UpdatePowered();
        }

        // Break the elevator if it is working
        private void PowerRemoved(GameObject actor, GameObject source, string triggerName)
        {
            this.UpdatePowered();
        }

        // Respond to input only if the elevator is powered, idle and gravity is present
        private void OnInteract(GameObject actor, Interactable.InteractionDirection dir)
        {
            if (!this._powered.HasPower)
                return;

            if (this._moving)
            {
                return;
            }

            // Elevator doesn't move in zero gravity
            if (Mathf.Abs(Physics2D.gravity.y) < 0.01f)
            {
                return;
            }

            // Move the elevator based on player input
            switch (dir)
            {
                case Interactable.InteractionDirection.Center:
                    this.MoveNext(0.0f);
                    break;
                case Interactable.InteractionDirection.Up:
                    this.MoveUp(0.0f);
                    break;
                case Interactable.InteractionDirection.Down:
                    this.MoveDown(0.0f);
                    break;
                default:
                    break;
            }
        }

        private void ActivateForActor(GameObject actor)
        {
            if (actor.CompareTag("Player"))
            {
                _activated = true;
                Player p = actor.GetComponent<Player>();
                _playerBody = p.GetComponent<Rigidbody2D>();

                // Set info bar prompt if we are not currently moving and player can use us
                if (!this._moving)
                {
                    if (!this._powered.HasPower)
                    {
                        return;
                    }

                    if (_playerBody != null)
                    {
                        this.SetUpInteractButtons();
                        this._interactable.BecomeActive(this._playerBody.gameObject);
                    }
                }
            }
        }

        private void DeactivateForActor(GameObject actor)
        {
            if (actor.CompareTag("Player"))
            {
                // Unset the prompt we set above
                if (!this._moving && _playerBody != null)
                {
                    this.CleanUpInteractable();
                    this._interactable.BecomeInactive(this._playerBody.gameObject);
                }

                _playerBody = null;
                _activated = false;
            }
        }

        private static string TranslateKey(string key)
        {
            var saveValue = SaveKeyLookup.IndexOf(key);
            if (saveValue >= 0)
                key = saveValue.ToString();
            return key;
        }

        public int SaveVersion => 2;

        public string Save()
        {
            var saveData = new List<string>(SaveKeyLookup.Count);
            Data.SaveUtils.AddValue(TranslateKey("name"), name, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("_moving"), _moving, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("_goalY"), _goalY, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("_activated"), _activated, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("_additionalSpeed"), _additionalSpeed, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("_movingUp"), _movingUp, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("InRange"), InRange, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("CurrentFloor"), CurrentFloor, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("_arrivalTrigger"), _arrivalTrigger, ref saveData);
            Data.SaveUtils.AddValue(TranslateKey("_departureTrigger"), _departureTrigger, ref saveData);

            return string.Join(",", saveData);
        }

        public void Restore(int version, string data)
        {
            Data.SaveUtils.ProcessSavedValues(data,
                key => Data.SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
                (key, value) =>
                {
                    switch (key)
                    {
                        case "name":
                            var nameParam = "";
                            Data.SaveUtils.ParseValue(ref nameParam, value);
                            name = nameParam;
                            break;
                        case "_moving":
                            Data.SaveUtils.ParseValue(ref _moving, value);
                            break;
                        case "_goalY":
                            Data.SaveUtils.ParseValue(ref _goalY, value);
                            break;
                        case "_activated":
                            Data.SaveUtils.ParseValue(ref _activated, value);
                            break;
                        case "_additionalSpeed":
                            Data.SaveUtils.ParseValue(ref _additionalSpeed, value);
                            break;
                        case "_movingUp":
                            Data.SaveUtils.ParseValue(ref _movingUp, value);
                            break;
                        case "InRange":
                            var inRangeParam = false;
                            Data.SaveUtils.ParseValue(ref inRangeParam, value);
                            InRange = inRangeParam;
                            break;
                        case "CurrentFloor":
                            var currentFloorParam = 0;
                            Data.SaveUtils.ParseValue(ref currentFloorParam, value);
                            CurrentFloor = currentFloorParam;
                            break;
                        case "_arrivalTrigger":
                            var arrivalTriggerParam = "";
                            Data.SaveUtils.ParseValue(ref arrivalTriggerParam, value);
                            _arrivalTrigger = arrivalTriggerParam;
                            break;
                        case "_departureTrigger":
                            var departureTriggerParam = "";
                            Data.SaveUtils.ParseValue(ref departureTriggerParam, value);
                            _departureTrigger = departureTriggerParam;
                            break;
                        default:
                            break;
                    }
                });

            // Back-compat
            if (version == 1)
            {
                _arrivalTrigger = null;
                _departureTrigger = null;
            }
        }

        public void PostRestore()
        {
        }

    }
}
