/*
 * Drives a menu for remapping input controls. Vertical input or row clicks pick a row from
 * keyControlRows, and starting a change opens a recording dialog and asks InputWrapper to listen
 * for a new binding. Button rows take one capture, two-direction axis rows take two (negative,
 * then positive), and four-direction rows take four (up, left, down, right). Each capture reports
 * back through OnInputMapComplete, which either queues the next capture through a short coroutine
 * or closes the dialog. New bindings stay pending in InputWrapper until OnOk or OnSaveChanges
 * saves them, or OnCancel or OnDiscardChanges reverts them.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using GallaLia.Data;
using TMPro;
using QuataNia.Core;

namespace GallaLia.Options
{

    public class ControlOptions : MonoBehaviour
    {
        [SerializeField, FMODUnity.EventRef]
        private string selectionChangedSoundEvent;
        [SerializeField, FMODUnity.EventRef]
        private string selectedSoundEvent;

        [SerializeField]
        private ControlMapRow[] keyControlRows;
        [SerializeField]
        private ScrollRect keyControlScrollArea;

        [Header("Control Recording")]
        [SerializeField]
        public GameObject _controlRecordingDialog;
        [SerializeField]
        public TextMeshProUGUI _controlRecordingInstructions;
        [SerializeField]
        private Image _progressFill;

        [SerializeField]
        private GameObject _buttonArea;
        [SerializeField]
        private GameObject _gamepadCloseButton;

        /// <summary>
        /// Index into keyControlRows of the highlighted row; Awake replaces the -1 before any
        /// lookup uses it.
        /// </summary>
        private int _selectedControl = -1;
        /// <summary>
        /// Countdown in unscaled seconds; submit and cancel input are ignored until it reaches
        /// zero, and each accepted press sets it back to 0.5.
        /// </summary>
        private float _selectDelay = 0.5f;
        /// <summary>
        /// True from the start of a remap until OnInputMapComplete ends it; while set, submit,
        /// cancel and row clicks do nothing.
        /// </summary>
        private bool _selected;

        /// <summary>
        /// Cooldown in unscaled seconds between highlight moves while a direction is held; at 0.25
        /// s, holding down steps about four rows a second.
        /// </summary>
        private float _selectionChangeDelay;
        /// <summary>
        /// Latched by the OnVertical* handlers and read every frame by Update, so a held direction
        /// keeps stepping until OnVerticalNeutral clears it.
        /// </summary>
        private InputWrapper.AxisDirection _verticalDirection = InputWrapper.AxisDirection.None;

        public System.Action MenuDismissed;

        /// <summary>
        /// While true, Update stops moving the highlight and only refreshes the recording progress
        /// bar.
        /// </summary>
        private bool _isRecordingControl;
        /// <summary>
        /// Position in _axisControlOrder for a four-direction row; it restarts at 0 for each new
        /// remap.
        /// </summary>
        private int _axisControlIndex;
        /// <summary>
        /// Which side of the current axis is being captured; it picks both the listen direction and
        /// the prompt text.
        /// </summary>
        private bool _axisControlNegative;

        enum AxisControlSequence
        {
            PrimaryAxis, // Up or Down
            SecondAxis,  // Left or Right
            Done
        }
        /// <summary>
        /// Combined with the flag flips in OnInputMapComplete, this order gives: index 0 Primary
        /// with negative (up), 1 Second still negative (left), 2 Primary flipped to positive
        /// (down), 3 Second positive (right), then 4 Done.
        /// </summary>
        private AxisControlSequence[] _axisControlOrder = new AxisControlSequence[] { AxisControlSequence.PrimaryAxis, AxisControlSequence.SecondAxis, AxisControlSequence.PrimaryAxis, AxisControlSequence.SecondAxis, AxisControlSequence.Done };

        /// <summary>
        /// Settings are initialised before any row is touched. Selecting row 1 before row 0 makes
        /// row 0's Select a real change of the EventSystem selection, which would be skipped if row
        /// 0 were already selected. This needs at least two rows.
        /// </summary>
        private void Awake()
        {
            Settings.instance.Initialize();
            _selected = false;
            _selectDelay = 0.5f;
            _selectedControl = 1;
            UpdateSelection();
            _selectedControl = 0;
            UpdateSelection();
        }
        private void Start()
        {
            // Shows the regular button area and hides the gamepad close button, then resets
            // selection and marks nothing as pending.
            _buttonArea.SetActive(true);
            _gamepadCloseButton.SetActive(false);
            _selected = false;
            _selectDelay = 0.5f;
            _selectedControl = 0;
            IsDirty = false;
            UpdateSelection();
        }

        private void OnEnable()
        {
            // Row events are hooked only in play mode. A row's lock icon shows when that row
            // cannot be remapped on the device currently in use.
            if (Application.isPlaying)
            {
                for (int i = 0; i < keyControlRows.Length; i++)
                {
                    keyControlRows[i].clicked += OnRowClicked;

                    if (keyControlRows[i].ControlLockIcon != null)
                    {
                        keyControlRows[i].ControlLockIcon.SetActive((InputWrapper.Instance.IsUsingGamepad && !keyControlRows[i].GamepadRemappable) || (!InputWrapper.Instance.IsUsingGamepad && !keyControlRows[i].KeyboardRemappable));
                    }
                }
                // Clearing the latched direction keeps input held when the menu last closed from
                // scrolling it now. The 1-then-0 selection repeats the trick from Awake.
                _verticalDirection = InputWrapper.AxisDirection.None;
                _selected = false;
                _selectDelay = 0.5f;

                _selectedControl = 1;
                UpdateSelection();
                _selectedControl = 0;
                UpdateSelection();
            }
        }


        private void OnDisable()
        {
            // Pairs with OnEnable: each enable adds one handler per row, so without this a click
            // after reopening would start OnRowClicked more than once.
            for (int i = 0; i < keyControlRows.Length; i++)
            {
                keyControlRows[i].clicked -= OnRowClicked;
            }
        }

        /// <summary>
        /// Selects the highlighted row, then scrolls so it is in view. The formula maps local y 0
        /// to the top (1) and -scrollableHeight to the bottom (0). Example: content 1000 and
        /// viewport 400 give 600; a row at y -300 gives (600 - 300) / 600 = 0.5, and one at y -900
        /// clamps to 0.
        /// </summary>
        private void UpdateSelection()
        {

            Selectable selected = keyControlRows[_selectedControl].GetComponent<Selectable>();
            if (selected != null)
            {
                selected.Select();
            }
            float scrollableHeight = keyControlScrollArea.content.rect.size.y;
            Vector2 viewSize = (keyControlScrollArea.viewport.transform as RectTransform).rect.size;
            scrollableHeight -= viewSize.y;
            float position = Mathf.Clamp((scrollableHeight + selected.transform.localPosition.y) / scrollableHeight, 0, 1);
            keyControlScrollArea.verticalNormalizedPosition = position;
        }

        private void Update()
        {
            // Both timers count down in unscaled time, so they keep running when the game's time
            // scale is 0.
            if (_selectDelay > 0f)
            {
                _selectDelay -= Time.unscaledDeltaTime;
            }

            if (_selectionChangeDelay > 0f)
            {
                _selectionChangeDelay -= Time.unscaledDeltaTime;
            }


            if (!_isRecordingControl)
            {
                if (_selectionChangeDelay <= 0f)
                {
                    int newSelection = _selectedControl;
                    if (_verticalDirection == InputWrapper.AxisDirection.Negative)
                    {
                        // Movement stops at the first and last rows and does not wrap around.
                        if (_selectedControl > 0)
                        {
                            newSelection--;
                        }
                    }
                    else if (_verticalDirection == InputWrapper.AxisDirection.Positive)
                    {
                        if (_selectedControl < keyControlRows.Length - 1)
                        {
                            newSelection++;
                        }
                    }
                    // The sound and cooldown apply only when the index actually changes, so
                    // holding against an end of the list is silent.
                    if (_selectedControl != newSelection)
                    {
                        _selectedControl = newSelection;
                        AudioManager.PlaySFX(selectionChangedSoundEvent, 1.0f);
                        UpdateSelection();
                        _selectionChangeDelay = 0.25f;
                    }
                }
            }
            else
            {
                UpdateControlRecording();
            }
        }
        private void UpdateControlRecording()
        {
            // The bar shows the share of listening time left. For example, 1.5 s remaining of 3 s
            // gives 0.5. Mathf.Max keeps a full time of 0 from dividing by zero by using 0.1
            // instead.
            _progressFill.fillAmount = InputWrapper.Instance.RemainingControlMapTime / Mathf.Max(0.1f, InputWrapper.Instance.FullControlMapTime);
        }
        
        public void OnCancel()
        {
            // Drops the pending bindings held by InputWrapper before the menu is dismissed.
            InputWrapper.Instance.RevertUserControlMapping();

            IsDirty = false;
            if (MenuDismissed != null)
            {
                MenuDismissed();
            }
        }
        public void OnOk()
        {
            // Persists the pending bindings before the menu is dismissed.
            InputWrapper.Instance.SaveUserControlMapping();
            IsDirty = false;
            if (MenuDismissed != null)
            {
                MenuDismissed();
            }
        }
        /// <summary>
        /// Set only after a remap finishes with every capture succeeding, and cleared by save,
        /// revert, OK and cancel.
        /// </summary>
        public bool IsDirty { get; private set; }
        /// <summary>
        /// Dismisses without saving or reverting, so pending bindings stay in InputWrapper and
        /// IsDirty keeps its value.
        /// </summary>
        public void OnGamepadClose()
        {
            if (MenuDismissed != null)
            {
                MenuDismissed();
            }
        }
        /// <summary>
        /// Same persistence as OnOk, without dismissing the menu.
        /// </summary>
        public void OnSaveChanges()
        {
            InputWrapper.Instance.SaveUserControlMapping();
            IsDirty = false;
        }
        /// <summary>
        /// Same revert as OnCancel, without dismissing the menu.
        /// </summary>
        public void OnDiscardChanges()
        {
            InputWrapper.Instance.RevertUserControlMapping();
            IsDirty = false;
        }

        /// <summary>
        /// Acts on whatever row _selectedControl points at, so callers set the index first. Both
        /// axis kinds begin by listening on the negative side, which matches index 0 (up) for
        /// four-direction rows and the first capture for two-direction ones. The device type comes
        /// from InputWrapper.IsUsingGamepad.
        /// </summary>
        public void OnStartControlChange()
        {
            ControlMapRow mapRow = keyControlRows[_selectedControl];
            _isRecordingControl = true;
            _axisControlIndex = 0;
            _axisControlNegative = true;
            _progressFill.fillAmount = 0f;
            _controlRecordingDialog.gameObject.SetActive(true);

            // Called after the index and flag are reset, so the prompt describes the first
            // capture.
            UpdateControlRecordingInstructionsLocalization();
            if (mapRow.ControlType == ControlMapRow.KeyControlType.Button)
            {
                InputWrapper.Instance.ListenForControlRemapping(
                    InputWrapper.Instance.IsUsingGamepad ? InputWrapper.ControlType.Joystick : InputWrapper.ControlType.Keyboard, 
                    mapRow.ControlId,
                    OnInputMapComplete);
            }
            else
            {
                InputWrapper.Instance.ListenForControlRemapping(
                    InputWrapper.Instance.IsUsingGamepad ? InputWrapper.ControlType.Joystick : InputWrapper.ControlType.Keyboard,
                    mapRow.ControlId,
                    InputWrapper.AxisDirection.Negative,
                    OnInputMapComplete);
            }
        }

        /// <summary>
        /// Refreshes the prompt text only while the recording dialog is open.
        /// </summary>
        private void UpdateLocalization()
        {
            if (_controlRecordingDialog.activeSelf)
            {
                UpdateControlRecordingInstructionsLocalization();
            }
        }

        /// <summary>
        /// Builds the prompt from a localisation key, adding the "_keyboard" suffix when
        /// LocalizationManager reports no gamepad. {DIRECTION} is filled for four-direction rows,
        /// and {CONTROL_NAME} with the row's label. For example, a button row on keyboard reads
        /// "control_dialog_prompt_remap_button_keyboard". The gamepad check here uses
        /// LocalizationManager, while listening uses InputWrapper's flag.
        /// </summary>
        private void UpdateControlRecordingInstructionsLocalization()
        {
            string instructions = "";
            ControlMapRow.KeyControlType type = keyControlRows[_selectedControl].ControlType;
            switch (type)
            {
                case ControlMapRow.KeyControlType.Axis2:
                    if(_axisControlNegative)
                        instructions = LocalizationManager.Instance.GetSimpleText("ui", "control_dialog_prompt_remap_axis2_negative" + (LocalizationManager.Instance.IsUsingGamepad ? "" : "_keyboard"));
                    else
                        instructions = LocalizationManager.Instance.GetSimpleText("ui", "control_dialog_prompt_remap_axis2_positive" + (LocalizationManager.Instance.IsUsingGamepad ? "" : "_keyboard"));
                    break;
                case ControlMapRow.KeyControlType.Button:
                    instructions = LocalizationManager.Instance.GetSimpleText("ui", "control_dialog_prompt_remap_button" + (LocalizationManager.Instance.IsUsingGamepad ? "" : "_keyboard"));
                    break;
                case ControlMapRow.KeyControlType.Axis4:
                    instructions = LocalizationManager.Instance.GetSimpleText("ui", "control_dialog_prompt_remap_axis4_direction" + (LocalizationManager.Instance.IsUsingGamepad ? "" : "_keyboard"));
                    string directionText = "";
                    // The current step and side pick the word: on the primary axis, negative is up
                    // and positive is down; on the second axis, negative is left and positive is
                    // right.
                    switch (_axisControlOrder[_axisControlIndex])
                    {
                        case AxisControlSequence.PrimaryAxis:
                            if (_axisControlNegative)
                            {
                                directionText = LocalizationManager.Instance.GetSimpleText("ui", "control_direction_up");
                            }
                            else
                            {
                                directionText = LocalizationManager.Instance.GetSimpleText("ui", "control_direction_down");
                            }
                            break;
                        case AxisControlSequence.SecondAxis:
                            if (_axisControlNegative)
                            {
                                directionText = LocalizationManager.Instance.GetSimpleText("ui", "control_direction_left");
                            }
                            else
                            {
                                directionText = LocalizationManager.Instance.GetSimpleText("ui", "control_direction_right");
                            }
                            break;
                        default:
                            directionText = "";
                            break;
                    }
                    instructions = instructions.Replace("{DIRECTION}", directionText);
                    break;
            }

            // A control type outside the three cases leaves the text empty before these
            // replacements.
            instructions = instructions.Replace("{CONTROL_NAME}", keyControlRows[_selectedControl].ControlNameText.text);
            instructions = LocalizationManager.Instance.ReplaceSubstitutions(instructions);
            _controlRecordingInstructions.text = instructions;
        }

        /// <summary>
        /// Waits 0.1 s in real time so the wait still ends when the time scale is 0. The prompt is
        /// rebuilt after the wait, from the index and flag that OnInputMapComplete has already
        /// advanced.
        /// </summary>
        IEnumerator ListenForNextControl(InputWrapper.ControlId controlId)
        {
            _progressFill.fillAmount = 0f;
            yield return new WaitForSecondsRealtime(0.1f);
            UpdateControlRecordingInstructionsLocalization();
            InputWrapper.Instance.ListenForControlRemapping(
                                InputWrapper.Instance.IsUsingGamepad ? InputWrapper.ControlType.Joystick : InputWrapper.ControlType.Keyboard,
                                controlId,
                                _axisControlNegative ? InputWrapper.AxisDirection.Negative : InputWrapper.AxisDirection.Positive,
                                OnInputMapComplete);
        }

        /// <summary>
        /// A failed capture skips straight to closing the dialog: IsDirty is left unchanged, and
        /// later steps of an axis sequence are abandoned.
        /// </summary>
        private void OnInputMapComplete(bool isSuccess)
        {
            if (isSuccess)
            {
                ControlMapRow mapRow = keyControlRows[_selectedControl];
                if (mapRow.ControlType == ControlMapRow.KeyControlType.Axis2)
                {
                    // The first success makes the flag false and listens on the positive side. The
                    // second flips it back to true and falls through to finish.
                    _axisControlNegative = !_axisControlNegative;
                    if(!_axisControlNegative)
                    {
                        StartCoroutine(ListenForNextControl(mapRow.ControlId));
                        return;
                    }
                }
                else if(mapRow.ControlType == ControlMapRow.KeyControlType.Axis4)
                {
                    Debug.LogFormat("InputMapComplete: {0}/{1}", _axisControlOrder[_axisControlIndex], (_axisControlNegative ? "Negative" : "Positive"));

                    // The index stops at 4 (Done) because reaching Done finishes the remap instead
                    // of listening again.
                    _axisControlIndex++;
                    AxisControlSequence seq = _axisControlOrder[_axisControlIndex];
                    if(seq != AxisControlSequence.Done)
                    {
                        // Alternate the negative flag if moving up/down
                        if (seq == AxisControlSequence.PrimaryAxis)
                            _axisControlNegative = !_axisControlNegative;
                        // Vertical steps rebind ControlId, while horizontal steps rebind
                        // HorizontalAxisControlId.
                        StartCoroutine(ListenForNextControl(seq == AxisControlSequence.PrimaryAxis ? mapRow.ControlId : mapRow.HorizontalAxisControlId));
                        return;
                    }
                }
                // Every row's displayed binding is refreshed, not only the edited one.
                for (int i = 0; i < keyControlRows.Length; i++)
                {
                    keyControlRows[i].MappedControl.UpdateLocalization();
                }
                IsDirty = true;
            }
            // Runs after success and failure alike; clearing _selected makes submit, cancel and
            // clicks work again.
            _controlRecordingDialog.SetActive(false);
            _isRecordingControl = false;
            _selected = false;
        }

        /// <summary>
        /// Looks up the first row with the clicked id. A row that cannot be remapped on the current
        /// device is ignored, but the search still stops there. Unlike submit, clicks do not wait
        /// for _selectDelay.
        /// </summary>
        private void OnRowClicked(InputWrapper.ControlId controlId)
        {
            if(!_selected)
            {
                for (int i = 0; i < keyControlRows.Length; i++)
                {
                    if (keyControlRows[i].ControlId == controlId)
                    {
                        if ((LocalizationManager.Instance.IsUsingGamepad && keyControlRows[i].GamepadRemappable) ||
                        (!LocalizationManager.Instance.IsUsingGamepad && keyControlRows[i].KeyboardRemappable))
                        {

                            _selectedControl = i;
                            OnStartControlChange();
                            _selected = true;
                        }
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Positive moves toward higher indices and negative toward lower ones.
        /// </summary>
        public void OnVerticalPositive()
        {
            _verticalDirection = InputWrapper.AxisDirection.Positive;
        }

        public void OnVerticalNegative()
        {
            _verticalDirection = InputWrapper.AxisDirection.Negative;
        }

        public void OnVerticalNeutral()
        {
            _verticalDirection = InputWrapper.AxisDirection.None;
        }

        public void OnHorizontalPositive()
        {

        }
        public void OnHorizontalNegative()
        {

        }

        public void OnHorizontalNeutral()
        {

        }

        /// <summary>
        /// The delay is reset after any accepted press, even when the highlighted row cannot be
        /// remapped.
        /// </summary>
        public void OnSubmitButton()
        {
            if (!_selected)
            {
                if (_selectDelay <= 0)
                {
                    if ((!LocalizationManager.Instance.IsUsingGamepad && keyControlRows[_selectedControl].KeyboardRemappable) ||
                        (LocalizationManager.Instance.IsUsingGamepad && keyControlRows[_selectedControl].GamepadRemappable))
                    {
                        OnStartControlChange();
                        _selected = true;
                    }
                    _selectDelay = 0.5f;
                }
            }
        }

        /// <summary>
        /// Ignored during a remap; otherwise closes like OnGamepadClose, leaving pending bindings
        /// unsaved and unreverted.
        /// </summary>
        public void OnCancelButton()
        {
            if (!_selected)
            {
                if (_selectDelay <= 0f)
                {
                    OnGamepadClose();

                    _selectDelay = 0.5f;
                }
            }
        }


    }
}
