using System;
using System.Collections.Generic;
using QuataNia.Core;
using Rewired;
using UnityEngine;
using Xunit;
using static QuataNia.Core.InputWrapper;

namespace GallaLia.Tests
{
    public class InputTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        readonly List<string> _log = new List<string>();

        public void Dispose() => Game.Stop(_data);

        static void Set(Controller controller, string element, bool pressed)
        {
            ReInput.SetElementState(controller, element, pressed);
            EngineHost.Step(1f / 60f);
        }

        static void Tap(string key)
        {
            Set(ReInput.controllers.Keyboard, key, true);
            Set(ReInput.controllers.Keyboard, key, false);
        }

        HandlerSet MenuSet(string name, bool takesSubmit = true, bool modal = false)
        {
            var set = new HandlerSet("Menu", name) { IsModal = modal, Activate = () => _log.Add(name + " activated") };
            set.AddButtonHandler(ControlId.ButtonSubmit, null, () => { _log.Add(name + " submit"); return takesSubmit; });
            return set;
        }

        [Fact]
        public void InputGoesDownTheStackUntilTakenOrAModalSet()
        {
            Game.Start(_data);
            var input = InputWrapper.Instance;
            input.PushHandlerSet(MenuSet("bottom"));
            input.PushHandlerSet(MenuSet("middle", takesSubmit: false));
            _log.Clear();

            Tap("Return");
            Assert.Equal(new[] { "middle submit", "bottom submit" }, _log);

            var modal = new HandlerSet("Menu", "modal") { IsModal = true };
            input.PushHandlerSet(modal);
            _log.Clear();
            Tap("Return");
            Assert.Empty(_log);

            input.PopHandlerSet(modal);
            Assert.Equal(new[] { "middle activated" }, _log);
        }

        [Fact]
        public void PoppingASetBelowTheTopLeavesTheTopAndPushingTwiceDoesNotDouble()
        {
            Game.Start(_data);
            var input = InputWrapper.Instance;
            HandlerSet a = MenuSet("a"), b = MenuSet("b"), c = MenuSet("c");
            input.PushHandlerSet(a);
            input.PushHandlerSet(b);
            input.PushHandlerSet(c);
            input.PushHandlerSet(c);
            input.PopHandlerSet(b);
            Assert.Equal(new[] { "a activated", "b activated", "c activated" }, _log);
            Assert.False(b.IsRegistered);

            _log.Clear();
            input.PopHandlerSet(c);
            Assert.False(c.IsRegistered);
            Tap("Return");
            Assert.Equal(new[] { "a activated", "a submit" }, _log);
        }

        [Fact]
        public void DisconnectingThePadInUseIsReported()
        {
            Game.Start(_data);
            string disconnected = null;
            InputWrapper.Instance.ControllerDisconnected += name => disconnected = name;
            var pad = ReInput.ConnectJoystick("Sony DualShock 4");
            Set(pad, "A", true);
            Assert.True(InputWrapper.Instance.IsUsingGamepad);
            Assert.Equal("A", InputWrapper.Instance.GetButtonMapping(ControlType.GamePad, ControlId.ButtonJump));

            ReInput.DisconnectJoystick(pad);
            Assert.Equal("Sony DualShock 4", disconnected);
            Assert.False(InputWrapper.Instance.IsUsingGamepad);
            Assert.Equal("Sony DualShock 4", InputWrapper.Instance.LastDisconnectedControllerType);
        }
    }
}
