/*
 * Moves a "Camera Transform" found under the player's camera anchor, mostly in local space, once
 * PlayerReady has found it and the reticle. Each Update picks one mode in priority order: steering
 * a follow target, gliding back to the rest position after PanReset, horizontal look-ahead or
 * recentering, joystick panning, then mouse panning. Screen shake adds random offsets whose sum is
 * kept in _netShakeOffset and eased back to zero afterwards. In mouse mode UpdateCameraPosition
 * moves the reticle along with the camera, and DeltaMap is told which transform to follow whenever
 * the driven transform changes.
 */
using System.Collections;
using GallaLia.Core;
using UnityEngine;
using UnityEngine.U2D;

namespace GallaLia
{
    public class CameraBehavior : MonoBehaviour
    {
        /// <summary>
        /// Base pan speed in units per second. Look-ahead and reset scale it by
        /// _lookAheadSpeedScale and _resetSpeedScale, giving 9.6 and 7.2 with these defaults.
        /// </summary>
        [SerializeField] float _cameraSpeed = 12f;
        [SerializeField] float _lookAheadLimit = 4f;
        [SerializeField] float _lookAheadSpeedScale = 0.8f;
        [SerializeField] float _resetSpeedScale = 0.6f;

        [SerializeField] public bool LookAhead = true;

        /// <summary>
        /// Squared distance beyond which PanReset fades the screen out and jumps instead of
        /// gliding; 2000 is about 44.7 units.
        /// </summary>
        [SerializeField] public float _fadeReturnDistanceSq = 2000f;

        /// <summary>
        /// Seconds Update waits after the reticle is found before it moves the camera.
        /// </summary>
        float _cameraWorkCount = 1.5f;

        /// <summary>
        /// Sum of shake offsets still applied, so they can be removed gradually once shaking ends.
        /// </summary>
        Vector2 _netShakeOffset = Vector2.zero;

        Vector3 _playerVelocity = Vector3.zero;

        [System.NonSerialized]
        public bool PanEnabled;

        [System.NonSerialized]
        public bool PanReset;

        [System.NonSerialized]
        public bool IsMouseMove;

        Transform Center;

        [SerializeField] float _range;

        [SerializeField] Vector2 _maxRange;

        Transform _reticleT;
        Transform _playerT;
        Transform _cameraT;
        float _rangeSq;

        /// <summary>
        /// z is 1 so Scale changes only x and y.
        /// </summary>
        Vector3 _cameraSpeedScale;
        /// <summary>
        /// The camera's local position at PlayerReady; reset, look-ahead and recentering all
        /// measure from this rest point.
        /// </summary>
        Vector3 _originalLocalPosition;

        private void Awake()
        {
            _cameraSpeedScale = new Vector3(_cameraSpeed, _cameraSpeed, 1);
        }

        private void Start()
        {
            StartCoroutine(Setup());
        }

        IEnumerator Setup()
        {
            yield return new WaitUntil(() => AppManager.IsReady);
        }

