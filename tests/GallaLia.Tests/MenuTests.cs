/*
 * Tests menu navigation and control remapping by setting Rewired keyboard element states and
 * stepping the engine host 1/60 second at a time. MenuTests builds three buttons with the middle
 * one greyed, then checks navigation, submit, cancel and blocking by a modal handler set. Its Tap
 * and Wait helpers are shared with the level and remap tests. RemapTests builds a control options
 * view with Jump and Interact rows, a recording dialog and a progress image. It checks that a
 * recorded key is kept by OK, rolled back by cancel and dropped on timeout.
 */
using System;
using System.Collections.Generic;
using QuataNia.Core;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GallaLia.Host;
using Xunit;

namespace GallaLia.Tests
{
    public class MenuTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        public void Dispose() => Game.Stop(_data);

        /// <summary>Holds a key down for two frames, then lets it go.</summary>
        internal static void Tap(string key)
        {
            ReInput.SetElementState(ReInput.controllers.Keyboard, key, true);
            // The key is held for two steps, then released with one more step, so the release has
            // been processed before the caller acts again.
            EngineHost.Step(1f / 60f);
            EngineHost.Step(1f / 60f);
            ReInput.SetElementState(ReInput.controllers.Keyboard, key, false);
            EngineHost.Step(1f / 60f);
        }

        /// <summary>
        /// The condition never holds, so it always runs the full count at 60 steps per second; for
        /// example, 0.5 seconds gives 30 steps.
        /// </summary>
        internal static void Wait(float seconds) => EngineHost.StepUntil(() => false, (int)(seconds * 60f));

        [Fact]
        public void DownAndUpSkipTheGreyedButtonSubmitPressesTheSelectedOneCancelIsRaisedAndAModalSetAboveBlocksAll()
        {
            Game.Start(_data);
            var buttons = new Button[3];
            var log = new List<string>();
            MenuHandler menu = null;
            EngineHost.Build(() =>
            {
                var go = new GameObject("Esc Menu", typeof(RectTransform));
                for (int i = 0; i < 3; i++)
                {
                    var name = "Button " + i;
                    buttons[i] = new GameObject(name, typeof(RectTransform)).AddComponent<Button>();
                    buttons[i].transform.SetParent(go.transform);
                    // Each listener records its button's name, so the log shows which presses
                    // happened.
                    buttons[i].onClick.AddListener(() => log.Add(name));
                }
                // The greyed middle button is the one navigation must skip.
                buttons[1].interactable = false;
                menu = go.AddComponent<MenuHandler>().Set("controls", Array.ConvertAll(buttons, b => b.gameObject));
            });
            menu.CancelRequested += () => log.Add("cancel");
            // A second of frames lets the menu take its first selection before it is checked.
            Wait(1f);
            GameObject Selected() => EventSystem.current.currentSelectedGameObject;
            Assert.Same(buttons[0].gameObject, Selected());

            // A modal set pushed above the menu must swallow Down, Return and ESC: the selection
            // stays put and nothing is logged.
            var modal = new InputWrapper.HandlerSet("Menu", "notice") { IsModal = true };
            InputWrapper.Instance.PushHandlerSet(modal);
            foreach (var key in new[] { "Down Arrow", "Return", "ESC" }) Tap(key);
            Assert.Same(buttons[0].gameObject, Selected());
            Assert.Empty(log);
            InputWrapper.Instance.PopHandlerSet(modal);

            // With the modal gone, one Down jumps straight from button 0 to button 2.
            Tap("Down Arrow");
            Assert.Same(buttons[2].gameObject, Selected());
            Tap("Return");
            Assert.Equal(new[] { "Button 2" }, log);
            Wait(0.5f);
            Tap("Up Arrow");
            Assert.Same(buttons[0].gameObject, Selected());
            // ESC must raise CancelRequested rather than press a button.
            Tap("ESC");
            Assert.Equal(new[] { "Button 2", "cancel" }, log);
        }
    }
}

namespace GallaLia.Tests
{
    using GallaLia.Options;
    using TMPro;
    using static MenuTests;

    public class RemapTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        ControlOptions _options;
        GameObject _dialog;
        Image _progress;
        Localizer _jumpKey;

        public void Dispose() => Game.Stop(_data);

