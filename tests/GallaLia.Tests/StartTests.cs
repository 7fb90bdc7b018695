/*
 * Checks start-up, settings, achievements and save-entry encoding. Each game-backed class makes
 * its own data folder, starts the game on it with Game.Start (calling it again to restart on the
 * same folder) and stops it in Dispose. Files are either written into the folder before start or
 * awaited with Game.WaitForFile after a save. The assembly attribute runs the tests one at a time,
 * since the game's state lives in static instances such as GameState.instance and
 * Settings.instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        public void StartCommandOnAnEmptyFolderPrintsTheStagesAndReachesSplashes()
        {
            Game.Fresh();
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured for the asserts and restored in finally, even when Main
            // throws.
            Console.SetOut(log);
            try { Assert.Equal(0, GallaLia.Host.Program.Main(new[] { _data, "2" })); }
            finally { Console.SetOut(console); }

            // Carriage returns are stripped, so the stage lines match with either line ending.
            Assert.Contains("Initializing filesystem\nInitializing settings\nInitializing achievements", log.ToString().Replace("\r", ""));
            Assert.EndsWith("ready: True; active scene: Splashes", log.ToString().TrimEnd());
            Assert.Same(global::GameManager.instance, GallaLia.SceneManager.instance.gameManager);
        }

        [Fact]
        public void StartReadsSettingsAndAchievementFiles()
        {
            // Settings are stored as a Values list of K/V string pairs. The achievements file
            // marks achievement 2 as achieved.
            File.WriteAllText(Path.Combine(_data, "settings.json"), "{\"Values\":[{\"K\":\"MusicVolume\",\"V\":\"0.25\"}]}");
            File.WriteAllText(Path.Combine(_data, "ach.json"), "{\"achievementStates\":[{\"AchievementId\":2,\"Progress\":1.0,\"Achieved\":true}]}");
            Game.Start(_data);
            var achieved = new List<int>();
            AchievementTracker.Instance.OnAchieved += a => achieved.Add(a.Id);

            // Setting a stat after loading must not fire OnAchieved, because achievement 2 is
            // already recorded as achieved.
            GameState.instance.Stats.SetStat(GameStatId.BeatQueen);

            Assert.Equal(0.25f, Settings.instance.Get("MusicVolume", 1f));
            Assert.Empty(achieved);
        }

        [Fact]
        public void SettingsSavedComeBackInAFreshStart()
        {
            Game.Start(_data);
            Settings.instance.Set("Language", "French");
            Settings.instance.Set("MusicVolume", 0.5f);
            Settings.instance.Save();
            // Blocks until the file holds the saved language, so that the restart reads the new
            // file.
            Game.WaitForFile(Path.Combine(_data, "settings.json"), text => text.Contains("French"));

            Game.Start(_data);

            Assert.Equal("French", Settings.instance.Get("Language", "English"));
            Assert.Equal(0.5f, Settings.instance.Get("MusicVolume", 1f));
        }

        [Fact]
        public void DamagedSettingsFileLeavesTheDefaults()
        {
            // The JSON is cut off mid-key. Start still finishes and the read falls back to its
            // default.
            File.WriteAllText(Path.Combine(_data, "settings.json"), "{\"Values\":[{\"K\":\"Music");

            Game.Start(_data);

            Assert.True(Settings.instance.IsReady);
            Assert.Equal(0.8f, Settings.instance.Get("MusicVolume", 0.8f));
        }

        [Fact]
        public void TypedReadsOfAStoredValueThatDoesNotParseGiveZeroNotTheDefault()
        {
            Game.Start(_data);
            // A stored value that fails to parse reads as 0 or false; only a missing key returns
            // the given default.
            Settings.instance.Set("Key", "not a number");

            Assert.Equal(0, Settings.instance.Get("Key", 7));
            Assert.Equal(0f, Settings.instance.Get("Key", 7f));
            Assert.False(Settings.instance.Get("Key", true));
            Assert.Equal(7, Settings.instance.Get("Missing", 7));
        }
    }

    public class AchievementTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();

        public void Dispose() => Game.Stop(_data);

        [Fact]
        public void ReachingTheThresholdUnlocksOnceAndSurvivesARestart()
        {
            Game.Start(_data);
            var achieved = new List<int>();
            AchievementTracker.Instance.OnAchieved += a => achieved.Add(a.Id);

            // Two increments reach the threshold, and achievement 4 fires exactly once. After the
            // file records it, a restart and a third increment fire nothing.
            GameState.instance.Stats.IncrementStat(GameStatId.SmashDridWithElevator);
            GameState.instance.Stats.IncrementStat(GameStatId.SmashDridWithElevator);

            Assert.Equal(new[] { 4 }, achieved);
            Game.WaitForFile(Path.Combine(_data, "ach.json"), text => text.Contains("{\"AchievementId\":4,\"Progress\":1.0,\"Achieved\":true}"));

            Game.Start(_data);
            achieved.Clear();
            AchievementTracker.Instance.OnAchieved += a => achieved.Add(a.Id);
            GameState.instance.Stats.IncrementStat(GameStatId.SmashDridWithElevator);
            Assert.Empty(achieved);
        }

        [Fact]
        public void ProgressIsTheProductOfTheConditions()
        {
            Game.Start(_data);
            var progress = new List<(int, float)>();
            AchievementTracker.Instance.OnProgress += (a, p) => progress.Add((a.Id, p));

            // With the shotgun acquired and five suit upgrades, the last progress reported for
            // achievement 8 is 0.5, the product of its conditions' fractions.
            GameState.instance.Stats.SetStat(GameStatId.AcquiredShotgun);
            for (int i = 0; i < 5; i++)
                GameState.instance.Stats.IncrementStat(GameStatId.SuitUpgrades);

            Assert.Equal((8, 0.5f), progress[progress.Count - 1]);
        }
    }

    public class SaveUtilsTests
    {
        [Fact]
        public void EntriesWithSeparatorsInKeysAndValuesRoundTrip()
        {
            var list = new List<string>();
            // The key and the value both contain the ",", "=" and "&" separators. They must
            // survive the join with "," and come back unchanged.
            SaveUtils.AddValue("a,b=c", "x&y=1,2", ref list);
            SaveUtils.AddValue("pos", new Vector3(1.5f, -2f, 0.25f), ref list);
            var seen = new Dictionary<string, string>();

            // Keys pass through unchanged, and each decoded pair is collected.
            SaveUtils.ProcessSavedValues(string.Join(",", list), k => k, (k, v) => seen[k] = v);

            Assert.Equal("x&y=1,2", seen["a,b=c"]);
            var pos = Vector3.zero;
            SaveUtils.ParseValue(ref pos, seen["pos"]);
            Assert.Equal(new Vector3(1.5f, -2f, 0.25f), pos);
        }

        [Fact]
        public void AnEntryWithoutExactlyOneEqualsSignDoesNotDecode()
        {
            // "a=b=c" has two equals signs and fails, leaving key null. "k=" decodes, with an
            // empty value.
            Assert.False(SaveUtils.DecodeSaveValue("a=b=c", out var key, out var value));
            Assert.Null(key);
            Assert.True(SaveUtils.DecodeSaveValue("k=", out key, out value));
            Assert.Equal("", value);
        }

        [Fact]
        public void OnlyChangedValuesAreAdded()
        {
            var list = new List<string>();
            // An entry is added, as "key=value", only when the new value differs from the old one.
            SaveUtils.AddChangedValue("same", 3, 3, ref list);
            SaveUtils.AddChangedValue("changed", 4, 3, ref list);

            Assert.Equal(new[] { "changed=4" }, list);
        }
    }
}
