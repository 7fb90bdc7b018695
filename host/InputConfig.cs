/*
 * The Rewired Input Manager object of the Core scene with the default controller maps of the
 * game's input configuration (that configuration is not in the repository, so these are ours):
 * keyboard and mouse, and one map set for every joystick, in the Default and Menu categories.
 * Vertical axes read positive downwards, as the game expects of Rewired.
 */
using Rewired;
using UnityEngine;
using A = RewiredConsts.RewiredAction;
using C = RewiredConsts.RewiredCategory;

namespace GallaLia.Host
{
    public static class InputConfig
    {
        public static void Build()
        {
            new GameObject("Rewired Input Manager").AddComponent<InputManager>().defaultMaps.AddRange(new[]
            {
                Map(ControllerType.Keyboard, C.Default, (A.Horizontal, "A", -1), (A.Horizontal, "D", 1), (A.Vertical, "W", -1), (A.Vertical, "S", 1),
                    (A.Jump, "Space", 1), (A.Interact, "E", 1), (A.Crouch, "Left Control", 1), (A.Toggle_Boots, "B", 1), (A.Pause, "ESC", 1),
                    (A.CycleWeapon, "Q", -1), (A.CycleWeapon, "R", 1), (A.Gravity, "Z", -1), (A.Gravity, "X", 1)),
                Map(ControllerType.Keyboard, C.Menu, (A.Menu_Vertical, "Up Arrow", -1), (A.Menu_Vertical, "Down Arrow", 1),
                    (A.Menu_Horizontal, "Left Arrow", -1), (A.Menu_Horizontal, "Right Arrow", 1), (A.Submit, "Return", 1), (A.Cancel, "ESC", 1)),
                Map(ControllerType.Mouse, C.Default, (A.Fire, "Left Mouse Button", 1), (A.AltFire, "Right Mouse Button", 1), (A.CycleWeapon, "Mouse Wheel", 0)),
                Map(ControllerType.Mouse, C.Menu, (A.Submit, "Left Mouse Button", 1)),
                Map(ControllerType.Joystick, C.Default, (A.Horizontal, "Left Stick X", 0), (A.Vertical, "Left Stick Y", 0),
                    (A.Aim_Horizontal, "Right Stick X", 0), (A.Aim_Vertical, "Right Stick Y", 0), (A.Jump, "A", 1), (A.Interact, "X", 1),
                    (A.Crouch, "B", 1), (A.Toggle_Boots, "Y", 1), (A.Fire, "Right Trigger", 1), (A.AltFire, "Left Trigger", 1), (A.Pause, "Start", 1),
                    (A.CycleWeapon, "Left Shoulder", -1), (A.CycleWeapon, "Right Shoulder", 1), (A.Gravity, "D-Pad Down", -1), (A.Gravity, "D-Pad Up", 1)),
                Map(ControllerType.Joystick, C.Menu, (A.Menu_Vertical, "Left Stick Y", 0), (A.Menu_Vertical, "D-Pad Up", -1), (A.Menu_Vertical, "D-Pad Down", 1),
                    (A.Menu_Horizontal, "Left Stick X", 0), (A.Menu_Horizontal, "D-Pad Left", -1), (A.Menu_Horizontal, "D-Pad Right", 1),
                    (A.Submit, "A", 1), (A.Cancel, "B", 1)),
            });
        }

        // sign 1 / -1: a button on the action's positive / negative side; 0: a full axis.
        static ControllerMap Map(ControllerType type, int category, params (int action, string element, int sign)[] bindings)
        {
            var map = new ControllerMap(type, category);
            foreach (var (action, element, sign) in bindings)
                map.CreateElementMap(action, sign < 0 ? Pole.Negative : Pole.Positive, element, sign == 0 ? AxisRange.Full : AxisRange.Positive);
            return map;
        }
    }
}