        static Localizer Label(Transform parent, string key)
        {
            // The label carries its localization key as its object name, and its Localizer is
            // wired to its TextMeshPro text.
            var text = new GameObject(key, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(parent);
            return text.gameObject.AddComponent<Localizer>().Set("_localizationKey", key).Set("_tmpText", text);
        }

        /// <summary>Starts the game with the few strings the view reads and builds the control options view with a Jump and an Interact row.</summary>
        void StartWithOptions()
        {
            Game.Start(_data);
            // Holds only the remap prompt with its CONTROL_NAME placeholder, the Jump name, and
            // jump_key, whose text the check below expects to name the Space key.
            AssetRegistry.AddBundleAsset("text/english", "Assets/Data/Text/Strings-en_US.json", new TextAsset(
                "{\"strings\":[{\"key\":\"ui/control_dialog_prompt_remap_button_keyboard\",\"value\":\"Press a key for {CONTROL_NAME}\"},{\"key\":\"jump\",\"value\":\"Jump\"},{\"key\":\"jump_key\",\"value\":\"{Jump}\"}]}"));
            EngineHost.Build(() =>
            {
                var view = new GameObject("Control Options", typeof(RectTransform));
                var scroll = new GameObject("Scroll Area", typeof(RectTransform)).AddComponent<ScrollRect>();
                scroll.viewport = (RectTransform)new GameObject("Viewport", typeof(RectTransform)).transform;
                scroll.content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
                // The content has a size, giving the scroll area something to scroll.
                scroll.content.sizeDelta = new Vector2(100f, 200f);
                scroll.transform.SetParent(view.transform);
                var rows = new ControlMapRow[2];
                foreach (var (i, id, key) in new[] { (0, InputWrapper.ControlId.ButtonJump, "jump"), (1, InputWrapper.ControlId.ButtonInteract, "interact") })
                {
                    var row = new GameObject(key, typeof(RectTransform), typeof(Button));
                    row.transform.SetParent(scroll.content);
                    rows[i] = row.AddComponent<ControlMapRow>();
                    rows[i].ControlId = id;
                    rows[i].ControlNameText = Label(row.transform, key);
                    rows[i].MappedControl = Label(row.transform, key + "_key");
                }
                _jumpKey = rows[0].MappedControl;
                _dialog = new GameObject("Recording Dialog", typeof(RectTransform));
                _dialog.SetActive(false);
                _dialog.transform.SetParent(view.transform);
                _progress = new GameObject("Progress", typeof(RectTransform)).AddComponent<Image>();
                _progress.transform.SetParent(_dialog.transform);
                // Rows, scroll area, dialog, instructions and progress fill are set into private
                // fields by name.
                _options = view.AddComponent<ControlOptions>().Set("keyControlRows", rows).Set("keyControlScrollArea", scroll)
                    .Set("_controlRecordingDialog", _dialog).Set("_controlRecordingInstructions", _dialog.AddComponent<TextMeshProUGUI>())
                    .Set("_progressFill", _progress).Set("_buttonArea", new GameObject("Buttons")).Set("_gamepadCloseButton", new GameObject("Close"));
            });
            Wait(1f);
            Assert.Contains("name=\"Space\"", _jumpKey.text);
        }

        /// <summary>
        /// Reads the live keyboard mapping for Jump, not the label text.
        /// </summary>
        static string JumpKey() => InputWrapper.Instance.GetButtonMapping(InputWrapper.ControlType.Keyboard, InputWrapper.ControlId.ButtonJump);

        /// <summary>Submit on the selected Jump row, as the view's submit control does, and check the dialog asks for a key.</summary>
        void RemapJump()
        {
            // Acts on the selected row, which is Jump here, as the prompt check confirms.
            _options.OnSubmitButton();
            Assert.True(_dialog.activeSelf);
            Assert.Equal("Press a key for Jump", _dialog.GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void RemappedJumpIsSavedByOkAndDrivesJumpAfterARestart()
        {
            StartWithOptions();
            RemapJump();
            Tap("J");
            // Tapping J must close the dialog, mark the view dirty and relabel Jump.
            Assert.False(_dialog.activeSelf);
            Assert.True(_options.IsDirty);
            Assert.Contains("name=\"J\"", _jumpKey.text);
            _options.OnOk();
            // OK must write the mapping file, and the test waits until it holds J.
            Game.WaitForFile(PlayerControlMappingStore.GetPrefDataFile(), text => text.Contains("\"J\""));

            // A fresh start on the same folder has to read the saved mapping back.
            Game.Start(_data);
            var jumps = 0;
            var gameplay = new InputWrapper.HandlerSet("Gameplay", "hero");
            // The handler counts each Jump and returns true.
            gameplay.AddButtonHandler(InputWrapper.ControlId.ButtonJump, () => { jumps++; return true; }, null);
            InputWrapper.Instance.PushHandlerSet(gameplay);
            // Space no longer jumps, and J does, exactly once.
            Tap("Space");
            Assert.Equal(0, jumps);
            Tap("J");
            Assert.Equal(1, jumps);
        }

        [Fact]
        public void CancelAfterARemapRestoresTheOldKey()
        {
            StartWithOptions();
            RemapJump();
            Tap("J");
            // The new key is live before OK; cancel must put Space back and clear the dirty flag.
            Assert.Equal("J", JumpKey());
            _options.OnCancel();
            Assert.False(_options.IsDirty);
            Assert.Equal("Space", JumpKey());
        }

        [Fact]
        public void ARemapThatRunsOutOfTimeClosesTheDialogAndChangesNothing()
        {
            StartWithOptions();
            RemapJump();
            Wait(2f);
            // Two seconds in, the fill must be between 0.5 and 0.7; the dialog must then close
            // within 240 more steps with the mapping unchanged.
            Assert.InRange(_progress.fillAmount, 0.5f, 0.7f);
            Assert.True(EngineHost.StepUntil(() => !_dialog.activeSelf, 240));
            Assert.False(_options.IsDirty);
            Assert.Equal("Space", JumpKey());
        }
    }
}