        float ShakeAmount;
        float ShakeTimer;
        float ShakeInitialTimer;
        bool IsShaking;
        void Update()
        {
            // Nothing can move before PlayerReady has set the transforms.
            if (_reticleT == null)
                return;

            // Skip updating the camera for a short while after start
            if(_cameraWorkCount > 0)
            {
                _cameraWorkCount -= Time.deltaTime;
                return;
            }

            // While a target is followed, the transform moved is the target rather than _cameraT,
            // and DeltaMap follows the target instead.
            if (_followTarget != null)
            {
                if (!_isFollowTargetMoving)
                {
                    // different behavior if the follow target is moving or not

                    var posDiff = _fixedCameraTarget - _followTarget.position;
                    // A fixed target glides from where the camera was toward the target's original
                    // position at _cameraSpeed units per second. It never overshoots: when one
                    // frame's step is longer than the remaining gap, the gap itself is used.
                    if(posDiff.sqrMagnitude < Mathf.Epsilon)
                    {
                        _followTarget.position = _fixedCameraTarget;
                    }
                    else
                    {
                        var step = posDiff;
                        step.Normalize();
                        step.Scale(_cameraSpeedScale);
                        step.Scale(new Vector3(Time.deltaTime, Time.deltaTime, 1));

                        if (step.sqrMagnitude > posDiff.sqrMagnitude)
                            step = posDiff;

                        var targetPos = _followTarget.localPosition + step;

                        _followTarget.localPosition = targetPos;
                    }
                }
                else
                {
                    // A moving target is pulled in local space toward the camera's rest position,
                    // at 9.6 units per second with defaults, and the camera copies its local
                    // position.
                    var posDiff = _originalLocalPosition - _followTarget.localPosition;
                    var sqDist = posDiff.sqrMagnitude;

                    Vector3 targetPos;
                    if (sqDist < Mathf.Epsilon)
                    {
                        targetPos = _originalLocalPosition; // refix
                    }
                    else
                    {
                        var step = posDiff;
                        
                        step.Normalize();
                        step.Scale(_cameraSpeedScale * _lookAheadSpeedScale);
                        step.Scale(new Vector3(Time.deltaTime, Time.deltaTime, 1));

                        targetPos = _followTarget.localPosition + (step.sqrMagnitude > sqDist ? posDiff : step);

                        _followTarget.localPosition = targetPos;
                    }
                    UpdateCameraPosition(targetPos);
                }

                // shake offset
                if (ShakeTimer > 0 && ShakeAmount > 0.0f && IsShaking)
                {
                    // Shake strength fades linearly with the time left. Example: power 0.2 over 1
                    // second gives offsets up to 0.2 at the start and up to 0.1 halfway through.
                    var shakePos = ShakeTimer /ShakeInitialTimer;
                    
                    var offset = (ShakeAmount * (shakePos) * UnityEngine.Random.insideUnitCircle);
                    _netShakeOffset += offset;

                    _followTarget.position = (_followTarget.position + (Vector3)offset);

                    ShakeTimer -= Time.deltaTime;

                    // Setting PanReset here makes the camera glide back to rest once no target is
                    // being followed.
                    if (ShakeTimer <= 0)
                        PanReset = true;
                }

                //put back to 0
                if (ShakeTimer <= 0 && _netShakeOffset.sqrMagnitude > Mathf.Epsilon)
                {
                    // Lerp by deltaTime removes that fraction of the leftover offset each frame,
                    // about a sixtieth at 60 fps, so the return slows as it nears zero.
                    var nextOffset = Vector2.Lerp(_netShakeOffset, Vector2.zero, Time.deltaTime);
                    var offset = nextOffset - _netShakeOffset;

                    _netShakeOffset = nextOffset;
                    _followTarget.position = (_followTarget.position + (Vector3)offset);
                }
            }

            else if (PanReset)
            {
                // Glides _cameraT back toward its rest position at _resetSpeedScale times
                // _cameraSpeed, shortening the last step to the remaining gap.
                var posDiff = (Vector2)(_originalLocalPosition - _cameraT.localPosition);
                var sqDist = posDiff.sqrMagnitude;

                Vector3 targetPos;
                // The reset ends only within 0.1 units of the rest point with no fade in progress,
                // and it then also drops any leftover shake offset.
                if (!_cueJump && !_fadingOutBeforeJump && sqDist < 0.01f)
                {
                    targetPos = _originalLocalPosition;
                    PanReset = false;
                    _netShakeOffset = Vector2.zero;
                }
                else
                {
                    var step = _resetSpeedScale * Time.deltaTime * posDiff.normalized * (Vector2)_cameraSpeedScale;
                    if (step.sqrMagnitude > sqDist)
                        step = posDiff;
                    targetPos = _cameraT.localPosition + (Vector3)step;
                }

                // After a fade-out the position is clamped into _maxRange, which jumps the camera
                // close in while the screen is dark, and then the fade-in starts.
                if(_cueJump)
                {
                    _cueJump = false;
                    targetPos = ClampPosition(targetPos);
                    StartCoroutine(SceneManager.instance.FadeIn());
                }
                else 
                if(!_fadingOutBeforeJump && sqDist > _fadeReturnDistanceSq)
                {
                    // Too far to glide: the screen fades out once, with the flag preventing
                    // repeated fades, and the callback cues the jump for a later frame. The camera
                    // keeps stepping in the meantime.
                    _fadingOutBeforeJump = true;
                    StartCoroutine(SceneManager.instance.FadeOut(() => 
                    {
                        _fadingOutBeforeJump = false;
                        _cueJump = true;
                    }));
                }

                UpdateCameraPosition(targetPos);
            }
            else if(LookAhead || !PanEnabled)    
            {
                if(LookAhead)
                {
                    // Look-ahead depends on the player velocity passed in through SetVelocity.
                    var velocity = _playerVelocity;

                    // look ahead is used only in horizontal movement
                    velocity.y = 0;

                    if (velocity.sqrMagnitude > Mathf.Epsilon) // player is moving
                    {
                        _forceRecenter = false;

                        // The look-ahead direction comes from which side of the player the reticle
                        // is on, and its length from horizontal speed, capped at _lookAheadLimit.
                        // Example: speed 6 with the reticle to the right gives (4,0,0), while
                        // speed 2 gives (2,0,0).
                        var delta = _reticleT.position - _playerT.position;
                        
                        delta.y = 0;

                        // look ahead both by player's velocity and
                        // distance from cursor
                        if (delta.sqrMagnitude > Mathf.Epsilon) // just in case
                        {
                            delta.Normalize();
                            delta *= velocity.magnitude;
                            delta = Vector3.ClampMagnitude(delta, _lookAheadLimit); // look ahead limit
                        }

                        var targetPos = _originalLocalPosition + delta;

                        // The step compares the wanted offset with the camera's current offset
                        // from rest, so the camera neither overshoots nor jitters once it is in
                        // place.
                        var posDiff = _cameraT.localPosition - _originalLocalPosition;
                        var lookAheadDelta = delta - posDiff;

                        // step towards the target unless the look ahead differential is basically zero
                        if (lookAheadDelta.sqrMagnitude >= Mathf.Epsilon)
                        {
                            var step = lookAheadDelta;
                            
                            step.Normalize();
                            step.Scale(_cameraSpeedScale * _lookAheadSpeedScale);
                            step.Scale(new Vector3(Time.deltaTime, Time.deltaTime, 1));

                            // don't overshoot the desired position
                            if(step.sqrMagnitude > lookAheadDelta.sqrMagnitude)
                            {
                                targetPos = _cameraT.localPosition + lookAheadDelta;                            
                            }
                            else
                            {
                                targetPos = _cameraT.localPosition + step;
                            }
                        }

                        UpdateCameraPosition(targetPos);
                    }
                    else if(_forceRecenter)
                    {
                        // A standing player leaves the camera where it is unless ForceRecenter was
                        // called. The camera then steps back to the rest point, and the flag
                        // clears only when the player moves again.
                        var targetPos = _originalLocalPosition;

                        var posDiff = _cameraT.localPosition - _originalLocalPosition;
                        var lookAheadDelta = Vector3.zero - posDiff;

                        // step back unless the differential is basically zero
                        if (lookAheadDelta.sqrMagnitude >= Mathf.Epsilon)
                        {
                            var step = lookAheadDelta;
                            
                            step.Normalize();
                            step.Scale(_cameraSpeedScale * _lookAheadSpeedScale);
                            step.Scale(new Vector3(Time.deltaTime, Time.deltaTime, 1));

                            // don't overshoot the desired position
                            if(step.sqrMagnitude > lookAheadDelta.sqrMagnitude)
                            {
                                targetPos = _cameraT.localPosition + lookAheadDelta;                            
                            }
                            else
                            {
                                targetPos = _cameraT.localPosition + step;
                            }
                        }

                        UpdateCameraPosition(targetPos);
                    }
                }

                // This branch also runs when LookAhead is off and panning is disabled, in which
                // case the camera only shakes.
                if (ShakeTimer > 0 && ShakeAmount > 0.0f && IsShaking)
                {
                    var shakePos = ShakeTimer / ShakeInitialTimer;
                    
                    var offset = (ShakeAmount * shakePos *UnityEngine.Random.insideUnitCircle) ;
                    _netShakeOffset += offset;
                    _cameraT.localPosition += (Vector3) offset;

                    ShakeTimer -= Time.deltaTime;

                    if (ShakeTimer <= 0)
                        PanReset = true;
                }

                //put back to 0
                if (ShakeTimer <= 0 && _netShakeOffset.sqrMagnitude > 0.01f)
                {
                    // Leftover shake here is eased back only while it exceeds 0.1 units, a coarser
                    // cutoff than the one in the follow branch.
                    var nextOffset = Vector2.Lerp(_netShakeOffset, Vector2.zero, Time.deltaTime);
                    var offset = nextOffset - _netShakeOffset;

                    _netShakeOffset = nextOffset;
                    _cameraT.localPosition += (Vector3)offset;
                }
            }


            else if(!IsMouseMove)
            {
                // update the camera position when using the joystick
                var targetPos = _reticleT.localPosition;
                // Joystick panning moves the camera toward where the reticle sits in local space
                // at _cameraSpeed units per second, kept inside _maxRange.
                targetPos.Normalize();
                targetPos.Scale(_cameraSpeedScale);
                targetPos.Scale(new Vector3(Time.deltaTime, Time.deltaTime, 1));

                // cap the camera pos so that it doesn't go too far
                var endPos = ClampPosition(_cameraT.localPosition + targetPos);
                UpdateCameraPosition(endPos);
            }

            // following the mouse
            else
            {
                var toTarget = _reticleT.position - _cameraT.position;
                toTarget.z = 0;
                // Mouse panning starts only when the reticle is more than _range from the camera.
                // It then moves 12 times deltaTime units per frame with defaults, because the lerp
                // from zero yields the unit direction times deltaTime.
                if (toTarget.sqrMagnitude > _rangeSq)
                {
                    //determine direction
                    toTarget.Normalize();

                    //lerp from 0 to current distance
                    var panTarget = Vector3.Lerp(Vector3.zero, toTarget, Time.deltaTime);
                    panTarget.Scale(_cameraSpeedScale);

                    // handle rotation cases
                    panTarget.x *= Mathf.Sign(_playerT.lossyScale.x);
                    panTarget.y *= Mathf.Sign(_playerT.lossyScale.y);


                    var targetPos = _cameraT.localPosition + panTarget;
                    targetPos = ClampPosition(targetPos);

                    UpdateCameraPosition(targetPos);
                }
            }
        }

