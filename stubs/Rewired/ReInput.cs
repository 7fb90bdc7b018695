/*
 * Stand-in for Rewired's ReInput and its Input Manager. The InputManager is the scene object that
 * holds the input configuration (the players and the default controller maps by controller type
 * and map category); its Awake starts ReInput with it and its OnDestroy stops it. ReInput keeps the
 * players, the keyboard, the mouse and the connected joysticks, the controller last used, and
 * raises the connect and disconnect events. The host's part presses and releases elements, or sets
 * an axis element anywhere within -1..1, with SetElementState, and plugs joysticks in and out with
 * ConnectJoystick and DisconnectJoystick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public class InputManager : MonoBehaviour
    {
        public int[] playerIds = { 0 };
        public List<ControllerMap> defaultMaps = new List<ControllerMap>();

        void Awake() => ReInput.Initialize(this);
        void OnDestroy() => ReInput.Shutdown();
    }

    public sealed class ControllerStatusChangedEventArgs : EventArgs
    {
        public string name { get; }
        public int controllerId { get; }
        public ControllerType controllerType { get; }
        internal ControllerStatusChangedEventArgs(Controller c) { name = c.name; controllerId = c.id; controllerType = c.type; }
    }

    public static class ReInput
    {
        static readonly List<Player> _players = new List<Player>();
        static readonly List<Controller> _controllers = new List<Controller>();
        static Controller _lastActive;
        static int _frame = -1, _nextJoystickId;
        internal static List<ControllerMap> defaultMaps = new List<ControllerMap>();

        public static bool isReady { get; private set; }
        public static PlayerHelper players { get; } = new PlayerHelper();
        public static ControllerHelper controllers { get; } = new ControllerHelper();
        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
        public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

        public sealed class PlayerHelper
        {
            public Player GetPlayer(int playerId) => _players.FirstOrDefault(p => p.id == playerId);
        }

        public sealed class ControllerHelper
        {
            public Keyboard Keyboard => _controllers.OfType<Keyboard>().FirstOrDefault();
            public Controller GetLastActiveController() { Sync(); return _lastActive; }
            public ControllerPollingInfo PollControllerForFirstElementDown(ControllerType controllerType, int controllerId)
                => _controllers.FirstOrDefault(c => c.type == controllerType && c.id == controllerId)?.PollForFirstElementDown() ?? default;
        }

        /// <summary>Host's part: presses (1) or releases (0) an element, from the next frame on.</summary>
        public static void SetElementState(Controller controller, string elementName, bool pressed) => controller.Set(elementName, pressed ? 1f : 0f);

        /// <summary>Host's part: sets an axis element to a value within -1..1 (a stick pushed partway or to its negative side), from the next frame on.</summary>
        public static void SetElementState(Controller controller, string elementName, float value) => controller.Set(elementName, Math.Clamp(value, -1f, 1f));

        public static Joystick ConnectJoystick(string name)
        {
            var joystick = new Joystick(_nextJoystickId++, name);
            Attach(joystick);
            ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick));
            return joystick;
        }

        public static void DisconnectJoystick(Joystick joystick)
        {
            if (!_controllers.Remove(joystick)) return;
            joystick.isConnected = false;
            foreach (var p in _players) p.controllers.Remove(joystick);
            ControllerDisconnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick));
        }

        internal static void Initialize(InputManager manager)
        {
            Shutdown();
            defaultMaps = manager.defaultMaps;
            foreach (int id in manager.playerIds) _players.Add(new Player(id));
            Attach(new Keyboard());
            Attach(new Mouse());
            isReady = true;
        }

        internal static void Shutdown()
        {
            isReady = false;
            _players.Clear(); _controllers.Clear();
            _lastActive = null; _frame = -1; _nextJoystickId = 0;
        }

        static void Attach(Controller controller)
        {
            _controllers.Add(controller);
            foreach (var p in _players) p.controllers.Add(controller);
        }

        /// <summary>Once a frame, on the first read: the values set before the frame become current.</summary>
        internal static void Sync()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            foreach (var c in _controllers) if (c.Roll(_frame)) _lastActive = c;
        }
    }
}
