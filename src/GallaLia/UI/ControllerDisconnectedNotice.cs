/*
 * Shows a modal notice when a controller disconnects and pauses the game by setting Time.timeScale
 * to zero until the player presses submit. Show stores the controller name and activates the
 * object. Enabling fills in the localized instructions and pushes a modal input handler set whose
 * submit handler calls OnClose. OnClose restores the saved time scale and raises Dismissed.
 */
using System;
using UnityEngine;
using QuataNia.Core;
using TMPro;

namespace GallaLia.UI
{
    public class ControllerDisconnectedNotice : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _instructionText;
        [SerializeField] private GameObject _footer;

        private static readonly string INSTRUCTION_RECONNECT = "controller_disconnected";

        private InputWrapper.HandlerSet _controlHandlers = new InputWrapper.HandlerSet("Menu", "ControllerDisconnectedDialog")
        {
            IsModal = true,
        };

        private string _controllerName;
        private float _originalTimeScale;
        private bool _started;


        public Action Dismissed;

        public void Show(string controllerName)
        {
            // Returning early when already shown keeps a second call from saving the paused scale
            // of 0 as _originalTimeScale, which would leave the game frozen after closing.
            if(gameObject.activeInHierarchy == true)
            {
                return;
            }
            _controllerName = controllerName;
            gameObject.SetActive(true);
            _originalTimeScale = Time.timeScale;
            Time.timeScale = 0.0f;
        }

        private void Awake()
        {
            _controlHandlers.AddButtonHandler(InputWrapper.ControlId.ButtonSubmit, null, OnSubmitButton);
        }

        protected void OnEnable()
        {
            UpdateInstructions();
            _footer.SetActive(true);

            // On the first activation OnEnable runs before Start, so Start pushes the handler set
            // instead. Each enable therefore pushes it only once.
            if (_started == true)
            {
                InputWrapper.Instance.PushHandlerSet(_controlHandlers);
            }
        }

        protected void OnDisable()
        {
            if (_started == true)
            {
                InputWrapper.InstanceNoConstruct?.PopHandlerSet(_controlHandlers);
            }
        }

        protected void Start()
        {
            InputWrapper.Instance.PushHandlerSet(_controlHandlers);
            _started = true;

            UpdateInstructions();
        }

        public void OnClose()
        {
            gameObject.SetActive(false);
            // Restores the scale saved in Show, e.g. 1.0 if the game was running normally.
            Time.timeScale = _originalTimeScale;
            Dismissed?.Invoke();
        }

        private void UpdateInstructions()
        {
            string instructions = LocalizationManager.Instance.GetText("ui", INSTRUCTION_RECONNECT);
            // Keyboard and mouse both take their button text from the "keyboard" layout. The
            // localized text is formatted with the controller name as {0} and the submit button as
            // {1}.
            if (_controllerName == "keyboard" || _controllerName == "mouse")
            {
                string controllerName = LocalizationManager.Instance.GetSimpleText("ui", "control_" + _controllerName);
                string button = LocalizationManager.LookupButtonString(InputWrapper.ControlId.ButtonSubmit, "keyboard");
                instructions = string.Format(instructions, controllerName, button);
            }
            else
            {
                string controllerName = LocalizationManager.Instance.GetLocalizedControllerName(_controllerName);
                string button = LocalizationManager.LookupButtonString(InputWrapper.ControlId.ButtonSubmit, _controllerName);
                instructions = string.Format(instructions, controllerName, button);
            }
            _instructionText.text = instructions;
        }

        public bool OnSubmitButton()
        {
            OnClose();
            return true;
        }
    }
}
