using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

using GallaLia.Options;


namespace GallaLia.UI
{
    public class InGameOptions : MonoBehaviour
    {
        // the views this menu can show
        public enum OptionsView
        {
            SoundOptions,
            ControlOptions,
            LanguageOptions
        }

        // the 'Options' menu itself
        [SerializeField] private GameObject _optionsList;

        // the Sound Option view
        [SerializeField] private GallaLia.Options.SoundOptions _soundOptions;

        // the Keyboard/Mouse Control View
        [SerializeField] private GallaLia.Options.ControlOptions _controlOptions;

        // the Language View
        [SerializeField] private GallaLia.Options.LanguageOptions _languageOptions;

        // the Save/Discard Changes dialog
        [SerializeField] private SaveDiscardDialog _saveDiscardDialog;

        // true if this component's Start() function has been called. This is required because our OnEnable() function may
        // be called before Start() 
        private bool _wasStarted;

        /// <summary>
        /// Initialization
        /// </summary>
        private void Awake()
        {
            // make sure settings are initialized
            Data.Settings.instance.Initialize();
        }


        /// <summary>
        /// First time initialization
        /// </summary>
        private void Start()
        {
            _languageOptions.gameObject.SetActive(false);
            _controlOptions.gameObject.SetActive(false);
            _soundOptions.gameObject.SetActive(false);

            _optionsList.gameObject.SetActive(true);

            _soundOptions.MenuDismissed += OnSoundOptionsClosed;
            _controlOptions.MenuDismissed += OnControlOptionsClosed;
            _languageOptions.MenuDismissed += OnLanguageOptionsClosed;
            _soundOptions.ShowControls += OnShowControls;
            _optionsList.GetComponent<MenuHandler>().CancelRequested += OnOptionsListClosed;

            _wasStarted = true;
        }

        /// <summary>
        /// Post-awakening state
        /// </summary>
        private void OnEnable()
        {
            if(_wasStarted == true)
            {
                _languageOptions.gameObject.SetActive(false);
                _controlOptions.gameObject.SetActive(false);
                _soundOptions.gameObject.SetActive(false);

                _optionsList.gameObject.SetActive(true);

                _soundOptions.MenuDismissed += OnSoundOptionsClosed;
                _controlOptions.MenuDismissed += OnControlOptionsClosed;
                _languageOptions.MenuDismissed += OnLanguageOptionsClosed;
                _soundOptions.ShowControls += OnShowControls;
                _optionsList.GetComponent<MenuHandler>().CancelRequested += OnOptionsListClosed;
            }
        }

        /// <summary>
        /// Reset state
        /// </summary>
        private void OnDisable()
        {
            if(_wasStarted == true)
            {
                // unsubscribe from all 'dismissed' notices
                _soundOptions.MenuDismissed -= OnSoundOptionsClosed;
                _controlOptions.MenuDismissed -= OnControlOptionsClosed;
                _languageOptions.MenuDismissed -= OnLanguageOptionsClosed;
                _soundOptions.ShowControls -= OnShowControls;
                _optionsList.GetComponent<MenuHandler>().CancelRequested -= OnOptionsListClosed;
            }
        }


        /// <summary>
        /// Switches to another option view
        /// </summary>
        /// <param name="view"></param>
        public void ShowView(OptionsView view)
        {
            _soundOptions.gameObject.SetActive(view == OptionsView.SoundOptions);
            _controlOptions.gameObject.SetActive(view == OptionsView.ControlOptions);
            _languageOptions.gameObject.SetActive(view == OptionsView.LanguageOptions);
            _optionsList.SetActive(false);
        }
            
        /// <summary>
        /// Tells us we should show the sound options view
        /// </summary>
        public void OnSoundOptionsButton()
        {
            ShowView(OptionsView.SoundOptions);
        }

        /// <summary>
        /// Called when the volume controls view wants to close
        /// </summary>
        private void OnSoundOptionsClosed()
        {
            // if the user modified the volume, confirm with the user
            if(_soundOptions.IsDirty == true)
            {
                _saveDiscardDialog.gameObject.SetActive(true);
                _saveDiscardDialog.save.AddListener(OnSaveSoundOptions);
                _saveDiscardDialog.discard.AddListener(OnDiscardSoundOptions);
            }
            // otherwise, close the screen and return to the main menu
            else
            {
                _soundOptions.gameObject.SetActive(false);
                _optionsList.SetActive(true);
            }
        }

        /// <summary>
        /// Called when Save is selected by the user
        /// </summary>
        private void OnSaveSoundOptions()
        {
            // save the updated options
            _soundOptions.OnSaveChanges();
            _saveDiscardDialog.save.RemoveListener(OnSaveSoundOptions);
            _saveDiscardDialog.discard.RemoveListener(OnDiscardSoundOptions);
            _saveDiscardDialog.gameObject.SetActive(false);

            // close the screen and return to main menu
            _soundOptions.gameObject.SetActive(false);
            _optionsList.SetActive(true);
        }

