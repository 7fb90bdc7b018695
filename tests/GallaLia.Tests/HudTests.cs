/*
 * Tests the in-game options menu, the HUD, the boss health bar, the minimap and the map view
 * against the tests' level. xUnit makes one instance per test, so each test gets its own data
 * folder, and Dispose removes it. Start boots the game, registers the level, and hooks the "parts"
 * prefab so that the UI prefab gets the fields these tests need. The helpers read private state
 * with GetField and build scene objects inside EngineHost.Build. The tests then drive the game
 * with Tap, Wait and direct handler calls.
 */
using System;
using System.Linq;
using GallaLia.Host;
using QuataNia.Core;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Xunit;
using static GallaLia.Tests.Level;
using static GallaLia.Tests.MenuTests;

namespace GallaLia.Tests
{
    /// <summary>The options hub, the HUD with the boss bar and the hurt marquee, the minimap and the map view in the tests' level.</summary>
    public class HudTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        public void Dispose() => Game.Stop(_data);

        /// <summary>
        /// Starts the game and registers the tests' level; the UI prefab also holds what the saved one would for these
        /// tests: the health and grenade pickup images and the minimap's colours.
        /// </summary>
        void Start(Action<UIManager> prefab = null)
        {
            Game.Start(_data);
            Register();
            // The UI prefab's component is fetched once here, and the "parts" hook below writes
            // into it.
            var ui = ((GameObject)Resources.Load("UI")).GetComponent<UIManager>();
            EngineHost.Prefab("parts", _ =>
            {
                // HEALTH and GRENADE each get a small pickup entry anchored on the HUD's own
                // RectTransform, and both use the HUD's _healthSmallSprite.
                ui.Hud.Set("_pickupInfo", new[] { PickupType.HEALTH, PickupType.GRENADE }.Select(t => new Hud.PickupInfo
                    { PickupType = t, Small = true, TargetAnchor = (RectTransform)ui.Hud.transform, Sprite = GetField<Sprite>(ui.Hud, "_healthSmallSprite") }).ToArray());
                ui.MiniMap.Set("_playLayerColor", Color.white).Set("_outlineColor", new Color(0.5f, 0.5f, 0.5f, 1f));
                // The test's own additions run after the common fields are set.
                prefab?.Invoke(ui);
            });
        }

        /// <summary>Registers a level with the default spawner whose grid holds tile layers, each given by its rows from the top ('#' a tile); the first is "Play".</summary>
        static void AddLevelWithLayers(string name, params string[][] layers) => AddLevel(name, objects =>
        {
            Spawner(objects, "Spawn", SpawnPosition, "", true);
            var tile = new Tile();
            for (int l = 0; l < layers.Length; l++)
            {
                // Layer 0 reuses the level's existing "Play" object. Each later layer becomes a
                // new child named "Layer 1", "Layer 2" and so on, with a Tilemap.
                var layer = l == 0 ? objects.parent.Find("Play").gameObject : Child(objects.parent.gameObject, "Layer " + l, typeof(Tilemap));
                var map = layer.GetComponent<Tilemap>();
                var rows = layers[l];
                for (int r = 0; r < rows.Length; r++)
                    for (int x = 0; x < rows[r].Length; x++)
                        if (rows[r][x] == '#') map.SetTile(new Vector3Int(x, rows.Length - 1 - r, 0), tile);
                layer.AddComponent<DeltaTileLayer>().Set("_tileMap", map);
            }
        });

        /// <summary>
        /// includeInactive is true, so hidden layer images are counted too.
        /// </summary>
        static MiniMapLayer[] LayerImages() => GetField<RectTransform>(Level.UI.MiniMap, "_landscapeLayer").GetComponentsInChildren<MiniMapLayer>(true);

        /// <summary>The rows of a minimap layer's image from the top, '#' where a pixel shows.</summary>
        static string[] Pixels(MiniMapLayer layer)
        {
            var sprite = layer.GetComponent<Image>().sprite;
            int w = (int)sprite.rect.width, h = (int)sprite.rect.height;
            // Texture rows run from the bottom, so output row r reads y = h - 1 - r. A pixel shows
            // as '#' when its alpha is above zero.
            return Enumerable.Range(0, h).Select(r => new string(Enumerable.Range(0, w).Select(x => sprite.texture.GetPixel(x, h - 1 - r).a > 0f ? '#' : '.').ToArray())).ToArray();
        }

