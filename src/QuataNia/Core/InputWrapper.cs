/*
 * The game's input layer over Rewired: player Delta and the actions of RewiredConsts. Screens push
 * HandlerSets on a stack; each frame the top set gets button presses and releases, digital-axis
 * direction changes and axis values, and an input a handler does not take goes on to the sets
 * below until a modal set. The top set's scheme picks the map category in use (Menu or Default).
 * Gameplay polls its own handlers (ButtonStateHandler, DigitalAxisHandler, AnalogAxisHandler). It
 * also tells which device is in use, names the elements bound to a control, binds a control to
 * the next element pressed, and keeps the user's maps in PlayerControlMappingStore.
 * ButtonToggleHud and the mouse axes have no Rewired action: they read the H key and the mouse's
 * "Mouse X" / "Mouse Y" directly, while the Default category is in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using RewiredConsts;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuataNia.Core
{
    public class InputWrapper : MonoBehaviour
    {
        public enum ControlId
        {
            None, ButtonSubmit, ButtonCancel, ButtonPause, ButtonOptions, ButtonJump, ButtonInteract, ButtonGrenade, ButtonFire,
            ButtonCrouch, ButtonToggleBoots, ButtonToggleHud, AxisHorizontal, AxisVertical, AxisAimHorizontal, AxisAimVertical,
            AxisMouseX, AxisMouseY, AxisCycleWeapon, AxisGravity, AxisMenuVertical, AxisMenuHorizontal
        }

        public enum AxisDirection { None, Positive, Negative }

        public enum ControlType { Keyboard, Joystick, KeyboardAndMouse, GamePad }

        private const float DIGITAL_THRESHOLD = 0.5f;

        // ButtonOptions is the pause / options button of a pad, so it reads Pause.
        private static readonly Dictionary<ControlId, int> Actions = new Dictionary<ControlId, int>
        {
            { ControlId.ButtonSubmit, RewiredAction.Submit }, { ControlId.ButtonCancel, RewiredAction.Cancel },
            { ControlId.ButtonPause, RewiredAction.Pause }, { ControlId.ButtonOptions, RewiredAction.Pause },
            { ControlId.ButtonJump, RewiredAction.Jump }, { ControlId.ButtonInteract, RewiredAction.Interact },
            { ControlId.ButtonGrenade, RewiredAction.AltFire }, { ControlId.ButtonFire, RewiredAction.Fire },
            { ControlId.ButtonCrouch, RewiredAction.Crouch }, { ControlId.ButtonToggleBoots, RewiredAction.Toggle_Boots },
            { ControlId.AxisHorizontal, RewiredAction.Horizontal }, { ControlId.AxisVertical, RewiredAction.Vertical },
            { ControlId.AxisAimHorizontal, RewiredAction.Aim_Horizontal }, { ControlId.AxisAimVertical, RewiredAction.Aim_Vertical },
            { ControlId.AxisCycleWeapon, RewiredAction.CycleWeapon }, { ControlId.AxisGravity, RewiredAction.Gravity },
            { ControlId.AxisMenuVertical, RewiredAction.Menu_Vertical }, { ControlId.AxisMenuHorizontal, RewiredAction.Menu_Horizontal },
        };

        private static readonly Dictionary<ControlId, (Rewired.ControllerType type, string element)> Direct = new Dictionary<ControlId, (Rewired.ControllerType, string)>
        {
            { ControlId.ButtonToggleHud, (Rewired.ControllerType.Keyboard, "H") },
            { ControlId.AxisMouseX, (Rewired.ControllerType.Mouse, "Mouse X") },
            { ControlId.AxisMouseY, (Rewired.ControllerType.Mouse, "Mouse Y") },
        };

        private static readonly ControlId[] AllControls = ((ControlId[])Enum.GetValues(typeof(ControlId))).Skip(1).ToArray();

        public interface IControlHandler
        {
            void CheckInput();
            void ResetState();
        }

        public class ButtonStateHandler : IControlHandler
        {
            private readonly ControlId _id;
            private bool _down;
            public Func<bool> pressed, released;

            public ButtonStateHandler(ControlId id) { _id = id; }

            public void CheckInput()
            {
                bool down = Instance.ReadValue(_id) != 0f;
                if (down == _down) return;
                _down = down;
                (down ? pressed : released)?.Invoke();
            }

            public void ResetState() { _down = false; }
        }

        public class DigitalAxisHandler : IControlHandler
        {
            private readonly ControlId _id;
            private AxisDirection _direction;
            public Func<bool> positive, negative;

            public DigitalAxisHandler(ControlId id) { _id = id; }

            public void CheckInput()
            {
                var direction = ToDirection(Instance.ReadValue(_id));
                if (direction == _direction) return;
                _direction = direction;
                (direction == AxisDirection.Positive ? positive : direction == AxisDirection.Negative ? negative : null)?.Invoke();
            }

            public void ResetState() { _direction = AxisDirection.None; }
        }

        public class AnalogAxisHandler : IControlHandler
        {
            private readonly ControlId _id;
            private float _value;
            public Func<float, bool> changed;

            public AnalogAxisHandler(ControlId id) { _id = id; }

            public void CheckInput()
            {
                float value = Instance.ReadValue(_id);
                if (value == 0f && _value == 0f) return;
                _value = value;
                changed?.Invoke(value);
            }

            public void ResetState() { _value = 0f; }
        }

        public class HandlerSet
        {
            internal readonly int category;
            internal readonly List<(ControlId id, Func<bool> pressed, Func<bool> released)> buttons = new List<(ControlId, Func<bool>, Func<bool>)>();
            internal readonly List<(ControlId id, Func<bool> positive, Func<bool> negative, Func<bool> neutral)> digitalAxes = new List<(ControlId, Func<bool>, Func<bool>, Func<bool>)>();
            internal readonly List<(ControlId id, Func<float, bool> changed)> axes = new List<(ControlId, Func<float, bool>)>();

            public HandlerSet(string scheme, string name)
            {
                category = scheme == "Menu" ? RewiredCategory.Menu : RewiredCategory.Default;
            }

            public bool IsModal { get; set; }
            public bool IsRegistered { get; internal set; }
            public Action Activate { get; set; }

            public void AddButtonHandler(ControlId id, Func<bool> pressed, Func<bool> released) => buttons.Add((id, pressed, released));
            public void AddDigitalAxisHandler(ControlId id, Func<bool> positive, Func<bool> negative, Func<bool> neutral) => digitalAxes.Add((id, positive, negative, neutral));
            public void AddAxisHandler(ControlId id, Func<float, bool> changed) => axes.Add((id, changed));
        }

        private static InputWrapper _instance;

        public static InputWrapper InstanceNoConstruct => _instance != null ? _instance : null;

        public static InputWrapper Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("InputWrapper");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<InputWrapper>();
                    _instance.Init();
                }
                return _instance;
            }
        }

        /// <summary>Raised with the controller's name when the controller in use disconnects.</summary>
        public event Action<string> ControllerDisconnected;

        private readonly List<HandlerSet> _sets = new List<HandlerSet>();
        private readonly bool[] _down = new bool[AllControls.Length + 1], _ignored = new bool[AllControls.Length + 1];
        private readonly AxisDirection[] _directions = new AxisDirection[AllControls.Length + 1];
        private readonly float[] _values = new float[AllControls.Length + 1];
        private bool _initialized;

        private Action<bool> _remapDone;
        private ControlId _remapControl;
        private AxisDirection _remapDirection;
        private Rewired.ControllerType _remapControllerType;

        public float FullControlMapTime { get; } = 5f;
        public float RemainingControlMapTime { get; private set; }

        public string LastKnownControllerType { get; private set; }
        public string LastDisconnectedControllerType { get; private set; }
        public bool IsUsingGamepad => ActiveJoystick != null;
        public BaseEventData ButtonEventData => new BaseEventData(EventSystem.current);
        public string ControllerType => ActiveJoystick?.name;

        private static Rewired.Player Player => ReInput.isReady ? ReInput.players.GetPlayer(RewiredPlayer.Delta) : null;
        private HandlerSet Top => _sets.Count > 0 ? _sets[_sets.Count - 1] : null;
        private bool DefaultCategoryInUse => Top == null || Top.category == RewiredCategory.Default;

        private static Joystick ActiveJoystick
            => ReInput.isReady && ReInput.controllers.GetLastActiveController() is Joystick j && j.isConnected ? j : null;

        private void Init()
        {
            if (_initialized || !ReInput.isReady) return;
            _initialized = true;
            ReInput.ControllerConnectedEvent += OnControllerConnected;
            ReInput.ControllerDisconnectedEvent += OnControllerDisconnected;
            PlayerControlMappingStore.Load(Player);
            ApplyCategory();
        }

        private void OnDestroy()
        {
            ReInput.ControllerConnectedEvent -= OnControllerConnected;
            ReInput.ControllerDisconnectedEvent -= OnControllerDisconnected;
        }

        public void PushHandlerSet(HandlerSet set)
        {
            if (Top == set) return;
            _sets.Remove(set);
            _sets.Add(set);
            set.IsRegistered = true;
            OnTopChanged();
        }

        public void PopHandlerSet(HandlerSet set)
        {
            bool wasTop = Top == set;
            if (!_sets.Remove(set)) return;
            set.IsRegistered = false;
            if (wasTop) OnTopChanged();
        }

        private void OnTopChanged()
        {
            ApplyCategory();
            Top?.Activate?.Invoke();
        }

        private void ApplyCategory()
        {
            var maps = Player?.controllers.maps;
            if (maps == null) return;
            foreach (int category in new[] { RewiredCategory.Default, RewiredCategory.Menu })
                maps.SetMapsEnabled(Top == null || Top.category == category, category);
        }

        internal float ReadValue(ControlId id)
        {
            if (!ReInput.isReady) return 0f;
            if (Direct.TryGetValue(id, out var direct))
                return DefaultCategoryInUse ? Controllers(direct.type).Sum(c => c.GetAxis(direct.element)) : 0f;
            return Actions.TryGetValue(id, out int action) ? Player?.GetAxis(action) ?? 0f : 0f;
        }

        private static IEnumerable<Controller> Controllers(Rewired.ControllerType type)
            => Player?.controllers.Controllers.Where(c => c.type == type) ?? Enumerable.Empty<Controller>();

        private static AxisDirection ToDirection(float value)
            => value >= DIGITAL_THRESHOLD ? AxisDirection.Positive : value <= -DIGITAL_THRESHOLD ? AxisDirection.Negative : AxisDirection.None;

        private void Update()
        {
            Init();
            if (IsUsingGamepad) LastKnownControllerType = ControllerType;
            bool listening = UpdateRemapping();

            foreach (var id in AllControls)
            {
                int i = (int)id;
                float value = ReadValue(id);
                bool down = value != 0f;
                if (down != _down[i])
                {
                    _down[i] = down;
                    if (down && listening) _ignored[i] = true;
                    else if (down) Dispatch(set => set.buttons.Any(h => h.id == id && h.pressed?.Invoke() == true));
                    else if (!_ignored[i] && !listening) Dispatch(set => set.buttons.Any(h => h.id == id && h.released?.Invoke() == true));
                    if (!down) _ignored[i] = false;
                }

                var direction = ToDirection(value);
                if (direction != _directions[i])
                {
                    _directions[i] = direction;
                    if (!listening)
                        Dispatch(set => set.digitalAxes.Any(h => h.id == id && (direction == AxisDirection.Positive ? h.positive
                            : direction == AxisDirection.Negative ? h.negative : h.neutral)?.Invoke() == true));
                }

                if (!listening && (value != 0f || _values[i] != 0f))
                    Dispatch(set => set.axes.Any(h => h.id == id && h.changed?.Invoke(value) == true));
                _values[i] = value;
            }
        }

        /// <summary>Offers an input to the sets from the top down until one takes it or a modal set is reached.</summary>
        private void Dispatch(Func<HandlerSet, bool> handle)
        {
            var sets = _sets.ToArray();
            for (int i = sets.Length - 1; i >= 0; i--)
                if (handle(sets[i]) || sets[i].IsModal) return;
        }

        public void ListenForControlRemapping(ControlType type, ControlId controlId, Action<bool> done)
            => ListenForControlRemapping(type, controlId, AxisDirection.None, done);

        public void ListenForControlRemapping(ControlType type, ControlId controlId, AxisDirection direction, Action<bool> done)
        {
            _remapControllerType = type == ControlType.Keyboard || type == ControlType.KeyboardAndMouse ? Rewired.ControllerType.Keyboard : Rewired.ControllerType.Joystick;
            _remapControl = controlId;
            _remapDirection = direction;
            _remapDone = done;
            RemainingControlMapTime = FullControlMapTime;
        }

        /// <summary>While listening, binds the first element pressed or reports failure when time runs out. Returns whether it listened.</summary>
        private bool UpdateRemapping()
        {
            if (_remapDone == null) return false;
            RemainingControlMapTime = Mathf.Max(0f, RemainingControlMapTime - Time.unscaledDeltaTime);
            var polled = Controllers(_remapControllerType)
                .Select(c => ReInput.controllers.PollControllerForFirstElementDown(c.type, c.id)).FirstOrDefault(p => p.success);
            bool bound = polled.success && Bind(polled);
            if (bound || RemainingControlMapTime <= 0f)
            {
                var done = _remapDone;
                _remapDone = null;
                done(bound);
            }
            return true;
        }

        private bool Bind(ControllerPollingInfo polled)
        {
            if (!Actions.TryGetValue(_remapControl, out int action)) return false;
            var maps = Player.controllers.maps;
            var map = maps.GetMaps(polled.controller).FirstOrDefault(m => m.ElementMapsWithAction(action).Any())
                ?? maps.GetMap(polled.controller, RewiredCategory.Default);
            if (map == null) return false;
            var pole = _remapDirection == AxisDirection.Negative ? Pole.Negative : Pole.Positive;
            foreach (var old in map.AllMaps.Where(m => m.elementIdentifierName == polled.elementIdentifierName
                || (m.actionId == action && (m.axisRange == AxisRange.Full || m.axisContribution == pole))).ToArray())
                map.DeleteElementMap(old);
            map.CreateElementMap(action, pole, polled.elementIdentifierName, polled.axisPole == Pole.Positive ? AxisRange.Positive : AxisRange.Negative);
            return true;
        }

        public void SaveUserControlMapping()
        {
            if (Player != null) PlayerControlMappingStore.Save(Player);
        }

        public void RevertUserControlMapping()
        {
            if (Player == null) return;
            foreach (Rewired.ControllerType type in Enum.GetValues(typeof(Rewired.ControllerType))) Player.controllers.maps.LoadDefaultMaps(type);
            PlayerControlMappingStore.Load(Player);
            ApplyCategory();
        }

        private void OnControllerConnected(ControllerStatusChangedEventArgs args)
        {
            LastKnownControllerType = args.name;
            PlayerControlMappingStore.Load(Player, args.controllerType);
            ApplyCategory();
        }

        private void OnControllerDisconnected(ControllerStatusChangedEventArgs args)
        {
            LastDisconnectedControllerType = args.name;
            if (ReInput.controllers.GetLastActiveController() is Joystick j && j.id == args.controllerId)
                ControllerDisconnected?.Invoke(args.name);
        }

        /// <summary>The element maps of a control on the controllers of a type (the joystick in use, else the first one).</summary>
        private IEnumerable<ActionElementMap> ElementMaps(ControlType type, ControlId id)
        {
            var types = type == ControlType.Keyboard ? new[] { Rewired.ControllerType.Keyboard }
                : type == ControlType.KeyboardAndMouse ? new[] { Rewired.ControllerType.Keyboard, Rewired.ControllerType.Mouse }
                : new[] { Rewired.ControllerType.Joystick };
            if (Direct.TryGetValue(id, out var direct))
                return types.Contains(direct.type) ? new[] { new ActionElementMap { elementIdentifierName = direct.element, axisRange = AxisRange.Full } } : new ActionElementMap[0];
            if (Player == null || !Actions.TryGetValue(id, out int action)) return new ActionElementMap[0];
            var joystick = (Controller)ActiveJoystick ?? Controllers(Rewired.ControllerType.Joystick).FirstOrDefault();
            return Player.controllers.Controllers.Where(c => types.Contains(c.type) && (c.type != Rewired.ControllerType.Joystick || c == joystick))
                .SelectMany(c => Player.controllers.maps.GetMaps(c)).SelectMany(m => m.ElementMapsWithAction(action));
        }

        public string GetButtonMapping(ControlType type, ControlId id) => ElementMaps(type, id).FirstOrDefault()?.elementIdentifierName;

        public string GetAxisMapping(ControlType type, ControlId id)
        {
            var maps = ElementMaps(type, id).ToList();
            return (maps.FirstOrDefault(m => m.axisRange == AxisRange.Full) ?? maps.FirstOrDefault())?.elementIdentifierName;
        }

        /// <summary>Fills names with the element of a full axis, else the negative (up / left) then the positive element.</summary>
        public void GetDetailedAxisMapping(ControlId id, ControlType type, ref List<string> names)
        {
            names.Clear();
            var maps = ElementMaps(type, id).ToList();
            var full = maps.FirstOrDefault(m => m.axisRange == AxisRange.Full);
            if (full != null)
            {
                names.Add(full.elementIdentifierName);
                return;
            }
            foreach (var pole in new[] { Pole.Negative, Pole.Positive })
            {
                var map = maps.FirstOrDefault(m => m.axisContribution == pole);
                if (map != null) names.Add(map.elementIdentifierName);
            }
        }
    }
}
