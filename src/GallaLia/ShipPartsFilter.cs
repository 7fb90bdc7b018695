/*
 * Forwards an input trigger to an output trigger only when GameState.ShipParts lies within an
 * inclusive min/max range, passing the incoming data along. Saving uses Data.SaveUtils instead of
 * JSON: each field is written as a keyed value, and every key found in SaveKeyLookup is replaced
 * by its list index to shorten the string. Restore maps the saved keys back through the same list
 * and assigns the fields by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
    public class ShipPartsFilter : MonoBehaviour
        , ISavedComponent
    {
        [Header("Input")]
        [SerializeField] private string _inputTrigger;
        /// <summary>
        /// The Range attribute only limits what the inspector allows, to 0–10. Values set in code
        /// or restored from a save are not clamped.
        /// </summary>
        [SerializeField, Tooltip("Output event is sent only if the player has this number of ship parts"), Range(0,10)] private int _minShipParts;
        [SerializeField, Range(0,10)] private int _maxShipParts;

        [Header("Output")]
        [SerializeField] private string _outputTrigger = "";
        [SerializeField] private string _outputParameter = "";

        private bool _started;

        private void Start()
        {
            _started = true;
            if( !string.IsNullOrEmpty( _inputTrigger ) )
            {
                TriggerSystem.instance.RegisterTriggerHandler( _inputTrigger, OnTrigger );
            }
        }

        private void OnEnable()
        {
            if( _started ) { Start(); }
        }

        private void OnDisable()
        {
            if( !string.IsNullOrEmpty( _inputTrigger ) )
            {
                TriggerSystem.instance.RemoveTriggerHandler( _inputTrigger, OnTrigger );
            }
        }

        private void OnTrigger( GameObject actor, GameObject source, string trigger, object data )
        {
            if( !string.IsNullOrEmpty( _outputTrigger ) )
            {
                var numParts = GameState.instance.ShipParts;
                // Both bounds are inclusive: with min 2 and max 4, counts 2, 3 and 4 pass. If min
                // exceeds max, nothing passes. With both at 0, only zero parts pass.
                if (numParts >= _minShipParts && numParts <= _maxShipParts)
                {
                    TriggerSystem.instance.Trigger( this.gameObject, this.gameObject, _outputTrigger, data );
                }
            }
        }

        /// <summary>
        /// A key's position in this list is the index it is saved under, so reordering or inserting
        /// entries changes how existing saves decode. New keys are only safe when appended.
        /// </summary>
        private static readonly List<string> SaveKeyLookup = new List<string> { "_inputTrigger", "_outputTrigger", "_outputParameter", "_minShipParts", "_maxShipPats" };
        /// <summary>
        /// Returns the key's index as a string when the key is listed, for example "_outputTrigger"
        /// becomes "1". Unlisted keys are returned unchanged.
        /// </summary>
        private static string TranslateKey( string key )
        {
            var keyIndex = SaveKeyLookup.IndexOf( key );
            if (keyIndex >= 0) { key = keyIndex.ToString(); }
            return key;
        }

        public int SaveVersion { get { return 1; } }

        public string Save()
        {
            // Capacity is preset to the number of known keys, one entry per field written below.
            var allSerializedValues = new List<string>( SaveKeyLookup.Count );
            Data.SaveUtils.AddValue( TranslateKey( "_inputTrigger" ), _inputTrigger, ref allSerializedValues );
            Data.SaveUtils.AddValue( TranslateKey( "_outputTrigger" ), _outputTrigger, ref allSerializedValues );
            Data.SaveUtils.AddValue( TranslateKey( "_outputParameter" ), _outputParameter, ref allSerializedValues );
            Data.SaveUtils.AddValue( TranslateKey( "_minShipParts" ), _minShipParts, ref allSerializedValues );
            Data.SaveUtils.AddValue( TranslateKey( "_maxShipParts" ), _maxShipParts, ref allSerializedValues );

            // All entries are joined into one comma-separated string, which Restore hands back to
            // ProcessSavedValues.
            return string.Join( ",", allSerializedValues );
        }

        public void Restore( int version, string data )
        {
            // The first callback turns each saved key back into a field name through
            // SaveKeyLookup. The second assigns the value by that name. Names the switch does not
            // list are ignored.
            GallaLia.Data.SaveUtils.ProcessSavedValues( data,
                ( key ) => { return GallaLia.Data.SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup); },
                ( key, value ) =>
                {
                    switch( key )
                    {
                        case "_inputTrigger": GallaLia.Data.SaveUtils.ParseValue( ref _inputTrigger, value ); break;
                        case "_outputTrigger": GallaLia.Data.SaveUtils.ParseValue( ref _outputTrigger, value ); break;
                        case "_outputParameter": GallaLia.Data.SaveUtils.ParseValue( ref _outputParameter, value ); break;
                        case "_minShipParts": GallaLia.Data.SaveUtils.ParseValue( ref _minShipParts, value ); break;
                        case "_maxShipParts": GallaLia.Data.SaveUtils.ParseValue( ref _maxShipParts, value ); break;
                    }
                } );
        }

        public void PostRestore()
        {
        }
    }
}
