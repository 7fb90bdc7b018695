/*
 * The start: points the data folder (first argument, else GALLALIA_DATA, else the user's folder),
 * registers the scenes, runs the load hooks, and steps frames at 60 a second until
 * Application.Quit or the given seconds of game time (second argument, default 5) pass.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using GallaLia.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GallaLia.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var dataPath = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("GALLALIA_DATA");
            float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 5f;
            EngineHost.SetDataPaths(dataPath ?? Application.persistentDataPath, Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
            Debug.LogFormat("Data folder: {0}", Application.persistentDataPath);

            Scenes.Register();
            EngineHost.RunLoadHooks(typeof(AppManager).Assembly);
            if (!UnityEngine.SceneManagement.SceneManager.GetSceneByName("Core").IsValid())
                EngineHost.LoadScene("Core");

            var clock = Stopwatch.StartNew();
            for (int frame = 0; frame < seconds * 60 && !Application.isQuitting; frame++)
            {
                EngineHost.Step(1f / 60f);
                var wait = TimeSpan.FromSeconds((frame + 1) / 60.0) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }

            Debug.LogFormat("Stopped after {0} frames; ready: {1}; active scene: {2}", Time.frameCount, AppManager.IsReady,
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            return 0;
        }
    }
}
