/*
 * Runs a three-phase boss as a state machine on top of an Enemy component. Unity's Update calls
 * Behave, which swaps one reusable state object for another from _behaviors: End on the old one,
 * then Begin on the new one, then Update, which returns the state for the next frame. RethinkState
 * picks the next attack from the phase, the last non-Rethink behavior, melee range and two energy
 * pools: _energy for the beam and _orbEnergy for orbs. Falling health moves the phase forward
 * through transition states that walk anchor groups and fire named triggers. Wake-up triggers and
 * animation callbacks from outside push the machine forward at set points.
 */
using System.Collections.Generic;
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.Events;
using GallaLia;
using GallaLia.Core;

namespace GallaLia {
    /// <summary>
    /// Awake also fetches Animator and Rigidbody2D with GetComponent, and every state uses them, so
    /// the object needs both even though only Enemy is required here.
    /// </summary>
    [RequireComponent(typeof(Enemy))]
    public class QueenBrain : MonoBehaviour {
        // common stuff
        [Space(10f)][Header("Unused")]
        [SerializeField] private int _maxSquishyEnemies = 0;
        [SerializeField] private int _minimumShotsPerAttack = 0;
        [SerializeField] private float _maxRecoverTime = 0;

        /// <summary>
        /// Each value except None keys one state object in _behaviors. None has no entry, so Behave
        /// and OnDeath check for it before calling Begin or End.
        /// </summary>
        private enum BehaviorState {
            None = 0,
            Rethink = 1,
            MoveToAnchor = 2,
            BeamAttack = 3,
            ScytheAttack = 4,
            OrbAttack = 5,
            MoveToBeamPosition = 6,
            PhaseTransition1 = 7,
            PhaseTransition2 = 8,
            Wait = 9
        }

        /// <summary>
        /// The phase only moves forward. CheckPhaseChange writes _nextPhaseState, and RethinkState
        /// copies it into _phaseState in the same call.
        /// </summary>
        private enum PhaseState {
            PhaseI = 0,
            PhaseII = 1,
            PhaseIII = 2
        }

        private enum AnimationParams {
            LSlash,
            RSlash,
            Forward,
            Backwards,
            BeamIntro,
            BeamChargeup,
            BeamshotEnd,
            Turn,
            CrownIntro,
            CrownLoop,
            Death,
            Damaged
        }

        private const float RETHINK_SEARCH_INTERVAL = 2f;
        private const float APPROACH_SEARCH_INTERVAL = 2f;
        private const int RaycastBufferSize = 5;

        [SerializeField] private Transform _healthMeter;
        [SerializeField] [Tooltip("Eye position used to test line-of-sight")] private Transform _eye;
        [SerializeField] [Tooltip("Barrel position for firing beam")] private Transform _beamSource;
        /// <summary>
        /// FireOrbs reads CurrentPattern.Patterns[i] for each source i, so every PhasePattern needs
        /// at least as many Patterns entries as there are sources. The built-in patterns have four
        /// each.
        /// </summary>
        [SerializeField] [Tooltip("Crown position for orbs")] private Transform[] _orbSource;
        /// <summary>
        /// Pool key passed to BulletPool.GetBullet for every orb that FireOrbs spawns.
        /// </summary>
        [SerializeField] [Tooltip("Orb projectile prefab name")] [Space(10f)][Header("Orbs")] private string _orbProjectileName = "Queen Bullet";
        /// <summary>
        /// One random entry plays per volley in which at least one source fired. An empty array
        /// gives silent volleys, but the array must not be null because its Length is read.
        /// </summary>
        [SerializeField] [Tooltip("Sound effect that plays when an orb fires")] [EventRef]
        private string[] _orbSoundEvents;
        /// <summary>
        /// Each OrbAttack entry spends 1. Every state built on MoveToAnchorBaseState refills it to
        /// this value in Begin, and the think methods require at least 1.0. With 5, up to five orb
        /// attacks can chain before a move refills it.
        /// </summary>
        [SerializeField] [Tooltip("Maximum orb energy")] private float _orbMaxEnergy = 5;
        /// <summary>
        /// Point 0 is read as the beam start and point 1 is written as the end, both in the line's
        /// local space. widthMultiplier is grown from 0 to the width found when the beam fires.
        /// </summary>
        [SerializeField][Space(10f)][Header("Beam")] private LineRenderer _beamLine;
        /// <summary>
        /// Impact effect. It is shown from the Extend to Expand change until Fire ends, and it is
        /// hidden again in End.
        /// </summary>
        [SerializeField] private GameObject _beamHit;
        [SerializeField] [Tooltip("Sound effect that plays when the beam fires")] [EventRef]
        private string _beamSoundEvent;
        [SerializeField] [Tooltip("Maximum total beam energy. Amount required for beam fire.")] private float _maxBeamEnergy = 5;
        [SerializeField] [Tooltip("Rate of energy recovery, per-second")] private float _recoveryRate = 0.5f;
        /// <summary>
        /// DamageBeamTarget adds this per second on the same target and gives the full amount at
        /// once on a new target. The hero then loses it in 0.5 steps.
        /// </summary>
        [SerializeField] [Tooltip("Beam damage per-second")] private float _beamDamage = 2;
        /// <summary>
        /// Extend and Expand each last this long. Begin also stores twice this value for ChargeUp,
        /// but ChargeUp only ends through AnimationCallback.
        /// </summary>
        [SerializeField] private float _beamChargeTime = 0.25f;
        [SerializeField] private float _beamEndTime = 0.25f;
        [SerializeField] private BeamSpec[] BeamSpecs = 
            new BeamSpec[] {
                new BeamSpec() {
                    StartAngle = -45,
                    EndAngle = 45,
                    Duration = 2
                },
                new BeamSpec() {
                    StartAngle = 45,
                    EndAngle = -45,
                    Duration = 2
                },
                new BeamSpec() {
                    StartAngle = -45,
                    EndAngle = -135,
                    Duration = 2
                },
                new BeamSpec() {
                    StartAngle = 45,
                    EndAngle = 135,
                    Duration = 2
                }};
        /// <summary>
        /// Scythe damage lands once per slash, half a second after it starts, and only if the hero
        /// is inside melee range at that moment.
        /// </summary>
        [SerializeField][Tooltip("Damage from scythe attacks")][Space(10f)][Header("Scythe")] private float _scytheDamage = 2;
        [SerializeField] [Tooltip("Sound effect that plays during a scythe attack")] [EventRef]
        private string[] _scytheSoundEvents;
        [SerializeField] [Tooltip("Drag applied to projectiles")] public float _projectileDrag = 0.01f;
        [SerializeField] [Range(1f, 5f)] [Space(10f)][Header("Movement")] private float _monsterSpeedMultiplier;
        [SerializeField] [Range(1f, 5f)] private float _monsterTurnInterval;
        /// <summary>
        /// Looped by PlayMovementSound while a movement-based state is active. At most one instance
        /// plays, tracked by _moveSoundEventIdx.
        /// </summary>
        [SerializeField] [EventRef] private string _movementSoundEvent;
        /// <summary>
        /// A fraction of _maxHealth. With 200 max health and 0.75, the next Rethink after health
        /// drops to 150 or below starts the move to phase II.
        /// </summary>
        [SerializeField] [Range(0, 1)][Space(10f)][Header("Phase 1")] private float _endPhase1HealthPercent = 0.75f;
        [SerializeField] private string _phase1EndTrigger = "END QUEEN PHASE 1";
        [SerializeField] [Tooltip("The trigger that will cause the queen to start attacking in Phase 1")] private string _wakeUpPhase1InputTrigger = "WAKE UP QUEEN PHASE 1";
        /// <summary>
        /// Anchor group names are matched against TargetAnchor.AnchorGroup under GameplayManager's
        /// WorldObjectContainer.
        /// </summary>
        [SerializeField] private string _phase1MovementAnchor = "Queen Anchor Phase 1";
        [SerializeField] [Range(0, 1)] [Header("Phase 2")] private float _endPhase2HealthPercent = 0.5f;
        [SerializeField] private string _phase2BeginTrigger = "BEGIN QUEEN PHASE 2";
        [SerializeField] private string _phase2EndTrigger = "END QUEEN PHASE 2";
        /// <summary>
        /// Each transition anchor group is walked in full, in the order GetComponentsInChildren
        /// returns it, before the transition moves on to the next group.
        /// </summary>
        [SerializeField] [Tooltip("At the beginning of transition to phase 2, the queen will move to the anchor before exiting the hangar")]
        private string _phase2TransitionBeginAnchor = "Queen Anchor Phase 1 End";
        [SerializeField] [Tooltip("When transitioning to phase 2, the queen will move to this anchor while outside the station")]
        private string _phase2TransitionsOutsideAnchor = "Queen Anchor Phase 2 Transition";
        [SerializeField] [Tooltip("When transitioning to phase 2, the queen will move to this anchor after re-entering the station")]
        private string _phase2StartAnchor = "Queen Anchor Phase 2 Start";
        [SerializeField] private string _phase2MovementAnchor = "Queen Anchor Phase 2";
        [SerializeField] private string _phase2BeamAnchor = "Queen Anchor Phase 2";
        [SerializeField] [Header("Phase 3")] private string _phase3BeginTrigger = "BEGIN QUEEN PHASE 3";
        [SerializeField] [Tooltip("The trigger that will cause the queen to start attacking in Phase 3")] private string _wakeUpPhase3InputTrigger = "WAKE UP QUEEN PHASE 3";
        [SerializeField] [Tooltip("At the beginning of transition to phase 3, the queen will move to the anchor before exiting the hangar")]
        private string _phase3TransitionBeginAnchor = "Queen Anchor Phase 2 End";
        [SerializeField] [Tooltip("When transitioning to phase 3, the queen will move to this anchor while outside the station")]
        private string _phase3TransitionsOutsideAnchor = "Queen Anchor Phase 3 Transition";
        [SerializeField] [Tooltip("When transitioning to phase 3, the queen will move to this anchor after re-entering the station")]
        private string _phase3StartAnchor = "Queen Anchor Phase 3 Start";
        [SerializeField] private string _phase3MovementAnchor = "Queen Anchor Phase 3";
        /// <summary>
        /// In phase III the beam meter does not refill over time. AdjustDamage adds the damage the
        /// queen takes, so with 10 she must take 10 points before moving to fire.
        /// </summary>
        [SerializeField] [Tooltip("Amount of beam energy needed to fire beam in phase 3.")] private float _phase3BeamEnergyRequired = 10;
        [SerializeField] [Tooltip("Default location from which the queen can fire her horizontal beam")] private string _phase3HorizontalBeamAnchor = "Queen Beam Anchor Phase 3";
        /// <summary>
        /// Both default specs hold a fixed angle (-90 or 90, a horizontal beam), fire for 3 seconds
        /// and name their own Anchor, which MoveToBeamPositionState uses in place of the phase
        /// default.
        /// </summary>
        [SerializeField] [Tooltip("Locations and specs for phase 3 beam attacks")]
        private BeamSpec[] Phase3BeamSpecs = new BeamSpec[] {
            new BeamSpec() {
                StartAngle = -90,
                EndAngle = -90,
                Duration = 3,
                Anchor = "Queen Beam Anchor Phase 3"
            },
            new BeamSpec() {
                StartAngle = 90,
                EndAngle = 90,
                Duration = 3,
                Anchor = "Queen Beam Anchor Phase 3"
            }
        };
        /// <summary>
        /// Fired from BeamAttackState.End after every phase III beam, together with the reset of
        /// _energy.
        /// </summary>
        [SerializeField] [Tooltip("Horizontal Beam Complete Trigger")] private string _phase3HorizontalBeamEndTrigger = "QUEEN BEAM FIRED";