        /// <summary>What the HUD's displays show: health fills, grenades held/slots, ship parts digit, gravity level, weapon icon.</summary>
        static string Shown()
        {
            var hud = Level.UI.Hud;
            T Part<T>(string field) => GetField<T>(hud, field);
            var health = GetField<Image[]>(Part<HealthDisplay>("_healthDisplay"), "_counters").Select(c => c.fillAmount);
            var grenades = Part<GrenadeDisplay>("_grenadeDisplay")._grenades;
            var parts = Part<ShipPartsDisplay>("_shipPartsDisplay");
            var gravity = Part<GravityDisplay>("_gravityDisplay");
            // Grenades held are active slots whose first child is active, and slots are all active
            // slots. Parts and gravity are the indices of the shown sprite in their sprite arrays,
            // so a sprite that isn't in the array gives -1. The weapon is each listed name whose
            // animator bool is set, joined by '+'.
            return string.Format("health {0} grenades {1}/{2} parts {3} gravity {4} weapon {5}", string.Join(",", health),
                grenades.Count(g => g.activeSelf && g.transform.GetChild(0).gameObject.activeSelf), grenades.Count(g => g.activeSelf),
                Array.IndexOf(GetField<Sprite[]>(parts, "_partCountDigits"), GetField<Image>(parts, "_partCountOnesPlace").sprite),
                (GravityLevel)Array.IndexOf(GetField<Sprite[]>(gravity, "_levelSprites"), GetField<Image>(gravity, "_levelIndicator").sprite),
                string.Join("+", new[] { "Pistol", "Rifle", "Shotgun", "Laser" }.Where(Part<Animator>("_weaponIconAnimator").GetBool)));
        }

        /// <summary>Builds a pickup in the level's objects and has the hero touch it.</summary>
        static void PickUp(PickupType type)
        {
            Item item = null;
            // The Item is captured from inside the Build callback so it can be touched after the
            // waits.
            EngineHost.Build(() =>
            {
                var go = Child(Gameplay.WorldObjectContainer.gameObject, type.ToString(), typeof(Animator), typeof(SpriteRenderer), typeof(BoxCollider2D));
                go.GetComponent<BoxCollider2D>().isTrigger = true;
                item = go.AddComponent<Item>().Set("_itemType", type);
            });
            Wait(0.1f);
            Touch(item);
            Wait(0.1f);
        }

        /// <summary>The options menu as saved: a list with its menu handler, sliders calling the sound view, selectable control rows (Jump first), the dialog hidden.</summary>
        static void OptionsParts(UIManager ui)
        {
            var options = GetField<UI.InGameOptions>(ui, "_optionsMenu");
            var list = GetField<GameObject>(options, "_optionsList");
            // The Sound button's persistent listener opens the sound view when onClick is invoked,
            // which the tests rely on.
            var sound = Child(list, "Sound", typeof(RectTransform)).AddComponent<Button>();
            sound.onClick.AddPersistentListener(options, nameof(UI.InGameOptions.OnSoundOptionsButton));
            list.AddComponent<MenuHandler>().Set("controls", new[] { sound.gameObject });
            var view = GetField<Options.SoundOptions>(options, "_soundOptions");
            // Each volume slider's onValueChanged calls its handler on the sound view, so setting
            // a slider's value reaches the AudioManager.
            foreach (var (field, handler) in new[] { ("musicVolumeSlider", nameof(view.OnMusicVolumeChange)), ("sfxVolumeSlider", nameof(view.OnSFXVolumeChange)) })
                GetField<GameObject>(view, field).AddComponent<Slider>().onValueChanged.AddPersistentListener(view, handler);
            var controls = GetField<Options.ControlOptions>(options, "_controlOptions");
            var rows = GetField<ControlMapRow[]>(controls, "keyControlRows");
            foreach (var row in rows) row.gameObject.AddComponent<Button>();
            // The first control row is bound to Jump, which the options test rebinds.
            rows[0].ControlId = InputWrapper.ControlId.ButtonJump;
            // The dialog starts hidden, so the tests can check that it appears only when a view
            // has unsaved changes.
            GetField<SaveDiscardDialog>(options, "_saveDiscardDialog").gameObject.SetActive(false);
        }

        static string JumpKey() => InputWrapper.Instance.GetButtonMapping(InputWrapper.ControlType.Keyboard, InputWrapper.ControlId.ButtonJump);

