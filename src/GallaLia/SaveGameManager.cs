/*
 * Saves and loads progress as JSON files in a per-slot folder under persistent data, with one
 * "global" file per slot and one "lv_" file per level. Saving captures SavedGame/SavedLevel state
 * on the calling thread, then encodes and writes the bytes in a Task.Run worker and invokes done
 * from there. Loading creates a LoadFuture that a coroutine polls each frame. The coroutine parses
 * the result into LoadedGame or LoadedLevel and then passes the success flag to the caller's
 * callback. The instance is built from a Resources prefab and survives scene loads.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using QuataNia.Core;
using GallaLia.Core;

namespace GallaLia
{
	public class SaveGameManager : MonoBehaviour
	{
		private static SaveGameManager _instance;
		private SavedGame _loadedGame;
		private SavedLevel _loadedLevel;

		public static SaveGameManager Instance
		{
			get
			{
				if (_instance == null)
				{
					// The first access instantiates the prefab and marks it DontDestroyOnLoad, so
					// later calls get the same manager across scene changes.
					GameObject go = Resources.Load("Save Game Manager Prefab") as GameObject;
					go = GameObject.Instantiate(go);
					DontDestroyOnLoad(go);

					_instance = go.GetComponent<SaveGameManager>();
				}

				return _instance;
			}
		}

		public SavedGame LoadedGame
		{
			get
			{
				return _loadedGame;
			}
		}

		public SavedLevel LoadedLevel
		{
			get
			{
				return _loadedLevel;
			}
		}
		
		public void ClearLoadedGame()
		{
			_loadedGame = null;
			_loadedLevel = null;
		}

		void Awake()
		{
		}

		void Start()
		{
		}

		void OnDisable()
		{
			Debug.LogFormat("SaveGameManager being disabled.");
		}

		private string SavePath(string saveSlot, string component)
		{
			// Example: slot "1" and component "global" give <persistentDataPath>/Save, then "1",
			// then "global.json", joined by Path.Combine.
			return Path.Combine(Application.persistentDataPath + "/Save" , saveSlot, component + ".json");
		}

		private string LevelSavePath(string saveSlot, string levelName)
		{
			// Spaces and slashes become underscores, so the level "Forest/Cave 2" maps to
			// lv_Forest_Cave_2.json and the slash never adds a subfolder.
			return SavePath(saveSlot, "lv_" + levelName.Replace(' ', '_').Replace('/', '_'));
		}

		public void RemoveSavedGame(string saveSlot, Action done)
		{
			// The array has one path for each entry of LevelInfo.All plus a final slot for the
			// global file, so 3 levels give 4 paths.
			string[] paths = new string[LevelInfo.All.Count + 1];
			for (int i = 0; i < LevelInfo.All.Count; ++i)
			{
				paths[i] = LevelSavePath(saveSlot, LevelInfo.All[i]);
			}
			paths[LevelInfo.All.Count] = SavePath(saveSlot, "global");
			FileUtils.RemoveFiles(paths);

			// Here done runs synchronously on the caller's thread, unlike the save methods, which
			// call it from a worker.
			if (done != null) done();
		}

		public void RemoveSavedLevel(string saveSlot, string levelName)
		{
			FileUtils.RemoveFile(LevelSavePath(saveSlot, levelName));	
		}

		public void SaveGame(string saveSlot, Action done)
		{
			// The same replacements as LevelSavePath are done inline, so this file name matches
			// what LoadLevel and RemoveSavedLevel use.
			string levelName = SceneManager.instance.CurrentLevel.Replace(' ', '_').Replace('/', '_');

			Debug.LogFormat("SaveGame: saving {0} level {1}", saveSlot, levelName);

			string globalSavePath = SavePath(saveSlot, "global");
			// Both snapshots are taken before the worker starts, so the files hold state as of
			// this call, not as of the write.
			SavedGame gameInfo = new SavedGame();
			gameInfo.InitializeSaveData();

			string levelSavePath = SavePath(saveSlot, "lv_" + levelName);
			SavedLevel levelData = new SavedLevel();
			levelData.SaveData();

			Task.Run(async () =>
			{
				byte[] bytes = Encoding.UTF8.GetBytes(gameInfo.ToJSON());
				await FileUtils.WriteFileDataAsync(globalSavePath, bytes);

				bytes = Encoding.UTF8.GetBytes(levelData.ToJSON());
				await FileUtils.WriteFileDataAsync(levelSavePath, bytes);

				// An exception from done is logged here instead of faulting the task, so the
				// faulted continuation runs only when a write throws.
				try
				{
					done?.Invoke();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}).ContinueWith((task) =>
			{
				// When a write fails, done still runs, so a caller waiting on it is released
				// either way.
				done?.Invoke();
			}, TaskContinuationOptions.OnlyOnFaulted);
		}

		public void SaveGlobalState(string saveSlot, Action done)
		{
			string globalSavePath = SavePath(saveSlot, "global");
			SavedGame gameInfo = new SavedGame();
			gameInfo.InitializeSaveData();

			// Only the global file is written. If the task faults, its exception is logged and
			// done is still invoked.
			Task.Run(async () =>
			{
				byte[] bytes = Encoding.UTF8.GetBytes(gameInfo.ToJSON());
				await FileUtils.WriteFileDataAsync(globalSavePath, bytes);

				done?.Invoke();
			}).ContinueWith((task) =>
			{
				Debug.LogErrorFormat("Error executing save task: {0}", task.Exception.ToString());
				done?.Invoke();
			}, TaskContinuationOptions.OnlyOnFaulted);
		}

		public void SaveLevel(string saveSlot, string levelName, Action done)
		{
			string levelSavePath = LevelSavePath(saveSlot, levelName);
			SavedLevel levelData = new SavedLevel();
			levelData.SaveData();

			// Only this level's file is written, with the same fault handling as SaveGlobalState.
			Task.Run(async () =>
			{
				byte[] bytes = Encoding.UTF8.GetBytes(levelData.ToJSON());
				await FileUtils.WriteFileDataAsync(levelSavePath, bytes);

				done?.Invoke();
			}).ContinueWith((task) =>
			{
				Debug.LogErrorFormat("Error executing save task: {0}", task.Exception.ToString());
				done?.Invoke();
			}, TaskContinuationOptions.OnlyOnFaulted);
		}

		public CheckSavedGameFuture CheckForSavedGame(string saveSlot)
		{
			string savePath = SavePath(saveSlot, "global");

			Debug.LogFormat("Checking existence of {0}", savePath);

			// The future begins the existence check at construction. Poll IsDone, then read
			// HasGame.
			return new CheckSavedGameFuture(savePath);
		}

		IEnumerator WaitForDataLoad(LoadFuture future, Action<LoadFuture> processData)
		{
			// Order matters: Load starts the read, the wait polls IsComplete once per frame, and
			// processData fills LoadedGame or LoadedLevel before Finish passes the success flag to
			// the caller.
			future.Load();

			yield return new WaitUntil(() => { return future.IsComplete; });

			processData?.Invoke(future);
			future.Finish();
		}

		void OnGlobalLoadComplete(LoadFuture future)
		{
			if (future.Success)
			{
				try
				{
					// JsonUtility throws on malformed text, and the catch leaves LoadedGame null.
					// The caller's flag reports only the file read, so LoadedGame must be checked
					// too.
					_loadedGame = JsonUtility.FromJson<SavedGame>(future.Data);
				}
				catch (Exception ex)
				{
					Debug.LogErrorFormat("Error processing loaded game data from '{0}': {1}", future.SavePath, ex.Message);
					Debug.LogFormat("Source text: {0}", future.Data);
					_loadedGame = null;
				}
			}
			else
			{
				Debug.LogFormat("Load of '{0}' failed", future.SavePath);
				_loadedGame = null;
			}
		}

		void OnLevelLoadComplete(LoadFuture future)
		{
			if (future.Success)
			{
				try
				{
					// A new SavedLevel is filled in place. Any exception from FromJSON discards it
					// and leaves LoadedLevel null.
					_loadedLevel = new SavedLevel();
					_loadedLevel.FromJSON(future.Data);
				}
				catch (Exception)
				{
					_loadedLevel = null;
				}
			}
			else
			{
				_loadedLevel = null;
			}
		}

		public void LoadGame(string saveSlot, Action<bool> done)
		{
			string savePath = SavePath(saveSlot, "global");

			Debug.LogFormat("Loading saved game in slot {0} [{1}]", saveSlot, savePath);
			// Both the game and the level are cleared first, so stale data is not visible while
			// the read is pending.
			ClearLoadedGame();

			LoadFuture future = new LoadFuture(savePath, done);
			StartCoroutine(WaitForDataLoad(future, OnGlobalLoadComplete));
		}

		public void LoadLevel(string saveSlot, string levelName, Action<bool> done)
		{
			string savePath = LevelSavePath(saveSlot, levelName);
			Debug.LogFormat("Loading level {0} from {1}", saveSlot, savePath);

			// Only the level is cleared. LoadedGame keeps its current value.
			_loadedLevel = null;

			LoadFuture future = new LoadFuture(savePath, done);
			StartCoroutine(WaitForDataLoad(future, OnLevelLoadComplete));
		}

		/// <summary>
		/// Wraps a file-existence promise. HasGame stays false until the promise is done, so read
		/// it only after IsDone.
		/// </summary>
		public class CheckSavedGameFuture
		{
			private FileUtils.IHasFilePromise _promise;
			
			public bool IsDone
			{
				get
				{
					// A null promise counts as done, which lets a wait on IsDone end instead of
					// spinning.
					return _promise == null || _promise.IsDone;
				}
			}

			public bool HasGame
			{
				get
				{
					return _promise != null && _promise.IsDone && _promise.HasFile;
				}
			}

			public CheckSavedGameFuture(string filePath)
			{
				_promise = FileUtils.HasFile(filePath);
			}
		}

		/// <summary>
		/// Tracks one file read. It is built with a path and callback, started by Load and polled
		/// through IsComplete. Finish then reports Success to the callback and drops the promise.
		/// </summary>
		class LoadFuture
		{
			private FileUtils.ILoadPromise _promise;

			public bool IsComplete
			{
				get
				{
					// Before Load the promise is null and this returns true, so Load must run
					// first or the wait ends at once.
					if (_promise == null)
						return true;

					return _promise.IsDone;
				}
			}

			public bool Success
			{
				get
				{
					return (_promise != null && _promise.IsDone && _promise.IsSuccess);
				}
			}

			public string Data
			{
				get
				{
					if (_promise == null)
						return null;
					if (!_promise.IsSuccess)
						return null;

					// The bytes are decoded as UTF-8, matching the encoding the save methods use
					// for the JSON.
					return Encoding.UTF8.GetString(_promise.Data);
				}
			}

			public string SavePath { get; private set; }
			public Action<bool> Callback { get; private set; }

			public LoadFuture(string filePath, Action<bool> callback)
			{
				Callback = callback;
				SavePath = filePath;
			}

			public void Load()
			{
				_promise = FileUtils.LoadFileData(SavePath);
			}

			public void Finish()
			{
				Callback?.Invoke(Success);
				// After the promise is dropped, Success is false and Data is null, so both must be
				// read before Finish.
				_promise = null;
			}
		}
	}
}