        /// <summary>
        /// Only Type is read here. BasicPropertySetUp uses it to key _spawnTypes and to load the
        /// matching prefab.
        /// </summary>
        [Serializable]
        public class SpawnedChildSpec {
            public EnemyType Type;
            public string[] DropPrefabs;
            public Vector2 SpawnOffset;
            public float DropProbability = 1;
        }

        /// <summary>
        /// Duration is how long the Fire sub-state lasts, in seconds. Over that time
        /// UpdateBeamAngle moves the angle linearly from StartAngle to EndAngle. An empty Anchor
        /// means the phase default group is used.
        /// </summary>
        [Serializable]
        public class BeamSpec {
            public float StartAngle = -45;
            public float EndAngle = 45;
            public float Duration = 2.0f;
            public string Anchor = "";
        }

        /// <summary>
        /// Types must be unique. BasicPropertySetUp adds each one with Dictionary.Add, which throws
        /// on a duplicate key.
        /// </summary>
        [SerializeField]
        private SpawnedChildSpec[] _spawnChildren = new SpawnedChildSpec[0];
        public SpawnedChildSpec[] SpawnChildren => _spawnChildren;

        private Enemy _enemy;
        private Rigidbody2D _rbody;
        protected Animator _animator;
        private float _maxHealth;

        /// <summary>
        /// Starts false, so the object is taken to begin with a scale of (1,1,1). OrientShell only
        /// acts when the side actually changes.
        /// </summary>
        private bool _isFacingLeft;

        /// <summary>
        /// The last behavior before the current one, but Rethink is never stored here. Every think
        /// method reads it to decide what comes after the action that just finished.
        /// </summary>
        private BehaviorState _previousBehavior;
        private BehaviorState _currentBehavior;
        private BehaviorState _nextBehavior;
        /// <summary>
        /// _phaseState is what the states read. _nextPhaseState is the target set by SetPhaseState,
        /// and RethinkState copies it across at once.
        /// </summary>
        private PhaseState _phaseState;
        private PhaseState _nextPhaseState;
        /// <summary>
        /// Seconds since the current behavior began. Behave resets it on every swap.
        /// ScytheAttackState times its hit with it, and FireOrbs feeds it to the sine sweep.
        /// </summary>
        private float _behaviorTime;
        private Vector3 _approachTargetPosition;

        /// <summary>
        /// Beam energy, serialized so it can be watched in the inspector. Start sets it to
        /// _maxBeamEnergy, and every beam End sets it back to 0.
        /// </summary>
        [SerializeField]
        private float _energy = 0;
        private bool HasBeamCharge => _energy >= _maxBeamEnergy;
        /// <summary>
        /// Orb charges: spent one per OrbAttack and refilled by any movement-state Begin.
        /// </summary>
        private float _orbEnergy;

        private bool _isMoving;
        private bool _isMovingBackwards;
        /// <summary>
        /// -1 means no movement loop is playing. Otherwise it holds the handle from
        /// AudioManager.PlayLoopingSFX that StopMovementSound needs.
        /// </summary>
        private int _moveSoundEventIdx = -1;

        private Vector2 _lastKnownHeroPosition;
        public Vector2 LastKnownHeroPosition => _lastKnownHeroPosition;
        private Vector2 _mapScale;

        /// <summary>
        /// Update does nothing until LevelReady sets this.
        /// </summary>
        private bool _isLevelReady = false;

        // raycast stuff

        private readonly RaycastHit2D[] _raycastBuffer = new RaycastHit2D[RaycastBufferSize];

        private readonly Dictionary<EnemyType, SpawnedChildSpec> _spawnTypes = new Dictionary<EnemyType, SpawnedChildSpec>();
        /// <summary>
        /// Filled by the asset-load callback, so an entry may be missing until that load finishes.
        /// </summary>
        private Dictionary<EnemyType, GameObject> _spawnPrefabs = new Dictionary<EnemyType, GameObject>();

        #region BasicMethodSetting
        /// <summary>
        /// Called once from Start. It registers each child spec and asks AssetBundleManager to load
        /// its prefab.
        /// </summary>
        private void BasicPropertySetUp() {
            for (int i = 0; i < _spawnChildren.Length; ++i) {
                SpawnedChildSpec spec = _spawnChildren[i];
                // spec is declared inside the loop body, so each callback lambda captures its own
                // variable and stores the prefab under the right Type.
                _spawnTypes.Add(spec.Type, spec);

                EnemyTypeInfo info = EnemyTypeInfo.Enemies[spec.Type];
                AssetBundleManager.Instance.LoadPrefabAsset( info.AssetBundle
                                                           , AssetBundleManager.ENEMY_ASSET_ROOT + info.Prefab + ".prefab"
                                                           , (GameObject prefab) => _spawnPrefabs[spec.Type] = prefab);
            }
        }
        #endregion

        #region BehaviorState
        /// <summary>
        /// Each state has exactly one object, reused every time the state is entered. So fields
        /// such as _lastTargetOption, _currentBeamSpec and PatternIndex carry over from visit to
        /// visit and make the queen cycle anchors, beam specs and orb patterns.
        /// </summary>
        private readonly Dictionary<BehaviorState, IQueenBehaviorState> _behaviors = new Dictionary<BehaviorState, IQueenBehaviorState> {
            { BehaviorState.Rethink, new RethinkState() },
            { BehaviorState.MoveToAnchor, new MoveToAnchorState() },
            { BehaviorState.BeamAttack, new BeamAttackState() },
            { BehaviorState.OrbAttack, new OrbAttackState() },
            { BehaviorState.ScytheAttack, new ScytheAttackState() },
            { BehaviorState.MoveToBeamPosition, new MoveToBeamPositionState() },
            { BehaviorState.PhaseTransition1, new PhaseTransitionState1() },
            { BehaviorState.PhaseTransition2, new PhaseTransitionState2() },
            { BehaviorState.Wait, new WaitState() }
        };

        /// <summary>
        /// Begin receives the brain, Update returns the state for the next frame, and End releases
        /// it. AnimationCallback is forwarded from CombatAnimationCallback.
        /// </summary>
        private interface IQueenBehaviorState : IBehaviorState<QueenBrain, BehaviorState> {
            void AnimationCallback();
        }

        // the queen is waiting for her time to act. Used for phase transitions
        private class WaitState : IQueenBehaviorState {
            /// <summary>
            /// Update always returns Wait, so this state ends only when something writes the
            /// brain's behavior fields from outside. OnWakeUp does this by setting the current
            /// behavior to None.
            /// </summary>
            public QueenBrain Brain { get; private set; }

            public void Begin(QueenBrain brain) {
                Brain = brain;
            }

            public BehaviorState Update(float deltaTime) {
                return BehaviorState.Wait;
            }

            public void End() {
                Brain = null;
            }

            public void AnimationCallback() {
                // do nothing
            }
        }

        // the queen is considering her next step. Instantaneous
        private class RethinkState : IQueenBehaviorState {
            public QueenBrain Brain { get; private set; }

            public void Begin(QueenBrain brain) {
                Brain = brain;
            }

            /// <summary>
            /// The phase check runs first, so a health threshold beats any attack choice. Because
            /// the returned state becomes _nextBehavior and Behave swaps only on a change,
            /// returning Rethink keeps this state alive and runs the decision again each frame.
            /// </summary>
            public BehaviorState Update(float deltaTime) {
                if (CheckPhaseChange()) {
                    // CheckPhaseChange has just set _nextPhaseState, so this commits the new phase
                    // before the transition state's Begin reads it to pick its anchors.
                    Brain._phaseState = Brain._nextPhaseState;
                    switch (Brain._phaseState) {
                        case PhaseState.PhaseII:
                            return BehaviorState.PhaseTransition1;
                        case PhaseState.PhaseIII:
                            return BehaviorState.PhaseTransition2;
                    }
                }

                // Every phase case below overwrites this default.
                BehaviorState nextState = BehaviorState.MoveToAnchor;
                switch (Brain._phaseState) {
                    case PhaseState.PhaseI: {
                            nextState = ThinkPhase1();
                            break;
                        }
                    case PhaseState.PhaseII: {
                            nextState = ThinkPhase2();
                            break;
                        }
                    case PhaseState.PhaseIII: {
                            nextState = ThinkPhase3();
                            break;
                        }
                }

                return nextState;
            }

            // --------------------------------------------------------
            // All patterns go back to moving after firing
            // Phase 1: Orb move orb Orb move scythe orb repeat

            // Last state:
            //  - MoveToAnchor (Normal entry)
            //      - If close, Scythe
            //      - else orb
            // - Beam    (Can't happen)
            //      - If orbEnergy, orb
            //      - else move to anchor
            // - Orb
            //      - If close, melee
            //      - else move to anchor
            // - Scythe
            //      - if nextOrb, orb
            //      - elif close, melee
            //      - else move to anchor
            // - Rethink
            //      - move to anchor

            // Entry points
            //  - Scythe - from
            //  - Orb
            //  - Move to anchor

            private BehaviorState ThinkPhase1() {
                // Both values are squared distances, so no square root is needed.
                bool closeToPlayer = Brain._enemy.RangeToPlayerSq < Brain._enemy.MeleeRangeSq;
                switch (Brain._previousBehavior) {
                    case BehaviorState.MoveToAnchor: {
                            if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            else if (Brain._orbEnergy >= 1.0f) {
                                return BehaviorState.OrbAttack;
                            }
                            break;
                        }
                    case BehaviorState.BeamAttack: {
                            if (Brain._orbEnergy < 1.0f) {
                                return BehaviorState.MoveToAnchor;
                            }
                            return BehaviorState.OrbAttack;
                        }
                    case BehaviorState.OrbAttack: {
                            if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            return BehaviorState.MoveToAnchor;
                        }
                    case BehaviorState.ScytheAttack: {
                            if (Brain._orbEnergy >= 1.0f) {
                                return BehaviorState.OrbAttack;
                            }
                            else if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            return BehaviorState.MoveToAnchor;
                        }
                    // After the queen idles in Wait (Start begins in Wait), this keeps her in
                    // Rethink each frame until OnWakeUp clears the previous behavior to None. The
                    // None case below then sends her moving.
                    case BehaviorState.Wait: {
                            return BehaviorState.Rethink;
                        }
                    case BehaviorState.None:
                    case BehaviorState.PhaseTransition1:
                    case BehaviorState.PhaseTransition2: {
                            return BehaviorState.MoveToAnchor;
                        }
                }

                // Reached when the previous behavior is MoveToBeamPosition, or MoveToAnchor with
                // no orb energy and no hero in range. Returning Rethink means the same choice is
                // made again next frame.
                return BehaviorState.Rethink;
            }

            // Phase 2: orb move orb beam move scythe orb repeat

