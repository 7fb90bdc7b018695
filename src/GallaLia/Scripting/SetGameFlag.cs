/*
 * Sets or clears a named game flag when a configured trigger fires, in either the global flag set
 * or the per-level flags for the current level. Handlers are registered in Start, registered again
 * on later enables and removed on disable. Saving writes each setting through SaveUtils under a
 * short key, the setting's index in SaveKeyLookup, and joins the entries with commas. Restoring
 * maps those keys back through the same list and parses each value into its field.
 */
using System;
using System.Collections.Generic;
using GallaLia.Data;
using UnityEngine;

namespace GallaLia.Scripting
{
    /// <summary>
    /// Trigger name plus optional payload filter; an empty TriggerName means no handler is
    /// registered.
    /// </summary>
    [Serializable]
    public class TriggerEventSpec
    {
        public string TriggerName = "";
        public string TriggerParameter = "";
    }

    public class SetGameFlag : MonoBehaviour, ISavedComponent
    {
        [Header("Input")]
        [SerializeField]
        private TriggerEventSpec _trigger;

        [SerializeField]
        [Tooltip("Is the flag global or local")]
        private bool _global = true;

        [Header("Flag Specs")]
        [SerializeField]
        private string _flagName;

        [SerializeField]
        private bool _clearFlag;

        private bool _started;

        void Start()
        {
            _started = true;
            if(_trigger != null && !string.IsNullOrEmpty(_trigger.TriggerName))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_trigger.TriggerName, OnTrigger);
            }
        }

        void OnEnable()
        {
            if (_started) Start();
        }

        void OnDisable()
        {
            if(_trigger != null && !string.IsNullOrEmpty(_trigger.TriggerName))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_trigger.TriggerName, OnTrigger);
            }
        }

        void OnTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            // Not sure how this could have been invoked
            if(string.IsNullOrEmpty(_flagName))
            {
                return;
            }

            if(_trigger != null && string.IsNullOrEmpty(_trigger.TriggerParameter) || _trigger.TriggerParameter == (string)data)
            {
                // _clearFlag chooses between removing and adding the flag; _global chooses
                // GlobalFlags or the per-level store keyed by SceneManager's current level.
                if(_clearFlag)
                {
                    if(_global)
                    {
                        GameState.instance.GlobalFlags.Remove(_flagName);
                    }
                    else
                    {
                        GameState.instance.PerLevelFlags.Unset(SceneManager.instance.CurrentLevel, _flagName);
                    }
                }
                else
                {
                    if(_global)
                    {
                        GameState.instance.GlobalFlags.Add(_flagName);
                    }
                    else
                    {
                        GameState.instance.PerLevelFlags.Set(SceneManager.instance.CurrentLevel, _flagName);
                    }
                }
            }
        }

        #region Keying item mappings to shorthand

        /// <summary>
        /// Position in this list is the saved key, so "_trigger.name" is stored as "0" and
        /// "_clearFlag" as "4". Reordering or inserting entries changes these keys, and data saved
        /// earlier would then map to other fields.
        /// </summary>
        static readonly List<string> SaveKeyLookup =
            new List<string>()
            {
                "_trigger.name",
                "_trigger.param",
                "_flagName",
                "_global",
                "_clearFlag"
            };

        private static string TranslateKey(string key)
        {
            // Keys not in the list are returned unchanged and saved under their full name.
            int shortkey = SaveKeyLookup.IndexOf(key);
            if(shortkey >= 0)
            {
                key = shortkey.ToString();
            }

            return key;
        }

        #endregion

        #region ISavedComponent interface

        public int SaveVersion => 1;

        public string Save()
        {
            // Capacity is one entry per lookup key.
            var savedata = new List<string>(SaveKeyLookup.Count);

            SaveUtils.AddValue(TranslateKey("_trigger.name"), _trigger.TriggerName, ref savedata);
            SaveUtils.AddValue(TranslateKey("_trigger.param"), _trigger.TriggerParameter, ref savedata);
            SaveUtils.AddValue(TranslateKey("_flagName"), _flagName, ref savedata);
            SaveUtils.AddValue(TranslateKey("_global"), _global, ref savedata);
            SaveUtils.AddValue(TranslateKey("_clearFlag"), _clearFlag, ref savedata);

            return string.Join(",", savedata);
        }

        public void Restore(int version, string data)
        {
            // A fresh spec is created first, so a trigger name or parameter missing from the data
            // starts as an empty string rather than keeping an earlier value.
            _trigger = new TriggerEventSpec();

            // Key conversion is driven by SaveKeyLookup, and the branches below match the full
            // setting names.
            SaveUtils.ProcessSavedValues(data, key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
                (key, value) =>
                    {
                        if(key == "_trigger.name")
                        {
                            SaveUtils.ParseValue(ref _trigger.TriggerName, value);
                        }
                        else if(key == "_trigger.param")
                        {
                            SaveUtils.ParseValue(ref _trigger.TriggerParameter, value);
                        }
                        else if(key == "_flagName")
                        {
                            SaveUtils.ParseValue(ref _flagName, value);
                        }
                        else if(key == "_global")
                        {
                            SaveUtils.ParseValue(ref _global, value);
                        }
                        else if(key == "_clearFlag")
                        {
                            SaveUtils.ParseValue(ref _clearFlag, value);
                        }
                    });

        }

        public void PostRestore()
        {
            
        }
        #endregion

    }

}
