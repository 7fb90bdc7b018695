/*
 * Drives the game's level flow end to end through the engine host. Each test starts the game on a
 * data folder made for its test instance, registers scenes and prefabs, and steps frames until a
 * condition holds. It then checks scene state, player position, game state and save files. Level
 * scenes are built by callbacks that add spawners, exits, levers, checkpoints and save triggers.
 * Input comes from key taps and from animation-event messages sent by hand. Saves land under the
 * folder's Save/checkpoint directory as a global file plus one file per level. xUnit makes a new
 * instance per test, so Dispose stops the game on that test's own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GallaLia.Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static GallaLia.Tests.Level;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace GallaLia.Tests
{
    /// <summary>A world object of the tests that notes LevelReady and the level's start triggers.</summary>
    public class Probe : MonoBehaviour
    {
        /// <summary>
        /// Holds trigger names in arrival order; the load test expects LevelReady, then
        /// LevelLoaded, then StartLevel.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        void Start()
        {
            // Handlers are added in Start, so only triggers raised after this object's first frame
            // are caught; each lambda drops actor, source and data and keeps just the trigger
            // name.
            foreach (var trigger in new[] { "LevelLoaded", "StartLevel" })
                TriggerSystem.instance.RegisterTriggerHandler(trigger, (actor, source, name, data) => Seen.Add(name));
        }
        /// <summary>
        /// Reached only as a Unity message sent by name, not through the trigger system; the load
        /// test requires it to be noted before both triggers.
        /// </summary>
        void LevelReady() => Seen.Add("LevelReady");
    }

    public class LevelTests : IDisposable
    {
        /// <summary>
        /// Created once per test instance; Dispose passes the same path to Game.Stop, so the game
        /// stopped is the one started on this folder.
        /// </summary>
        readonly string _data = Game.NewDataFolder();
        public void Dispose() => Game.Stop(_data);

        [Fact]
        public void ASceneOnActivationFadesToTheNextAndOneMarkedAsGameLevelStartsTheLevelUnloadingTheSceneBefore()
        {
            Game.Start(_data);
            Register();
            // Title's loader is flagged IsGameLevel and points at the tests' level, so the chain
            // runs from the built scene to Title to the level.
            AssetRegistry.AddScene("Title", () => new GameObject("Next").AddComponent<LoadOnActivation>().Set("IsGameLevel", true).OnCompletionScene = Name);
            // The built scene's own loader has no IsGameLevel flag, so it only fades on to Title.
            EngineHost.Build(() => new GameObject("Next").AddComponent<LoadOnActivation>().OnCompletionScene = "Title");

            Assert.True(EngineHost.StepUntil(() => UnitySceneManager.GetSceneByName("Title").IsValid()));
            // The second argument caps the step count: 1200 is 20 seconds at the 60-per-second
            // rate Wait assumes. Title must already be unloaded once the level runs.
            Assert.True(EngineHost.StepUntil(Running, 1200));
            Assert.False(UnitySceneManager.GetSceneByName("Title").IsValid());
            Assert.Equal(Name, UnitySceneManager.GetSceneByName(Name).name);
        }

        [Fact]
        public void ALoadedLevelSpawnsThePlayerAtTheSpawnerOfItsSourceFiresItsStartAndShowsTheGameState()
        {
            Game.Start(_data);
            Register();
            Probe probe = null;
            AddLevel("Labs", objects =>
            {
                // The default spawner takes an empty source and the true flag; the next one is
                // keyed to Hangar.
                Spawner(objects, "Default", new Vector3(2f, 2f, 0f), "", true);
                Spawner(objects, "From Hangar", new Vector3(8f, 3f, 0f), "Hangar");
                probe = Child(objects.gameObject, "Probe").AddComponent<Probe>();
            });
            // With the source set to Hangar, the player must appear at (8, 3) rather than at the
            // default (2, 2).
            GameState.instance.LevelSource = "Hangar";
            // Three parts, so the HUD ones place must show entry 3 of its digit sprite table.
            GameState.instance.ShipParts = 3;

            Load("Labs");

            Assert.Equal(new Vector3(8f, 3f, 0f), Level.Player.transform.position);
            Assert.Equal(new[] { "LevelReady", "LevelLoaded", "StartLevel" }, probe.Seen);
            // Private HUD fields are read by name, so renaming them in the HUD breaks this check.
            var parts = GetField<Component>(Level.UI.Hud, "_shipPartsDisplay");
            Assert.Same(GetField<Sprite[]>(parts, "_partCountDigits")[3], GetField<Image>(parts, "_partCountOnesPlace").sprite);
        }
    
        /// <summary>
        /// Builds a trigger-collider exit with an Interactable and an Animator at the given
        /// position. The (parts, level) tuples become ExitSpec entries, which go into private
        /// fields with the minimum part count.
        /// </summary>
        static LevelExitBehavior Exit(Transform objects, string name, Vector3 position, int minimumParts, params (int parts, string level)[] destinations)
        {
            var exit = Child(objects.gameObject, name, typeof(Interactable), typeof(Animator), typeof(BoxCollider2D));
            exit.GetComponent<BoxCollider2D>().isTrigger = true;
            exit.transform.position = position;
            return exit.AddComponent<LevelExitBehavior>().Set("_minimumScore", minimumParts).Set("_destinations",
                Array.ConvertAll(destinations, d => new LevelExitBehavior.ExitSpec { MinShipParts = d.parts, DestinationLevel = d.level }));
        }

        string SavePath(string file) => Path.Combine(_data, "Save", "checkpoint", file);

        [Fact]
        public void LeavingThroughAnExitSavesAndLoadsTheLevelForTheShipPartsHeldAtTheSpawnerForTheLevelLeft()
        {
            Game.Start(_data);
            Register();
            LevelExitBehavior exit = null;
            AddLevel(Name, objects =>
            {
                Spawner(objects, "Spawn", SpawnPosition, "", true);
                // The exit needs 1 part and lists Labs at 0 and Hangar at 2. Holding 2 parts, the
                // test expects Hangar rather than Labs.
                exit = Exit(objects, "Exit", new Vector3(10f, 2f, 0f), 1, (0, "Labs"), (2, "Hangar"));
            });
            AddLevel("Hangar", objects =>
            {
                Spawner(objects, "Default", new Vector3(2f, 2f, 0f), "", true);
                // Keyed to the tests' level name, so arriving from it must place the player at (9,
                // 3).
                Spawner(objects, "From Tutorial", new Vector3(9f, 3f, 0f), Name);
            });
            GameState.instance.ShipParts = 2;
            Load();

            Touch(exit);
            MenuTests.Tap("E");
            // The door's open event is sent directly instead of waiting on an animation to raise
            // it.
            exit.SendMessage("OnDoorAnimationOpened");

            Assert.True(EngineHost.StepUntil(() => GallaLia.SceneManager.instance.CurrentLevel == "Hangar" && Running(), 1200));
            Assert.Equal(new Vector3(9f, 3f, 0f), Level.Player.transform.position);
            Assert.False(UnitySceneManager.GetSceneByName(Name).IsValid());
            // The global save must already hold the 2 parts, and a file must exist for the level
            // that was left.
            Assert.Contains("\"ShipParts\":2", File.ReadAllText(SavePath("global.json")));
            Assert.True(File.Exists(SavePath("lv_" + Name + ".json")));
        }

        [Fact]
        public void AnExitNeedingMorePartsOffersNothingAndOneWithoutDestinationWinsTheGame()
        {
            Game.Start(_data);
            Register();
            LevelExitBehavior locked = null, last = null;
            AddLevel(Name, objects =>
            {
                Spawner(objects, "Spawn", SpawnPosition, "", true);
                // Needs 3 parts, and this test sets none. E must then leave the player with no
                // interactable and keep the door's Open flag false.
                locked = Exit(objects, "Locked Exit", new Vector3(10f, 2f, 0f), 3, (0, "Labs"));
                // No destinations at all; leaving through it must load the Outro scene and mark
                // the game complete.
                last = Exit(objects, "Last Exit", new Vector3(20f, 2f, 0f), 0);
            });
            AssetRegistry.AddScene("Outro");
            Load();

            Touch(locked);
            MenuTests.Tap("E");
            Assert.Null(Level.Player.Interactable);
            Assert.False(locked.GetComponent<Animator>().GetBool("Open"));

            // Moves out of the locked exit's reach so the next E reaches the last exit.
            Untouch(locked);
            Touch(last);
            MenuTests.Tap("E");
            last.SendMessage("OnDoorAnimationOpened");

            Assert.True(EngineHost.StepUntil(() => UnitySceneManager.GetSceneByName("Outro").IsValid(), 1200));
            Assert.True(GameState.instance.GameComplete);
        }
    
        [Fact]
        public void PauseStopsTimeUnderTheMenuResumeGoesOnAndMainMenuAsksFirstCancelReturnsQuitQuitsConfirmLeaves()
        {
            Enter(_data);
            AssetRegistry.AddScene("Start Menu");
            var ui = Level.UI;

            // ESC must open the menu and stop time at once; Return on the first item resumes.
            Keys("ESC");
            Assert.True(ui.IsEscMenuVisible());
            Assert.Equal(0f, Time.timeScale);
            Keys("Return");
            Assert.False(ui.IsEscMenuVisible());
            // Time is allowed up to 60 steps to come back to 1 rather than being checked at once.
            Assert.True(EngineHost.StepUntil(() => Time.timeScale == 1f, 60));

            // Two downs reach the main-menu item, which shows the progress warning. There, Down
            // and Return cancel back to the menu.
            Keys("ESC", "Down Arrow", "Down Arrow", "Return");
            Assert.True(ui.IsExitProgressWarningVisible());
            Keys("Down Arrow", "Return");
            Assert.False(ui.IsExitProgressWarningVisible());
            Assert.True(ui.IsEscMenuVisible());
            // Return reopens the warning, because the selection is still on main menu. Up then
            // Return confirms, which must load Start Menu, unload the level and clear
            // GameplayManager without quitting.
            Keys("Return", "Up Arrow", "Return");

            Assert.True(EngineHost.StepUntil(() => UnitySceneManager.GetSceneByName("Start Menu").IsValid(), 600));
            Assert.False(UnitySceneManager.GetSceneByName(Name).IsValid());
            Assert.Null(GameplayManager.instance);
            Assert.False(Application.isQuitting);
        }

        [Fact]
        public void QuitInTheMenuQuits()
        {
            Enter(_data);
            // Three downs reach Quit.
            Keys("ESC", "Down Arrow", "Down Arrow", "Down Arrow", "Return");
            Assert.True(Application.isQuitting);
        }
    
        /// <summary>A lever saved with the level (its prefab in "world-objects", which restore rebuilds).</summary>
        static SwitchBehavior Lever(GameObject go)
        {
            // A trigger collider, so the player can touch it.
            go.AddComponent<BoxCollider2D>().isTrigger = true;
            // The saved object names the Lever prefab in the world-objects bundle, and the prefab
            // registered below builds the same lever.
            go.AddComponent<SimpleSavedObject>().Set("_prefabPath", "Lever").Set("_prefabBundle", "world-objects");
            return go.AddComponent<SwitchBehavior>().Set("_triggerOnName", "Lever On");
        }

        /// <summary>The game's start with the tests' level holding a lever at x 5, a checkpoint at x 8 and a save trigger named "Save".</summary>
        void StartWithSavePoints()
        {
            Game.Start(_data);
            Register();
            // The prefab builder reuses Lever, so a lever rebuilt from the bundle matches the one
            // placed in the scene.
            AddPrefab("world-objects", "Assets/Prefabs/World Objects/Lever.prefab", go => Lever(go));
            AddLevel(Name, objects =>
            {
                Spawner(objects, "Spawn", SpawnPosition, "", true);
                Lever(Child(objects.gameObject, "Lever")).transform.position = new Vector3(5f, 2f, 0f);
                var checkpoint = Child(objects.gameObject, "Checkpoint", typeof(BoxCollider2D));
                checkpoint.GetComponent<BoxCollider2D>().isTrigger = true;
                checkpoint.transform.position = new Vector3(8f, 2f, 0f);
                // The glass renderer is the one whose sortingOrder the double-E test reads.
                checkpoint.AddComponent<CheckpointBehavior>().Set("_glassRenderer", Child(checkpoint, "Glass").AddComponent<SpriteRenderer>());
                Child(objects.gameObject, "Save Trigger").AddComponent<SaveTrigger>().Set("_triggerName", "Save");
            });
        }

        /// <summary>
        /// A missing object makes GameObject.Find return null, and the GetComponent call then
        /// throws.
        /// </summary>
        static T Find<T>(string name) => GameObject.Find("Grid/Objects/" + name).GetComponent<T>();

        static void FlipLever()
        {
            Touch(Find<SwitchBehavior>("Lever"));
            MenuTests.Tap("E");
            // Leaves the lever's reach so later E presses are not aimed at it.
            Untouch(Find<Collider2D>("Lever"));
        }

        void Save(Vector3 position, float health)
        {
            Level.Player.transform.position = position;
            GameState.instance.health = health;
            // The old global file is deleted first, so the wait can only succeed on a file written
            // by this trigger that names the tests' level.
            if (File.Exists(SavePath("global.json"))) File.Delete(SavePath("global.json"));
            TriggerSystem.instance.Trigger(null, null, "Save");
            Game.WaitForFile(SavePath("global.json"), text => text.Contains("\"CurrentLevel\":\"" + Name + "\""));
        }

        [Fact]
        public void AnOpenedCheckpointAndASaveTriggerWriteThePlayerTheGameStateAndTheSavedObjectsAClosedOneNothing()
        {
            StartWithSavePoints();
            Load();
            FlipLever();
            GameState.instance.ShipParts = 4;
            var checkpoint = Find<CheckpointBehavior>("Checkpoint");
            Level.Player.transform.position = checkpoint.transform.position;

            Touch(checkpoint);
            MenuTests.Tap("E");
            // Half a second after E the checkpoint has not saved; nothing is written before its
            // activation event arrives.
            MenuTests.Wait(0.5f);
            Assert.False(File.Exists(SavePath("global.json")));
            checkpoint.SendMessage("OnActivateAnimationComplete");
            // Only this second E, after activation, is expected to write the files.
            MenuTests.Tap("E");

            var global = Game.WaitForFile(SavePath("global.json"), text => text.Contains("\"ShipParts\":4"));
            // The position saved is the checkpoint's (8, 2), where the player was put.
            Assert.Contains("\"Position\":{\"x\":8.0,\"y\":2.0", global);
            var level = Game.WaitForFile(SavePath("lv_" + Name + ".json"), text => text.Contains("\"ObjectName\":\"Lever\""));
            // The level file holds the lever's own Save() output as an escaped JSON string, hence
            // the quotes are escaped before the search.
            Assert.Contains(Find<SwitchBehavior>("Lever").Save().Replace("\"", "\\\""), level);

            GameState.instance.ShipParts = 5;
            // The named save trigger alone must also rewrite the global file, here with 5 parts.
            TriggerSystem.instance.Trigger(null, null, "Save");
            Game.WaitForFile(SavePath("global.json"), text => text.Contains("\"ShipParts\":5"));
        }

        [Fact]
        public void PressingETwiceWhileACheckpointSavesLeavesItsGlassAtItsSortingOrderOnceSavingEnds()
        {
            StartWithSavePoints();
            Load();
            var checkpoint = Find<CheckpointBehavior>("Checkpoint");
            Level.Player.transform.position = checkpoint.transform.position;
            Touch(checkpoint);
            MenuTests.Tap("E");
            MenuTests.Wait(0.5f);
            checkpoint.SendMessage("OnActivateAnimationComplete");

            // Two presses during the save, then 4 seconds; the glass must end at sorting order 0.
            MenuTests.Tap("E");
            MenuTests.Tap("E");
            MenuTests.Wait(4f);
            Assert.Equal(0, Find<SpriteRenderer>("Checkpoint/Glass").sortingOrder);
        }

        [Fact]
        public void AFreshStartLoadingTheCheckpointBringsBackThePlayerAndTheSavedObjectsAndWithoutTheLevelFileTheSceneAsItIs()
        {
            StartWithSavePoints();
            Load();
            FlipLever();
            Save(new Vector3(14f, 2f, 0f), 2f);

            // Starts the game anew on the same folder and loads the checkpoint slot. It waits for
            // the callback to report success, then enters the level.
            void Restart()
            {
                StartWithSavePoints();
                bool? loaded = null;
                SaveGameManager.Instance.LoadGame("checkpoint", ok => loaded = ok);
                Assert.True(EngineHost.StepUntil(() => loaded == true));
                Load();
            }
            Restart();
            Assert.Equal(new Vector3(14f, 2f, 0f), Level.Player.transform.position);
            Assert.Equal(2f, GameState.instance.health);
            Assert.True(GetField<bool>(Find<SwitchBehavior>("Lever"), "_isOn"));

            // Without the level file, position still comes back from the global file, but the
            // lever keeps its scene state, off.
            File.Delete(SavePath("lv_" + Name + ".json"));
            Restart();
            Assert.Equal(new Vector3(14f, 2f, 0f), Level.Player.transform.position);
            Assert.False(GetField<bool>(Find<SwitchBehavior>("Lever"), "_isOn"));
        }

        /// <summary>Damage to zero health, the death animation's end, OK on each segment of the game-over dialog and Restart in the menu.</summary>
        static void DieAndRestart()
        {
            Level.Gameplay.PlayerReceivesDamage(10f, false, Vector2.zero, DamageType.Bullet);
            AnimationEvent(Level.Player, "DeathAnimationComplete");
            Assert.True(EngineHost.StepUntil(() => Level.UI.IsCommDialogVisible(), 300));
            // The game-over dialog is paged with Return, half a second apart. It stops after three
            // pages or as soon as the menu shows.
            for (int segment = 0; segment < 3 && !Level.UI.IsGameOverMenuVisible(); segment++)
            {
                MenuTests.Wait(0.5f);
                Keys("Return");
            }
            Assert.True(EngineHost.StepUntil(() => Level.UI.IsGameOverMenuVisible(), 300));
            MenuTests.Wait(1f);
            Keys("Return");
            // Restart must first stop the level running and then bring it back, so both states are
            // awaited in turn.
            Assert.True(EngineHost.StepUntil(() => !Running(), 300));
            Assert.True(EngineHost.StepUntil(Running, 1200));
        }

        [Fact]
        public void DyingAndRestartingResumesFromTheCheckpointEachTime()
        {
            StartWithSavePoints();
            Load();
            Save(new Vector3(14f, 2f, 0f), 2f);

            for (int death = 0; death < 2; death++)
            {
                // Moved away from the checkpoint so the restore is visible.
                Level.Player.transform.position = new Vector3(20f, 2f, 0f);
                DieAndRestart();
                Assert.Equal(new Vector3(14f, 2f, 0f), Level.Player.transform.position);
                Assert.Equal(2f, GameState.instance.health);
                // Each restart must leave exactly one GameplayManager.
                Assert.Single(UnityEngine.Object.FindObjectsOfType<GameplayManager>());
            }
        }

        [Fact]
        public void DyingWithoutACheckpointRestartsTheLevelFromItsStart()
        {
            Enter(_data);
            Level.Player.transform.position = new Vector3(20f, 2f, 0f);
            DieAndRestart();
            // With no save, the player returns to the spawn point at the level's maximum health.
            Assert.Equal(SpawnPosition, Level.Player.transform.position);
            Assert.Equal(GameState.instance.maxHealth, GameState.instance.health);
        }
    }
}