            // Last state:
            //  - MoveToAnchor
            //      - If close, scythe
            //      - elif beamEnergy, beam
            //      - elif orbEnergy, orb
            //      - else move to anchor? Probably won't happen
            //  - Beam
            //      - If close, melee
            //      - elif orbEnergy, orb
            //      - else move to anchor
            //  - Orb
            //      - If close, melee
            //      - elif beamEnergy, moveToBeamAnchor
            //      - else move to anchor
            //  - Scythe (NextAttack = NoScythe)
            //      - If beamEnergy, moveToBeam
            //      - elif orbEnergy, orb
            //      - elif close, melee
            //      - else movetoAnchor
            //  - Rethink
            //      - movetoanchor

            private BehaviorState ThinkPhase2() {
                // Unlike phase I, any case not handled here, including None, Wait and both
                // transitions, falls through to MoveToAnchor at the end.
                var closeToPlayer = Brain._enemy.RangeToPlayerSq < Brain._enemy.MeleeRangeSq;

                switch (Brain._previousBehavior) {
                    case BehaviorState.MoveToAnchor: {
                            if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            else if (Brain.HasBeamCharge) {
                                return BehaviorState.BeamAttack;
                            }
                            else if (Brain._orbEnergy >= 1.0f) {
                                return BehaviorState.OrbAttack;
                            }
                            break;
                        }
                    // Entered only when a beam was chosen, so the beam always fires once the queen
                    // reaches the beam anchor.
                    case BehaviorState.MoveToBeamPosition: {
                            return BehaviorState.BeamAttack;
                        }
                    case BehaviorState.BeamAttack: {
                            if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            if (Brain._orbEnergy >= 1.0f) {
                                return BehaviorState.OrbAttack;
                            }
                            break;
                        }
                    case BehaviorState.OrbAttack: {
                            if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            if (Brain.HasBeamCharge) {
                                return BehaviorState.MoveToBeamPosition;
                            }
                            break;
                        }
                    case BehaviorState.ScytheAttack: {
                            if (Brain.HasBeamCharge) {
                                return BehaviorState.MoveToBeamPosition;
                            }
                            else if (Brain._orbEnergy >= 1.0f) {
                                return BehaviorState.OrbAttack;
                            }
                            else if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            break;
                        }
                }

                return BehaviorState.MoveToAnchor;
            }

            // Phase 3: orb orb scythe move beam move scythe orb

            // Last state:
            //  - MoveToAnchor (Normal entry)
            //      - If close, scythe
            //      - elif beamEnergy, movetobeam
            //      - elif orbEnergy, orb
            //      - else rethink? Probably won't happen
            //  - Beam
            //      - If beamEnergy, moveToBeam
            //      - If close, scythe
            //      - else movetoanchor
            //  - Orb
            //      - If close, scythe
            //      - Elif beamEnergy, moveToBeam
            //      - else move to anchor
            //  - Scythe (NextAttack = NoScythe)
            //      - If beamEnergy, moveToBeam
            //      - elif orbEnergy, orb
            //      - elif close, melee
            //      - else movetoAnchor
            //  - Rethink
            //      - move to anchor
            private BehaviorState ThinkPhase3() {
                // Uses _phase3BeamEnergyRequired in place of HasBeamCharge, because phase III
                // energy comes from damage taken, not from time.
                var closeToPlayer = Brain._enemy.RangeToPlayerSq < Brain._enemy.MeleeRangeSq;
                switch (Brain._previousBehavior) {
                    case BehaviorState.MoveToAnchor: {
                            if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            else if (Brain._energy >= Brain._phase3BeamEnergyRequired) {
                                return BehaviorState.MoveToBeamPosition;
                            }
                            else if (Brain._orbEnergy >= 1.0f) {
                                return BehaviorState.OrbAttack;
                            }
                            break;
                        }
                    case BehaviorState.MoveToBeamPosition: {
                            return BehaviorState.BeamAttack;
                        }
                    case BehaviorState.BeamAttack: {
                            // A lower bar for chaining beams. With 10 required, 4.99 energy is
                            // enough to move to another beam position.
                            if (Brain._energy >= 0.499f * Brain._phase3BeamEnergyRequired) {
                                return BehaviorState.MoveToBeamPosition;
                            }
                            else if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            return BehaviorState.MoveToAnchor;
                        }
                    case BehaviorState.OrbAttack: {
                            if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            else if (Brain._energy >= Brain._phase3BeamEnergyRequired) {
                                return BehaviorState.MoveToBeamPosition;
                            }
                            return BehaviorState.MoveToAnchor;
                        }
                    case BehaviorState.ScytheAttack: {
                            if (Brain._energy >= Brain._phase3BeamEnergyRequired) {
                                return BehaviorState.MoveToBeamPosition;
                            }
                            else if (Brain._orbEnergy >= 1.0f) {
                                return BehaviorState.OrbAttack;
                            }
                            else if (closeToPlayer) {
                                return BehaviorState.ScytheAttack;
                            }
                            break;
                        }
                    case BehaviorState.Wait: {
                            return BehaviorState.Rethink;
                        }
                }

                return BehaviorState.MoveToAnchor;
            }


            /// <summary>
            /// At most one phase step per call. A hit that drops health below both thresholds moves
            /// to phase II first, and phase III waits for a later Rethink after the first
            /// transition. _maxHealth is the value captured in Start.
            /// </summary>
            private bool CheckPhaseChange() {
                switch (Brain._phaseState) {
                    case PhaseState.PhaseI: {
                            if (Brain._enemy.CurrentHealth <= Brain._maxHealth * Brain._endPhase1HealthPercent) {
                                Brain.SetPhaseState(PhaseState.PhaseII);
                                return true;
                            }
                            break;
                        }
                    case PhaseState.PhaseII: {
                            if (Brain._enemy.CurrentHealth <= Brain._maxHealth * Brain._endPhase2HealthPercent) {
                                Brain.SetPhaseState(PhaseState.PhaseIII);
                                return true;
                            }
                            break;
                        }
                    case PhaseState.PhaseIII: {
                            break;
                        }
                }

                return false;
            }

            public void End() {
                Brain = null;
            }

            public void AnimationCallback() {
                // do nothing
            }
        }

        /// <summary>
        /// Shared movement logic for every state that travels to a named anchor group. A subclass
        /// sets State and _anchorGroupName before calling Begin. Update steers toward one anchor
        /// and returns Rethink on arrival or when blocked, and a subclass may pick a further
        /// anchor.
        /// </summary>
        private class MoveToAnchorBaseState : IQueenBehaviorState {
            public QueenBrain Brain { get; private set; }
            protected BehaviorState State { get; set; }

            protected Vector3 _targetPos;
            /// <summary>
            /// Anchor positions cached when the group was scanned. They are scanned again only when
            /// _lastTargetOption is -1 or the list is empty, so anchors moved later are not seen
            /// until a rescan.
            /// </summary>
            protected List<Vector3> _targetOptions = new List<Vector3>();
            /// <summary>
            /// Index of the anchor picked last. -1 forces a rescan, and the next pick is then index
            /// 0.
            /// </summary>
            protected int _lastTargetOption = -1;
            protected string _anchorGroupName;
            protected int _blockedMovementCount = 0;
            /// <summary>
            /// Squared distance seen on the previous frame. It starts at infinity so the first
            /// frame can never look like moving away.
            /// </summary>
            float _lastDistToTargetSq;

            /// <summary>
            /// Cycles through the group. With three anchors, successive calls pick 0, 1, 2, 0. If
            /// the group is empty, the target becomes the queen's own position, so the next move
            /// with a nonzero step counts as arrived at once.
            /// </summary>
            protected virtual void SelectTargetPos() {
                _targetPos = Brain.transform.position;
                // Reset and rescan together, so an index cached for one group is never used
                // against another group's list.
                if(_lastTargetOption == -1 || _targetOptions.Count == 0) {
                    _lastTargetOption = -1;
                    var options = GameplayManager.instance.WorldObjectContainer.GetComponentsInChildren<TargetAnchor>();
                    _targetOptions.Clear();
                    for(int i = 0; i < options.Length; ++i) {
                        if(options[i].AnchorGroup == _anchorGroupName) {
                            Vector3 p = options[i].transform.position;
                            _targetOptions.Add(p);
                        }
                    }
                }

                if (_targetOptions.Count > 0) {
                    _lastTargetOption++;
                    if (_lastTargetOption >= _targetOptions.Count) {
                        _lastTargetOption = 0;
                    }
                    _targetPos = _targetOptions[_lastTargetOption];
                    _lastDistToTargetSq = float.PositiveInfinity;
                }
                else {
                    Debug.LogErrorFormat("Failed to find anchor position for target {0}", _anchorGroupName);
                    _targetPos = Brain.transform.position;
                }
            }

            /// <summary>
            /// Refills orb energy and frees X/Y movement. End freezes position again, so the queen
            /// only moves physically inside these states and during the phase III beam.
            /// </summary>
            public virtual void Begin(QueenBrain brain) {
                Brain = brain;
                SelectTargetPos();
                _lastDistToTargetSq = float.PositiveInfinity;
                _blockedMovementCount = 0;
                Brain._orbEnergy = Brain._orbMaxEnergy;
                Brain._rbody.constraints &= ~(RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezePositionY);
                Brain.PlayMovementSound();
            }

            /// <summary>
            /// Each frame's step is MonsterSpeed times deltaTime. On the first frame after a swap,
            /// Behave passes 0, so no move is made and only the distance baseline is set.
            /// </summary>
            public virtual BehaviorState Update(float deltaTime) {
                Vector2 vectorToTarget = _targetPos - Brain.transform.position;
                float moveDist = (deltaTime * Brain._enemy.MonsterSpeed);

                float lastDistSq = _lastDistToTargetSq;
                float distSq = vectorToTarget.SqrMagnitude();
                _lastDistToTargetSq = distSq;
                
                // Arrival means the target is within one frame's step, or the distance grew since
                // last frame (overshot or pushed away). With speed 10 and deltaTime 0.02 the step
                // is 0.2, so the queen arrives within 0.2 units (0.04 squared).
                if (vectorToTarget.sqrMagnitude < (moveDist * moveDist) || 
                    (distSq > lastDistSq)) {
                    Brain._enemy.MoveInDirection(vectorToTarget.x, vectorToTarget.y, 1);
                    return BehaviorState.Rethink;
                }
                else if( Mathf.Abs(distSq - lastDistSq) < Mathf.Epsilon ) {
                    ++_blockedMovementCount;

                    if(moveDist > Mathf.Epsilon) {
                        vectorToTarget.Normalize();
                        // After normalizing, components below 0.1 are zeroed and not renormalized.
                        // For example, (0.05, 0.9987) becomes (0, 0.9987), so a nearly vertical
                        // path moves purely vertically.
                        if(Mathf.Abs(vectorToTarget.x) < 0.1f) {
                            vectorToTarget.x = 0.0f;
                        }
                        if(Mathf.Abs(vectorToTarget.y) < 0.1f) {
                            vectorToTarget.y = 0.0f;
                        }
                        Brain._enemy.MoveInDirection(vectorToTarget.x, vectorToTarget.y, 1);
                    }

                    if(_blockedMovementCount > 5) {
                        Debug.LogWarningFormat("{0}: Movement from {1} to {2} blocked [last dist={3} new dist={4}] - rethinking", Brain.name, Brain.transform.position, _targetPos, lastDistSq, distSq );
                        return BehaviorState.Rethink;
                    }
                }
                else {
                    _blockedMovementCount = 0;
                }

                if (moveDist > Mathf.Epsilon) {
                    vectorToTarget.Normalize();
                    if (Mathf.Abs(vectorToTarget.x) < 0.1f) {
                        vectorToTarget.x = 0;
                    }
                    if (Mathf.Abs(vectorToTarget.y) < 0.1f) {
                        vectorToTarget.y = 0;
                    }
                    Brain._enemy.MoveInDirection(vectorToTarget.x, vectorToTarget.y, 1);
                }

                // State lets one base class report MoveToAnchor, MoveToBeamPosition or a
                // transition, as the subclass chose.
                return State;
            }

