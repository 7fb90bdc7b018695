/*
 * Turns the button, digital-axis and analog-axis specs set in the inspector into one
 * InputWrapper.HandlerSet, and pushes or pops that set on the InputWrapper as the component
 * becomes active or inactive. Awake builds the set once. Each UnityEvent is wrapped in a small
 * delegate object whose HandleControl returns whether anything handled the input. Start, or
 * OnEnable after Start has run, waits for AppManager.IsReady before pushing the set.
 * ActivateControls and DeactivateControls push and pop it on demand. All these paths share the
 * _controlsRegistered flag, which also tells OnEnable whether to register again.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine.UI;
using UnityEngine.EventSystems;
using GallaLia.Core;

namespace QuataNia.Core.UI
{
    // Helper class for registering handlers to respond to player input
    public class ControlHandler : MonoBehaviour
    {
        /// <summary>
        /// Scheme name passed to the HandlerSet constructor in Awake, together with the
        /// GameObject's name.
        /// </summary>
        [SerializeField]
        private string _controlScheme = "Default";

        // Controls which react to button down/up events
        [SerializeField]
        private ButtonControlSpec[] _buttonControls;

        // Controls which react to positive/negative value changes
        [SerializeField]
        private DigitalAxisControlSpec[] _digitalAxisControls;

        // Controls which receive the update value for the axis
        [SerializeField]
        private AnalogAxisControlSpec[] _analogAxisControls;

        // Activation handler
        [SerializeField]
        private UnityEvent _activatedHandler;

        /// <summary>
        /// When true, Start registers the handler set once the app is ready, and OnEnable does the
        /// same on later re-enables.
        /// </summary>
        [SerializeField]
        private bool _activeOnStart = true;

        [Serializable]
        public class DigitalControlEvent : UnityEvent { }

        [Serializable]
        public class AnalogControlEvent : UnityEvent<float> { }

        /// <summary>
        /// Pairs a digital event with an optional Button, so the input wrapper gets a
        /// Func&lt;bool&gt; that reports whether the control was consumed.
        /// </summary>
        private class ButtonDelegate
        {
            public DigitalControlEvent Event;
            // Virtual Keyboard buttons may have an associated button, which we must trigger OnSubmit
            // to ensure it manages its own state correctly
            public Button Button;

            public bool HandleControl()
            {
                // The Button is submitted only while it is active in the hierarchy and
                // interactable, so a hidden or disabled on-screen button ignores the control while
                // the event below still fires.
                bool wasButtonPressed = Button != null && Button.gameObject.activeInHierarchy && Button.interactable;
                if (wasButtonPressed)
                {
                    // OnSubmit lets the Button run its own submit handling, using the shared event
                    // data held by InputWrapper.
                    Button.OnSubmit(InputWrapper.Instance.ButtonEventData);
                }

                if (Event != null)
                {
                    Event.Invoke();
                }

                // True when an event exists or the button was submitted; false means nothing
                // handled the control.
                return (Event != null) || wasButtonPressed;
            }
        }

        /// <summary>
        /// Axis counterpart of ButtonDelegate: it forwards the value to an AnalogControlEvent and
        /// reports whether one was set.
        /// </summary>
        private class AxisDelegate
        {
            public AnalogControlEvent Event;

            public bool HandleControl(float val)
            {
                if (Event != null)
                {
                    Event.Invoke(val);
                }

                return (Event != null);
            }
        }

        [Serializable]
        public class ButtonControlSpec
        {
            public InputWrapper.ControlId Control;

            // If attached to a button, the button is submitted on release only if it is active and interactable
            public Button Button;

            // Handler for button down state-transition
            public DigitalControlEvent Pressed;

            // Handler for button up state-transition
            public DigitalControlEvent Released;
        }

        [Serializable]
        public class DigitalAxisControlSpec
        {
            public InputWrapper.ControlId Control;
            public DigitalControlEvent Positive;
            public DigitalControlEvent Negative;
            public DigitalControlEvent Released;
        }

        [Serializable]
        public class AnalogAxisControlSpec
        {
            public InputWrapper.ControlId Control;
            public AnalogControlEvent Changed;
        }


        // Called upon when this logic becomes active
        public void ActivateControls()
        {
            // Repeated calls are ignored while the set is pushed, so this method never stacks the
            // same set twice.
            if (_controlsRegistered)
            {
                return;
            }

            InputWrapper.Instance.PushHandlerSet(_controlHandlers);
            _controlsRegistered = true;
        }


        // Called upon when this logic is deactivated
        public void DeactivateControls()
        {
            if (!_controlsRegistered)
            {
                return;
            }

            // The null-conditional call skips the pop when InstanceNoConstruct returns null, and
            // the flag is cleared either way.
            InputWrapper.InstanceNoConstruct?.PopHandlerSet(_controlHandlers);
            _controlsRegistered = false;
        }


        public bool AreControlsActive() { return _controlsRegistered; }


        /// <summary>
        /// Returns null when evt is null, which leaves that handler slot empty; the button is then
        /// attached to nothing, so a Button on a spec with no Released event is never submitted.
        /// </summary>
        private Func<bool> CreateButtonDelegate(DigitalControlEvent evt, Button button = null)
        {
            Func<bool> buttonFunc = null;

            if (evt != null)
            {
                ButtonDelegate buttonDelegate = new ButtonDelegate { Event = evt, Button = button };
                _buttonDelegates.Add(buttonDelegate);
                buttonFunc = buttonDelegate.HandleControl;
            }

            return buttonFunc;
        }

        private Func<float, bool> CreateAxisDelegate(AnalogControlEvent evt)
        {
            Func<float, bool> axisFunc = null;

            if (evt != null)
            {
                AxisDelegate axisDelegate = new AxisDelegate { Event = evt };
                _axisDelegates.Add(axisDelegate);
                axisFunc = axisDelegate.HandleControl;
            }

            return axisFunc;
        }
        
        private void Awake()
        {
            // The set is built once here and reused by every push and pop, since PopHandlerSet is
            // handed this same instance.
            _controlHandlers = new InputWrapper.HandlerSet(_controlScheme, gameObject.name);

            // register control handlers
            for (int i = 0; i < _buttonControls.Length; ++i)
            {
                // Only the Released delegate carries the spec's Button, so an attached button is
                // submitted on release, not on press.
                _controlHandlers.AddButtonHandler(
                    _buttonControls[i].Control,
                    CreateButtonDelegate(_buttonControls[i].Pressed),
                    CreateButtonDelegate(_buttonControls[i].Released, _buttonControls[i].Button));
            }

            for (int i = 0; i < _digitalAxisControls.Length; ++i)
            {
                // Positive, Negative and Released each get their own ButtonDelegate, and none of
                // them carries a Button.
                _controlHandlers.AddDigitalAxisHandler(
                    _digitalAxisControls[i].Control,
                    CreateButtonDelegate(_digitalAxisControls[i].Positive),
                    CreateButtonDelegate(_digitalAxisControls[i].Negative),
                    CreateButtonDelegate(_digitalAxisControls[i].Released));
            }

            for (int i = 0; i < _analogAxisControls.Length; ++i)
            {
                _controlHandlers.AddAxisHandler(_analogAxisControls[i].Control, CreateAxisDelegate(_analogAxisControls[i].Changed));
            }

            if (_activatedHandler != null)
            {
                // Activate on the set invokes the inspector event; when it is called is decided by
                // InputWrapper.
                _controlHandlers.Activate = () => { _activatedHandler.Invoke(); };
            }
        }

        void OnEnable()
        {
            // On the first enable, OnEnable runs before Start, so _started is false and Start
            // alone registers. After that, a re-enable registers again if the set was pushed
            // before the disable or if the component is active on start.
            if (_started)
            {
                // To avoid a double registration, check if our controls were already registered
                if (_controlsRegistered || _activeOnStart)
                {
                    // The set was popped in OnDisable, so it is not on the stack until pushed again
                    _controlsRegistered = false;
                    // Wait until the game has finished initializing to register our input handler
                    StartCoroutine(WaitForInitialization());
                }
            }
        }

        private void Start()
        {
            _started = true;

            if (_activeOnStart)
            {
                StartCoroutine(WaitForInitialization());
            }
        }

        private IEnumerator WaitForInitialization()
        {
            // Registration waits until AppManager.IsReady, so handlers are never pushed onto
            // InputWrapper before the app reports ready.
            yield return new WaitUntil(() => { return AppManager.IsReady; });

            if (!_controlsRegistered)
            {
                InputWrapper.Instance.PushHandlerSet(_controlHandlers);
                _controlsRegistered = true;
            }
        }

        void OnDisable()
        {
            // _controlsRegistered is deliberately left true after the pop, so that OnEnable knows
            // to push the set again. The pop happens only while the application is playing.
            if (_controlsRegistered && Application.isPlaying)
            {
                InputWrapper.InstanceNoConstruct?.PopHandlerSet(_controlHandlers);
            }
        }

        private bool _started = false;
        private bool _controlsRegistered = false;
        /// <summary>
        /// Keep every delegate object created in Awake alongside the funcs registered with the
        /// handler set.
        /// </summary>
        private List<ButtonDelegate> _buttonDelegates = new List<ButtonDelegate>();
        private List<AxisDelegate> _axisDelegates = new List<AxisDelegate>();
        private InputWrapper.HandlerSet _controlHandlers;
    }
}
