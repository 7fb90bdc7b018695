/*
 * Drives the sound and language options views and the comm and status dialogs through simulated
 * key taps, then checks the UI, the audio state and settings.json. xUnit builds a new instance per
 * test, so each test gets its own data folder. A test that restarts calls Game.Start again on the
 * same folder, so saved settings carry over. Views are assembled in code, with serialized fields
 * set by name and inspector-style listeners attached through Call and MenuKeys. A third test reads
 * every supported language's shipped string table and compares its keys and placeholders with the
 * first table read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GallaLia.Host;
using GallaLia.Options;
using QuataNia.Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using static GallaLia.Tests.MenuTests;
using ControlId = QuataNia.Core.InputWrapper.ControlId;

namespace GallaLia.Tests
{
    /// <summary>Sound volume, language and the shipped string tables.</summary>
    public class TextTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own data folder here, and Dispose stops the game on it.
        /// </summary>
        readonly string _data = Game.NewDataFolder();
        public void Dispose() => Game.Stop(_data);

        /// <summary>A call wired in the inspector: a method of the target, by name.</summary>
        internal static T Call<T>(T evt, UnityEngine.Object target, string method) where T : UnityEventBase
        {
            // The listener is stored as a persistent listener on the named method of target.
            // Returning the same event lets callers wire it inline inside an object initializer.
            evt.AddPersistentListener(target, method);
            return evt;
        }

        /// <summary>The menu keys wired to a view's handlers, as the ControlHandler of its prefab holds them.</summary>
        static void MenuKeys(GameObject view, MonoBehaviour target)
        {
            // Each handler is a persistent listener on a method of target looked up by name, so
            // the view must have methods with exactly these names.
            ControlHandler.DigitalControlEvent On(string method) => Call(new ControlHandler.DigitalControlEvent(), target, method);
            // For axis "Vertical" this wires OnVerticalPositive, OnVerticalNegative and
            // OnVerticalNeutral to the positive, negative and released events.
            ControlHandler.DigitalAxisControlSpec Axis(ControlId id, string axis) => new ControlHandler.DigitalAxisControlSpec
                { Control = id, Positive = On("On" + axis + "Positive"), Negative = On("On" + axis + "Negative"), Released = On("On" + axis + "Neutral") };
            // Submit and cancel act on release. The analog list is set to an empty array rather
            // than left null.
            view.AddComponent<ControlHandler>().Set("_controlScheme", "Menu")
                .Set("_buttonControls", new[]
                {
                    new ControlHandler.ButtonControlSpec { Control = ControlId.ButtonSubmit, Released = On("OnSubmitButton") },
                    new ControlHandler.ButtonControlSpec { Control = ControlId.ButtonCancel, Released = On("OnCancelButton") },
                })
                .Set("_digitalAxisControls", new[] { Axis(ControlId.AxisMenuVertical, "Vertical"), Axis(ControlId.AxisMenuHorizontal, "Horizontal") })
                .Set("_analogAxisControls", new ControlHandler.AnalogAxisControlSpec[0]);
        }

        static void Press(string key)
        {
            // Every key in the tests goes through here: a tap, then 0.55 s of waiting, so each
            // press is handled before the next key or assertion.
            Tap(key);
            Wait(0.55f);
        }

        /// <summary>
        /// StartWithSoundOptions sets these and AssertVolumes reads them. A restart replaces them
        /// with the new view's objects.
        /// </summary>
        SoundOptions _sound;
        Slider _music, _sfx;

        /// <summary>Starts the game with the audio manager prefab playing the menu music, then opens the sound options view.</summary>
        void StartWithSoundOptions()
        {
            // The first call uses this test's data folder; a second call in the same test restarts
            // the game on it with the saved settings.
            Game.Start(_data);
            // The audio manager comes from this registered prefab: a FMOD StudioListener plus one
            // child MusicLayer named "Menu" with a single track, which StartMusic("Menu") then
            // plays.
            AssetRegistry.AddResource("Audio Manager Prefab", EngineHost.Prefab("Audio Manager Prefab", go =>
            {
                go.AddComponent<FMODUnity.StudioListener>();
                var layer = new GameObject("Menu Music").AddComponent<MusicLayer>();
                layer.transform.SetParent(go.transform);
                layer.layerName = "Menu";
                layer.musicTracks = new[] { new MusicLayer.MusicTrackInfo { Event = "event:/Music/Menu" } };
                go.AddComponent<AudioManager>().Set("musicLayers", new[] { layer });
            }));
            AudioManager.StartMusic("Menu");
            Wait(0.1f);
            EngineHost.Build(() =>
            {
                var view = new GameObject("Sound Options", typeof(RectTransform));
                _sound = view.AddComponent<SoundOptions>();
                // Each slider sits under its own row object. SoundOptions is given the rows, not
                // the sliders, while each slider's onValueChanged calls the named handler.
                Slider Row(string name, string handler)
                {
                    var row = new GameObject(name, typeof(RectTransform));
                    row.transform.SetParent(view.transform);
                    var slider = new GameObject("Slider", typeof(RectTransform)).AddComponent<Slider>();
                    slider.transform.SetParent(row.transform);
                    Call(slider.onValueChanged, _sound, handler);
                    return slider;
                }
                _music = Row("Music Volume", "OnMusicVolumeChange");
                _sfx = Row("SFX Volume", "OnSFXVolumeChange");
                var ok = new GameObject("OK", typeof(RectTransform)).AddComponent<Button>();
                ok.transform.SetParent(view.transform);
                Call(ok.onClick, _sound, "OnOk");
                GameObject music = _music.transform.parent.gameObject, sfx = _sfx.transform.parent.gameObject;
                // Up and Down walk the controls in this order: music row, SFX row, OK. From the
                // music row, one Down reaches SFX and a second reaches OK.
                _sound.Set("musicVolumeSlider", music).Set("sfxVolumeSlider", sfx)
                    .Set("controls", new[] { music, sfx, ok.gameObject })
                    .Set("buttonsArea", new GameObject("Buttons")).Set("gamepadCloseButton", new GameObject("Close"));
                MenuKeys(view, _sound);
            });
            // Gives the view 0.6 s after being built before the first key is pressed.
            Wait(0.6f);
        }

        /// <summary>Checks the sliders, the music layer and the FMOD master bus.</summary>
        void AssertVolumes(float music, float sfx)
        {
            // The master bus volume comes from FMODUnity.RuntimeManager's private static
            // busVolumes dictionary, read by reflection; "bus:/" is the master bus path. Music
            // must match both its slider and the layer's Volume, and SFX both its slider and the
            // bus, each to three decimal places.
            var bus = (Dictionary<string, float>)typeof(FMODUnity.RuntimeManager).GetField("busVolumes", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Equal(music, _music.value, 3);
            Assert.Equal(music, UnityEngine.Object.FindObjectOfType<MusicLayer>().Volume, 3);
            Assert.Equal(sfx, _sfx.value, 3);
            Assert.Equal(sfx, bus["bus:/"], 3);
        }

        /// <summary>
        /// Each Left or Right step moves a selected slider by 0.05: four Rights take music from 0.5
        /// to 0.7, and five Lefts take SFX from 0.5 to 0.25. OK saves both to settings.json. ESC
        /// returns to the last saved values, and a second Game.Start on the same folder loads them
        /// back.
        /// </summary>
        [Fact]
        public void SoundOptionsMovedByMenuKeysAreSavedByOkRevertedByCancelAndBackAfterARestart()
        {
            StartWithSoundOptions();
            AssertVolumes(0.5f, 0.5f);

            // Return on the first control selects the music row so Left and Right move its slider;
            // the next Return goes back to moving between rows.
            Press("Return");
            for (int i = 0; i < 4; i++) Press("Right Arrow");
            Press("Return");
            Press("Down Arrow");
            Press("Return");
            for (int i = 0; i < 5; i++) Press("Left Arrow");
            Press("Return");
            AssertVolumes(0.7f, 0.25f);
            // Down from the SFX row reaches OK, and Return there saves. The file is then polled
            // until both volume keys appear.
            Press("Down Arrow");
            Press("Return");
            Game.WaitForFile(Path.Combine(_data, "settings.json"), text => text.Contains("\"Music Volume\"") && text.Contains("\"SFX Volume\""));

            // Up goes back to the SFX row, and one Right raises it to 0.3. ESC then drops that
            // change and returns to the saved 0.25.
            Press("Up Arrow");
            Press("Return");
            Press("Right Arrow");
            AssertVolumes(0.7f, 0.3f);
            Press("ESC");
            AssertVolumes(0.7f, 0.25f);

            // After the restart the saved 0.7 and 0.25 are in place before any key. Focus is on
            // the music row again, so one Left gives 0.65, and ESC restores 0.7.
            StartWithSoundOptions();
            AssertVolumes(0.7f, 0.25f);
            Press("Return");
            Press("Left Arrow");
            AssertVolumes(0.65f, 0.25f);
            Press("ESC");
            AssertVolumes(0.7f, 0.25f);
        }

        /// <summary>
        /// OpenLanguageOptions sets this and StartWithLabel sets the label below; both are replaced
        /// on restart.
        /// </summary>
        LanguageOptions _language;
        TextMeshProUGUI _label;

        /// <summary>Starts the game with a menu label localized by key, as a scene holds one.</summary>
        void StartWithLabel(string expected)
        {
            Game.Start(_data);
            EngineHost.Build(() =>
            {
                _label = new GameObject("Keyboard Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                // The Localizer looks up category "ui", key "control_keyboard", and writes the
                // result into this same TMP text. That text is what a language switch is seen to
                // change.
                _label.gameObject.AddComponent<Localizer>().Set("_localizationCategory", "ui").Set("_localizationKey", "control_keyboard").Set("_tmpText", _label);
            });
            // The label may be filled some frames after start, so the game is stepped until it
            // matches. On timeout, the failure message shows the text actually displayed.
            Assert.True(EngineHost.StepUntil(() => _label.text == expected), "label: " + _label.text);
        }

        /// <summary>The language options view: an entry template in a toggle group that the view copies per language.</summary>
        void OpenLanguageOptions()
        {
            EngineHost.Build(() =>
            {
                var view = new GameObject("Language Options", typeof(RectTransform));
                _language = view.AddComponent<LanguageOptions>();
                var scroller = new GameObject("Scroller", typeof(RectTransform)).AddComponent<ScrollRect>();
                scroller.transform.SetParent(view.transform);
                scroller.viewport = (RectTransform)new GameObject("Viewport", typeof(RectTransform)).transform;
                scroller.content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
                scroller.content.SetParent(scroller.viewport);
                // Only one entry exists. LanguageOptions is given it as the template to copy per
                // language; each copy keeps the Name child, the toggle group and the
                // OnLanguageChange listener.
                var entry = new GameObject("Entry", typeof(RectTransform)).AddComponent<Toggle>();
                entry.transform.SetParent(scroller.content);
                new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(entry.transform);
                // m_Group is Toggle's serialized group field, set by name as a prefab would hold
                // it.
                entry.Set("m_Group", scroller.content.gameObject.AddComponent<ToggleGroup>());
                Call(entry.onValueChanged, _language, "OnLanguageChange");
                _language.Set("_languageEntryTemplate", entry.gameObject).Set("_languageScroller", scroller)
                    .Set("buttonArea", new GameObject("Buttons")).Set("gamepadCloseButton", new GameObject("Close"));
                MenuKeys(view, _language);
            });
            Wait(0.6f);
        }

        /// <summary>
        /// Down from the first entry reaches German, and Return picks it: LanguageChanged fires
        /// once and the label becomes "Tastatur" at once, before OK. OK writes settings.json, the
        /// restart is in German, and Up then Return brings English back.
        /// </summary>
        [Fact]
        public void GermanPickedInLanguageOptionsRelabelsIsSavedAndInForceAfterARestartThenEnglishAgain()
        {
            StartWithLabel("Keyboard");
            OpenLanguageOptions();
            var changes = 0;
            // Subscribed only after the view is open, so the count covers just the pick made by
            // the keys below.
            LocalizationManager.Instance.LanguageChanged += () => changes++;

            Press("Down Arrow");
            Press("Return");
            Assert.Equal(1, changes);
            Assert.Equal("Tastatur", _label.text);
            // OnOk is called directly rather than reached by keys. The file is then polled until
            // it names German.
            _language.OnOk();
            Game.WaitForFile(Path.Combine(_data, "settings.json"), text => text.Contains("German"));

            // The saved language is in force from start: the label must read "Tastatur" before the
            // options are opened.
            StartWithLabel("Tastatur");
            Assert.Equal(SystemLanguage.German, LocalizationManager.Instance.Language);
            OpenLanguageOptions();
            Press("Up Arrow");
            Press("Return");
            Assert.Equal("Keyboard", _label.text);
            _language.OnOk();
            Game.WaitForFile(Path.Combine(_data, "settings.json"), text => text.Contains("English"));
        }

        /// <summary>
        /// Collects a string's {name} placeholders, sorted, with repeats kept. For example, "{b}
        /// has {a} {a}" gives {a}, {a}, {b}. A translation may reorder placeholders but may not
        /// drop, add or rename any.
        /// </summary>
        static string[] Args(string text) => Regex.Matches(text, @"\{\w+\}").Select(m => m.Value).OrderBy(a => a).ToArray();

        [Fact]
        public void EachSupportedLanguageReadsItsShippedTableWithTheSameKeysAndArguments()
        {
            Game.Start(_data);
            var manager = LocalizationManager.Instance;
            // The manager must be ready before tables or lookups are used. StepUntil returns false
            // on timeout, which fails the assertion.
            Assert.True(EngineHost.StepUntil(() => manager.IsReady));
            Dictionary<string, string> english = null;
            // The first table read becomes the reference for all the others, itself included.
            // Every table must have the same keys, and each key the same placeholders.
            foreach (var language in LocalizationManager.SUPPORTED_LANGUAGES.Values)
            {
                // Tables are read from the test output folder:
                // StreamingAssets/AssetBundles/text/<language in lower
                // case>/Assets/Data/Text/Strings-<ISOKey>.json.
                var file = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "AssetBundles", "text", language.Language.ToString().ToLowerInvariant(),
                    "Assets", "Data", "Text", "Strings-" + language.ISOKey + ".json");
                // Keys are upper-cased so the comparison ignores case. Two keys that differ only
                // in case make ToDictionary throw, failing the test.
                var table = JsonUtility.FromJson<LocalizationManager.StringTable>(File.ReadAllText(file)).strings.ToDictionary(e => e.key.ToUpperInvariant(), e => e.value);
                english ??= table;
                Assert.Equal(english.Keys.OrderBy(k => k), table.Keys.OrderBy(k => k));
                foreach (var key in english.Keys)
                    Assert.True(Args(english[key]).SequenceEqual(Args(table[key])), language.ISOKey + " " + key);

                // After switching, the manager must return this language's own entry. The lookup
                // is given the key in lower case while the table holds it upper-cased.
                manager.Language = language.Language;
                Assert.Equal(table["UI/DOOR_LOCKED"], manager.GetText("ui/door_locked"));
            }
        }
    }

    /// <summary>Comm dialogs and status messages in a running level, read in German from the shipped table.</summary>
    public class DialogTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        /// <summary>
        /// Records the completed triggers heard by the handlers StartLevel registers, in firing
        /// order. Only "Call Done" and "Note Done" are listened for.
        /// </summary>
        readonly List<string> _fired = new List<string>();
        public void Dispose() => Game.Stop(_data);

        /// <summary>
        /// Starts in German and loads the level with
        /// a pausing and a non-pausing comm dialog trigger, a pausing one whose completed trigger opens the other, and a status message trigger; the comm dialog's OK is its menu's control.
        /// </summary>
        void StartLevel()
        {
            // Written before Game.Start so the game starts in German. The settings format is a
            // list of K/V pairs, here a single one.
            File.WriteAllText(Path.Combine(_data, "settings.json"), "{\"Values\":[{\"K\":\"Language\",\"V\":\"German\"}]}");
            Game.Start(_data);
            Level.Register();
            var comm = Resources.Load<GameObject>("UI").GetComponent<UIManager>().CommDialog;
            // The comm dialog's menu gets its OK button as its only control, so a Return tap
            // reaches OK.
            comm.GetComponent<MenuHandler>().Set("controls", new[] { Level.GetField<Button>(comm, "_okButton").gameObject });
            // Every dialog uses "Dialog/GameOver", whose German text the tests see as two segments
            // shown one after the other. The speaker is localized separately, so ALIEN QUEEN
            // appears as "Alien-Königin".
            DialogEntry[] Entry(string speaker) => new[] { new DialogEntry { CharacterName = speaker, DialogBody = "Dialog/GameOver" } };
            Level.AddLevel(Level.Name, objects =>
            {
                Level.Spawner(objects, "Spawn", Level.SpawnPosition, "", true);
                Level.Child(objects.gameObject, "Queen Call").AddComponent<CommDialogTrigger>().Set("_trigger", "Call")
                    .Set("_completedTrigger", "Call Done").Set("_pauseGame", true).Set("_dialogEntries", Entry("ALIEN QUEEN"));
                Level.Child(objects.gameObject, "Joule Note").AddComponent<CommDialogTrigger>().Set("_trigger", "Note")
                    .Set("_completedTrigger", "Note Done").Set("_dialogEntries", Entry("JOULE"));
                // Chain Call's completed trigger is "Note", so closing it opens the Joule note.
                Level.Child(objects.gameObject, "Chain Call").AddComponent<CommDialogTrigger>().Set("_trigger", "Chain")
                    .Set("_completedTrigger", "Note").Set("_pauseGame", true).Set("_dialogEntries", Entry("ALIEN QUEEN"));
                // "Show" queues the door-locked message and "Hide" removes it again.
                Level.Child(objects.gameObject, "Door Message").AddComponent<StatusMessageTrigger>().Set("_trigger", "Show")
                    .Set("_hideTrigger", "Hide").Set("_dialogText", new[] { "ui/door_locked" });
            });
            Level.Load();
            // "Note" itself is not listened for, so in the chain test closing Chain Call adds
            // nothing to _fired.
            foreach (var done in new[] { "Call Done", "Note Done" })
                TriggerSystem.instance.RegisterTriggerHandler(done, (actor, source, name, data) => _fired.Add(name));
        }

        /// <summary>
        /// Fires a trigger with no actor, source or data, as a plain scene trigger.
        /// </summary>
        static void Fire(string trigger) => TriggerSystem.instance.Trigger(null, null, trigger, null);

        /// <summary>
        /// The pausing dialog sets the time scale to 0 and advances only by OK: a Return at once
        /// does nothing, while one after 0.8 s moves on. The non-pausing dialog hides OK and moves
        /// on by itself. Each fires its completed trigger once, when it closes.
        /// </summary>
        [Fact]
        public void CommDialogsShowTheSpeakerAndSegmentsThePausingOneByOkAfterItsDelayTheOtherByItselfEachFiringItsTriggerOnce()
        {
            StartLevel();
            var dialog = Level.UI.CommDialog;
            var title = Level.GetField<TextMeshProUGUI>(dialog, "_title");
            var body = Level.GetField<TextMeshProUGUI>(dialog, "_body");

            Fire("Call");
            Assert.True(Level.UI.IsCommDialogVisible());
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal("Alien-Königin", title.text);
            Assert.Equal("Du bist gefallen.", body.text);
            Tap("Return");
            Assert.Equal("Du bist gefallen.", body.text);
            Wait(0.8f);
            Tap("Return");
            Assert.Equal("Versuche es ab dem letzten Kontrollpunkt erneut.", body.text);
            Wait(0.8f);
            Tap("Return");
            Assert.False(Level.UI.IsCommDialogVisible());
            Assert.Equal(new[] { "Call Done" }, _fired);
            // The time scale is checked 0.5 s after the dialog closes.
            Wait(0.5f);
            Assert.Equal(1f, Time.timeScale);

            Fire("Note");
            Assert.Equal("Joule", title.text);
            Assert.False(Level.GetField<Button>(dialog, "_okButton").gameObject.activeSelf);
            // Two waits of 5.1 s: the first moves to the second segment and the second closes the
            // dialog, with time running throughout.
            Wait(5.1f);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal("Versuche es ab dem letzten Kontrollpunkt erneut.", body.text);
            Wait(5.1f);
            Assert.False(Level.UI.IsCommDialogVisible());
            Assert.Equal(new[] { "Call Done", "Note Done" }, _fired);
        }

        /// <summary>
        /// Closing Chain Call fires "Note", which opens the Joule note straight away. That note
        /// then closes by itself after two 5.1 s waits, and only "Note Done" is recorded.
        /// </summary>
        [Fact]
        public void ACommDialogWhoseCompletedTriggerOpensTheNextClosesAndTheNextClosesByItselfFiringItsOwnTriggerOnce()
        {
            StartLevel();

            Fire("Chain");
            Tap("Return");
            Wait(0.8f);
            Tap("Return");
            Wait(0.8f);
            Tap("Return");
            Assert.True(Level.UI.IsCommDialogVisible());
            Assert.Equal("Joule", Level.GetField<TextMeshProUGUI>(Level.UI.CommDialog, "_title").text);
            Wait(5.1f);
            Wait(5.1f);
            Assert.False(Level.UI.IsCommDialogVisible());
            Assert.Equal(new[] { "Note Done" }, _fired);
        }

        /// <summary>
        /// The trigger's door-locked message shows first, and the overheated gun's message waits
        /// behind it. Hide removes only the trigger's own message, bringing up "Waffe überhitzt!",
        /// which is gone within 3.2 s.
        /// </summary>
        [Fact]
        public void StatusMessagesFromATriggerAndFromCodeQueueAndTheOffTriggerRemovesItsOwn()
        {
            StartLevel();
            var body = Level.GetField<TextMeshProUGUI>(Level.UI.StatusDialog, "_body");

            Fire("Show");
            var gun = Level.Player.CurrentGun;
            // Marking the current gun overheated and making it current again posts the overheat
            // status message from code.
            gun.Overheated = true;
            gun.MakeCurrent(true);
            Assert.True(Level.UI.IsStatusDialogVisible());
            Assert.Equal("Die Tür ist verschlossen.", body.text);
            Fire("Hide");
            Assert.Equal("Waffe überhitzt!", body.text);
            Wait(3.2f);
            Assert.False(Level.UI.IsStatusDialogVisible());
        }
    }
}
