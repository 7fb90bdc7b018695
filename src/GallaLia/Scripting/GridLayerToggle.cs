/*
 * Shows and hides one child layer of the level's Grid object in response to named triggers. Start
 * registers the enable and disable handlers and finds the layer by path. OnEnable re-registers
 * only after Start has run, and OnDisable removes the handlers, so registration follows the
 * component's enabled state. Each handler checks an optional parameter and then calls SetActive on
 * the cached layer, and the trigger specs and layer name are saved and restored as JSON.
 */
using System;
using GallaLia.Data;
using UnityEngine;

namespace GallaLia.Scripting
{
    public class GridLayerToggle : MonoBehaviour, ISavedComponent
    {
        [Header("Input Trigger")]
        [SerializeField]
        [Tooltip("Trigger to turn the layer off")]
        private TriggerSpec _disableTrigger = new TriggerSpec();

        [SerializeField]
        [Tooltip("Trigger to turn the layer on")]
        private TriggerSpec _enableTrigger = new TriggerSpec();

        [Header("Other parameters")]
        [SerializeField]
        [Tooltip("The name of the layer to toggle. Must be a direct descendent within the 'Grid' on the level")]
        private string _layerName = "Additive";

        private GameObject _layerObject;
        private bool _started;

        [Serializable]
        public class TriggerSpec
        {
            /// <summary>
            /// Trigger to listen for; an empty name means no handler is registered.
            /// </summary>
            public string TriggerName = "";
            /// <summary>
            /// Optional payload filter; empty accepts any payload.
            /// </summary>
            public string TriggerParameter = "";
        }

        #region Unity functions

        // Start is called before the first frame update
        void Start()
        {
            if(_enableTrigger != null && !string.IsNullOrEmpty(_enableTrigger.TriggerName))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_enableTrigger.TriggerName, OnEnableTrigger);
            }

            if(_disableTrigger != null && !string.IsNullOrEmpty(_disableTrigger.TriggerName))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_disableTrigger.TriggerName, OnDisableTrigger);
            }

            // GameObject.Find with this path only matches an active object with this name directly
            // under an object named Grid. A layer that is inactive at Start is not found, and both
            // handlers then do nothing.
            _layerObject = GameObject.Find("Grid/" + _layerName);
            if(!_layerObject)
            {
                Debug.LogErrorFormat("Unable to find grid layer {0}", _layerName);
            }
            _started = true;
        }

        void OnEnable()
        {
            // On first activation OnEnable runs before Start, and the flag leaves that first
            // registration to Start so handlers are not added twice.
            if(!_started) { return; }
            if(_enableTrigger != null && !string.IsNullOrEmpty(_enableTrigger.TriggerName))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_enableTrigger.TriggerName, OnEnableTrigger);
            }

            if(_disableTrigger != null && !string.IsNullOrEmpty(_disableTrigger.TriggerName))
            {
                TriggerSystem.instance.RegisterTriggerHandler(_disableTrigger.TriggerName, OnDisableTrigger);
            }
        }

        void OnDisable()
        {
            if(_enableTrigger != null && !string.IsNullOrEmpty(_enableTrigger.TriggerName))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_enableTrigger.TriggerName, OnEnableTrigger);
            }

            if(_disableTrigger != null && !string.IsNullOrEmpty(_disableTrigger.TriggerName))
            {
                TriggerSystem.instance.RemoveTriggerHandler(_disableTrigger.TriggerName, OnDisableTrigger);
            }
        }
        #endregion

        #region Event Handlers

        void OnEnableTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            // An empty parameter accepts any payload; otherwise the payload, cast to string, must
            // equal it exactly. A null payload fails a non-empty parameter, and a non-string
            // payload makes the cast throw.
            if(string.IsNullOrEmpty(_enableTrigger.TriggerParameter) || _enableTrigger.TriggerParameter == (string)data)
            {
                if(_layerObject)
                {
                    _layerObject.SetActive(true);
                }
            }
        }

        private void OnDisableTrigger(GameObject actor, GameObject source, string trigger, object data)
        {
            if(string.IsNullOrEmpty(_disableTrigger.TriggerParameter) || _disableTrigger.TriggerParameter == (string)data)
            {
                if(_layerObject)
                {
                    _layerObject.SetActive(false);
                }
            }
        }

        #endregion

        #region ISavedComponent interface

        public int SaveVersion => 1;

        public string Save()
        {
            SavedData save = new SavedData()
            {
                ET = this._enableTrigger,
                DT = this._disableTrigger,
                L = this._layerName
            };

            // JsonUtility writes the public fields of the nested specs, so both trigger names and
            // parameters are kept.
            return JsonUtility.ToJson(save);
        }

        public void Restore(int version, string data)
        {
            // The saved specs and name are assigned to the fields only; existing handler
            // registrations and _layerObject are left as they are.
            SavedData save = JsonUtility.FromJson<SavedData>(data);
            this._enableTrigger = save.ET;
            this._disableTrigger = save.DT;
            this._layerName = save.L;
        }

        public void PostRestore()
        {

        }

        [Serializable]
        private class SavedData
        {
            public TriggerSpec ET;
            public TriggerSpec DT;
            public string L;
        }

        #endregion
    }
}