            /// <summary>
            /// Brain is cleared last because the lines before it need it. No state may use Brain
            /// after its End.
            /// </summary>
            public virtual void End() {
                Brain._enemy.Stop();
                Brain._rbody.constraints |= RigidbodyConstraints2D.FreezePosition;
                Brain.StopMovementSound();
                Brain = null;
            }

            public void AnimationCallback() {
                // do nothing
            }
        }

        private class MoveToAnchorState : MoveToAnchorBaseState {
            /// <summary>
            /// These persist across visits, so moves within one phase continue the anchor cycle and
            /// a phase change restarts it.
            /// </summary>
            PhaseState _lastPhase = PhaseState.PhaseI;
            bool _isScytheAttackLeft = false;
            float _scytheAttackCooldown = 0;
            float _scytheAttackHitTime = 0;
            // find anchor. Scythe if in range
            public override void Begin(QueenBrain brain) {
                // _anchorGroupName must be set before base.Begin, because SelectTargetPos rescans
                // using it.
                State = BehaviorState.MoveToAnchor;

                switch(brain._phaseState) {
                    case PhaseState.PhaseI: {
                            _anchorGroupName = brain._phase1MovementAnchor;
                            break;
                        }
                    case PhaseState.PhaseII: {
                            _anchorGroupName = brain._phase2MovementAnchor;
                            break;
                        }
                    case PhaseState.PhaseIII: {
                            _anchorGroupName = brain._phase3MovementAnchor;
                            break;
                        }
                }

                if (_lastPhase != brain._phaseState || _lastTargetOption == -1 || _targetOptions.Count == 0) {
                    _lastTargetOption = -1;
                    _lastPhase = brain._phaseState;
                }

                base.Begin(brain);
                // Clearing the cooldown lets a slash start on the first Update if the hero is
                // already in melee range.
                _scytheAttackCooldown = 0;
            }

            /// <summary>
            /// Slashes while moving: a trigger starts one, the hit is checked 0.5 seconds later,
            /// and a 1.5 second cooldown means a new slash can never start while a hit is still
            /// pending.
            /// </summary>
            public override BehaviorState Update(float deltaTime) {
                if (_scytheAttackCooldown > 0) {
                    _scytheAttackCooldown -= deltaTime;
                }
                if (_scytheAttackHitTime > 0) {
                    _scytheAttackHitTime -= deltaTime;
                    if(_scytheAttackHitTime <= 0) {
                        // Damage only lands if the hero is still within melee range when the 0.5
                        // second timer runs out.
                        if (Brain._enemy.RangeToPlayerSq < Brain._enemy.MeleeRangeSq) {
                            GameplayManager.instance.PlayerReceivesDamage(Brain._scytheDamage, false, Brain.transform.position, DamageType.Melee);
                        }
                        Brain._animator.ResetTrigger(_isScytheAttackLeft ? "L Slash" : "R Slash");
                        // The base result is dropped, so a move cannot end on the frame the slash
                        // hit is resolved.
                        base.Update(deltaTime);
                        return State;
                    }
                }

                if (Brain._enemy.RangeToPlayerSq < Brain._enemy.MeleeRangeSq && _scytheAttackCooldown <= 0 ) {
                    // A positive x toward the hero picks "L Slash" and anything else "R Slash".
                    // Reset later uses the same flag, so the same trigger is cleared.
                    _isScytheAttackLeft = Brain._enemy.VecToHero.x > 0;
                    Brain._animator.SetTrigger(_isScytheAttackLeft ? "L Slash" : "R Slash");
                    _scytheAttackCooldown = 1.5f;
                    _scytheAttackHitTime = 0.5f;
                }

                return base.Update(deltaTime);
            }
        }

        private class MoveToBeamPositionState : MoveToAnchorBaseState {
            PhaseState _lastPhase = PhaseState.PhaseI;
            bool _isScytheAttackLeft = false;
            float _scytheAttackCooldown = 0;
            float _scytheAttackHitTime = 0;
            // find anchor. Scythe if in range
            public override void Begin(QueenBrain brain) {
                // Works like MoveToAnchorState but takes its group from the beam spec that
                // BeamAttackState will use next, so the queen fires from the position that spec
                // asks for.
                State = BehaviorState.MoveToBeamPosition;

                // Asks the single BeamAttackState object which spec comes next, using the same +1
                // and modulo step its Begin will apply.
                var beamAttackState = (BeamAttackState)brain._behaviors[BehaviorState.BeamAttack];
                var beamAnchorName = beamAttackState.GetNextStateAnchorGroup(brain);

                // A different group makes the cached anchors useless, so the cycle restarts.
                if (_anchorGroupName != beamAnchorName ) {
                    _lastTargetOption = -1;
                    _anchorGroupName = beamAnchorName;
                }

                if (_lastPhase != brain._phaseState || _lastTargetOption == -1 || _targetOptions.Count == 0) {
                    _lastTargetOption = -1;
                    _lastPhase = brain._phaseState;
                }

                base.Begin(brain);
                _scytheAttackCooldown = 0;
            }

            public override BehaviorState Update(float deltaTime) {
                if (_scytheAttackCooldown > 0) {
                    _scytheAttackCooldown -= deltaTime;
                }
                if (_scytheAttackHitTime > 0) {
                    _scytheAttackHitTime -= deltaTime;
                    if (_scytheAttackHitTime <= 0) {
                        if (Brain._enemy.RangeToPlayerSq < Brain._enemy.MeleeRangeSq) {
                            GameplayManager.instance.PlayerReceivesDamage(Brain._scytheDamage, false, Brain.transform.position, DamageType.Melee);
                        }
                        Brain._animator.ResetTrigger(_isScytheAttackLeft ? "L Slash" : "R Slash");
                        base.Update(deltaTime);
                        return State;
                    }
                }

                if (Brain._enemy.RangeToPlayerSq < Brain._enemy.MeleeRangeSq && _scytheAttackCooldown <= 0) {
                    _isScytheAttackLeft = Brain._enemy.VecToHero.x > 0;
                    Brain._animator.SetTrigger(_isScytheAttackLeft ? "L Slash" : "R Slash");
                    _scytheAttackCooldown = 1.5f;
                    _scytheAttackHitTime = 0.5f;
                }

                return base.Update(deltaTime);
            }
        }

        /// <summary>
        /// Sub-states run ChargeUp, then Extend, Expand, Fire and Ending. ChargeUp has no timed
        /// exit and waits for AnimationCallback, which starts Extend and calls FireBeam. The later
        /// steps follow _stateTimeRemaining. Phase III also drags the queen downward while firing.
        /// </summary>
        private class BeamAttackState : IQueenBehaviorState {
            private enum BeamState {
                ChargeUp,
                Extend,
                Expand,
                Fire,
                Ending
            }

            /// <summary>
            /// One slot, so only the first hit the raycast reports is used.
            /// </summary>
            private RaycastHit2D[] _rayResults = new RaycastHit2D[1];
            /// <summary>
            /// A beam that misses ends this many units along its direction.
            /// </summary>
            private const float MAX_RANGE = 80.0f;
            private BeamState _currentState;
            private float _stateTimeRemaining;
            /// <summary>
            /// Starts at -1 so the first Begin picks spec 0.
            /// </summary>
            int _currentBeamSpec = -1;
            Vector3 _beamStartPos = Vector3.zero;
            Vector3 _beamEndPos = Vector3.zero;
            GameObject _lastBeamTarget;
            GameObject _beamHitTarget;
            Vector2 _beamHitPoint;
            float _accumulatedDamage;
            float _currentBeamAngle;
            float _beamElapsed;
            BeamSpec _spec;
            float _beamMaxWidth;
            int _soundEvent = -1;

            Vector3 _targetPos = Vector3.zero; // only for phase3
            float _lastDistToTargetSq = float.PositiveInfinity;

            public QueenBrain Brain { get; private set; }

            /// <summary>
            /// The spec index moves forward before the modulo by the current phase's array. After
            /// three phase II beams the index is 2, so the first phase III beam takes 3 % 2 = 1.
            /// </summary>
            public void Begin(QueenBrain brain) {
                Brain = brain;
                Brain._animator.SetBool("Beam Charge up", true);
                if (!string.IsNullOrEmpty(Brain._beamSoundEvent)) {
                    _soundEvent = AudioManager.PlayLoopingSFX(Brain._beamSoundEvent, Brain.gameObject);
                }
                Brain._animator.SetBool("Idle", false);

                _currentState = BeamState.ChargeUp;
                _stateTimeRemaining = Brain._beamChargeTime * 2;
                _currentBeamSpec = _currentBeamSpec + 1;
                if (Brain._phaseState != PhaseState.PhaseIII) {
                    _currentBeamSpec = _currentBeamSpec % Brain.BeamSpecs.Length;
                    _spec = Brain.BeamSpecs[_currentBeamSpec];
                }
                else {
                    _currentBeamSpec = _currentBeamSpec % Brain.Phase3BeamSpecs.Length;
                    _spec = Brain.Phase3BeamSpecs[_currentBeamSpec];
                }
                _beamElapsed = 0.0f;

                // The phase III target sits 15 units straight below where the beam starts, and
                // Move pushes toward it only during Fire.
                if (Brain._phaseState == PhaseState.PhaseIII) {
                    _targetPos = Brain.transform.position + new Vector3(0, -15, 0);
                    _lastDistToTargetSq = float.PositiveInfinity;
                }
            }

