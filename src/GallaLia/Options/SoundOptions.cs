using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using GallaLia.Data;
using QuataNia.Core;

namespace GallaLia.Options
{
    public class SoundOptions : MonoBehaviour
    {
        // the fmod sound event to play as a sample when the volume changes
        [SerializeField, FMODUnity.EventRef]
        private string sampleSoundEvent;

        [SerializeField, Tooltip("Delay between playing audio samples when adjusting volume")]
        private float sampleDelay = 0.2f;

        // volume slider prefab roots; the actual sliders are looked up below them
        [SerializeField] private GameObject musicVolumeSlider;
        [SerializeField] private GameObject sfxVolumeSlider;

        private Slider _musicVolumeSlider;
        private Slider _sfxVolumeSlider;

        [SerializeField] private GameObject[] controls;
        [SerializeField, FMODUnity.EventRef] private string selectionChangedSoundEvent;
        [SerializeField, FMODUnity.EventRef] private string selectedSoundEvent;

        // the current axis directions from the d-pad or left stick
        private InputWrapper.AxisDirection _verticalDirection;
        private InputWrapper.AxisDirection _horizontalDirection;

        [SerializeField] private GameObject buttonsArea;
        [SerializeField] private GameObject gamepadCloseButton;

        // the time of the last played sample SFX
        private float lastSamplePlayTime;

        // true if this component's Start() has been called
        private bool started;

        // callback used to indicate when the volume controls menu has been dismissed
        public Action MenuDismissed;

        // callback used to indicate when current controller visuals should be changed
        public Action ShowControls;

        // callback to show credits
        public Action ShowCredits;

        // delay between changes while a control is selected
        private const float SELECTION_CHANGE_DELAY = 0.2f;

        private int _selectedControl = 0;
        private float _selectionChangeDelay = 0.0f;
        private bool _selected;
        private float _selectDelay;
        private Slider _activeSlider = null;

        // the original SFX volume before this options view was shown
        private float _originalSFXVolume;

        // the original music volume before this options view was shown
        private float _originalMusicVolume;

        // if greater than 0, don't act on update or value change events
        private int _suppress;

        /// <summary>
        /// Initialize state
        /// </summary>
        private void Awake()
        {
            // make sure settings are initialized
            Settings.instance.Initialize();

            // find the real sliders so that we can change their values directly
            _musicVolumeSlider = musicVolumeSlider.GetComponentInChildren<Slider>();
            _sfxVolumeSlider = sfxVolumeSlider.GetComponentInChildren<Slider>();

            _selected = false;
            _selectDelay = 0.5f;
            _selectedControl = 0;
            _suppress = 0;
        }

        /// <summary>
        /// Initial state+first time creation
        /// </summary>
        private void Start()
        {
            buttonsArea.SetActive(true);
            gamepadCloseButton.SetActive(false);

            // don't handle change slider controls
            ++_suppress;

            started = true;
            _musicVolumeSlider.value = AudioManager.GetMusicVolume();
            _sfxVolumeSlider.value = AudioManager.GetSFXVolume();
            _originalMusicVolume = _musicVolumeSlider.value;
            _originalSFXVolume = _sfxVolumeSlider.value;
            _verticalDirection = InputWrapper.AxisDirection.None;
            _horizontalDirection = InputWrapper.AxisDirection.None;
            _selected = false;
            _selectDelay = 0.5f;
            _selectedControl = 0;

            // set sample time to now so we don't immediately play a SFX sample after opening options
            lastSamplePlayTime = Time.unscaledTime;

            UpdateSelection();

            // allow updating/change slider controls
            --_suppress;
        }

        /// <summary>
        /// Post-awakening state
        /// </summary>
        private void OnEnable()
        {
            if(started == true)
            {
                // don't handle change slider controls
                ++_suppress;

                // default the volume sliders to the current volume
                _musicVolumeSlider.value = AudioManager.GetMusicVolume();
                _sfxVolumeSlider.value = AudioManager.GetSFXVolume();
                _verticalDirection = InputWrapper.AxisDirection.None;
                _horizontalDirection = InputWrapper.AxisDirection.None;
                _selected = false;
                _selectDelay = 0.5f;
                _selectedControl = 0;

                // set sample time to now so we don't immediately play a SFX sample after opening options
                lastSamplePlayTime = Time.unscaledTime;

                UpdateSelection();

                // allow updating/change slider controls
                --_suppress;
            }
        }


