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
        public void RemappedJumpIsSavedAndDrivesJumpAfterARestart()
        {
            Game.Start(_data);
            bool? result = null;
            InputWrapper.Instance.ListenForControlRemapping(ControlType.Keyboard, ControlId.ButtonJump, ok => result = ok);
            Tap("J");
            Assert.True(result);
            InputWrapper.Instance.SaveUserControlMapping();
            Game.WaitForFile(PlayerControlMappingStore.GetPrefDataFile(), text => text.Contains("\"J\""));

            Game.Start(_data);
            var jumps = 0;
            var gameplay = new HandlerSet("Gameplay", "test");
            gameplay.AddButtonHandler(ControlId.ButtonJump, () => { jumps++; return true; }, null);
            InputWrapper.Instance.PushHandlerSet(gameplay);
            Tap("Space");
            Assert.Equal(0, jumps);
            Tap("J");
            Assert.Equal(1, jumps);
        }

        [Fact]
        public void RevertRestoresTheSavedKeyAndATimedOutRemapChangesNothing()
        {
            Game.Start(_data);
            var input = InputWrapper.Instance;
            bool? result = null;
            input.ListenForControlRemapping(ControlType.Keyboard, ControlId.ButtonJump, ok => result = ok);
            Tap("J");
            Assert.Equal("J", input.GetButtonMapping(ControlType.Keyboard, ControlId.ButtonJump));
            input.RevertUserControlMapping();
            Assert.Equal("Space", input.GetButtonMapping(ControlType.Keyboard, ControlId.ButtonJump));

            result = null;
            input.ListenForControlRemapping(ControlType.Keyboard, ControlId.ButtonJump, ok => result = ok);
            EngineHost.Step(1f);
            Assert.True(input.RemainingControlMapTime < input.FullControlMapTime);
            Assert.True(EngineHost.StepUntil(() => result != null, 10, 1f));
            Assert.False(result);
            Assert.Equal("Space", input.GetButtonMapping(ControlType.Keyboard, ControlId.ButtonJump));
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
