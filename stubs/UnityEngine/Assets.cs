/*
 * Stand-in for the Unity engine's asset loading: Resources, AssetBundle, TextAsset and their
 * requests. Scenes, prefabs and bundles are not in the repository: AssetRegistry holds what the
 * host's part (the start program, a test) puts in. A bundle that is not registered but stands as
 * a folder under StreamingAssets serves its plain files as text assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>The registry of scenes, resources and bundle assets that the host's part fills.</summary>
    public static partial class AssetRegistry
    {
        static readonly List<(string name, Action build)> _scenes = new List<(string, Action)>();
        static readonly Dictionary<string, Object> _resources = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Dictionary<string, Object>> _bundles = new Dictionary<string, Dictionary<string, Object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers a scene: its build makes the objects the scene file would hold.</summary>
        public static void AddScene(string name, Action build = null)
        {
            _scenes.RemoveAll(s => s.name == name);
            _scenes.Add((name, build ?? (() => { })));
        }

        internal static bool HasScene(string name) => _scenes.Any(s => s.name == name);
        internal static Action SceneBuilder(string name) => _scenes.FirstOrDefault(s => s.name == name).build;
        internal static Object Resource(string path) => _resources.TryGetValue(path, out var o) ? o : null;

        static string Norm(string bundle) => bundle.Replace('\\', '/').Trim('/');
        internal static AssetBundle OpenBundle(string path)
        {
            var root = Path.Combine(Application.streamingAssetsPath, "AssetBundles");
            var full = Path.GetFullPath(path);
            var rel = full.StartsWith(Path.GetFullPath(root)) ? Path.GetRelativePath(root, full) : path;
            _bundles.TryGetValue(Norm(rel), out var assets);
            if (assets == null && !Directory.Exists(full)) return null;
            return new AssetBundle(Norm(rel), assets ?? new Dictionary<string, Object>(), Directory.Exists(full) ? full : null);
        }

        internal static void Clear() { _scenes.Clear(); _resources.Clear(); _bundles.Clear(); }
    }

    public class TextAsset : Object
    {
        readonly string _text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _text = text; }
        public string text => _text;
    }

    public static class Resources
    {
        public static Object Load(string path) => AssetRegistry.Resource(path);
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static ResourceRequest LoadAsync(string path) => new ResourceRequest(Load(path));
    }

    public class ResourceRequest : AsyncOperation
    {
        readonly Object _asset;
        internal ResourceRequest(Object asset) { _asset = asset; }
        public Object asset => isDone ? _asset : null;
    }

    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> _open = new List<AssetBundle>();
        readonly Dictionary<string, Object> _assets;
        readonly string _folder;

        internal AssetBundle(string name, Dictionary<string, Object> assets, string folder)
        {
            this.name = name; _assets = assets; _folder = folder;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (_open.Any(b => b && b._source == path)) { Debug.LogErrorFormat("The AssetBundle '{0}' can't be loaded because another AssetBundle with the same files is already loaded.", path); return null; }
            var bundle = AssetRegistry.OpenBundle(path);
            if (bundle == null) { Debug.LogErrorFormat("Unable to open archive file: {0}", path); return null; }
            bundle._source = path;
            _open.Add(bundle);
            return bundle;
        }
        string _source;
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest(path);

        public Object LoadAsset(string assetName) => LoadAsset<Object>(assetName);
        public T LoadAsset<T>(string assetName) where T : Object
        {
            if (_assets.TryGetValue(assetName, out var o) || _assets.TryGetValue(Path.GetFileNameWithoutExtension(assetName), out o)) return o as T;
            if (_folder != null && typeof(T).IsAssignableFrom(typeof(TextAsset)))
            {
                var file = Path.Combine(_folder, assetName);
                if (!File.Exists(file)) file = Directory.GetFiles(_folder, Path.GetFileName(assetName) + ".*").FirstOrDefault();
                if (file != null && File.Exists(file)) return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) } as T;
            }
            return null;
        }
        public AssetBundleRequest LoadAssetAsync(string assetName) => new AssetBundleRequest(() => LoadAsset(assetName));
        public void Unload(bool unloadAllLoadedObjects) { _open.Remove(this); destroyed = true; }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        AssetBundle _bundle;
        internal AssetBundleCreateRequest(string path) : base() { _path = path; completed += op => _bundle = AssetBundle.LoadFromFile(_path); }
        readonly string _path;
        public AssetBundle assetBundle => _bundle;
    }

    public class AssetBundleRequest : AsyncOperation
    {
        Object _asset;
        internal AssetBundleRequest(Func<Object> load) { completed += op => _asset = load(); }
        public Object asset => _asset;
    }
}