        [Fact]
        public void OptionsFromTheEscMenuAskBeforeLeavingADirtyViewDiscardRestoresSaveKeepsAndWritesAndCancelGoesBackPaused()
        {
            Start(OptionsParts);
            Load();
            AudioManager.GetMusicVolume(); // made by now in the game, by the first sound
            // ESC opens the paused ESC menu, and its options button then replaces it with the
            // options list.
            Tap("ESC");
            Level.UI.EscMenu.OnOptionsButton();
            Wait(0.1f);
            var options = GetField<UI.InGameOptions>(Level.UI, "_optionsMenu");
            var list = GetField<GameObject>(options, "_optionsList");
            var dialog = GetField<SaveDiscardDialog>(options, "_saveDiscardDialog");
            var sound = GetField<Options.SoundOptions>(options, "_soundOptions");
            Assert.True(list.activeInHierarchy);
            Assert.False(Level.UI.EscMenu.gameObject.activeSelf);

            var music = GetField<GameObject>(sound, "musicVolumeSlider").GetComponent<Slider>();
            // The list's first Button is the Sound button added in OptionsParts.
            list.GetComponentInChildren<Button>().onClick.Invoke();
            Wait(1f);
            // The slider's change reaches the AudioManager at once, before anything is saved.
            music.value = 0.3f;
            Assert.Equal(0.3f, AudioManager.GetMusicVolume());
            // Closing the sound view after a change raises the save/discard dialog.
            sound.OnGamepadClose();
            Assert.True(dialog.gameObject.activeSelf);
            dialog.OnSaveButton();
            Assert.False(dialog.gameObject.activeSelf);
            Assert.Equal(0.3f, AudioManager.GetMusicVolume());
            // settings.json is written off the main thread, so the test polls until the file holds
            // 0.3.
            Game.WaitForFile(System.IO.Path.Combine(_data, "settings.json"), text => text.Contains("0.3"));

            // Reopening and closing the sound view with no change goes straight back to the list,
            // with no dialog.
            list.GetComponentInChildren<Button>().onClick.Invoke();
            Wait(1f);
            sound.OnGamepadClose();
            Assert.False(dialog.gameObject.activeSelf);
            Assert.True(list.activeSelf);

            var controls = GetField<Options.ControlOptions>(options, "_controlOptions");
            options.OnControlOptionsButton();
            Wait(1f);
            // Submit on the Jump row waits for a key, and tapping J rebinds Jump at once.
            controls.OnSubmitButton();
            Tap("J");
            Assert.Equal("J", JumpKey());
            controls.OnGamepadClose();
            Assert.True(dialog.gameObject.activeSelf);
            // Discard restores the binding from before the view opened, so Jump is Space again.
            dialog.OnDiscardButton();
            Assert.Equal("Space", JumpKey());
            Assert.False(dialog.gameObject.activeSelf);
            Assert.True(list.activeSelf);

            // ESC from the options list returns to the ESC menu with time still stopped.
            Tap("ESC");
            Assert.True(Level.UI.EscMenu.gameObject.activeSelf);
            Assert.False(options.gameObject.activeSelf);
            Assert.Equal(0f, Time.timeScale);
        }

        [Fact]
        public void TheSoundViewsRequestToShowTheControlsShowsTheControlOptionsNotTheOptionsList()
        {
            Start(OptionsParts);
            Load();
            Tap("ESC");
            Level.UI.EscMenu.OnOptionsButton();
            Wait(0.1f);
            var options = GetField<UI.InGameOptions>(Level.UI, "_optionsMenu");
            var list = GetField<GameObject>(options, "_optionsList");
            list.GetComponentInChildren<Button>().onClick.Invoke();
            Wait(1f);

            // OnControls from the sound view opens the control options, and the options list stays
            // hidden.
            GetField<Options.SoundOptions>(options, "_soundOptions").OnControls();
            Assert.True(GetField<Options.ControlOptions>(options, "_controlOptions").gameObject.activeSelf);
            Assert.False(list.activeSelf);
        }

