/*
 * Fills a TextMeshPro text with the localized string for a category and key, and refreshes it
 * whenever the language changes. Start waits for the app and the common asset bundles, finds a
 * text component if none is assigned, and uses the component's current text as the key when none
 * is set. While enabled it stays subscribed to LanguageChanged; an enable after Start either
 * retries the setup or refreshes the text.
 */
using UnityEngine;
using TMPro;
using System.Collections;
using GallaLia.Core;

namespace GallaLia
{
	public class Localizer : MonoBehaviour
	{
		[SerializeField] private string _localizationCategory;
		[SerializeField] private string _localizationKey;
		[SerializeField] private TextMeshProUGUI _tmpText;
		[SerializeField] private TMP_Text _tmpWorldText;
		
		private bool _started;
		
		public string LocalizationKey
		{
			get
			{
				return _localizationKey;
			}
			set
			{
				_localizationKey = value;
				UpdateLocalization();
			}
		}
		
		public string text 
		{
			set
			{
				if(_tmpText != null)
				{
					_tmpText.text = value;
				}
				else if(_tmpWorldText != null)
				{
					_tmpWorldText.text = value;
				}
			}
			get
			{
				if(_tmpText != null)
				{
					return _tmpText.text;
				}
				else if(_tmpWorldText != null)
				{
					return _tmpWorldText.text;
				}
				else
				{
					return "";
				}
			}
		}
		
		private void Start() 
		{
			_started = true;
			StartCoroutine(WaitForInitialization());
		}
		
		private IEnumerator WaitForInitialization()
		{
			yield return new WaitUntil(() => AppManager.IsReady);
			yield return new WaitUntil(AssetBundleManager.Instance.EnsureCommonAssetBundles);
			
			if(_tmpText == null && _tmpWorldText == null)
			{
				_tmpText = GetComponent<TextMeshProUGUI>();
				// TextMeshProUGUI derives from TMP_Text, so both fields may end up holding the
				// same component.
				_tmpWorldText = GetComponent<TMP_Text>();
			}
			
			if(_tmpText == null && _tmpWorldText == null)
			{
				_tmpText = GetComponentInChildren<TextMeshProUGUI>();
				_tmpWorldText = GetComponentInChildren<TMP_Text>();
			}
			
			if(string.IsNullOrEmpty(_localizationKey))
			{
				if(_tmpText != null || _tmpWorldText != null)
				{
					// An empty key is replaced by the text authored in the component, so that text
					// itself becomes the lookup key.
					_localizationKey = (_tmpText != null) ? _tmpText.text : (_tmpWorldText != null) ? _tmpWorldText.text : "";
				}
			}
			
			UpdateLocalization();
		}

		private void OnEnable()
		{
			LocalizationManager.Instance.LanguageChanged += OnLanguageChanged;
			// Before Start has run, setup is left to Start; afterwards a missing text component
			// means setup is retried instead of a plain refresh.
			if(_started 
				&& _tmpText == null 
				&& _tmpWorldText == null)
			{
				StartCoroutine(WaitForInitialization());
			}
			else if(_started)
			{
				UpdateLocalization();
			}
		}

		private void OnDisable()
		{
			LocalizationManager.Instance.LanguageChanged -= OnLanguageChanged;
		}
		
		public void UpdateLocalization()
		{
			// Skipped while inactive; OnEnable refreshes the text once the object is enabled again
			// after Start.
			if (isActiveAndEnabled == true)
			{
				if(_localizationKey.Length == 0)
					Debug.LogErrorFormat("Missing localization key for {0}.", name);
				
				string s = "";
				if (LocalizationManager.Instance.IsReady)
				{
					s = LocalizationManager.Instance.GetText(_localizationCategory, _localizationKey);
				}
				else
				{
					// Until the manager is ready, the key is shown wrapped in an INIT marker
					// instead of a translation.
					s = "[** INIT: " + _localizationKey + " **]";
				}
				
				if (_tmpText != null)
				{
					_tmpText.text = s;
				}
				if (_tmpWorldText != null)
				{
					_tmpWorldText.text = s;
				}
			}
		}

		private void OnLanguageChanged()
		{
			UpdateLocalization();
		}
	}
}
