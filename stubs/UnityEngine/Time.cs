/*
 * Stand-in for the Unity engine's Time, Application, Screen, QualitySettings, Cursor, Input and
 * Debug (to the console). The host's part sets the data paths; frames set the clock.
 */
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Time
    {
        static float _deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime => Engine.inFixedUpdate ? fixedDeltaTime : _deltaTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Moves only when a frame advances the clock, whereas Unity's realtimeSinceStartup reads
        /// the real clock and also changes within a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            _deltaTime = Mathf.Min(dt, maximumDeltaTime) * timeScale;
            time += _deltaTime;
            frameCount++;
        }
        internal static void Reset()
        {
            _deltaTime = unscaledDeltaTime = time = unscaledTime = fixedTime = 0f;
            timeScale = 1f; fixedDeltaTime = 0.02f; frameCount = 0;
        }
    }

    public enum SystemLanguage
    {
        English = 10, French = 14, German = 15, Italian = 21, Japanese = 22, Korean = 23, Portuguese = 28, Spanish = 34
    }

    public static partial class Application
    {
        static string _persistent, _streaming;
        public static string persistentDataPath
        {
            // Unity's persistentDataPath has no setter and comes from the company and product
            // names; here it defaults to a fixed folder under local application data.
            get => _persistent ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GallaLia");
            set => _persistent = value;
        }
        public static string streamingAssetsPath
        {
            get => _streaming ??= Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            set => _streaming = value;
        }
        public static bool isPlaying => true;
        public static bool isQuitting { get; private set; }
        /// <summary>
        /// Settable and English by default, whereas Unity's systemLanguage is read-only and comes
        /// from the operating system.
        /// </summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        public static void Quit()
        {
            // Quit only raises quitting once and logs; nothing shuts down, unlike Unity's player.
            if (isQuitting) return;
            isQuitting = true;
            Debug.Log("Application.Quit");
            quitting?.Invoke();
        }
        internal static void Reset() { isQuitting = false; quitting = null; systemLanguage = SystemLanguage.English; targetFrameRate = -1; }
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Resolution currentResolution { get; set; } = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    /// <summary>Legacy input: state that the host's part sets.</summary>
    public static partial class Input
    {
        public static Vector3 mousePosition { get; set; }
        public static bool anyKeyDown { get; set; }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}