        [Fact]
        public void HudShowsTheGameStateFollowsHitsPickupsAndTheBossAndHTogglesItOutsideTheEscMenu()
        {
            Start();
            Load();
            // At the start three of the four health counters are full, and no grenades are held in
            // the two slots.
            Assert.Equal("health 1,1,1,0 grenades 0/2 parts 0 gravity Normal weapon Pistol", Shown());

            var marquee = Level.UI.marqueeController;
            // One point of damage empties one counter, so the fills become 1,1,0,0, and the
            // marquee plays its Hurt state.
            Level.Player.TakeDamage(1f, Vector2.zero, DamageType.Bullet);
            Assert.True(marquee.gameObject.activeInHierarchy);
            Assert.True(marquee.GetComponent<Animator>().GetBool("Hurt"));
            Assert.Equal("health 1,1,0,0 grenades 0/2 parts 0 gravity Normal weapon Pistol", Shown());

            PickUp(PickupType.HEALTH);
            PickUp(PickupType.GRENADE);
            PickUp(PickupType.KEY);
            // After the three pickups, health is back to three counters, one grenade is held, and
            // key 1 shows its colour from StaticGameData.KeyColors.
            Wait(3f);
            Assert.Equal("health 1,1,1,0 grenades 1/2 parts 0 gravity Normal weapon Pistol", Shown());
            Assert.Equal(StaticGameData.KeyColors[1], GetField<KeyDisplay>(Level.UI.Hud, "_keyDisplay").Keys[1].ColorSprite.color);

            var hud = Level.UI.Hud.GetComponent<CanvasGroup>();
            Tap("H");
            Assert.Equal(0f, hud.alpha);
            Tap("H");
            Assert.Equal(1f, hud.alpha);
            Tap("ESC");
            Assert.True(Level.UI.IsEscMenuVisible());
            // With the ESC menu visible, H leaves the HUD's alpha unchanged.
            Tap("H");
            Assert.Equal(1f, hud.alpha);

            EnemyHealthMeter meter = null;
            // A boss meter built in the scene makes the boss bar's fill visible.
            EngineHost.Build(() =>
            {
                var go = new GameObject("Boss Health");
                meter = go.AddComponent<EnemyHealthMeter>().Set("_isBoss", true)
                    .Set("_counters", new[] { Child(go, "Counter", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>() }).Set("_counterRows", new[] { Child(go, "Row") });
            });
            Wait(0.1f);
            var fill = GetField<Image>(GetField<BossHealthMeter>(Level.UI, "_bossHealth"), "_fill");
            Assert.True(fill.gameObject.activeInHierarchy);
            // A MaxHealth of 0 gives a fill of 0. With MaxHealth 10, setting Health to 2 gives 2 /
            // 10 = 0.2.
            meter.MaxHealth = 0f;
            Assert.Equal(0f, fill.fillAmount);
            meter.MaxHealth = 10f;
            Assert.Equal(0.5f, fill.fillAmount);
            meter.Health = 2f;
            Assert.Equal(0.2f, fill.fillAmount);
        }

        [Fact]
        public void MiniMapDrawsEachTileLayerOfTheLevelRowForRowFollowsTheHeroAndMarksTrackedObjects()
        {
            Start();
            // The Play layer has three rows, and the level also has a second layer. The "Second"
            // level has one layer, which the end of the test loads.
            var play = new[] { "#...", "#..#", "####" };
            AddLevelWithLayers(Name, play, new[] { "##" });
            AddLevelWithLayers("Second", new[] { "##" });
            Load();
            Assert.Equal(2, LayerImages().Length);
            // The first layer's image reproduces the Play rows pixel for pixel, read from the top.
            Assert.Equal(play, Pixels(LayerImages()[0]));
            var sprite = LayerImages()[0].GetComponent<Image>().sprite;
            var texture = sprite.texture;

            var shuttle = GetField<RectTransform>(Level.UI.MiniMap, "_shuttle");
            // With the hero at (6, 1), the shuttle's local position is expected to be the
            // negation, (-6, -1).
            Level.Player.transform.position = new Vector3(6f, 1f, 0f);
            Wait(0.1f);
            Assert.Equal(new Vector3(-6f, -1f, 0f), shuttle.localPosition);

            var markers = GetField<RectTransform>(Level.UI.MiniMap, "_markerLayer");
            var tracked = new GameObject("Tracked");
            // A tracked object at (2, 1) gets a red marker at the same local position.
            tracked.transform.localPosition = new Vector3(2f, 1f, 0f);
            MiniMap.Track(tracked.transform, Color.red);
            Wait(0.1f);
            var marker = markers.GetComponentInChildren<MiniMapMarker>();
            Assert.Equal(Color.red, marker.GetComponent<Image>().color);
            Assert.Equal(new Vector3(2f, 1f, 0f), marker.transform.localPosition);
            MiniMap.StopTracking(tracked.transform);
            Wait(0.1f);
            // Once tracking stops, no marker remains, not even an inactive one.
            Assert.Empty(markers.GetComponentsInChildren<MiniMapMarker>(true));

            MapManager view = null;
            var map = Gameplay.DeltaMap;
            // A map view is built around the level's DeltaMap. Holding east for half a second and
            // then waiting another half second moves the map 250 units left.
            EngineHost.Build(() => view = new GameObject("Map View").AddComponent<MapManager>().Set("_mapViewport", map));
            var before = map.transform.position;
            view.OnEastButtonDown();
            Wait(0.5f);
            view.OnEastButtonUp();
            Wait(0.5f);
            Assert.Equal(before.x - 250f, map.transform.position.x, 0.01f);

            // While the next level loads, Gameplay becomes null and the old layer images go away.
            // The old sprite and texture then compare equal to null.
            GallaLia.SceneManager.instance.LoadAndStartGameLevel("Second");
            Assert.True(EngineHost.StepUntil(() => Gameplay == null));
            Assert.Empty(LayerImages());
            Assert.True(sprite == null && texture == null);
            Assert.True(EngineHost.StepUntil(Running, 1200));
            // Once the new level is running, it has a single layer image, with the "##" row.
            Assert.Equal(new[] { "##" }, Pixels(Assert.Single(LayerImages())));
        }
    }
}
