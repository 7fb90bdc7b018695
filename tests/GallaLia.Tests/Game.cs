/*
 * Gives each test its own data folder and a fresh start of the game on it. Fresh clears the engine
 * host and the game's static singletons and caches through reflection, and Start runs it before it
 * sets the data paths, registers the scenes, runs the load hooks and steps until the game is ready
 * on the "Splashes" scene. Stop resets the host and deletes the folder. WaitForFile polls a file
 * that the game writes off the main thread until the file holds what the test expects.
 */
using System;
using System.IO;
using System.Reflection;
using GallaLia.Core;
using GallaLia.Host;
using UnityEngine;
using Xunit;

namespace GallaLia.Tests
{
    /// <summary>Starts the game as the start program does, on a data folder of the test's own.</summary>
    public static class Game
    {
        public static string NewDataFolder()
        {
            // The "N" format writes the GUID as 32 hex digits with no hyphens, so each call names
            // a new folder under the temp path.
            var path = Path.Combine(Path.GetTempPath(), "gallalia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A fresh start of the player: the engine, the scenes and the game's singletons anew.</summary>
        public static void Start(string dataPath)
        {
            // Fresh runs first so that statics left by an earlier test in the same process don't
            // carry into this start.
            Fresh();
            EngineHost.SetDataPaths(dataPath, Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
            Scenes.Register();
            // The load hooks are looked up in the game's assembly, the one that holds AppManager.
            EngineHost.RunLoadHooks(typeof(AppManager).Assembly);
            Assert.True(EngineHost.StepUntil(() => AppManager.IsReady
                && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Splashes"), "the game did not start");
        }

        public static void Fresh()
        {
            EngineHost.Reset();
            // Each pair names a private static field. A value-type field is set to its default, so
            // the bool _isReady becomes false, and a reference field is set to null.
            foreach (var (type, field) in new[]
            {
                (typeof(GallaLia.Data.Settings), "_instance"), (typeof(QuataNia.Core.AchievementTracker), "_instance"),
                (typeof(AppManager), "_isReady"), (typeof(GameState), "_instance"), (typeof(QuataNia.Core.FileUtils), "_backend"),
                (typeof(GallaLia.LocalizationManager), "_applicationIsQuitting"),
            })
            {
                var f = type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic);
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            }
            ((System.Collections.IDictionary)typeof(QuataNia.Core.FileUtils).GetField("_cache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            // Like FileUtils' _cache, these dictionaries are cleared in place rather than set to
            // null, so the same dictionary objects stay in the fields.
            foreach (var field in new[] { "_loadingAssetBundles", "_loadedAssetBundles", "_assetRefCounts" })
                ((System.Collections.IDictionary)typeof(AssetBundleManager).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        }

        public static void Stop(string dataPath)
        {
            EngineHost.Reset();
            // A missing folder or one still in use raises an IOException, which is ignored so
            // cleanup can't fail the test. Other exception types still propagate.
            try { Directory.Delete(dataPath, true); } catch (IOException) { }
        }

        /// <summary>Waits for a file written off the main thread to hold what the test expects; returns its text.</summary>
        public static string WaitForFile(string path, Func<string, bool> expected)
        {
            string text = null;
            // 200 tries with a 10 ms sleep between them wait roughly two seconds, plus the time
            // the reads take.
            for (int i = 0; i < 200; i++)
            {
                // A read that fails while the writer still holds the file counts as not ready yet.
                try { text = File.Exists(path) ? File.ReadAllText(path) : null; } catch (IOException) { }
                if (text != null && expected(text)) return text;
                System.Threading.Thread.Sleep(10);
            }
            Assert.Fail("unexpected content in " + path + ": " + text);
            return text;
        }
    }
}