        /// <summary>
        /// Must run before the camera does anything. It finds "Reticle" and "Camera Transform"
        /// under the anchor, records the rest position and squared pan range, and points DeltaMap
        /// at the camera. Without a reticle it only logs an error, and Update stays idle.
        /// </summary>
        public void PlayerReady(Transform cameraAnchor)
        {
            var r = cameraAnchor.Find("Reticle")?.gameObject;
            if (r != null)
            {
                _reticleT = r.transform;
                _cameraT = cameraAnchor.Find("Camera Transform").transform;
                _originalLocalPosition = _cameraT.localPosition;
                _rangeSq = _range * _range;
                _playerT = GameplayManager.instance.Player.transform;

                GameplayManager.instance.DeltaMap.FollowObject(_cameraT);
            }
            else Debug.LogError("Camera failed to find reticle");
        }

        //function used to determine the max range of how far the
        //camera can pan
        Vector3 ClampPosition(Vector3 targetPos)
        {
            // Limits are in world units: local x times the camera's world scale, sign-flipped when
            // the player is mirrored, must stay within _maxRange.x. Example: scale 0.5, limit 3
            // and local x 10 give 5, so x becomes 3 / 0.5 = 6.
            if (Mathf.Abs(targetPos.x * _cameraT.lossyScale.x * Mathf.Sign(_playerT.lossyScale.x)) > _maxRange.x)
            {
                targetPos.x = Mathf.Sign(targetPos.x) * _maxRange.x / (_cameraT.lossyScale.x * Mathf.Sign(_playerT.lossyScale.x));
            }
            
            if (Mathf.Abs(targetPos.y * (_cameraT.lossyScale.y * Mathf.Sign(_playerT.lossyScale.y))) > _maxRange.y)
            {
                targetPos.y = Mathf.Sign(targetPos.y) * _maxRange.y / (_cameraT.lossyScale.y * Mathf.Sign(_playerT.lossyScale.y));
            }

            return targetPos;
        }

