/*
 * Forwards a trigger only when required game flags are set. On the input trigger it checks an
 * optional per-level flag for the current level and a list of global flags. If all are set, it
 * re-emits the output trigger from this object with the incoming data. Its configuration is saved
 * as a comma-joined list of values whose keys are shortened to their position in a fixed key list.
 */
using UnityEngine;
using System.Collections.Generic;
using GallaLia.Data;

namespace GallaLia
{
	public class GameFlagFilter : MonoBehaviour, ISavedComponent
	{
        [Header("Input")]
        [SerializeField]
		private string _inputTrigger;

		[SerializeField]
		[Tooltip("Output event is sent only if all these global flags are set")]
		private string[] _requiredGlobalFlags;

		[SerializeField]
		[Tooltip("Output event is sent only if this flag is set for the current level")]
		private string _requiredLevelFlag;

        [Header("Output")]
        [SerializeField]
        private string _outputTrigger = "";

        [SerializeField]
        private string _outputParameter = "";

		private bool _started;

		private void Start()
		{
			if (!string.IsNullOrEmpty(_inputTrigger))
			{
				TriggerSystem.instance.RegisterTriggerHandler(_inputTrigger, OnTrigger);
			}
			_started = true;
		}

		private void OnEnable()
		{
			if (_started) Start();
		}

		private void OnDisable()
		{
			if (!string.IsNullOrEmpty(_inputTrigger))
			{
				TriggerSystem.instance.RemoveTriggerHandler(_inputTrigger, OnTrigger);
			}
		}

		void OnTrigger(GameObject actor, GameObject source, string trigger, object data)
		{
			if (!string.IsNullOrEmpty(_outputTrigger))
			{
				// With no global flags listed and no level flag set, nothing is forwarded at all.
				if (_requiredGlobalFlags.Length > 0 || !string.IsNullOrEmpty(_requiredLevelFlag))
				{
					bool passed = string.IsNullOrEmpty(_requiredLevelFlag) || GameState.instance.PerLevelFlags.IsSet(SceneManager.instance.CurrentLevel, _requiredLevelFlag);
					if (_requiredGlobalFlags != null)
					{
						foreach (var flag in _requiredGlobalFlags)
						{
							// Empty entries in the list count as satisfied. Any missing flag
							// leaves passed false for the rest of the loop.
							passed = passed && (string.IsNullOrEmpty(flag) || GameState.instance.GlobalFlags.Contains(flag));
						}
					}

					// if conditions pass, pass through
					if(passed)
						TriggerSystem.instance.Trigger(gameObject, gameObject, _outputTrigger, data);
				}
			}
		}

		#region ISavedComponent implementation

		public int SaveVersion => 1;

		/// <summary>
		/// Position in this list is the saved key, so reordering or inserting entries changes how
		/// existing saves are read.
		/// </summary>
		static readonly List<string> SaveKeyLookup = new List<string>()
		{
			"_inputTrigger",
			"_outputTrigger",
			"_outputParameter",
			"_requiredGlobalFlags",
			"_requiredLevelFlag"
		};

		/// <summary>
		/// Turns a field name into its index in SaveKeyLookup; for example, "_outputTrigger"
		/// becomes "1". Names not in the list are returned unchanged.
		/// </summary>
		private static string TranslateKey(string key)
		{
			var keyIndex = SaveKeyLookup.IndexOf(key);
			if (keyIndex >= 0)
			{
				key = keyIndex.ToString();
			}

			return key;
		}

		public string Save()
		{
			var result = new List<string>(SaveKeyLookup.Count);

			SaveUtils.AddValue(TranslateKey("_inputTrigger"), _inputTrigger, ref result);
			SaveUtils.AddValue(TranslateKey("_outputTrigger"), _outputTrigger, ref result);
			SaveUtils.AddValue(TranslateKey("_outputParameter"), _outputParameter, ref result);
			SaveUtils.AddValue(TranslateKey("_requiredGlobalFlags"), _requiredGlobalFlags, ref result);
			SaveUtils.AddValue(TranslateKey("_requiredLevelFlag"), _requiredLevelFlag, ref result);

			return string.Join(",", result);
		}

		public void Restore(int version, string data)
		{
			// Saved keys are mapped back through the same SaveKeyLookup list before the switch.
			// The switch matches full field names and ignores any other key.
			SaveUtils.ProcessSavedValues(data, key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup), (key, value) =>
			{
				switch (key)
				{
					case "_inputTrigger":
						SaveUtils.ParseValue(ref _inputTrigger, value);
						break;

					case "_outputTrigger":
						SaveUtils.ParseValue(ref _outputTrigger, value);
						break;

					case "_outputParameter":
						SaveUtils.ParseValue(ref _outputParameter, value);
						break;

					case "_requiredGlobalFlags":
						SaveUtils.ParseValue(ref _requiredGlobalFlags, value);
						break;

					case "_requiredLevelFlag":
						SaveUtils.ParseValue(ref _requiredLevelFlag, value);
						break;
				}
			});
		}

		public void PostRestore()
		{
		}
		#endregion

	}
}