            public BehaviorState Update(float deltaTime) {
                _stateTimeRemaining -= deltaTime;
                BehaviorState nextState = BehaviorState.BeamAttack;
                if (_stateTimeRemaining <= 0) {
                    // update to new state
                    switch (_currentState) {
                        // The timer has no effect here. ChargeUp leaves only through
                        // AnimationCallback.
                        case BeamState.ChargeUp: {
                                break;
                            }
                        // Shows the impact effect at the point FireBeam found. A zero normal makes
                        // UpdateBeamHit point it back toward the beam origin.
                        case BeamState.Extend: {
                                _currentState = BeamState.Expand;
                                _stateTimeRemaining = Brain._beamChargeTime;
                                _beamElapsed = 0;

                                Brain._animator.SetBool("Beam Charge up", false);
                                Brain._beamHit.SetActive(true);
                                UpdateBeamHit(_beamHitPoint, Vector3.zero);
                                break;
                            }
                        // Fire lasts the spec's Duration, and _beamElapsed restarts so the sweep
                        // begins at StartAngle.
                        case BeamState.Expand: {
                                // fire the beam
                                _currentState = BeamState.Fire;
                                _beamElapsed = 0;
                                _stateTimeRemaining = _spec.Duration;

                                break;
                            }
                        // Stops damage and the impact effect. The line itself stays visible until
                        // End.
                        case BeamState.Fire: {
                                // turn off the beam
                                _currentState = BeamState.Ending;
                                Brain._animator.SetTrigger("Beamshot End");
                                Brain._animator.ResetTrigger("Beam Intro");

                                _stateTimeRemaining = Brain._beamEndTime;
                                Brain._beamHit.SetActive(false);
                                break;
                            }
                        case BeamState.Ending: {
                                Brain._animator.ResetTrigger("Beamshot End");
                                nextState = (Brain._phaseState == PhaseState.PhaseIII ? BehaviorState.Wait : BehaviorState.Rethink);
                                break;
                            }
                    }
                    return nextState;
                }

                // execute state behavior
                switch (_currentState) {
                    // Each frame this casts the ray at the current angle, damages whatever it hits
                    // and, in phase III, moves the queen.
                    case BeamState.Fire: {
                            UpdateBeamAngle(deltaTime);
                            DamageBeamTarget(deltaTime);
                            Move(deltaTime);
                            break;
                        }
                    // Slides point 1 from the start to the first hit found by FireBeam.
                    // Vector3.Lerp clamps t, so the point stays at the end once _beamChargeTime
                    // has passed.
                    case BeamState.Extend: {
                            _beamElapsed += deltaTime;
                            var pos = Vector3.Lerp(_beamStartPos, _beamEndPos, _beamElapsed / Brain._beamChargeTime);
                            Brain._beamLine.SetPosition(1, pos);
                            break;
                        }
                    // The width grows from 0 to the stored maximum. Damage already applies, using
                    // the target found by FireBeam, since no new raycast runs here.
                    case BeamState.Expand: {
                            _beamElapsed += deltaTime;
                            Brain._beamLine.widthMultiplier = Mathf.Lerp(0, _beamMaxWidth, Mathf.Clamp(_beamElapsed / Brain._beamChargeTime, 0.0f, 1.0f));
                            DamageBeamTarget(deltaTime);
                            break;
                        }
                }

                return nextState;
            }

            /// <summary>
            /// Restoring the width keeps FireBeam's next read of widthMultiplier at the full width.
            /// End runs on every exit, including death, so the line, the effect and the loop sound
            /// are always shut off.
            /// </summary>
            public void End() {
                Brain._beamLine.widthMultiplier = _beamMaxWidth;
                Brain._beamLine.enabled = false;
                Brain._animator.SetBool("Idle", true);
                Brain._beamHit.SetActive(false);
                if (_soundEvent != -1) {
                    AudioManager.StopLoopingSFX(Brain._beamSoundEvent, _soundEvent);
                    _soundEvent = -1;
                }

                // Both branches empty the meter. Phase III also fires the horizontal-beam trigger.
                if (Brain._phaseState == PhaseState.PhaseIII) {
                    // consume beam charge and instead throw trigger to handle horizontal beam
                    Brain._energy = 0;
                    TriggerSystem.instance.Trigger(Brain.gameObject, Brain.gameObject, Brain._phase3HorizontalBeamEndTrigger);
                }
                else {
                    Brain._energy = 0;
                }
                Brain = null;
            }

            /// <summary>
            /// Returns the spec's own Anchor if it has one, otherwise the phase default. Both
            /// default phase III specs name an anchor.
            /// </summary>
            public string GetNextStateAnchorGroup(QueenBrain brain) {
                var newBeamSpec = _currentBeamSpec + 1;
                BeamSpec spec = null;
                string anchorGroupName = "";
                if (brain._phaseState != PhaseState.PhaseIII) {
                    newBeamSpec = newBeamSpec % brain.BeamSpecs.Length;
                    spec = brain.BeamSpecs[newBeamSpec];
                    anchorGroupName = brain._phase2BeamAnchor;
                }
                else {
                    newBeamSpec = newBeamSpec % brain.Phase3BeamSpecs.Length;
                    spec = brain.Phase3BeamSpecs[newBeamSpec];
                    anchorGroupName = brain._phase3HorizontalBeamAnchor;
                }

                if (spec != null && !string.IsNullOrEmpty(spec.Anchor)) {
                    return spec.Anchor;
                }

                return anchorGroupName;
            }

            /// <summary>
            /// Positions at _beamHitPoint. Every caller passes that same point. LookRotation with
            /// forward as the view axis turns the effect's up axis toward the normal.
            /// </summary>
            private void UpdateBeamHit(Vector3 hitPoint, Vector3 hitNormal) {
                if (Brain._beamHit.activeSelf) {
                    Brain._beamHit.transform.position = _beamHitPoint;
                    if (hitNormal == Vector3.zero) {
                        hitNormal = Brain._beamLine.transform.position - hitPoint;
                    }
                    Brain._beamHit.transform.rotation = Quaternion.LookRotation(Vector3.forward, hitNormal);
                }
            }

            /// <summary>
            /// The angle uses _beamElapsed before it grows, so the first call gives StartAngle
            /// exactly. With -45 to 45 over 2 seconds, 1 second in gives 0, straight down.
            /// </summary>
            private void UpdateBeamAngle(float deltaTime) {
                float angle = _spec.StartAngle + ((_spec.EndAngle - _spec.StartAngle) * (_beamElapsed / _spec.Duration));

                _beamElapsed += deltaTime;

                Vector3 beamHitNormal = Vector3.zero;
                Vector2 beamDirection = Quaternion.Euler(0, 0, angle) * Vector3.down;
                // A trigger collider as the first hit is treated like a miss, and the beam runs to
                // full range.
                if( Physics2D.RaycastNonAlloc(Brain._beamLine.transform.position, beamDirection, _rayResults, MAX_RANGE, Layers.ENEMY_TARGET_LAYER_MASK ) > 0 ) {
                    var h = _rayResults[0];
                    if(h.collider && !h.collider.isTrigger) {
                        _beamHitPoint = _rayResults[0].point;
                        _beamHitTarget = _rayResults[0].collider.gameObject;
                        var localHitPoint = Brain._beamLine.transform.worldToLocalMatrix.MultiplyPoint(h.point);
                        _beamEndPos.Set(localHitPoint.x, localHitPoint.y, 0);
                        beamHitNormal = h.normal;
                    }
                    else {
                        _beamHitTarget = null;
                        Ray2D missRay = new Ray2D(Brain._beamLine.transform.position, beamDirection);
                        _beamHitPoint = missRay.GetPoint(MAX_RANGE);
                        var localMissPoint = Brain._beamLine.transform.worldToLocalMatrix.MultiplyPoint(_beamHitPoint);
                        _beamEndPos.Set(localMissPoint.x, localMissPoint.y, 0);
                    }
                }
                else {
                    _beamHitTarget = null;
                    Ray2D missRay = new Ray2D(Brain._beamLine.transform.position, beamDirection);
                    _beamHitPoint = missRay.GetPoint(MAX_RANGE);
                    var localMissPoint = Brain._beamLine.transform.worldToLocalMatrix.MultiplyPoint(_beamHitPoint);
                    _beamEndPos.Set(localMissPoint.x, localMissPoint.y, 0);
                }

                // The end point is kept in the line's local space through worldToLocalMatrix,
                // matching how point 0 is read back.
                Brain._beamLine.SetPosition(1, _beamEndPos);

                UpdateBeamHit(_beamHitPoint, beamHitNormal);
            }

            /// <summary>
            /// Runs once, from AnimationCallback. It saves the inspector width as the maximum
            /// before setting it to zero for the Expand grow, and finds the first end point at
            /// StartAngle.
            /// </summary>
            private void FireBeam() {
                Brain._beamLine.enabled = true;
                _beamMaxWidth = Brain._beamLine.widthMultiplier;
                Brain._beamLine.widthMultiplier = 0;

                UpdateBeamAngle(0);

                _beamStartPos = Brain._beamLine.GetPosition(0);
            }

            /// <summary>
            /// A new target is charged the full per-second damage at once, and the same target adds
            /// damage times deltaTime. The hero loses at most one 0.5 tick per frame. With damage 2
            /// at 0.02 s frames, the first frames tick 0.5 each until the pool falls below 0.5,
            /// then about one tick every 0.25 s. Other layers collect damage but never tick.
            /// </summary>
            private void DamageBeamTarget(float deltaTime) {
                GameObject lastTarget = _lastBeamTarget;
                _lastBeamTarget = _beamHitTarget;

                if (_beamHitTarget == null)
                    return;

                if (_beamHitTarget != lastTarget) {
                    _accumulatedDamage = Brain._beamDamage;
                }
                else {
                    _accumulatedDamage += (Brain._beamDamage * deltaTime);
                }

                if (_beamHitTarget.layer == Layers.HERO && _accumulatedDamage >= 0.5f) {
                    float damage = 0.5f;
                    _accumulatedDamage -= damage;
                    GameplayManager.instance.PlayerReceivesDamage(damage, false, Brain._beamLine.transform.position, DamageType.Energy);
                }
            }

            /// <summary>
            /// Only phase III moves here. It has no arrival check and keeps pushing toward the
            /// target until Fire ends, using the same axis snapping as anchor movement.
            /// </summary>
            private void Move(float deltaTime) {
                if (Brain._phaseState == PhaseState.PhaseIII) {
                    Brain._rbody.constraints &= ~(RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezePositionY);
                    Vector2 vectorToTarget = _targetPos - Brain.transform.position;
                    float moveDist = (deltaTime * Brain._enemy.MonsterSpeed);

                    float distSq = vectorToTarget.SqrMagnitude();
                    _lastDistToTargetSq = distSq;

                    if (moveDist > Mathf.Epsilon) {
                        vectorToTarget.Normalize();
                        if (Mathf.Abs(vectorToTarget.x) < 0.1f) {
                            vectorToTarget.x = 0.0f;
                        }
                        if (Mathf.Abs(vectorToTarget.y) < 0.1f) {
                            vectorToTarget.y = 0.0f;
                        }
                        Brain._enemy.MoveInDirection(vectorToTarget.x, vectorToTarget.y, 1);
                    }
                }
            }

