/*
 * Stand-in for the Unity engine's SceneManagement: scenes by name, built by the host's part from
 * the asset registry (scene files are not in the repository), single and additive loads, unload,
 * the active scene and the DontDestroyOnLoad scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal static readonly Scene DontDestroy = new Scene(-1, "DontDestroyOnLoad");
        readonly int _handle;
        readonly string _name;
        internal Scene(int handle, string name) { _handle = handle; _name = name; }

        public int handle => _handle;
        public string name => _name;
        /// <summary>
        /// Here the path is always built from the name under Assets/Scenes, whereas Unity gives the
        /// scene asset's real path in the project.
        /// </summary>
        public string path => _name == null ? null : "Assets/Scenes/" + _name + ".unity";
        public bool IsValid() => _handle != 0 && (SceneManager.IsLoaded(this) || _handle == -1);
        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return Engine.AllObjects().Where(g => g.transform.parent == null && g.sceneRef == self).ToArray();
        }
        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
    }

    public static class SceneManager
    {
        static readonly List<Scene> _loaded = new List<Scene>();
        static Scene _active, _loading;
        static int _nextHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => _loaded.Count;
        internal static bool IsLoaded(Scene s) => _loaded.Contains(s);
        internal static Scene SceneForNewObjects => _loading.handle != 0 ? _loading : _active;

        public static Scene GetActiveScene() => _active;
        public static bool SetActiveScene(Scene scene)
        {
            if (!_loaded.Contains(scene)) throw new ArgumentException("SceneManager.SetActiveScene failed; scene is not loaded");
            var old = _active;
            _active = scene;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneByName(string name) => _loaded.FirstOrDefault(s => s.name == name);

        /// <summary>
        /// Loads the scene within this call, whereas Unity's LoadScene finishes the load in the
        /// next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!AssetRegistry.HasScene(sceneName))
            {
                Debug.LogErrorFormat("Scene '{0}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.", sceneName);
                return null;
            }
            return new AsyncOperation(() => Load(sceneName, mode)) { loadsScene = true };
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var scene = GetSceneByName(sceneName);
            if (!scene.IsValid() || _loaded.Count <= 1) return null;
            return new AsyncOperation(() => Unload(scene));
        }

        static void Load(string name, LoadSceneMode mode)
        {
            var build = AssetRegistry.SceneBuilder(name);
            if (build == null)
            {
                Debug.LogErrorFormat("Scene '{0}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.", name);
                return;
            }
            if (mode == LoadSceneMode.Single)
                foreach (var s in _loaded.ToArray()) Unload(s);
            var scene = new Scene(_nextHandle++, name);
            _loaded.Add(scene);
            var previous = _loading;
            _loading = scene;
            try { Engine.Build(build); }
            finally { _loading = previous; }
            if (_active.handle == 0 || !_loaded.Contains(_active)) SetActiveScene(scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        static void Unload(Scene scene)
        {
            foreach (var go in scene.GetRootGameObjects()) Engine.DestroyNow(go);
            _loaded.Remove(scene);
            if (_active == scene) _active = _loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(scene);
        }

        internal static void Reset()
        {
            _loaded.Clear(); _active = _loading = default;
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
        }
    }
}