        private void UpdateSelection()
        {
            Selectable selectable = controls[_selectedControl].GetComponent<Selectable>();
            if (selectable != null)
            {
                selectable.OnSelect(null);
                selectable.Select();
            }
        }
        /// <summary>
        /// Per-frame update
        /// </summary>
        private void Update()
        {
            if (_selectDelay > 0.0f)
            {
                _selectDelay -= Time.unscaledDeltaTime;
            }

            if (_selectionChangeDelay > 0.0f)
            {
                _selectionChangeDelay -= Time.unscaledDeltaTime;
            }

            if (_selectionChangeDelay <= 0.0f)
            {
                if (_activeSlider != null)
                {
                    if (_horizontalDirection == InputWrapper.AxisDirection.Positive)
                    {
                        _activeSlider.value = Mathf.Min(_activeSlider.value + 0.05f, 1.0f);
                        _selectionChangeDelay = 0.25f;
                    }
                    if (_horizontalDirection == InputWrapper.AxisDirection.Negative)
                    {
                        _activeSlider.value = Mathf.Max(_activeSlider.value - 0.05f, 0.0f);
                        _selectionChangeDelay = 0.25f;
                    }
                }
                else
                {
                    int newSelection = _selectedControl;
                    if (_verticalDirection == InputWrapper.AxisDirection.Negative && _selectedControl > 0)
                    {
                        newSelection--;
                    }
                    else if (_verticalDirection == InputWrapper.AxisDirection.Positive && _selectedControl < controls.Length - 1)
                    {
                        newSelection++;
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
        }

        /// <summary>
        /// Updates music volume
        /// </summary>
        /// <param name="value">New music volume</param>
        public void OnMusicVolumeChange(float value)
        {
            // don't handle change slider controls
            if (_suppress > 0)
            {
                return;
            }
            AudioManager.SetMusicVolume(value);
        }

        /// <summary>
        /// Updates SFX volume
        /// </summary>
        /// <param name="value">New SFX volume</param>
        public void OnSFXVolumeChange(float value)
        {
            // don't handle change slider controls
            if (_suppress > 0)
            {
                return;
            }
            AudioManager.SetSFXVolume(value);
            // if enough time has passed since the last sample play, play a sample
            if (started == true && !string.IsNullOrEmpty(sampleSoundEvent) && (Time.unscaledTime - lastSamplePlayTime) > sampleDelay)
            {
                lastSamplePlayTime = Time.unscaledTime;
                AudioManager.PlaySFX(sampleSoundEvent, 1.0f);
            }
        }

        /// <summary>
        /// Returns true if the user has modified the music volume or SFX volume
        /// </summary>
        public bool IsDirty
        {
            get { return (Mathf.Abs(_originalSFXVolume - _sfxVolumeSlider.value) > Mathf.Epsilon) ||
                        (Mathf.Abs(_originalMusicVolume - _musicVolumeSlider.value) > Mathf.Epsilon); }
        }

        /// <summary>
        /// Render the control layout for the current input
        /// </summary>
        public void OnControls()
        {
            ShowControls?.Invoke();
        }

        /// <summary>
        /// Called when the player presses the back button
        /// </summary>
        public void OnCancel()
        {
            // revert any change to audio volume
            AudioManager.RevertSFXVolumeChange();
            AudioManager.RevertMusicVolumeChange();
            _musicVolumeSlider.value = _originalMusicVolume;
            _sfxVolumeSlider.value = _originalSFXVolume;

            MenuDismissed?.Invoke();
        }

        /// <summary>
        /// Called when the player presses the OK button
        /// </summary>
        public void OnOk()
        {
            // commit changes to audio volume
            AudioManager.CommitSFXVolumeChange();
            AudioManager.CommitMusicVolumeChange();

            // update original volume levels
            _originalSFXVolume = _sfxVolumeSlider.value;
            _originalMusicVolume = _musicVolumeSlider.value;

            // save settings
            Settings.instance.Save();

            MenuDismissed?.Invoke();
        }

        public void OnGamepadClose()
        {
            MenuDismissed?.Invoke();
        }

        /// <summary>
        /// Save changes to audio volume to player settings
        /// </summary>
        public void OnSaveChanges()
        {
            // commit changes to audio volume
            AudioManager.CommitSFXVolumeChange();
            AudioManager.CommitMusicVolumeChange();
            _originalSFXVolume = _sfxVolumeSlider.value;
            _originalMusicVolume = _musicVolumeSlider.value;

            // save settings
            Settings.instance.Save();
        }

        /// <summary>
        /// Revert changes to audio volume
        /// </summary>
        public void OnDiscardChanges()
        {
            // revert any change to audio volume
            AudioManager.RevertSFXVolumeChange();
            AudioManager.RevertMusicVolumeChange();
        }

        public void OnCredits()
        {
            ShowCredits?.Invoke();
        }

        /// <summary>
        /// Called when the player presses up/north on the d-pad or left stick
        /// </summary>
        public void OnVerticalPositive()
        {
            _verticalDirection = InputWrapper.AxisDirection.Positive;
        }

        /// <summary>
        /// Called when the player presses down/south on the d-pad or left stick
        /// </summary>
        public void OnVerticalNegative()
        {
            _verticalDirection = InputWrapper.AxisDirection.Negative;
        }

        /// <summary>
        /// Called when the player releases the up/down keys on the d-pad orleft stick
        /// </summary>
        public void OnVerticalNeutral()
        {
            _verticalDirection = InputWrapper.AxisDirection.None;
        }

        /// <summary>
        /// Called when the player presses right/east on the d-pad or left stick
        /// </summary>
        public void OnHorizontalPositive()
        {
            _horizontalDirection = InputWrapper.AxisDirection.Positive;
        }

        /// <summary>
        /// Called when the player presses left/west on the d-pad or left stick
        /// </summary>
        public void OnHorizontalNegative()
        {
            _horizontalDirection = InputWrapper.AxisDirection.Negative;
        }

        /// <summary>
        /// Called when the player releases the left/right keys on the d-pad orleft stick
        /// </summary>
        public void OnHorizontalNeutral()
        {
            _horizontalDirection = InputWrapper.AxisDirection.None;
        }


        /// <summary>
        /// Called when the player presses the submit button
        /// </summary>
        public void OnSubmitButton()
        {
            if (_selectDelay >= 0.0f)
            {
                return;
            }

            if (_activeSlider != null)
            {
                AudioManager.PlaySFX(selectedSoundEvent, 1.0f);
                UpdateSelection();
                _selectDelay = SELECTION_CHANGE_DELAY;
                _activeSlider = null;
                return;
            }
            else
            {
                if (controls[_selectedControl].GetComponentInChildren<Slider>() != null)
                {
                    AudioManager.PlaySFX(selectedSoundEvent, 1.0f);
                    _activeSlider = controls[_selectedControl].GetComponentInChildren<Slider>();
                    _activeSlider.Select();
                    _selectDelay = SELECTION_CHANGE_DELAY;
                }
                else if (controls[_selectedControl].GetComponent<Button>() != null)
                {
                    controls[_selectedControl].GetComponent<Button>().OnSubmit(null);
                    _selected = true;
                }
            }

            _selectDelay = 0.5f;
        }

        /// <summary>
        /// Called when the player presses the cancel button
        /// </summary>
        public void OnCancelButton()
        {
            if (_selectDelay > 0.0f)
            {
                return;
            }

            if (_activeSlider != null)
            {
                AudioManager.PlaySFX(selectedSoundEvent, 1.0f);
                UpdateSelection();
                _selectDelay = SELECTION_CHANGE_DELAY;
                if (_activeSlider == _musicVolumeSlider)
                {
                    AudioManager.RevertMusicVolumeChange();
                    _musicVolumeSlider.value = AudioManager.GetMusicVolume();
                }
                else
                {
                    AudioManager.RevertSFXVolumeChange();
                    _sfxVolumeSlider.value = AudioManager.GetSFXVolume();
                }
                _activeSlider = null;
            }
            else if (!_selected && _selectDelay <= 0.0f)
            {
                OnGamepadClose();
            }

        }
    }
}