            /// <summary>
            /// Only the ChargeUp callback matters. Callbacks in any other sub-state are ignored.
            /// </summary>
            public void AnimationCallback() {
                BeamState currentState = _currentState;
                switch (currentState) {
                    case BeamState.ChargeUp: {
                            _currentState = BeamState.Extend;
                            _stateTimeRemaining = Brain._beamChargeTime;
                            _beamElapsed = 0;

                            Brain._animator.SetTrigger("Beam Intro");
                            FireBeam();
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// In ChargeUp it waits for AnimationCallback. In Fire it fires Count volleys Delay apart,
        /// repeats that NumRepeats times with RepeatDelay between, then returns Rethink. The queen
        /// stays still. End moves to the next pattern of the phase.
        /// </summary>
        private class OrbAttackState : IQueenBehaviorState {
            private enum OrbState {
                ChargeUp,
                Fire,
                Ending
            }

            [Serializable]
            public class OrbPatternSpec {
                /// <summary>
                /// SpreadCount orbs per source, SpreadAngle degrees wide. AngleAdjustment is a step
                /// per volley when SinWave is zero, or the sweep amplitude when it is not. SinWave
                /// scales _behaviorTime.
                /// </summary>
                public int SpreadCount = 1;
                public float Speed;
                public float AngleAdjustment;
                public float SpreadAngle;
                public float SinWave;
                public Vector2 StartDirection;
            }

            [Serializable]
            public class PhasePattern {
                /// <summary>
                /// Patterns lines up with _orbSource by index. A null slot keeps that source silent
                /// for the pattern.
                /// </summary>
                public int Count;
                public float Delay;
                public OrbPatternSpec[] Patterns;
                public float RepeatDelay = 0.5f;
                public int NumRepeats = 1;
            }

            /// <summary>
            /// Phase I's first pattern, for example, fires 10 volleys 0.5 s apart from sources 0
            /// and 3, each with 3 orbs spaced 10 degrees at offsets -15, -5 and 5. A 360 spread
            /// with 2 orbs gives offsets -180 and 0, two opposite orbs.
            /// </summary>
            readonly Dictionary<PhaseState, PhasePattern[]> OrbPatterns = new Dictionary<PhaseState, PhasePattern[]> {
                {
                    PhaseState.PhaseI, new PhasePattern[] {
                        new PhasePattern() {
                            Count = 10,
                            Delay = 0.5f,
                            RepeatDelay = 1.0f,
                            NumRepeats = 1,
                            Patterns = new OrbPatternSpec[] {
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 45,
                                     SpreadAngle = 30,
                                     SinWave = 3.0f,
                                     SpreadCount = 3,
                                     StartDirection = new Vector2(-1, 0)
                                 },
                                 null,
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 45,
                                     SpreadAngle = 30,
                                     SinWave = 3.0f,
                                     SpreadCount = 3,
                                     StartDirection = new Vector2(1, 0)
                                 }
                            }
                        },
                        new PhasePattern() {
                            Count = 20,
                            Delay = 0.1f,
                            RepeatDelay = 1.0f,
                            NumRepeats = 1,
                            Patterns = new OrbPatternSpec[] {
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 15,
                                     AngleAdjustment = 45,
                                     SpreadAngle = 0,
                                     SinWave = 2.0f,
                                     SpreadCount = 1,
                                     StartDirection = new Vector2(-1, 0)
                                 },
                                 new OrbPatternSpec() {
                                     Speed = 15,
                                     AngleAdjustment = 45,
                                     SpreadAngle = 0,
                                     SinWave = 2.0f,
                                     SpreadCount = 1,
                                     StartDirection = new Vector2(1, 0)
                                 },
                                 null
                            }
                        },
                        new PhasePattern() {
                            Count = 5,
                            Delay = 2.0f,
                            RepeatDelay = 1.0f,
                            NumRepeats = 1,
                            Patterns = new OrbPatternSpec[] {
                                 new OrbPatternSpec() {
                                     Speed = 15,
                                     AngleAdjustment = 90,
                                     SpreadAngle = 45,
                                     SinWave = 1.5f,
                                     SpreadCount = 4,
                                     StartDirection = new Vector2(-1, 0)
                                 },
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 90,
                                     SpreadAngle = 45,
                                     SinWave = 1.5f,
                                     SpreadCount = 4,
                                     StartDirection = new Vector2(0, 1)
                                 },
                                 new OrbPatternSpec() {
                                     Speed = 15,
                                     AngleAdjustment = 90,
                                     SpreadAngle = 45,
                                     SinWave = 1.5f,
                                     SpreadCount = 4,
                                     StartDirection = new Vector2(0, -1)
                                 },
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 90,
                                     SpreadAngle = 45,
                                     SinWave = 1.5f,
                                     SpreadCount = 4,
                                     StartDirection = new Vector2(1, 0)
                                 }
                            }
                        },
                        new PhasePattern() {
                            Count = 10,
                            Delay = 0.2f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 1,
                            Patterns = new OrbPatternSpec[] {
                                 new OrbPatternSpec() {
                                     Speed = 15,
                                     AngleAdjustment = 23,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 2,
                                     StartDirection = new Vector2(1, 0)
                                 },
                                 null,
                                 null,
                                 null
                            }
                        },
                        new PhasePattern() {
                            Count = 20,
                            Delay = 0.2f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 1,
                            Patterns = new OrbPatternSpec[] {
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 10,
                                     AngleAdjustment = -23,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 3,
                                     StartDirection = new Vector2(-1, 0)
                                 },
                                 null,
                                 null
                            }
                        },
                        new PhasePattern() {
                            Count = 5,
                            Delay = 0.4f,
                            RepeatDelay = 1.0f,
                            NumRepeats = 1,
                            Patterns = new OrbPatternSpec[] {
                                 null,
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 15,
                                     AngleAdjustment = 20,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 4,
                                     StartDirection = new Vector2(0, -1)
                                 },
                                 null
                            }
                        },
                    }
                },
                {
                    PhaseState.PhaseII, new PhasePattern[] {
                        new PhasePattern() {
                            Count = 20,
                            Delay = 0.1f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 40,
                                     SpreadAngle = 360,
                                     SinWave = 5,
                                     SpreadCount = 2,
                                     StartDirection = new Vector2(1, 0)
                                 },
                                 null,
                                 null,
                                 null
                            }
                        },
                        new PhasePattern() {
                            Count = 20,
                            Delay = 0.1f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 23,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 2,
                                     StartDirection = new Vector2(1, 0)
                                 },
                                 null,
                                 null
                            }
                        },
                        new PhasePattern() {
                            Count = 20,
                            Delay = 0.2f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 null,
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 10,
                                     AngleAdjustment = -23,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 3,
                                     StartDirection = new Vector2(-1, 0)
                                 },
                                 null
                            }
                        },
                        new PhasePattern() {
                            Count = 5,
                            Delay = 0.4f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 null,
                                 null,
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 20,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 4,
                                     StartDirection = new Vector2(0, -1)
                                 }
                            }
                        },
                        new PhasePattern() {
                            Count = 5,
                            Delay = 0.1f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = -37,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 9,
                                     StartDirection = new Vector2(0, 1)
                                 },
                                 null,
                                 null,
                                 null
                            }
                        },
                    }
                },
                {
                    PhaseState.PhaseIII, new PhasePattern[] {
                        new PhasePattern() {
                            Count = 20,
                            Delay = 0.1f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 null,                            
                                 null,
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 23,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 2,
                                     StartDirection = new Vector2(1, 0)
                                 }
                            }
                        },
                        new PhasePattern() {
                            Count = 20,
                            Delay = 0.2f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 null,
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 10,
                                     AngleAdjustment = -23,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 3,
                                     StartDirection = new Vector2(-1, 0)
                                 },
                                 null
                            }
                        },
                        new PhasePattern() {
                            Count = 5,
                            Delay = 0.4f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 null,
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = 20,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 4,
                                     StartDirection = new Vector2(0, -1)
                                 },
                                 null,
                                 null
                            }
                        },
                        new PhasePattern() {
                            Count = 5,
                            Delay = 0.1f,
                            RepeatDelay = 0.5f,
                            NumRepeats = 3,
                            Patterns = new OrbPatternSpec[] {
                                 new OrbPatternSpec() {
                                     Speed = 20,
                                     AngleAdjustment = -37,
                                     SpreadAngle = 360,
                                     SinWave = 0.0f,
                                     SpreadCount = 9,
                                     StartDirection = new Vector2(0, 1)
                                 },
                                 null,
                                 null,
                                 null
                            }
                        },
                    }
                }
            };

            private OrbState _currentState;
            /// <summary>
            /// OrbTimer counts down to the next volley, and OrbsFired counts volleys in the current
            /// repeat. PatternIndex and LastPhase persist across visits so patterns keep cycling
            /// within a phase.
            /// </summary>
            public float OrbTimer = 0;
            public int OrbsFired = 0;
            public int PatternIndex = 0;
            public int RepeatNum = 0;
            public PhaseState LastPhase = PhaseState.PhaseI;
            public QueenBrain Brain { get; private set; }
            PhasePattern CurrentPattern;

            public void Begin(QueenBrain brain) {
                Brain = brain;
                OrbTimer = 0;
                OrbsFired = 0;

                // Spent at entry, so a Rethink during the attack already sees the lower charge.
                Brain._orbEnergy--;

                _currentState = OrbState.ChargeUp;

                // A phase change restarts at the new phase's first pattern, so a PatternIndex from
                // the old phase's longer list is never used against the new list.
                if (Brain._phaseState != LastPhase) {
                    PatternIndex = 0;
                    LastPhase = Brain._phaseState;
                }
                CurrentPattern = OrbPatterns[LastPhase][PatternIndex];
                RepeatNum = 0;
                Brain._animator.SetBool("Idle", false);
                Brain._animator.ResetTrigger("Crown Loop End");
                Brain._animator.SetTrigger("Crown Intro");
            }

            /// <summary>
            /// The first volley fires on the first Fire frame because AnimationCallback sets the
            /// timer to 0. A phase II pattern with Count 20, Delay 0.1 and three repeats fires for
            /// about 2 s, pauses 0.5 s, and ends after roughly 7 s.
            /// </summary>
            public BehaviorState Update(float deltaTime) {
                if (_currentState == OrbState.Fire) {
                    OrbTimer -= deltaTime;
                    if (OrbTimer <= 0) {
                        // Count is checked before firing, so each repeat fires exactly Count
                        // volleys.
                        if (OrbsFired >= CurrentPattern.Count) {
                            RepeatNum++;
                            if (RepeatNum >= CurrentPattern.NumRepeats) {
                                return BehaviorState.Rethink;
                            }

                            OrbsFired = 0;
                            OrbTimer = CurrentPattern.RepeatDelay;
                            return BehaviorState.OrbAttack;
                        }

                        OrbTimer = CurrentPattern.Delay;
                        FireOrbs();
                        ++OrbsFired;
                    }
                }

                return BehaviorState.OrbAttack;
            }

            /// <summary>
            /// Runs on any exit, so the next OrbAttack in this phase uses the next pattern. The
            /// modulo wraps, for example 5 phase II patterns cycle 0 to 4.
            /// </summary>
            public void End() {
                PatternIndex = (PatternIndex + 1) % OrbPatterns[LastPhase].Length;
                Brain._animator.ResetTrigger("Crown Intro");
                Brain._animator.SetTrigger("Crown Loop End");
                Brain._animator.SetBool("Idle", true);
                Brain = null;
            }

            /// <summary>
            /// Each non-null slot aims from StartDirection, turns it by either a fixed step per
            /// volley or a sine sweep over time, then fans SpreadCount orbs across the spread.
            /// </summary>
            private void FireOrbs() {
                bool madeASound = false;
                for (int i = 0; i < Brain._orbSource.Length; ++i) {
                    var spec = CurrentPattern.Patterns[i];
                    if (spec != null) {
                        madeASound = true;

                        Vector3 orbHitPointPosition = Brain._orbSource[i].position;
                        Vector3 direction = spec.StartDirection;

                        // A zero (or negative) SinWave gives a steady rotation. With step 23,
                        // volleys aim at 0, 23, 46 degrees and so on.
                        if (spec.SinWave < Mathf.Epsilon) {
                            direction = Quaternion.Euler(0, 0, spec.AngleAdjustment * OrbsFired) * direction;
                        }
                        else {
                            // Mathf.Sin takes radians. With amplitude 45, SinWave 3 and 0.5 s into
                            // the state, sin(1.5) ≈ 0.997 turns the aim by about 44.9 degrees.
                            var bt = Brain._behaviorTime * spec.SinWave;
                            float angle = spec.AngleAdjustment * Mathf.Sin(bt);
                            direction = Quaternion.Euler(0, 0, angle) * direction;
                        }

                        direction.Normalize();

                        // The fan starts at minus half the spread and steps by SpreadAngle /
                        // SpreadCount, so the last orb sits one step short of plus half.
                        float spread = spec.SpreadAngle / (float)spec.SpreadCount;
                        float start = -(spec.SpreadAngle * 0.5f);

                        for (int n = 0; n < spec.SpreadCount; ++n) {
                            Vector3 finalDir = Quaternion.Euler(0, 0, start + spread * n) * direction;

                            // Pooled bullets take their speed, range and drag from here, with
                            // gravity off, and use the Enemy's damage value.
                            var bullet = GameplayManager.instance.BulletPool.GetBullet(Brain._orbProjectileName, orbHitPointPosition);

                            bullet.BulletSpeed = spec.Speed;
                            bullet.MaxDistance = 400;
                            bullet.RigidBody.drag = Brain._projectileDrag;
                            bullet.RigidBody.gravityScale = 0;
                            bullet.ShootBullet(finalDir, Vector2.zero, Brain._enemy.Damage);
                        }
                    }
                }

                // The sound plays once per volley, however many orbs fired.
                if (madeASound && Brain._orbSoundEvents.Length > 0) {
                    AudioManager.PlayRandomSFX(Brain._orbSoundEvents, Brain.gameObject);
                }
            }

            /// <summary>
            /// Any callback switches to Fire and restarts the volley count of the current repeat.
            /// The first volley then goes out on the next Update.
            /// </summary>
            public void AnimationCallback() {
                _currentState = OrbState.Fire;
                OrbTimer = 0;
                OrbsFired = 0;
            }
        }

        private class ScytheAttackState : IQueenBehaviorState {
            public QueenBrain Brain { get; private set; }

            bool _isLeft;
            /// <summary>
            /// The side is chosen once, at entry, from the hero's x offset. End resets the same
            /// trigger.
            /// </summary>
            public void Begin(QueenBrain brain) {
                Brain = brain;
                Brain._animator.SetBool("Idle", false);
                _isLeft = Brain._enemy.VecToHero.x > 0f;
                Brain._animator.SetTrigger(_isLeft ? "L Slash" : "R Slash");

                if(Brain._scytheSoundEvents.Length > 0) {
                    AudioManager.PlayRandomSFX(Brain._scytheSoundEvents, Brain.gameObject);
                }
            }

            /// <summary>
            /// _behaviorTime starts at 0 on entry, so the hit is checked on the first frame past
            /// 0.5 s. The queen then returns to Rethink whether it hit or not.
            /// </summary>
            public BehaviorState Update(float deltaTime) {
                if (Brain._behaviorTime > 0.5f) {
                    if (Brain._enemy.RangeToPlayerSq < Brain._enemy.MeleeRangeSq) {
                        GameplayManager.instance.PlayerReceivesDamage(Brain._scytheDamage, false, Brain.transform.position, DamageType.Melee);
                    }
                    return BehaviorState.Rethink;
                }

                return BehaviorState.ScytheAttack;
            }

            public void End() {
                Brain._animator.ResetTrigger(_isLeft ? "L Slash" : "R Slash");
                Brain._animator.SetBool("Idle", true);
                Brain = null;
            }

            public void AnimationCallback() {
                // do nothing
            }
        }

        /// <summary>
        /// Three legs: the begin group, the outside group (on a separate layer, drawn behind
        /// tiles), then the phase start group. Each leg visits every anchor of its group in turn.
        /// The camera follows the queen throughout, and the transition ends on the last start
        /// anchor.
        /// </summary>
        private class PhaseTransitionState1 : MoveToAnchorBaseState {
            private enum TransitionState {
                MoveToStart,
                MoveOutsideWalls,
                MoveToEnd
            }

            TransitionState _transitionState;
            Transform _cameraTarget;

            // initiate sequences. Wait for phase transition state change

            public override void Begin(QueenBrain brain) {
                // The group and the index reset must come before base.Begin, whose SelectTargetPos
                // scans the begin group and picks its first anchor.
                State = BehaviorState.PhaseTransition1;
                _anchorGroupName = brain._phase2TransitionBeginAnchor;
                _lastTargetOption = -1;
                _transitionState = TransitionState.MoveToStart;
                base.Begin(brain);

                // Fired after base.Begin because Brain is only assigned there.
                TriggerSystem.instance.Trigger(Brain.gameObject, Brain.gameObject, Brain._phase1EndTrigger);

                // Transform.Find returns null if that child path is missing.
                _cameraTarget = Brain.gameObject.transform.Find("Camera Anchor/Camera Transform");
                GameplayManager.instance.CameraControl.FollowMovingTarget(_cameraTarget);
            }


            public override BehaviorState Update(float deltaTime) {
                BehaviorState state = base.Update(deltaTime);
                if (state == BehaviorState.Rethink) {
                    // true when the anchor just reached is the last of its group. An empty group
                    // also counts, because -1 + 1 >= 0. Blocked movement returns Rethink as well,
                    // so a stuck leg still moves on.
                    bool atEnd = (_lastTargetOption + 1) >= _targetOptions.Count;

                    switch (_transitionState) {
                        case TransitionState.MoveToStart: {
                                if (atEnd) {
                                    // change move options
                                    _transitionState = TransitionState.MoveOutsideWalls;
                                    _anchorGroupName = Brain._phase2TransitionsOutsideAnchor;
                                    _lastTargetOption = -1;
                                    // The layer and sorting changes happen together so the queen
                                    // can pass outside the walls and be drawn behind the tiles.
                                    // Both are undone when the last leg starts.
                                    Brain.gameObject.layer = Layers.QUEEN_PHASE_TRANSITION;
                                    // head outside
                                    Brain.gameObject.GetComponent<SpriteRenderer>().sortingLayerName = "Behind Tiles";
                                }

                                SelectTargetPos();
                                state = this.State;
                                break;
                            }
                        case TransitionState.MoveOutsideWalls: {
                                if (atEnd) {
                                    _transitionState = TransitionState.MoveToEnd;
                                    _anchorGroupName = Brain._phase2StartAnchor;
                                    _lastTargetOption = -1;
                                    Brain.gameObject.layer = Layers.MONSTER;
                                    // reset rendering
                                    Brain.gameObject.GetComponent<SpriteRenderer>().sortingLayerName = "Default";
                                }

                                SelectTargetPos();
                                state = this.State;
                                break;
                            }
                        case TransitionState.MoveToEnd: {
                                // On the last start anchor, Rethink is passed through, and Behave
                                // ends the transition on the next frame. Phase II thinking then
                                // sees PhaseTransition1 and moves to an anchor.
                                if (!atEnd) {
                                    SelectTargetPos();
                                    state = this.State;
                                }
                                break;
                            }
                    }
                }
                return state;
            }

            /// <summary>
            /// base.End runs last because it clears Brain, which the trigger call needs.
            /// </summary>
            public override void End() {
                // camera control stuff
                GameplayManager.instance.CameraControl.StopFollowingMovingTarget(_cameraTarget);
                GameplayManager.instance.CameraControl.PanReset = true;

                TriggerSystem.instance.Trigger(Brain.gameObject, Brain.gameObject, Brain._phase2BeginTrigger);
                _cameraTarget = null;
                base.End();
            }
        }

        /// <summary>
        /// Walks the same three legs as PhaseTransitionState1 with the phase III groups and
        /// triggers. End also empties the beam meter and leaves the queen in Wait.
        /// </summary>
        private class PhaseTransitionState2 : MoveToAnchorBaseState {
            private enum TransitionState {
                MoveToStart,
                MoveOutsideWalls,
                MoveToEnd
            }

            TransitionState _transitionState;
            Transform _cameraTarget;

            // initiate sequences. Wait for phase transition state change

            public override void Begin(QueenBrain brain) {
                State = BehaviorState.PhaseTransition2;
                _anchorGroupName = brain._phase3TransitionBeginAnchor;
                _lastTargetOption = -1;
                _transitionState = TransitionState.MoveToStart;
                base.Begin(brain);

                TriggerSystem.instance.Trigger(Brain.gameObject, Brain.gameObject, Brain._phase2EndTrigger);

                _cameraTarget = Brain.gameObject.transform.Find("Camera Anchor/Camera Transform");
                GameplayManager.instance.CameraControl.FollowMovingTarget(_cameraTarget);
            }


            public override BehaviorState Update(float deltaTime) {
                BehaviorState state = base.Update(deltaTime);
                if (state == BehaviorState.Rethink) {
                    bool atEnd = (_lastTargetOption + 1) >= _targetOptions.Count;

                    switch (_transitionState) {
                        case TransitionState.MoveToStart: {
                                if (atEnd) {
                                    // change move options
                                    _transitionState = TransitionState.MoveOutsideWalls;
                                    _anchorGroupName = Brain._phase3TransitionsOutsideAnchor;
                                    _lastTargetOption = -1;
                                    Brain.gameObject.layer = Layers.QUEEN_PHASE_TRANSITION;
                                    // head outside
                                    Brain.gameObject.GetComponent<SpriteRenderer>().sortingLayerName = "Behind Tiles";
                                }

                                SelectTargetPos();
                                state = this.State;
                                break;
                            }
                        case TransitionState.MoveOutsideWalls: {
                                if (atEnd) {
                                    _transitionState = TransitionState.MoveToEnd;
                                    _anchorGroupName = Brain._phase3StartAnchor;
                                    _lastTargetOption = -1;
                                    Brain.gameObject.layer = Layers.MONSTER;
                                    // reset rendering
                                    Brain.gameObject.GetComponent<SpriteRenderer>().sortingLayerName = "Default";
                                }

                                SelectTargetPos();
                                state = this.State;
                                break;
                            }
                        case TransitionState.MoveToEnd: {
                                if (!atEnd) {
                                    SelectTargetPos();
                                    state = this.State;
                                }
                                break;
                            }
                    }
                }
                return state;
            }

            public override void End() {
                // camera control stuff
                GameplayManager.instance.CameraControl.StopFollowingMovingTarget(_cameraTarget);
                GameplayManager.instance.CameraControl.PanReset = true;

                // Phase III beam energy comes only from damage taken, so it starts from zero.
                Brain._energy = 0;

                TriggerSystem.instance.Trigger(Brain.gameObject, Brain.gameObject, Brain._phase3BeginTrigger);
                _cameraTarget = null;

                // Behave calls End just before its swap. Setting both fields here makes Behave
                // record Wait as previous, make Wait current and begin it. The queen then idles
                // until the phase III wake-up trigger reaches OnWakeUp.
                Brain._currentBehavior = BehaviorState.Wait;
                Brain._nextBehavior = BehaviorState.Wait;

                base.End();
            }
        }

        #endregion

        #region UnityMethods
        // Use this for initialization
        void Awake() {
            // Face and PropertiesChanged are hooked here, once. The hooks that OnEnable adds are
            // undone by OnDisable.
            _enemy = GetComponent<Enemy>();
            _animator = GetComponent<Animator>();
            _rbody = GetComponent<Rigidbody2D>();

            _enemy.Face += Face;
            _enemy.PropertiesChanged += PropertiesChanged;
        }

        private void OnEnable() {
            _enemy.updateMovement += UpdateMovement;
            _enemy.CollisionEntered += CollisionEntered;
            _enemy.CollisionStayed += CollisionStayed;
        }

        private void OnDisable() {
            _enemy.CollisionEntered -= CollisionEntered;
            _enemy.CollisionStayed -= CollisionStayed;
            _enemy.updateMovement -= UpdateMovement;

            // Stops a movement loop that would otherwise keep playing while the component is
            // disabled.
            StopMovementSound();
        }

        /// <summary>
        /// Start first sets _currentBehavior to Wait and _nextBehavior to Rethink. The first Behave
        /// ends Wait, records it as previous and starts Rethink, which then loops in place until
        /// OnWakeUp.
        /// </summary>
        void Start() {
            BasicPropertySetUp();

            _enemy.Eye = _eye.gameObject;
            _enemy.FiringSource = _eye.gameObject;

            _currentBehavior = BehaviorState.Wait;
            _nextBehavior = BehaviorState.Rethink;
            _behaviorTime = 0.0f;
            _phaseState = PhaseState.PhaseI;
            _nextPhaseState = PhaseState.PhaseI;

            _isMoving = false;
            _isMovingBackwards = false;

            _animator.SetBool("Forward", false);
            _animator.SetBool("Backwards", false);

            _enemy.IgnoreZeroG = true;

            // The phase thresholds are fractions of this value, captured once.
            _maxHealth = _enemy.MaxHealth;
            // Both wake-up triggers use the same handler, which restarts thinking from a clean
            // previous state.
            TriggerSystem.instance.RegisterTriggerHandler(_wakeUpPhase1InputTrigger, OnWakeUp);
            TriggerSystem.instance.RegisterTriggerHandler(_wakeUpPhase3InputTrigger, OnWakeUp);

            _energy = _maxBeamEnergy;
            _orbEnergy = _orbMaxEnergy;

            _enemy.AdjustDamage += AdjustDamage;
            _enemy.Died += OnDeath;
        }

        // Update is called once per frame
        void Update() {
            // Behavior, energy refill and animation only run once the level is marked ready and
            // not loading.
            if (!_isLevelReady)
                return;
            if (GameplayManager.instance.IsLevelLoading) {
                return;
            }

            // Removing a delegate that is already gone is a no-op in C#, so repeating this each
            // frame after death is harmless.
            if (_enemy.IsDead) {
                _enemy.AdjustDamage -= AdjustDamage;
            }

            if (_enemy.IsDead) {
                return;
            }

            // The check runs before adding, so energy can pass the maximum by one frame's gain:
            // 4.999 + 0.5 × 0.02 = 5.009.
            if (_phaseState != PhaseState.PhaseIII 
                && _energy <= _maxBeamEnergy) {
                var deltaEnergy = _recoveryRate * Time.deltaTime;
                _energy += deltaEnergy;
            }

            UpdateBehavior(Time.deltaTime);
            UpdateAnimations();
        }

        /// <summary>
        /// Ending the current behavior on death runs its cleanup: freezing position, stopping
        /// sounds, hiding the beam. After that, Update returns early on IsDead.
        /// </summary>
        void OnDeath(Enemy deadEnemy) {
            GameState.instance.Stats.SetStat(GameStatId.BeatQueen);
            if(_currentBehavior != BehaviorState.None) {
                _behaviors[_currentBehavior].End();
            }

            _enemy.Died -= OnDeath;
        }

        #endregion

        #region update
        private void UpdateBehavior(float deltaTime) {
            // Only when the world's 2D gravity is zero, the configured default gravity is pushed
            // each frame. deltaTime / fixedDeltaTime scales it toward a per-physics-step amount,
            // for example 0.0167 / 0.02 ≈ 0.83.
            if( Mathf.Abs(Physics2D.gravity.y) < Mathf.Epsilon ) {
                _rbody.AddForce(GameplayManager.instance.DefaultGravity * (deltaTime / Time.fixedDeltaTime));
            }

            Behave(deltaTime);
        }

        private void PropertiesChanged() {
            
        }
        #endregion

        #region UI ANIM
        /// <summary>
        /// Runs every frame after Behave. Any horizontal speed over 0.1 counts as moving forward.
        /// UpdateMovement also writes this bool.
        /// </summary>
        private void UpdateAnimations() {
            _animator.SetBool("Forward", Mathf.Abs(_rbody.velocity.x) > .1f);
        }
        #endregion

        #region Sounds
        /// <summary>
        /// The -1 guard keeps it to one loop at a time, and StopMovementSound sets the guard back.
        /// </summary>
        private void PlayMovementSound() {
            if (_moveSoundEventIdx == -1) {
                _moveSoundEventIdx = AudioManager.PlayLoopingSFX(_movementSoundEvent, gameObject);
            }
        }

        private void StopMovementSound() {
            if(_moveSoundEventIdx != -1) {
                AudioManager.StopLoopingSFX(_movementSoundEvent, _moveSoundEventIdx);
                _moveSoundEventIdx = -1;
            }
        }
        #endregion

        #region Utility
        /// <summary>
        /// Facing x between -0.1 and 0.1 leaves the current side unchanged.
        /// </summary>
        private void Face(Vector3 facing) {
            if (facing.x < -.1)
            {
                OrientShell(true);
            }
            else if (facing.x > .1)
            {
                OrientShell(false);
            }
        }

        /// <summary>
        /// The side is shown by mirroring localScale.x on both the queen and the health meter.
        /// </summary>
        private void OrientShell(bool isLeft) {
            if(_isFacingLeft == isLeft) {
                return;
            }

            _isFacingLeft = isLeft;
            if (isLeft) {
                transform.localScale = new Vector3(-1, 1, 1);
                _healthMeter.localScale = new Vector3(-1, 1, 1);
            }
            else {
                transform.localScale = new Vector3(1, 1, 1);
                _healthMeter.localScale = new Vector3(1, 1, 1);
            }
        }

        private void SetAim(float angle) {
        }

        #endregion

        #region BehaviorState
        /// <summary>
        /// The change only applies at the next Behave, which compares _nextBehavior with
        /// _currentBehavior.
        /// </summary>
        private void SetState(BehaviorState newState) {
            _nextBehavior = newState;
        }

        private void SetPhaseState(PhaseState newState) {
            _nextPhaseState = newState;
        }

        /// <summary>
        /// A swap happens one frame after a state asks for it. If OrbAttack returns Rethink on
        /// frame N, then on frame N+1 Orb ends and Rethink begins and picks, say, MoveToAnchor. On
        /// frame N+2 Rethink ends, previous stays OrbAttack, and the move begins.
        /// </summary>
        private void Behave(float deltaTime) {
            _behaviorTime += deltaTime;

            if (_nextBehavior != _currentBehavior) {
                if (_currentBehavior != BehaviorState.None) {
                    _behaviors[_currentBehavior].End();
                }

                // Rethink is skipped so the think methods see the last real action, not the
                // thinking step.
                if (_currentBehavior != BehaviorState.Rethink) {
                    _previousBehavior = _currentBehavior;
                }

                _currentBehavior = _nextBehavior;
                _behaviorTime = 0.0f;

                if (_currentBehavior != BehaviorState.None) {
                    _behaviors[_currentBehavior].Begin(this);
                }

                // The new state's first Update gets zero elapsed time, so nothing it times moves
                // forward on its entry frame.
                deltaTime = 0.0f;
            }

            if (_currentBehavior != BehaviorState.None)
                _nextBehavior = _behaviors[_currentBehavior].Update(deltaTime);
        }

        #endregion

        #region OnHit
        public void TookDamage() {
            
        }

        /// <summary>
        /// In phase III only, dropping below half of _maxHealth makes the Enemy's colliders immune
        /// to damage.
        /// </summary>
        void ChangeBulletHitConditions() {
            if (_phaseState == PhaseState.PhaseI)
                return;
            else if (_phaseState == PhaseState.PhaseII)
                return;

            if (_enemy.CurrentHealth < _maxHealth * 0.5f) {
                _enemy.CollidersCannotBeDamaged = true;
            }
        }

        /// <summary>
        /// In phase III every point of incoming damage also charges the beam. Three hits of 4 make
        /// 12, enough for a 10-point beam at the next Rethink. The damage passes through unchanged.
        /// </summary>
        private float AdjustDamage(float damage, float environmentDamage, Vector2 sourcePosition, DamageType damageType) {
            if(_phaseState == PhaseState.PhaseIII) {
                _energy += damage;
            }
            return damage;
        }
        #endregion

        #region Movement
        /// <summary>
        /// Backwards means leftward velocity. The animator bools change only when the direction
        /// flips. When movement stops, velocity is zeroed once and both bools are cleared.
        /// </summary>
        private void UpdateMovement(bool isMoving) {
            if (isMoving) {
                bool currentlyMoving = Mathf.Abs(_rbody.velocity.x) >= 0.01f;
                bool currentlyMovingBackwards = currentlyMoving && _rbody.velocity.x < 0;

                _isMoving = currentlyMoving;

                if (_isMovingBackwards != currentlyMovingBackwards) {
                    _isMovingBackwards = currentlyMovingBackwards;
                    _animator.SetBool("Forward", !currentlyMovingBackwards);
                    _animator.SetBool("Backwards", currentlyMovingBackwards);
                }
            }
            else if (_isMoving) {
                _rbody.velocity = Vector2.zero;
                _animator.SetBool("Forward", false);
                _animator.SetBool("Backwards", false);
                _isMoving = false;
            }
        }
        #endregion

        #region Detection
        /// <summary>
        /// Always succeeds, and stores the Enemy's current hero position for LastKnownHeroPosition.
        /// </summary>
        public bool DetectHero() {
            _lastKnownHeroPosition = _enemy.HeroPosition;
            return true;
        }

        /// <summary>
        /// Contact damage is applied on the first touch, and CollisionStayed applies it again on
        /// every frame the contact lasts.
        /// </summary>
        private void CollisionEntered(Collision2D collision) {
            if (_enemy == null)
                return;

            if (_enemy.IsDead)
                return;

            if (collision.gameObject.layer == Layers.HERO) {
                GameplayManager.instance.MonsterTouch(
                    _enemy.EnemyGivesDamage(), 
                    (Vector2)transform.localPosition);
            }

        }

        private void CollisionStayed(Collision2D collision) {
            if (_enemy == null)
                return;

            if (_enemy.IsDead)
                return;

            if (collision.gameObject.layer == Layers.HERO) {
                GameplayManager.instance.MonsterTouch(
                    _enemy.EnemyGivesDamage(),
                    (Vector2)transform.localPosition);
            }
        }

        #endregion

        #region event handling

        /// <summary>
        /// The only place _isLevelReady becomes true.
        /// </summary>
        void LevelReady() {
            _isLevelReady = true;
        }

        #endregion

        #region AnimationCallbacks

        /// <summary>
        /// Only BeamAttackState and OrbAttackState act on this. It must not run while the current
        /// behavior is None, because None has no dictionary entry and the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public void CombatAnimationCallback() {
            _behaviors[_currentBehavior].AnimationCallback();
        }

        #endregion

        #region input trigger

        /// <summary>
        /// Setting the current behavior to None skips End on the state being left, and Behave then
        /// records None as previous. Every think method maps None to MoveToAnchor, so the queen
        /// starts moving once thinking begins.
        /// </summary>
        void OnWakeUp(GameObject actor, GameObject source, string trigger, object data) {
            _currentBehavior = BehaviorState.None;
            _nextBehavior = BehaviorState.Rethink;
        }

        #endregion
    }
}
