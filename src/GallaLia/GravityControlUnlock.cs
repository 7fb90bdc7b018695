/*
 * Unlocks a set of gravity levels when a named trigger fires. Start registers OnTrigger with the
 * trigger system, and OnEnable and OnDisable register it again and remove it; the _started flag
 * keeps OnEnable, which Unity runs before Start, from registering a second time. OnTrigger writes
 * the allowed levels into the shared GameState flags and sets whether the player may change
 * gravity. It then moves the gameplay gravity onto a level that is still allowed. Save and Restore
 * round-trip the settings and the fired latch through JSON, so a one-shot unlock that has been
 * used stays used.
 */
using UnityEngine;

namespace GallaLia
{
    public class GravityControlUnlock : MonoBehaviour, ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField]
        [Tooltip("The trigger source name that unlocks gravity.")]
        private string _trigger = "";
        [SerializeField]
        [Tooltip("The new unlock level")]
        public GravityTier _unlockTier = GravityTier.All;
        [SerializeField]
        [Tooltip("Restrict gravity control to only the specified level (disable gravity changes)")]
        private bool _controlRestricted = false;
        [SerializeField]
        [Tooltip("Can this be triggered more than once?")]
        private bool _multipleUse = false;

        [Header("Audio")]
        [SerializeField]
        [Tooltip("Audio effect to play when gravity is unlocked")]
        [FMODUnity.EventRef]
        private string[] TriggerSoundEvents = null;

        [System.Serializable]
        public enum GravityTier
        {
            Normal,
            Low,
            Zero,
            All,
            ForceHigh
        }

        /// <summary>
        /// Latch for single-use unlocks, set in OnTrigger only when _multipleUse is false and kept
        /// across save and restore.
        /// </summary>
        private bool _hasTriggered;
        private bool _started;

        // Use this for initialization
        void Start()
        {
            if (_trigger.Length > 0)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTrigger);
            }
            _hasTriggered = false;
            _started = true;
        }

        private void OnEnable()
        {
            if (!_started || _trigger == null) return;
            if (_trigger.Length > 0)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTrigger);
            }
        }

        private void OnDisable()
        {
            if (_trigger == null) return;
            if (_trigger.Length > 0)
            {
                TriggerSystem.instance.RemoveTriggerHandler(_trigger, OnTrigger);
            }
        }

        void OnTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            if (_hasTriggered) return;
            // With _multipleUse false this latches after the first call, so later triggers return
            // early; with it true the latch stays false and every trigger applies the tier again.
            _hasTriggered = !_multipleUse;

            AudioManager.PlayRandomSFX(TriggerSoundEvents);

            // Each tier rewrites all four flags rather than adding to them, so a later unlock can
            // also take levels away: Low leaves only Normal and Low allowed, and ForceHigh leaves
            // only High.
            switch (_unlockTier)
            {
                case GravityTier.ForceHigh:
                    GameState.instance.GravityControlLevels[0] = true;      // High
                    GameState.instance.GravityControlLevels[1] = false;     // Normal
                    GameState.instance.GravityControlLevels[2] = false;     // Low
                    GameState.instance.GravityControlLevels[3] = false;     // Zero
                    break;
                case GravityTier.Normal:
                    GameState.instance.GravityControlLevels[0] = false;     // High
                    GameState.instance.GravityControlLevels[1] = true;      // Normal
                    GameState.instance.GravityControlLevels[2] = false;     // Low
                    GameState.instance.GravityControlLevels[3] = false;     // Zero
                    break;
                case GravityTier.Low:
                    GameState.instance.GravityControlLevels[0] = false;     // High
                    GameState.instance.GravityControlLevels[1] = true;      // Normal
                    GameState.instance.GravityControlLevels[2] = true;      // Low
                    GameState.instance.GravityControlLevels[3] = false;     // Zero
                    break;
                case GravityTier.Zero:
                    GameState.instance.GravityControlLevels[0] = false;     // High
                    GameState.instance.GravityControlLevels[1] = true;      // Normal
                    GameState.instance.GravityControlLevels[2] = true;      // Low
                    GameState.instance.GravityControlLevels[3] = true;      // Zero
                    break;
                case GravityTier.All:
                    GameState.instance.GravityControlLevels[0] = true;      // High
                    GameState.instance.GravityControlLevels[1] = true;      // Normal
                    GameState.instance.GravityControlLevels[2] = true;      // Low
                    GameState.instance.GravityControlLevels[3] = true;      // Zero
                    break;
            }

            // A restricted unlock stops the player from changing gravity, so the code below picks
            // the level for them.
            GameState.instance.GravityControlEnabled = !_controlRestricted;

            // All has no single level to force, so a restricted All unlock falls through to the
            // ordinary check below.
            if (_controlRestricted && _unlockTier != GravityTier.All)
            {
                var gravityLevel = GravityLevel.Normal;
                switch (_unlockTier)
                {
                    case GravityTier.ForceHigh: gravityLevel = GravityLevel.High; break;
                    case GravityTier.Low: gravityLevel = GravityLevel.Low; break;
                    case GravityTier.Normal: gravityLevel = GravityLevel.Normal; break;
                    case GravityTier.Zero: gravityLevel = GravityLevel.Zero; break;
                }
                GameplayManager.instance.SetGravityLevel(gravityLevel);
            }
            else if (!GameState.instance.GravityControlLevels[(int)GameplayManager.instance.currentGravityLevel]
                    || (GameplayManager.instance.currentGravityLevel == GravityLevel.High && GameState.instance.GravityControlLevels[1]))
            {
                // This runs when the current level is no longer allowed, or when it is High while
                // Normal is allowed. The (int) cast on currentGravityLevel indexes the flags, so
                // GravityLevel's values must follow the High, Normal, Low, Zero order. Example:
                // tier Low with the current level High gives flags false, true, true, false; High
                // is not allowed but Normal is, so gravity resets to default. Tier ForceHigh with
                // the current level Normal finds Normal disallowed and no Normal flag, so High is
                // set.
                if (GameState.instance.GravityControlLevels[1])
                {
                    GameplayManager.instance.ResetGravityToDefault();
                }
                else
                {
                    GameplayManager.instance.SetGravityLevel(GravityLevel.High);
                }
            }

        }

        [System.Serializable]
        private class SavedData
        {
            public string T;
            public int U;
            public string[] S;
            public bool M;
            public bool H;
            public bool R;
        }

        /// <summary>
        /// Layout version 1; Restore does not read the version it is given.
        /// </summary>
        int ISavedComponent.SaveVersion { get { return 1; } }
        string ISavedComponent.Save()
        {
            return JsonUtility.ToJson(new SavedData
            {
                T = _trigger,
                U = (int)_unlockTier,
                S = TriggerSoundEvents,
                M = _multipleUse,
                H = _hasTriggered,
                R = _controlRestricted
            });
        }

        void ISavedComponent.Restore(int version, string data)
        {
            var savedData = JsonUtility.FromJson<SavedData>(data);
            _trigger = savedData.T;
            _unlockTier = (GravityTier)savedData.U;
            _multipleUse = savedData.M;
            _hasTriggered = savedData.H;
            _controlRestricted = savedData.R;
            // Copies the saved sound event names one by one into a new array that the component
            // owns.
            TriggerSoundEvents = new string[savedData.S.Length];
            for (int i = 0; i < savedData.S.Length; ++i)
            {
                TriggerSoundEvents[i] = savedData.S[i];
            }
        }

        void ISavedComponent.PostRestore() { }

    }
}