        /// <summary>
        /// In mouse mode the reticle moves by the same local delta as the camera, so it keeps its
        /// place relative to the view.
        /// </summary>
        void UpdateCameraPosition(Vector3 targetPos)
        {
            var delta = targetPos - _cameraT.localPosition;
            _cameraT.localPosition = targetPos;

            if (IsMouseMove)
            {
                _reticleT.localPosition += delta;
            }
        }

        void UpdateCameraPositionGlobal(Vector3 targetPos)
        {
            var delta = targetPos - _cameraT.position;
            _cameraT.position = targetPos;

            if (IsMouseMove)
            {
                _reticleT.position += delta;
            }
        }

        Transform _followTarget;
        Vector3 _fixedCameraTarget;
        bool _isFollowTargetMoving = false;
        bool _forceRecenter;

        /// <summary>
        /// The target is first moved onto the camera and its own position is remembered as the
        /// goal, so Update can glide it from the current view to that goal.
        /// </summary>
        public void FollowFixedTarget(Transform target)
        {
            if(target != null)
            {
                _fixedCameraTarget = target.position;
                _followTarget = target;
                _followTarget.position = _cameraT.position;
                _isFollowTargetMoving = false;

                GameplayManager.instance.DeltaMap.FollowObject(_followTarget);
            }
        }