        /// <summary>
        /// Called when Discard is selected by the user
        /// </summary>
        private void OnDiscardSoundOptions()
        {
            // revert options for audio volume
            _soundOptions.OnDiscardChanges();
            _saveDiscardDialog.save.RemoveListener(OnSaveSoundOptions);
            _saveDiscardDialog.discard.RemoveListener(OnDiscardSoundOptions);
            _saveDiscardDialog.gameObject.SetActive(false);

            // close the screen and return to main menu
            _soundOptions.gameObject.SetActive(false);
            _optionsList.SetActive(true);
        }

        /// <summary>
        /// Tells us we should show the control config options
        /// </summary>
        public void OnControlOptionsButton()
        {
            ShowView(OptionsView.ControlOptions);
        }

        /// <summary>
        /// Called when the control config options wants to close
        /// </summary>
        private void OnControlOptionsClosed()
        {
            // if the user modified control settings...
            if(_controlOptions.IsDirty == true)
            {
                // ask the user whether to save or discard the changes
                _saveDiscardDialog.save.AddListener(OnSaveControlOptions);
                _saveDiscardDialog.discard.AddListener(OnDiscardControlOptions);

                _saveDiscardDialog.gameObject.SetActive(true);
            }
            // otherwise, dismiss the menu
            else
            {
                _controlOptions.gameObject.SetActive(false);
                _optionsList.SetActive(true);
            }
        }

        /// <summary>
        /// Called when Save is selected by the user
        /// </summary>
        private void OnSaveControlOptions()
        {
            // save the updated options
            _controlOptions.OnSaveChanges();
            _saveDiscardDialog.save.RemoveListener(OnSaveControlOptions);
            _saveDiscardDialog.discard.RemoveListener(OnDiscardControlOptions);
            _saveDiscardDialog.gameObject.SetActive(false);

            // close the dialog and return to main menu
            _controlOptions.gameObject.SetActive(false);
            _optionsList.SetActive(true);
        }

        /// <summary>
        /// Called when Discard is selected by the user
        /// </summary>
        private void OnDiscardControlOptions()
        {
            // revert any changed controller settings
            _controlOptions.OnDiscardChanges();
            _saveDiscardDialog.save.RemoveListener(OnSaveControlOptions);
            _saveDiscardDialog.discard.RemoveListener(OnDiscardControlOptions);
            _saveDiscardDialog.gameObject.SetActive(false);

            // close the dialog and return to main menu
            _controlOptions.gameObject.SetActive(false);
            _optionsList.SetActive(true);
        }

        /// <summary>
        /// Tells us we should show the language selection view
        /// </summary>
        public void OnLanguageOptionsButton()
        {
            ShowView(OptionsView.LanguageOptions);
        }

        /// <summary>
        /// Called when the language selection view wants to close
        /// </summary>
        private void OnLanguageOptionsClosed()
        {
            // if the user modified language settings...
            if(_languageOptions.IsDirty == true)
            {
                // ask the user whether to save or discard the changes
                _saveDiscardDialog.save.AddListener(OnSaveLanguageOptions);
                _saveDiscardDialog.discard.AddListener(OnDiscardLanguageOptions);

                _saveDiscardDialog.gameObject.SetActive(true);
            }
            // otherwise, dismiss the menu
            else
            {
                _languageOptions.gameObject.SetActive(false);
                _optionsList.SetActive(true);
            }
        }

        /// <summary>
        /// Called when Save is selected by the user
        /// </summary>
        private void OnSaveLanguageOptions()
        {
            // save the updated options
            _languageOptions.OnSaveChanges();
            _saveDiscardDialog.save.RemoveListener(OnSaveLanguageOptions);
            _saveDiscardDialog.discard.RemoveListener(OnDiscardLanguageOptions);
            _saveDiscardDialog.gameObject.SetActive(false);

            // close the dialog and return to main menu
            _languageOptions.gameObject.SetActive(false);
            _optionsList.SetActive(true);
        }

        /// <summary>
        /// Called when Discard is selected by the user
        /// </summary>
        private void OnDiscardLanguageOptions()
        {
            // revert any changed language settings
            _languageOptions.OnDiscardChanges();
            _saveDiscardDialog.save.RemoveListener(OnSaveLanguageOptions);
            _saveDiscardDialog.discard.RemoveListener(OnDiscardLanguageOptions);
            _saveDiscardDialog.gameObject.SetActive(false);

            // close the dialog and return to main menu
            _languageOptions.gameObject.SetActive(false);
            _optionsList.SetActive(true);
        }


        // raised when the options list is closed
        public System.Action MenuClosing;


        /// <summary>
        /// Closes the entire options menu
        /// </summary>
        public void OnOptionsListClosed()
        {
            MenuClosing?.Invoke();
        }
        
        /// <summary>
        /// Called when the sound options view asks to show the controls
        /// </summary>
        private void OnShowControls()
        {
            _soundOptions.gameObject.SetActive(false);
            _languageOptions.gameObject.SetActive(false);
            _controlOptions.gameObject.SetActive(true);
            _optionsList.SetActive(false);
        }
    }
}
