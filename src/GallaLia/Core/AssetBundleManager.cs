/*
 * Loads Unity asset bundles from the streaming assets folder through one persistent manager object
 * and hands prefab GameObjects to callers. The common bundles are always loaded first by a
 * coroutine, and every loader's MoveNext waits until EnsureCommonAssetBundles reports true.
 * AssetBundleLoader and PrefabAssetLoader are hand-written enumerators that Unity steps once per
 * frame when a coroutine yields them. They share static dictionaries of in-flight bundle requests,
 * finished bundles and reference-counted prefab entries. LoadPrefabAsset and
 * LoadAssetFromBundleAsync wrap these loaders and return the prefab through a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaLia.Core
{
    public class AssetBundleManager : MonoBehaviour
    {

        // All the common asset bundles, organized by common usage
        public string[] CommonBundles = new string[]
            {"common", "fonts", "ui", "scene-manager", "tiles", "pickups", "world-objects", "weapons", "scripting", "enemies/spawner", "hero"};

        // Enemy asset bundles
        public string[] EnemyBundles = new string[]
            {"enemies/flyer", "enemies/mid-tier", "enemies/squishy", "enemies/heavy", "enemies/boss1", "enemies/boss3", "enemies/queen"};

        // Level asset bundles
        public string[] LevelBundles = new string[]
            {"levels/armory", "levels/armory_boss", "levels/computercore", "levels/computercore_boss", 
            "levels/engineering", "levels/engineering_boss", "levels/finalboss", "levels/hangar", "levels/labs", 
            "levels/livingquarters", "levels/lobby", "levels/tutorial"};


        private static AssetBundleManager _instance = null;
        /// <summary>
        /// Created lazily on first access by instantiating the "Asset Bundle Manager" prefab from
        /// Resources and marking it DontDestroyOnLoad, so the same manager and its coroutines
        /// survive scene changes.
        /// </summary>
        public static AssetBundleManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject managerPrefab = GameObject.Instantiate(Resources.Load("Asset Bundle Manager") as GameObject);
                    GameObject.DontDestroyOnLoad(managerPrefab);
                    _instance = managerPrefab.GetComponent<AssetBundleManager>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Coroutine that polls once per frame until the common bundles are loaded, then invokes
        /// the optional callback.
        /// </summary>
        public IEnumerator LoadGameBundles(Action callback)
        {
            while (!this.EnsureCommonAssetBundles())
            {
                yield return null;
            }
            callback?.Invoke();
        }

        /// <summary>
        /// Bundle names are appended directly, so "enemies/flyer" resolves to a nested file under
        /// the AssetBundles folder.
        /// </summary>
        public static readonly String ASSET_BUNDLE_ROOT =
            Application.streamingAssetsPath + "/AssetBundles/";

        public static readonly String PREFAB_ASSET_ROOT = "Assets/Prefabs/";
        public static readonly String WORLD_OBJECT_ROOT = "World Objects/";
        public static readonly String ENEMY_ASSET_ROOT = WORLD_OBJECT_ROOT + "Enemies/";
        public static readonly String PICKUP_ASSET_ROOT = WORLD_OBJECT_ROOT + "Pickups/";
        public static readonly String WEAPON_ASSET_ROOT = WORLD_OBJECT_ROOT + "Weapons/";

        /// <summary>
        /// Static, so every loader sees the same state: a bundle name is in the first dictionary
        /// while its request runs and moves to the second when it finishes.
        /// </summary>
        static Dictionary<String, AssetBundleCreateRequest> _loadingAssetBundles = new Dictionary<string, AssetBundleCreateRequest>();
        static Dictionary<String, AssetBundle> _loadedAssetBundles = new Dictionary<string, AssetBundle>();

        /// <summary>
        /// One cached prefab: Req is non-null while an asset request is pending, and Asset is null
        /// until that request completes.
        /// </summary>
        class PrefabAsset
        {
            public Int32 RefCount;
            public GameObject Asset;
            public AssetBundleRequest Req;
        }

        class PrefabAssetRefCount : Dictionary<String, PrefabAsset>
        {
        }

        /// <summary>
        /// Keyed first by bundle name, then by asset path inside that bundle.
        /// </summary>
        static Dictionary<String, PrefabAssetRefCount> _assetRefCounts = new Dictionary<string, PrefabAssetRefCount>();

        /// <summary>
        /// Dummy enumeration class used to chain loading of multiple
        /// asset bundles, may be nested for handling nested dependencies.
        /// </summary>
        public class AssetBundleLoader : IEnumerable, IEnumerator
        {
            public AssetBundle assetBundle;
            AssetBundleCreateRequest _bundleRequest;
            public String bundleName;
            bool _loadStarted;

            /// <summary>
            /// A bundle that is already loaded is picked up at once, but _loadStarted stays false,
            /// so MoveNext still takes its first-call path.
            /// </summary>
            public AssetBundleLoader(String bundleName)
            {
                this.bundleName = bundleName;

                if (_loadedAssetBundles.TryGetValue(bundleName, out this.assetBundle))
                {
                    _bundleRequest = null;
                    return;
                }

                if (_loadingAssetBundles.ContainsKey(bundleName))
                {
                    _bundleRequest = null;
                    return;
                }

                _loadStarted = false;
            }

            public IEnumerator GetEnumerator()
            {
                return this;
            }

            /// <summary>
            /// Returns true while waiting and false once done; assetBundle is null after a failed
            /// load.
            /// </summary>
            public bool MoveNext()
            {
                // data may not be loaded yet
                if (!AssetBundleManager.Instance.EnsureCommonAssetBundles())
                    return true;

                if (!this._loadStarted)
                {
                    this._loadStarted = true;
                    // Skips starting a request when another loader has already started or finished
                    // this bundle, so each file is opened only once.
                    if (!_loadingAssetBundles.ContainsKey(bundleName) && !_loadedAssetBundles.ContainsKey(bundleName))
                    {
                        this._bundleRequest = AssetBundle.LoadFromFileAsync(ASSET_BUNDLE_ROOT + bundleName);
                        _loadingAssetBundles[bundleName] = this._bundleRequest;
                        // The handler moves the bundle from the loading dictionary to the loaded
                        // one; on failure it only logs, and later MoveNext calls see neither entry
                        // and return false.
                        this._bundleRequest.completed += (op) => {
                            this.assetBundle = this._bundleRequest.assetBundle;
                            _loadingAssetBundles.Remove(bundleName);

                            if (this.assetBundle != null)
                            {
                                _loadedAssetBundles[bundleName] = this.assetBundle;
                            }
                            else
                            {
                                Debug.LogErrorFormat("Failed to load asset bundle {0}", bundleName);
                            }
                            this._bundleRequest = null;
                        };
                    }

                    // The first call always asks for another step, even when the bundle was
                    // already loaded, so callers wait at least one extra frame.
                    return true;
                }

                // Finished, whether this loader or another one loaded the bundle.
                if (_loadedAssetBundles.TryGetValue(bundleName, out this.assetBundle))
                {
                    this._bundleRequest = null;
                    return false;
                }

                if (_loadingAssetBundles.ContainsKey(bundleName))
                {
                    return true;
                }

                // Still waiting for this loader's own request, whose handler has not run yet.
                if (this._bundleRequest != null)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Clears the result and lets the next MoveNext take its first-call path again.
            /// </summary>
            public void Reset()
            {
                this._loadStarted = false;
                this.assetBundle = null;
            }

            public object Current
            {
                get
                {
                    return this.assetBundle;
                }
            }
        }

        /// <summary>
        /// Dummy enumeration class for chaining loading a prefab asset
        /// </summary>
        public class PrefabAssetLoader : IEnumerable, IEnumerator
        {
            public GameObject asset;

            AssetBundleLoader _bundleLoader;
            public String bundleName;
            public String assetPath;
            PrefabAsset _assetRef;
            bool _loadStarted;

            public bool IsReady => this.asset != null;

            /// <summary>
            /// Reset runs first so that an asset found in the cache here is the only way a fresh
            /// loader starts with asset set; that cache hit counts a reference and makes MoveNext
            /// return false at once.
            /// </summary>
            public PrefabAssetLoader(String bundleName, String assetPath)
            {
                this.bundleName = bundleName;
                this.assetPath = assetPath;
                this.Reset();

                if (_assetRefCounts.TryGetValue(bundleName, out var rcs) && rcs.TryGetValue(assetPath, out this._assetRef))
                {
                    this.asset = this._assetRef.Asset;
                    if (this.asset != null)
                    {
                        this._assetRef.RefCount++;
                    }
                }
            }

            public IEnumerator GetEnumerator()
            {
                return this;
            }

            /// <summary>
            /// Steps in order: wait for the common bundles, create or join the shared entry, drive
            /// the bundle loader to completion, then issue or wait on the asset request.
            /// </summary>
            public bool MoveNext()
            {
                if (this.asset != null)
                    return false;

                if (!AssetBundleManager.Instance.EnsureCommonAssetBundles())
                    return true;

                AssetBundle assetBundle;

                if (!this._loadStarted)
                {
                    this._loadStarted = true;
                    this._bundleLoader = new AssetBundleLoader(bundleName);

                    if (!_assetRefCounts.TryGetValue(bundleName, out var rcs))
                    {
                        rcs = new PrefabAssetRefCount();
                        _assetRefCounts[bundleName] = rcs;
                    }

                    // An existing entry without an asset means another loader is still loading it,
                    // so this loader shares that entry instead of creating a new one.
                    if (rcs.TryGetValue(assetPath, out this._assetRef))
                    {
                        this.asset = this._assetRef.Asset;
                        if (this.asset != null)
                        {
                            this._assetRef.RefCount++;
                            return false;
                        }
                    }
                    else
                    {
                        // The entry is registered before its request starts, so later loaders for
                        // the same path find it and join it.
                        this._assetRef = new PrefabAsset { Asset = null, RefCount = 0, Req = null };
                        rcs[assetPath] = this._assetRef;
                    }
                }

                // Both are null only after this loader's asset request has completed, so it stops
                // even when that request returned no asset.
                if (this._bundleLoader == null && this._assetRef == null)
                {
                    return false;
                }

                if (this._bundleLoader != null)
                {
                    if (this._bundleLoader.MoveNext())
                    {
                        return true;
                    }
                    this._bundleLoader = null;
                }

                // A pending request on the shared entry means one is already in flight, so this
                // loader waits rather than issuing a second one.
                if (this._assetRef.Req != null)
                {
                    return true;
                }

                if (_loadedAssetBundles.TryGetValue(bundleName, out assetBundle))
                {
                    if (this._assetRef == null)
                    {
                        return false;
                    }

                    this._assetRef.Req = assetBundle.LoadAssetAsync(assetPath);
                    // When the request completes, the result is stored on the shared entry and on
                    // this loader, and one reference is counted. Clearing _assetRef afterwards
                    // lets the next MoveNext finish through the earlier checks.
                    this._assetRef.Req.completed += (op) => {
                        if (((AssetBundleRequest)op).asset == null)
                        {
                            Debug.LogWarningFormat("Got null asset for {0}", assetPath);
                        }
                        // The "as" cast turns a loaded asset that is not a GameObject into null,
                        // so such an asset is treated the same as a missing one.
                        this._assetRef.Asset = ((AssetBundleRequest)op).asset as GameObject;
                        this.asset = this._assetRef.Asset;
                        this._assetRef.RefCount++;
                        this._assetRef.Req = null;
                        this._assetRef = null;
                    };

                    return true;
                }

                return false;
            }

            public void Reset()
            {
                this._loadStarted = false;
                this.asset = null;
            }

            public object Current
            {
                get
                {
                    return asset;
                }
            }
        }

        private bool _loadedCommonBundles;
        private bool _loadingCommonBundles;

        /// <summary>
        /// Non-blocking check: the first call starts the loading coroutine, the two flags stop
        /// duplicate starts, and it keeps returning false until that coroutine ends.
        /// </summary>
        public bool EnsureCommonAssetBundles()
        {
            if (this._loadedCommonBundles)
            {
                return true;
            }

            if (!this._loadingCommonBundles)
            {
                this._loadingCommonBundles = true;
                this.StartCoroutine(LoadCommonAssetBundles());
            }

            return false;
        }

        private IEnumerator LoadCommonAssetBundles()
        {
            if (this._loadedCommonBundles)
                yield break;

            // Bundles load one at a time in array order, each yield waiting for the previous file
            // to finish.
            for (var i = 0; i < this.CommonBundles.Length; ++i)
            {
                var bundleName = this.CommonBundles[i];
                var bundleRequest = AssetBundle.LoadFromFileAsync(ASSET_BUNDLE_ROOT + bundleName);
                yield return bundleRequest;
                if (bundleRequest.assetBundle != null)
                {
                    _loadedAssetBundles[bundleName] = bundleRequest.assetBundle;
                }
                else
                {
                    Debug.LogErrorFormat("Failed to load asset bundle {0}", bundleName);
                }
            }

            // Set even when some bundles failed, so waiting loaders go on instead of waiting
            // forever.
            this._loadedCommonBundles = true;
            this._loadingCommonBundles = false;
        }

        /// <summary>
        /// If an entry for this bundle and path already holds an asset, the reference is counted
        /// and the callback runs synchronously. Otherwise a coroutine loads the asset after
        /// prefixing the path with PREFAB_ASSET_ROOT.
        /// </summary>
        public void LoadPrefabAsset(String bundle, String path, Action<GameObject> callback)
        {
            if (_assetRefCounts.TryGetValue(bundle, out var refCounts) && refCounts.TryGetValue(PREFAB_ASSET_ROOT + path, out var reference) && reference.Asset != null)
            {
                reference.RefCount++;
                callback(reference.Asset);
            }
            else
            {
                StartCoroutine(LoadAssetFromBundleAsync(bundle, PREFAB_ASSET_ROOT + path, callback));
            }
        }

        public void UnloadPrefabAsset(String bundle, String path)
        {
        }

        public IEnumerator LoadAssetFromBundleAsync(String bundleName, String assetPath, Action<GameObject> callback)
        {
            var loader = new PrefabAssetLoader(bundleName, assetPath);
            // Yielding the loader makes Unity call its MoveNext each frame until it returns false;
            // the callback then receives the asset, or null if loading failed.
            yield return loader;
            callback?.Invoke(loader.asset);
        }

        /// <summary>
        /// True only for bundles that have finished loading, not for ones still in flight.
        /// </summary>
        public bool IsAssetBundleLoaded(String bundleName)
        {
            return _loadedAssetBundles.ContainsKey(bundleName);
        }
    }
}