        /// <summary>
        /// Ignores any transform other than the current target. It hands the view back to _cameraT
        /// at the target's position and sets PanReset so the camera glides home.
        /// </summary>
        public void StopFollowingFixedTarget(Transform target) // to unfix
        {
            if(_followTarget == target)
            {
                _cameraT.position = target.position;
                GameplayManager.instance.DeltaMap.FollowObject(_cameraT);
                _followTarget = null;

                PanReset = true;
            }
        }

        /// <summary>
        /// Same setup as FollowFixedTarget, but Update then pulls the target toward the camera's
        /// rest position rather than toward its remembered position.
        /// </summary>
        public void FollowMovingTarget(Transform target)
        {
            if (target != null)
            {
                _fixedCameraTarget = target.position;
                _followTarget = target;
                _followTarget.position = _cameraT.position;
                _isFollowTargetMoving = true;

                GameplayManager.instance.DeltaMap.FollowObject(_followTarget);
            }
        }

        public void StopFollowingMovingTarget(Transform target)
        {
            if (_followTarget == target)
            {
                _cameraT.position = target.position;
                GameplayManager.instance.DeltaMap.FollowObject(_cameraT);
                _followTarget = null;

                PanReset = true;
            }
        }

        public void SetVelocity(Vector3 velocity)
        {
            _playerVelocity = velocity;
        }

        /// <summary>
        /// Only takes effect in look-ahead mode while the player stands still.
        /// </summary>
        public void ForceRecenter()
        {
            _forceRecenter = true;
        }
        /// <summary>
        /// A new shake replaces any running one, and its fade restarts from full strength.
        /// </summary>
        public void CameraShake(float ShakePower, float ShakeDuration)
        {
            ShakeAmount = ShakePower;
            ShakeTimer = ShakeDuration;
            ShakeInitialTimer = ShakeDuration;

            IsShaking = true;
        }

        /// <summary>
        /// Outside game over the shake only pauses with its remaining time kept, so ResumeShaking
        /// can continue it; game over clears it.
        /// </summary>
        public void StopShaking(bool isGameOver = false)
        {
            if (!isGameOver)
            {
                PauseShaking();
                return;
            }

            ResetScreenShake();
        }

        void PauseShaking()
        {
            IsShaking = false;
        }

        public void ResumeShaking()
        {
            if (ShakeTimer > 0)
                IsShaking = true;
        }

        void ResetScreenShake()
        {
            ShakeTimer = 0;
            ShakeAmount = 0;
            IsShaking = false;
        }

        bool _fadingOutBeforeJump;
        bool _cueJump;
    }
}
