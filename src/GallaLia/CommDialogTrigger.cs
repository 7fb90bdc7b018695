/*
 * Shows a set of dialog entries each time a named trigger fires, optionally pausing the game, and
 * passes a completion trigger name along with them. A trigger count can cap how many times this
 * happens. The number of times already shown is saved as JSON through ISavedComponent, together
 * with the configuration.
 */
using System;
using UnityEngine;
using Object = System.Object;
using GallaLia.Data;

namespace GallaLia
{
    public class CommDialogTrigger : MonoBehaviour, ISavedComponent
    {
        [Header("Instance Properties")]
        [SerializeField]
        private DialogEntry[] _dialogEntries = new DialogEntry[0];

        [SerializeField]
        private string _trigger = "";

        [SerializeField]
        [Tooltip("Trigger to fire when dialog is complete")]
        private string _completedTrigger = "";

        [SerializeField]
        private bool _pauseGame = false;

        /// <summary>
        /// How many times will this trigger
        /// (0 or less for infinite)
        /// </summary>
        [SerializeField]
        [Tooltip("How many times will this trigger (<=0 for infinite)")]
        private int _triggerCount = 0;

        [Header("Audio")]
        [SerializeField] [FMODUnity.EventRef] private string[] TriggerSoundEvents;

        /// <summary>
        /// Counts dialogs already shown. It is compared against _triggerCount in DoTrigger and
        /// stored in saves, so a capped dialog stays used up after loading.
        /// </summary>
        private int _numTriggers = 0;


        void Awake()
        {

        }

        private bool _started;

        void Start()
        {
            _started = true;
            if (_trigger.Length > 0)
            {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger, OnTrigger);
            }
        }

        private void OnEnable()
        {
            if (_started) Start();
        }

        private void OnDisable()
        {
            if (_trigger == null)
                return;
            
            if (_trigger.Length > 0)
            {
                TriggerSystem.instance.RemoveTriggerHandler(_trigger, OnTrigger);
            }
        }

        private void DoTrigger()
        {
            // A positive cap stops further dialogs once it is reached. With _triggerCount 2, the
            // first two calls raise _numTriggers to 1 and 2, and the third returns here. Zero or
            // less skips the check entirely.
            if (_triggerCount > 0 && _numTriggers >= _triggerCount)
            {
                return;
            }

            _numTriggers++;

            AudioManager.PlayRandomSFX(TriggerSoundEvents, 1f);

            GameplayManager.instance.ShowDialog(_dialogEntries, _pauseGame, _completedTrigger);
        }

        void OnTrigger(GameObject actor, GameObject source, string trigger, Object data)
        {
            DoTrigger();
        }

        #region ISavedComponent implementation
        /// <summary>
        /// Version written alongside Save. Restore reads the data the same way whatever version it
        /// is given.
        /// </summary>
        public int SaveVersion => 1;

        public string Save()
        {
            // JsonUtility matches fields by name, so renaming any SavedData field stops older
            // saves from filling it.
            SavedData savedData = new SavedData
            {
                T = _trigger,
                N = _numTriggers,
                P = _pauseGame,
                C = _triggerCount,
                CT = _completedTrigger,
                D = _dialogEntries
            };

            return JsonUtility.ToJson(savedData);
        }

        public void Restore(int version, string data)
        {
            SavedData savedData = JsonUtility.FromJson<SavedData>(data);
            _trigger = savedData.T;
            _numTriggers = savedData.N;
            _pauseGame = savedData.P;
            _triggerCount = savedData.C;
            _completedTrigger = savedData.CT;
            // Entries are rebuilt as new DialogEntry objects carrying only CharacterName and
            // DialogBody from the saved data.
            _dialogEntries = new DialogEntry[savedData.D.Length];
            for (int i = 0; i < savedData.D.Length; i++)
            {
                _dialogEntries[i] = new DialogEntry
                {
                    CharacterName = savedData.D[i].CharacterName,
                    DialogBody = savedData.D[i].DialogBody
                };
            }
        }

        public void PostRestore()
        {
        }
        #endregion
        
        
        [Serializable]
        private class SavedData
        {
            public string T;

            public int C;

            public bool P;

            public int N;

            public string CT;

            public DialogEntry[] D;
        }
    }
}
