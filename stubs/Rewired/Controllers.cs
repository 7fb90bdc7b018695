/*
 * Stand-in for Rewired's controllers: the keyboard, the mouse and joysticks, each with a name and
 * elements known by their identifier names ("Space", "Mouse X", "Left Stick X"). An element's value
 * is what the host's part last set through ReInput.SetElementState; it applies from the next frame,
 * and the value of the frame before is kept, so presses and releases show as edges.
 */
using System;
using System.Collections.Generic;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick }
    public enum Pole { Positive, Negative }
    public enum AxisRange { Full, Positive, Negative }

    public struct ControllerPollingInfo
    {
        public bool success;
        public Controller controller;
        public string elementIdentifierName;
        public Pole axisPole;
    }

    public abstract class Controller
    {
        sealed class Element { public float value, prev, next; public int setFrame; }
        readonly Dictionary<string, Element> _elements = new Dictionary<string, Element>();

        public int id { get; }
        public string name { get; }
        public ControllerType type { get; }
        public bool isConnected { get; internal set; } = true;

        internal Controller(int id, string name, ControllerType type) { this.id = id; this.name = name; this.type = type; }

        public float GetAxis(string elementName) { ReInput.Sync(); return _elements.TryGetValue(elementName, out var e) ? e.value : 0f; }

        internal void Set(string elementName, float value)
        {
            if (!_elements.TryGetValue(elementName, out var e)) _elements[elementName] = e = new Element();
            e.next = value;
            e.setFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>Starts a frame: values set before it become current. Returns whether an element moved.</summary>
        internal bool Roll(int frame)
        {
            bool moved = false;
            foreach (var e in _elements.Values)
            {
                e.prev = e.value;
                if (e.setFrame < frame) e.value = e.next;
                moved |= e.value != 0f && e.value != e.prev;
            }
            return moved;
        }

        /// <summary>The first element that went past half its range this frame: a button pressed or an axis pushed.</summary>
        internal ControllerPollingInfo PollForFirstElementDown()
        {
            ReInput.Sync();
            foreach (var pair in _elements)
                if (Math.Abs(pair.Value.value) >= 0.5f && Math.Abs(pair.Value.prev) < 0.5f)
                    return new ControllerPollingInfo { success = true, controller = this, elementIdentifierName = pair.Key, axisPole = pair.Value.value > 0f ? Pole.Positive : Pole.Negative };
            return default;
        }
    }

    public sealed class Keyboard : Controller { internal Keyboard() : base(0, "Keyboard", ControllerType.Keyboard) { } }
    public sealed class Mouse : Controller { internal Mouse() : base(0, "Mouse", ControllerType.Mouse) { } }
    public sealed class Joystick : Controller { internal Joystick(int id, string name) : base(id, name, ControllerType.Joystick) { } }
}
