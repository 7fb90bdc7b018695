/*
 * Builds a language picker at runtime. Start clones a template entry for each supported language,
 * keeping the clones and their languages in two parallel lists, and turns on the entry for the
 * current language. Turning a toggle on switches LocalizationManager's language at once, so the
 * menu previews the change. _initialLanguage holds the language in effect when the menu opened:
 * cancel and discard restore it, and OK and save replace it after writing the choice to Settings.
 * Vertical input moves a highlight with a cooldown, and submit turns the highlighted toggle on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using GallaLia.Data;
using TMPro;
using QuataNia.Core.UI.LayoutExtensions;
using QuataNia.Core;

namespace GallaLia.Options
{
    public class LanguageOptions : MonoBehaviour
    {

        [SerializeField]
        private GameObject _languageEntryTemplate;
        [SerializeField]
        private ScrollRect _languageScroller;
        [SerializeField, FMODUnity.EventRef]
        private string selectionChangedSoundEvent;
        [SerializeField, FMODUnity.EventRef]
        private string selectedSoundEvent;

        [SerializeField]
        private GameObject buttonArea;
        [SerializeField]
        private GameObject gamepadCloseButton;

        public System.Action MenuDismissed;
        public System.Action ShowControls;
        public System.Action ShowCredits;

        /// <summary>
        /// Parallel to _languages: the entry at index i shows the language at index i.
        /// </summary>
        private List<GameObject> _languageToggles = new List<GameObject>();
        private List<SystemLanguage> _languages = new List<SystemLanguage>();
        /// <summary>
        /// Baseline for IsDirty and the language that cancel and discard restore.
        /// </summary>
        private SystemLanguage _initialLanguage;

        /// <summary>
        /// OnEnable runs before Start on the first activation, while the lists are still empty;
        /// this flag keeps UpdateSelection from indexing them then.
        /// </summary>
        private bool started;

        private const float SELECTION_CHANGE_DELAY = 0.2f;
        private int _selectedControl = 0;
        private float _selectionChangeDelay;
        /// <summary>
        /// Debounce for submit and cancel, in unscaled seconds.
        /// </summary>
        private float _selectDelay;

        private InputWrapper.AxisDirection _verticalDirection = InputWrapper.AxisDirection.None;

        void Awake()
        {
            Settings.instance.Initialize();
            _selectDelay = 0.5f;
            _selectedControl = 0;
        }

        void Start()
        {
            buttonArea.SetActive(true);
            gamepadCloseButton.SetActive(false);
            
            started = true;
            _selectDelay = 0.5f;
            _selectedControl = 0;
            _verticalDirection = InputWrapper.AxisDirection.None;
            _initialLanguage = LocalizationManager.Instance.Language;
            // Entries follow the enumeration order of SUPPORTED_LANGUAGES.Values. If no entry
            // matches the current language, the highlight stays on index 0.
            foreach (var lang in LocalizationManager.SUPPORTED_LANGUAGES.Values)
            {
                // Clones go under the template's parent, so they join the same layout as siblings.
                GameObject langToggle = Instantiate(_languageEntryTemplate, _languageEntryTemplate.transform.parent);
                langToggle.name = lang.DisplayName;
                langToggle.GetComponentInChildren<TextMeshProUGUI>().text = lang.DisplayName;
                _languages.Add(lang.Language);
                _languageToggles.Add(langToggle);
                bool selected = lang.Language == _initialLanguage;
                langToggle.GetComponent<Toggle>().isOn = selected;
                if (selected)
                {
                    _selectedControl = _languageToggles.Count - 1;
                }

            }
            // The template is hidden only after cloning, so the clones keep the active state it
            // had when they were copied.
            _languageEntryTemplate.SetActive(false);

            UpdateSelection();
        }

        /// <summary>
        /// Re-reads the current language on every enable, so a change made elsewhere becomes the
        /// new baseline and highlight.
        /// </summary>
        private void OnEnable()
        {
            // Make sure the initial language is the same thing the user has now
            _initialLanguage = LocalizationManager.Instance.Language;
            _selectDelay = 0.5f;
            _selectedControl = 0;
            for (int i = 0; i < _languages.Count;i++)
            {
                if(_languages[i] == _initialLanguage)
                {
                    _selectedControl = i;
                    break;
                }
            }
            if (started)
            {
                UpdateSelection();
            }
        }

        /// <summary>
        /// OnSelect(null) applies the selected look directly, even when the EventSystem already
        /// holds this object and Select alone would change nothing. The scroller then brings the
        /// entry into view.
        /// </summary>
        private void UpdateSelection()
        {

            Selectable selected = _languageToggles[_selectedControl].GetComponent<Selectable>();
            if (selected != null)
            {
                selected.OnSelect(null);
                selected.Select();
                _languageScroller.EnsureItemVisible(selected.gameObject);
            }
        }

        void Update()
        {
            if (_selectDelay > 0f)
            {
                _selectDelay -= Time.unscaledDeltaTime;
            }
            if (_selectionChangeDelay > 0f)
            {
                _selectionChangeDelay -= Time.unscaledDeltaTime;
            }

            // Same stepping as the control menu: clamped at both ends, with a 0.25 s cooldown and
            // a sound only on a real move.
            if (_selectionChangeDelay <= 0f)
            {
                int newSelection = _selectedControl;
                if (_verticalDirection == InputWrapper.AxisDirection.Negative)
                {
                    if (_selectedControl > 0)
                    {
                        newSelection--;
                    }
                }
                else if (_verticalDirection == InputWrapper.AxisDirection.Positive)
                {
                    if (_selectedControl < _languageToggles.Count - 1)
                    {
                        newSelection++;
                    }
                }

                if (_selectedControl != newSelection)
                {
                    _selectedControl = newSelection;
                    AudioManager.PlaySFX(selectionChangedSoundEvent, 1.0f);
                    UpdateSelection();
                    _selectionChangeDelay = 0.25f;
                }
            }
        }

        /// <summary>
        /// Because the language is applied immediately, LocalizationManager.Language holds the
        /// pending choice, and IsDirty compares it with _initialLanguage.
        /// </summary>
        public void OnLanguageChange(bool isOn)
        {
            if (isOn)
            {
                // When switch from on to off, this is called twice. We only want to trigger on the one that is on
                for (int i = 0; i < _languageToggles.Count; i++)
                {
                    if (_languageToggles[i].GetComponent<Toggle>().isOn)
                    {
                        SystemLanguage l = _languages[i];
                        if (l != LocalizationManager.Instance.Language)
                        {
                            Debug.LogFormat("Setting new language to {0}", l);
                            LocalizationManager.Instance.Language = l;
                        }
                        break;
                    }
                }
            }
        }

        public void OnControls()
        {
            if (ShowControls != null)
            {
                ShowControls();
            }
        }

        /// <summary>
        /// Restores the opening language only if it differs, then dismisses.
        /// </summary>
        public void OnCancel()
        {
            if (_initialLanguage != LocalizationManager.Instance.Language)
            {
                LocalizationManager.Instance.Language = _initialLanguage;
            }
            if (MenuDismissed != null)
            {
                MenuDismissed();
            }
        }

        public void OnOk()
        {
            // Stores the enum name as text; SystemLanguage.French, for example, is saved as
            // "French". The baseline is then moved so IsDirty reads false.
            Settings.instance.Set<string>("Language", LocalizationManager.Instance.Language.ToString());
            Settings.instance.Save();
            _initialLanguage = LocalizationManager.Instance.Language;
            if (MenuDismissed != null)
            {
                MenuDismissed();
            }
        }

        /// <summary>
        /// Computed each time rather than stored, so any language change made elsewhere also counts
        /// as pending.
        /// </summary>
        public bool IsDirty
        {
            get { return _initialLanguage != LocalizationManager.Instance.Language; }
        }

        /// <summary>
        /// Dismisses without saving or restoring, so a previewed language stays active.
        /// </summary>
        public void OnGamepadClose()
        {
            if(MenuDismissed != null)
            {
                MenuDismissed();
            }
        }

        public void OnSaveChanges()
        {
            Settings.instance.Set<string>("Language", LocalizationManager.Instance.Language.ToString());
            Settings.instance.Save();
            _initialLanguage = LocalizationManager.Instance.Language;
        }

        public void OnDiscardChanges()
        {
            if (_initialLanguage != LocalizationManager.Instance.Language)
            {
                LocalizationManager.Instance.Language = _initialLanguage;
            }
        }

        public void OnCredits()
        {
            if (ShowCredits != null)
            {
                ShowCredits();
            }
        }

        public void OnVerticalNegative()
        {
            _verticalDirection = InputWrapper.AxisDirection.Negative;
        }

        public void OnVerticalPositive()
        {
            _verticalDirection = InputWrapper.AxisDirection.Positive;
        }

        public void OnVerticalNeutral()
        {
            _verticalDirection = InputWrapper.AxisDirection.None;
        }

        public void OnHorizontalNegative()
        {

        }
        public void OnHorizontalPositive()
        {

        }

        public void OnHorizontalNeutral()
        {

        }

        /// <summary>
        /// Turns the highlighted toggle on instead of setting the language directly; the language
        /// changes only through the toggle's own handling.
        /// </summary>
        public void OnSubmitButton()
        {
            if (_selectDelay <= 0f)
            {
                Toggle t = _languageToggles[_selectedControl].GetComponent<Toggle>();
                if (t != null)
                {
                    t.isOn = true;
                }
                _selectDelay = 0.5f;
            }
        }

        /// <summary>
        /// Unlike submit, the delay is reset on every press, accepted or not, so each press
        /// restarts the 0.5 s wait.
        /// </summary>
        public void OnCancelButton()
        {
            if (_selectDelay <= 0f)
            {
                OnGamepadClose();
            }
            _selectDelay = 0.5f;
        }
    }
}
