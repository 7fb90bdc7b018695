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
        public readonly List<string> Seen = new List<string>();
        void Start()
        {
            foreach (var trigger in new[] { "LevelLoaded", "StartLevel" })
                TriggerSystem.instance.RegisterTriggerHandler(trigger, (actor, source, name, data) => Seen.Add(name));
        }
        void LevelReady() => Seen.Add("LevelReady");
    }

    public class LevelTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        public void Dispose() => Game.Stop(_data);

        [Fact]
        public void ASceneOnActivationFadesToTheNextAndOneMarkedAsGameLevelStartsTheLevelUnloadingTheSceneBefore()
        {
            Game.Start(_data);
            Register();
            AssetRegistry.AddScene("Title", () => new GameObject("Next").AddComponent<LoadOnActivation>().Set("IsGameLevel", true).OnCompletionScene = Name);
            EngineHost.Build(() => new GameObject("Next").AddComponent<LoadOnActivation>().OnCompletionScene = "Title");

            Assert.True(EngineHost.StepUntil(() => UnitySceneManager.GetSceneByName("Title").IsValid()));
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
                Spawner(objects, "Default", new Vector3(2f, 2f, 0f), "", true);
                Spawner(objects, "From Hangar", new Vector3(8f, 3f, 0f), "Hangar");
                probe = Child(objects.gameObject, "Probe").AddComponent<Probe>();
            });
            GameState.instance.LevelSource = "Hangar";
            GameState.instance.ShipParts = 3;

            Load("Labs");

            Assert.Equal(new Vector3(8f, 3f, 0f), Level.Player.transform.position);
            Assert.Equal(new[] { "LevelReady", "LevelLoaded", "StartLevel" }, probe.Seen);
            var parts = GetField<Component>(Level.UI.Hud, "_shipPartsDisplay");
            Assert.Same(GetField<Sprite[]>(parts, "_partCountDigits")[3], GetField<Image>(parts, "_partCountOnesPlace").sprite);
        }
    }
}
