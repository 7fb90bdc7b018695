using System;
using System.IO;
using System.Text;
using GallaLia;
using GallaLia.Core;
using GallaLia.Data;
using QuataNia.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GallaLia.Tests
{
    public class StartTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();

        public void Dispose() => Game.Stop(_data);

        [Fact]
        public void StartOnEmptyFolderReachesSplashes()
        {
            Game.Start(_data);

            Assert.True(AppManager.IsReady);
            Assert.Equal("Splashes", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.NotNull(global::GameManager.instance);
        }

        [Fact]
        public void StartReadsSettingsAndAchievementFiles()
        {
            File.WriteAllText(Path.Combine(_data, "settings.json"), "{\"Values\":[{\"K\":\"MusicVolume\",\"V\":\"0.25\"}]}");
            File.WriteAllText(Path.Combine(_data, "ach.json"), "{\"achievementStates\":[{\"AchievementId\":2,\"Progress\":1.0,\"Achieved\":true}]}");

            Game.Start(_data);

            Assert.Equal(0.25f, Settings.instance.Get("MusicVolume", 1f));
            GameState.instance.Stats.SetStat(GameStatId.BeatQueen);
            Game.WaitForFile(Path.Combine(_data, "ach.json"), text => text.Contains("\"AchievementId\":2,\"Progress\":1.0,\"Achieved\":true"));
        }
    }
}
