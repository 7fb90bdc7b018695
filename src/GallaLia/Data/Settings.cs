/*
 * Keeps player settings in memory as string key/value pairs, loaded once from settings.json in the
 * persistent data folder and saved back as a JSON list of K/V pairs. The first read of instance
 * creates the singleton and calls Initialize, which starts a background load; InitializeAsync and
 * LoadAsync offer a coroutine path instead. Both paths end in FinishLoading, which replaces the
 * dictionary contents when the file parsed, then marks the settings loaded and drops the promise.
 * Get and Set only log an error when the settings are not ready, then go on anyway, so early reads
 * return defaults and early writes are lost if the file loads successfully.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using QuataNia.Core;
using GallaLia.Core;
using UnityEngine;

namespace GallaLia.Data
{
    public class Settings
    {
        /// <summary>
        /// JsonUtility can't serialize a Dictionary, so pairs are stored as this serializable K/V
        /// class, and SavedValues wraps the list because JsonUtility needs an object at the root.
        /// </summary>
        [Serializable]
        public class SettingsValue
        {
            public string K;
            public string V;
        }

        [Serializable]
        public class SavedValues
        {
            public List<SettingsValue> Values = new List<SettingsValue>();
        }
        
        /// <summary>
        /// All values are held as strings; the typed Get overloads parse them on each read.
        /// </summary>
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private static Settings _instance;
        private bool _initialized;
        private string _settingsPath;
        /// <summary>
        /// Non-null from the start of a load until FinishLoading has consumed the result.
        /// </summary>
        private FileUtils.ILoadPromise _loadPromise;
        private volatile bool _isLoaded;

        public static Settings instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Settings();
                    _instance.Initialize();
                }

                return _instance;
            }
        }

        /// <summary>
        /// True once FinishLoading has put the loaded values in, or when no load has started yet.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (_isLoaded) return true;
                return _loadPromise == null;
            }
        }

        private Settings()
        {
            _settingsPath = Path.Combine(Application.persistentDataPath, "settings.json");
        }

        public string Get(string key, string defaultValue)
        {
            if (!IsReady)
            {
                Debug.LogErrorFormat("Settings are not ready yet - wait for initialization (async) to complete.");
            }

            var result = defaultValue;
            lock (_settings)
            {
                // TryGetValue sets result to null on a miss, so the default has to be assigned again.
                if (!_settings.TryGetValue(key, out result))
                {
                    result = defaultValue;
                }
            }
            return result;
        }
        
        public int Get(string key, int defaultValue)
        {
            if (!IsReady)
            {
                Debug.LogErrorFormat("Settings are not ready yet - wait for initialization (async) to complete.");
            }

            var result = defaultValue;
            lock (_settings)
            {
                if (_settings.TryGetValue(key, out var s))
                {
                    // On parse failure TryParse writes 0 into result, so a stored non-numeric value
                    // returns 0, not defaultValue; the bool and float overloads behave the same way
                    // with false and 0.
                    Int32.TryParse(s, out result);
                }
            }

            return result;
        }
        
        public bool Get(string key, bool defaultValue)
        {
            if (!IsReady)
            {
                Debug.LogErrorFormat("Settings are not ready yet - wait for initialization (async) to complete.");
            }

            var result = defaultValue;
            lock (_settings)
            {
                if (_settings.TryGetValue(key, out var s))
                {
                    Boolean.TryParse(s, out result);
                }
            }

            return result;
        }
        
        public float Get(string key, float defaultValue)
        {
            if (!IsReady)
            {
                Debug.LogErrorFormat("Settings are not ready yet - wait for initialization (async) to complete.");
            }

            float result = defaultValue;
            lock (_settings)
            {
                if (_settings.TryGetValue(key, out var s))
                {
                    Single.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                }
            }

            return result;
        }

        public void Set(string key, float value)
        {
            if (!IsReady)
            {
                Debug.LogErrorFormat("Settings are not ready yet - wait for initialization (async) to complete.");
            }

            // Invariant formatting matches the float Get, which parses with invariant culture; a
            // float argument binds to this overload rather than to Set<T>.
            lock (_settings)
            {
                _settings[key] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        
        public void Set<T>(string key, T value)
        {
            if (!IsReady)
            {
                Debug.LogErrorFormat("Settings are not ready yet - wait for initialization (async) to complete.");
            }

            lock (_settings)
            {
                _settings[key] = value.ToString();
            }
        }

        /// <summary>
        /// Returns early if there is no promise or it isn't done. A failed read, such as a missing
        /// file, still marks the settings loaded, with no stored values. Malformed JSON is logged
        /// and the current values are kept.
        /// </summary>
        private void FinishLoading()
        {
            if (_loadPromise == null)
                return;
            if (!_loadPromise.IsDone)
                return;
            if (_loadPromise.IsSuccess)
            {
                try
                {
                    var loaded = JsonUtility.FromJson<SavedValues>(Encoding.UTF8.GetString(_loadPromise.Data));
                    // Clearing happens only after parsing succeeds, and it drops any values Set
                    // before loading completed.
                    lock (_settings)
                    {
                        _settings.Clear();
                        for (var i = 0; i < loaded.Values.Count; i++)
                        {
                            _settings[loaded.Values[i].K] = loaded.Values[i].V;
                        }
                    }
                }
                catch (Exception)
                {
                    Debug.LogFormat("Invalid saved settings!");
                }   
            }

            _isLoaded = true;
            _loadPromise = null;
        }

        public IEnumerator LoadAsync()
        {
            if (_isLoaded)
                yield break;

            // When another load is already pending, FinishLoading acts only if that load is done;
            // otherwise this coroutine ends without waiting, and callers have to wait on IsReady.
            if (_loadPromise != null)
            {
                FinishLoading();
                yield break;
            }

            _loadPromise = FileUtils.LoadFileDataLocal(_settingsPath);
            yield return new WaitUntil(() => _loadPromise.IsDone);

            FinishLoading();
        }
        
        public void Load()
        {
            if (_isLoaded)
                return;
            if (_loadPromise != null)
            {
                FinishLoading();
                return;
            }

            _loadPromise = FileUtils.LoadFileDataLocal(_settingsPath);
            // A thread-pool thread blocks on the promise, and FinishLoading then runs on that
            // thread rather than the main thread.
            Task.Run(() =>
            {
                LoadingStatus.Show("Waiting for settings load promise.");
                _loadPromise.Wait();
                FinishLoading();
            });
        }

        public void Save()
        {
            // The pairs are copied on the calling thread, so later Set calls don't change this
            // write; Save returns before the file is written.
            var saved = new SavedValues();

            lock (_settings)
            {
                foreach (var k in _settings.Keys)
                {
                    saved.Values.Add(new SettingsValue() { K = k, V = _settings[k]});
                }
            }
            
            Debug.LogFormat("Saving settings to {0}", _settingsPath);
            Task.Run(async () =>
            {
                await FileUtils.WriteFileDataLocalAsync(_settingsPath, Encoding.UTF8.GetBytes(JsonUtility.ToJson(saved)));
            });
        }

        public IEnumerator InitializeAsync()
        {
            // The instance getter has already called Initialize, so through instance this usually
            // returns at once, leaving the load to the Task started by Load.
            if (_initialized)
                yield break;
            _initialized = true;
            var loadRoutine = LoadAsync();
            while (loadRoutine.MoveNext())
            {
                yield return loadRoutine.Current;
            }
        }
        
        public void Initialize()
        {
            if (_initialized)
                return;
            _initialized = true;
            Load();
        }
    }
}
