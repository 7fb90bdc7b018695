/*
 * Runs scene and level transitions behind a full-screen fader. FadeToScene fades out, unloads the
 * current scene and level, loads the bundles listed for the target in SCENE_BUNDLES, then loads
 * the scene additively and leaves the screen black. LoadAndStartGameLevel and ReloadCurrentLevel
 * load a level scene, activate it through the stored load operation, hold for a minimum time and
 * fade in. _loadedLevelName, _loadedLevelBundles and _sceneLoadOperation carry the current level
 * between these coroutines. Awake sets the static instance, finds or creates the GameManager and
 * makes the fader opaque.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using GallaLia.Core;

namespace GallaLia
{
	// to perform your game scene fading you need to inherit from SceneManager and call these functions.
	// - FadeToScene()
	public class SceneManager : MonoBehaviour
	{
		private static SceneManager _instance;

		[SerializeField]
		private GameManager _gameManagerPrefab;
		[SerializeField]
		protected Graphic _fader;                 // a black screen image that is used for fading.
		[SerializeField]
		protected float _fadeInDuration = 1f;     // the length of time it takes to fade in.
		[SerializeField]
		protected float _fadeOutDuration = 1f;    // the length of time it takes to fade out.
		[SerializeField]
		protected float _interstitialHoldTime = 1.5f;

		/// <summary>
		/// Maps a scene name to extra bundles under StreamingAssets/AssetBundles. FadeOut(string)
		/// lower-cases each name and loads them before loading that scene.
		/// </summary>
		private readonly Dictionary<string, List<string>> SCENE_BUNDLES = new Dictionary<string, List<string>>()
		{
			{ "Intro", new List<string>()
				{
					"enemies/mid-tier",
				}
			},
		};

		protected GameManager _gameManager;
		protected string _sceneToLoad;               // the name of the scene to load after we fade out (do not fade out our main scene).

		/// <summary>
		/// These are the bundles loaded for the current scene or level. UnloadCurrentLevel unloads
		/// them together with their assets and empties the list.
		/// </summary>
		private List<AssetBundle> _loadedLevelBundles = new List<AssetBundle>(4);
		/// <summary>
		/// Holds the scene name or path of the additive level. It is null or empty when no level is
		/// tracked.
		/// </summary>
		private string _loadedLevelName;
		/// <summary>
		/// The level-loading paths set this operation, and ActivateLoadedScene consumes and clears
		/// it.
		/// </summary>
		private AsyncOperation _sceneLoadOperation;

		public static SceneManager instance
		{
			get
			{
				// Awake assigns the instance, so a read before any Awake logs an error and returns
				// null.
				if (_instance == null)
				{
					Debug.LogErrorFormat("Error: scene manager missing or not ready yet!");
				}

				return _instance;
			}
		}

		public GameManager gameManager
		{
			get
			{
				return _gameManager;
			}
		}

		public string CurrentScene { get; set; }

		public string CurrentLevel
		{
			get
			{
				string levelName = _loadedLevelName;
				// With no tracked level, the active scene is used if its path contains "_Level",
				// and it is cached in _loadedLevelName. Otherwise the result is null.
				if (string.IsNullOrEmpty(levelName))
				{
					string loadedScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().path;
					if (loadedScene.Contains("_Level"))
					{
						Debug.LogFormat("No level loaded: using active scene {0} as current level", loadedScene);
						_loadedLevelName = loadedScene;
						levelName = _loadedLevelName;
					}
					else
					{
						return null;
					}
				}
				// Strips the folder prefixes and the extension. Example:
				// "Assets/_Levels/DEV/Cave.unity" becomes "Cave".
				levelName = levelName.Replace("Assets/_Levels/", "");
				levelName = levelName.Replace("DEV/", "");
				levelName = levelName.Replace(".unity", "");

				return levelName;
			}
		}

		protected void Awake()
		{
			_instance = this;
			CurrentScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

			// Locate the GameManager singleton: we create/instantiate one if necessary.
			_gameManager = GameManager.instance != null ? GameManager.instance : Instantiate(_gameManagerPrefab);

			// The fader starts fully opaque, so the first FadeIn or SnapIn reveals the scene from
			// black.
			_fader.gameObject.SetActive(true);
			_fader.CrossFadeAlpha(1f, 0f, true);        // alpha 1 over t = 0 seconds.
		}

		public IEnumerator SnapIn(System.Action callback = null)
		{
			// Drops the fader instantly instead of fading over _fadeInDuration.
			_fader.CrossFadeAlpha(0f, 0f, true);  // alpha 0 over t = 0 seconds.
			_fader.gameObject.SetActive(false);

			yield return null;
			callback?.Invoke();
		}

		public IEnumerator FadeIn(System.Action callback = null)
		{
			// Slight delay is needed to allow screen to fully populate with Canvas UI elements.
			yield return new WaitForSecondsRealtime(0.1f);
			_fader.CrossFadeAlpha(0f, _fadeInDuration, true);           // cross fade fader to alpha 0 over _fadeInDuration seconds.
			// Waits in real time, so a paused timeScale does not stall the fade.
			yield return new WaitForSecondsRealtime(_fadeInDuration);
			_fader.gameObject.SetActive(false);

			yield return null;
			callback?.Invoke();
		}

		public IEnumerator FadeOut(System.Action callback = null)
		{
			_fader.gameObject.SetActive(true);
			// Snapping to alpha 0 first makes every fade-out start from transparent, whatever
			// state the fader was left in.
			_fader.CrossFadeAlpha(0f, 0f, true);        // alpha 0 over t = 0 seconds.
			_fader.CrossFadeAlpha(1f, _fadeOutDuration, true);          // cross fade fader to alpha 1 over _fadeOutDuration seconds.
			yield return new WaitForSecondsRealtime(_fadeOutDuration);

			yield return null;
			callback?.Invoke();
		}

		protected IEnumerator FadeOut(string sceneName)
		{
			yield return StartCoroutine(FadeOut((System.Action)null));
			// The current scene is unloaded unless it is the target or the tracked level. Level
			// scenes and bundles are handled by UnloadCurrentLevel just after.
			if (!string.IsNullOrEmpty(this.CurrentScene) && this.CurrentScene != sceneName && this.CurrentScene != this.CurrentLevel)
			{
				Debug.LogFormat("Unload current scene {0}", CurrentScene);
				yield return UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(CurrentScene);
			}
			if (!string.IsNullOrEmpty(_loadedLevelName) || _loadedLevelBundles.Count > 0)
			{
				yield return StartCoroutine(UnloadCurrentLevel());
			}

			// Ensure the common asset bundles are ready
			yield return new WaitUntil(AssetBundleManager.Instance.EnsureCommonAssetBundles);

			// Load other asset bundles that the scene needs to function
			List<string> assetBundlePaths = null;
			if (SCENE_BUNDLES.TryGetValue(sceneName, out assetBundlePaths))
			{
				// Load asset bundles and wait for completion.
				for (int i = 0; i < assetBundlePaths.Count; ++i)
				{
					// Names are lower-cased for both the loaded check and the file path. A bundle
					// that is already loaded is skipped and not added to _loadedLevelBundles, so
					// it is not unloaded with this scene.
					string fileName = assetBundlePaths[i].ToLower();

					// Skip bundles already loaded
					if (AssetBundleManager.Instance.IsAssetBundleLoaded(fileName))
						continue;

					string basePath = Path.Combine(Application.streamingAssetsPath, "AssetBundles");
					string fullPath = Path.Combine(basePath, fileName);
					Debug.LogFormat("Loading scene asset bundle: {0}", fullPath);
					var bundleRequest = AssetBundle.LoadFromFileAsync(fullPath);
					yield return bundleRequest;

					// A bundle that fails to load is logged and skipped, and the scene load still
					// goes ahead.
					if (bundleRequest.assetBundle != null)
					{
						_loadedLevelBundles.Add(bundleRequest.assetBundle);
					}
					else
					{
						Debug.LogErrorFormat("Failed to load asset bundle {0} when loading scene {1}", assetBundlePaths[i], sceneName);
					}
				}
			}

			yield return null;

			Debug.LogFormat("Loading scene {0}", sceneName);

			// The additive load keeps this manager's scene open. CurrentScene changes only after
			// the load finishes.
			var asyncOperation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
			asyncOperation.allowSceneActivation = true;

			yield return asyncOperation;

			Debug.LogFormat("Completed scene loading for {0}", sceneName);
			Debug.LogFormat("Current scene is now {0}", sceneName);
			CurrentScene = sceneName;
		}

		public virtual void FadeToScene(string sceneName)
		{
			// This path ends with the fader opaque, so FadeIn or SnapIn must be called afterwards
			// to show the scene.
			StartCoroutine(FadeOut(sceneName));
		}

		public virtual void ReloadCurrentLevel()
		{
			StartCoroutine(ReloadAndRestartCurrentLevel());
		}

		private IEnumerator ReloadAndRestartCurrentLevel()
		{
			yield return StartCoroutine(FadeOut((System.Action)null));

			// The hold timer starts after the fade-out, so the hold time measures only the reload.
			float startTime = Time.unscaledTime;

			MiniMap.ClearMap();
			Debug.LogWarningFormat("Unload scene {0}", _loadedLevelName);
			// The name is kept locally because the field is cleared once the unload completes.
			string level = _loadedLevelName;

			var unloadOperation = UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(_loadedLevelName);
			yield return unloadOperation;
			_loadedLevelName = null;

			Debug.LogFormat("Reload scene {0}", level);

			_sceneLoadOperation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(level, LoadSceneMode.Additive);
			_loadedLevelName = level;

			yield return StartCoroutine(ActivateLoadedScene(level, true));

			float elapsedTime = Time.unscaledTime - startTime;
			// Pads the interstitial: with a 1.5 s hold and 0.4 s of loading it waits 1.1 s more.
			// If loading took 1.5 s or longer, there is no extra wait.
			float dt = _interstitialHoldTime - elapsedTime;

			if (dt > 0)
				yield return new WaitForSecondsRealtime(dt);

			yield return StartCoroutine(FadeIn(null));
		}

		public void LoadAndStartGameLevel(string levelName)
		{
			StartCoroutine(LoadLevelFromAssetBundle(levelName));
		}

		public IEnumerator LoadGameLevel(string levelName)
		{
			// The previous level and its bundles are unloaded before the new bundle is opened.
			yield return StartCoroutine(UnloadCurrentLevel());

			// Ensure the common asset bundles are ready
			yield return new WaitUntil(AssetBundleManager.Instance.EnsureCommonAssetBundles);

			string fileName = levelName.ToLower();
			string basePath = Path.Combine(Application.streamingAssetsPath, "AssetBundles");
			string category = "levels";
			// Level bundles sit in StreamingAssets/AssetBundles/levels, named by the lower-cased
			// level name. For example, "Cave" loads levels/cave.
			string fullPath = Path.Combine(basePath, category, fileName);
			var bundleRequest = AssetBundle.LoadFromFileAsync(fullPath);
			yield return bundleRequest;
			_loadedLevelBundles.Add(bundleRequest.assetBundle);

			Debug.LogFormat("Loading game level {0}", levelName);
			// The operation is stored, not awaited, and ActivateLoadedScene finishes it.
			// _loadedLevelName is set now so later unloads target this level.
			_sceneLoadOperation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(levelName, LoadSceneMode.Additive);
			_loadedLevelName = levelName;
		}

		public IEnumerator ActivateLoadedScene(string sceneName, bool wait)
		{
			if (_sceneLoadOperation != null)
			{
				Debug.LogFormat("Activating scene {0}", sceneName);
				// With wait false the method returns without waiting for the load, and it still
				// clears the stored operation.
				_sceneLoadOperation.allowSceneActivation = true;
				if (wait)
					yield return _sceneLoadOperation;
				_sceneLoadOperation = null;

				yield return null;
			}
		}

		public IEnumerator UnloadCurrentLevel()
		{
			// A level is unloaded only when more than one scene is open, since the last open scene
			// cannot be unloaded.
			if (!string.IsNullOrEmpty(_loadedLevelName) && UnityEngine.SceneManagement.SceneManager.sceneCount > 1)
			{
				Debug.LogFormat("Unloading level {0}", _loadedLevelName);

				MiniMap.ClearMap();
				var unloadOperation = UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(_loadedLevelName);
				if (unloadOperation != null)
				{
					unloadOperation.allowSceneActivation = true;
					yield return unloadOperation;
				}
				else
				{
					Debug.LogWarningFormat("Failed to unload {0}: UnloadSceneAsync returned null", _loadedLevelName);
				}

				_loadedLevelName = null;
			}

			if (_loadedLevelBundles.Count > 0)
			{
				for (int i = 0; i < _loadedLevelBundles.Count; ++i)
				{
					if (_loadedLevelBundles[i] != null)
					{
						Debug.LogFormat("Unloading asset bundle {0}", _loadedLevelBundles[i].name);
						// Unload(true) also destroys the assets loaded from the bundle, so objects
						// taken from it stop being valid.
						_loadedLevelBundles[i].Unload(true);
					}
				}
				_loadedLevelBundles.Clear();
			}
		}

		private IEnumerator LoadLevelFromAssetBundle(string levelName)
		{
			yield return StartCoroutine(FadeOut((System.Action)null));
			float startTime = Time.unscaledTime;

			// Loading the level starts before the current scene is unloaded below, and the
			// coroutine is awaited afterwards.
			Coroutine loadingCoroutine = StartCoroutine(LoadGameLevel(levelName));

			if (!string.IsNullOrEmpty(this.CurrentScene) && this.CurrentScene != levelName)
			{
				Debug.LogFormat("Unload current scene {0}", CurrentScene);
				MiniMap.ClearMap();
				// The scene unload is started without waiting, and CurrentScene is cleared right
				// away.
				UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(CurrentScene);
				CurrentScene = null;
			}
			yield return loadingCoroutine;
			yield return StartCoroutine(ActivateLoadedScene(levelName, true));

			float elapsedTime = Time.unscaledTime - startTime;
			float dt = _interstitialHoldTime - elapsedTime;

			if (dt > 0)
				yield return new WaitForSecondsRealtime(dt);

			yield return StartCoroutine(FadeIn(null));
		}
	}
}
