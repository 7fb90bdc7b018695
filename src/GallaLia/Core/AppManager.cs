/*
 * Sets vsync and the frame-rate target, then runs a startup coroutine in fixed order: file system,
 * settings, a cached read of the controller preference file, and achievement data. Each stage
 * shows status text and yields a frame before doing its work. At the end IsReady is set and Ready
 * is invoked once, so code that subscribes later has to check IsReady instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuataNia.Core;
using GallaLia.Data;
using UnityEngine;
using UnityEngine.Serialization;
using Object = UnityEngine.Object;

namespace GallaLia.Core
{
    public class AppManager : MonoBehaviour
    {
        /// <summary>
        /// Invoked once at the end of InitRoutine; handlers added after that never run.
        /// </summary>
        public static Action Ready;
        private static bool _isReady;

        [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void StaticInit ()
        {
        }

        public static bool IsReady
        {
            get => _isReady;
            private set => _isReady = value;
        }
        
        /// <summary>
        /// Assigned in Awake; if several instances exist, the last one to wake wins.
        /// </summary>
        public static AppManager Instance { get; private set; }
        
        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            var refreshRate = Screen.currentResolution.refreshRate;
            var vsyncCount = 1;
            var target = 60;
            if (refreshRate > 60)
            {
                // Picks the vsync count that brings the refresh rate near 60 fps: 120 Hz gives
                // ceil(2) = 2, plus 0.5 gives 2.5, truncated to 2; 144 Hz gives ceil(2.4) = 3,
                // then 3; 75 Hz gives 2.
                vsyncCount = Mathf.Max(1, (int)(Mathf.Ceil(refreshRate / 60f) + 0.5f));
            }
            else
            {
                target = 60;
                vsyncCount = 1;
            }

            QualitySettings.vSyncCount = vsyncCount;
            Application.targetFrameRate = target;
            Debug.LogFormat("Refresh {0} target vsync count = {1}", refreshRate, vsyncCount);
            
            StartCoroutine(InitRoutine());
        }

        private IEnumerator InitRoutine()
        {
            LoadingStatus.Show("Initializing platform...");
            yield return null;
            LoadingStatus.Show("Initializing filesystem...");
            yield return null;
            
            Debug.LogFormat("Initializing filesystem");
            FileUtils.Init();


            LoadingStatus.Show("Loading settings...");
            yield return null;
            
            Debug.LogFormat("Initializing settings");
            // Settings.instance has already started loading in the background, so the WaitUntil
            // below is what actually waits for it.
            var innerRoutine = Settings.instance.InitializeAsync();
            while (innerRoutine.MoveNext())
            {
                yield return innerRoutine.Current;
            }
            
            yield return new WaitUntil(() => Settings.instance.IsReady);
            
            LoadingStatus.Show("Pre-loading controller prefs...");
            yield return null;
            
            var controllerPrefFile = PlayerControlMappingStore.GetPrefDataFile();
            var controllerPromise = FileUtils.LoadFileDataLocal(controllerPrefFile);
            yield return new WaitUntil(() => controllerPromise.IsDone);
            // Stores the file bytes, or null when the read failed, under the file's path before
            // later code uses that file.
            FileUtils.SetCachedFileData(controllerPrefFile, controllerPromise.IsSuccess ? controllerPromise.Data : null);
            
            
            LoadingStatus.Show("Pre-loading achievement data...");
            yield return null;
            
            Debug.LogFormat("Initializing achievements");
            // Nesting StartCoroutine makes this routine wait until achievement setup completes.
            yield return StartCoroutine(AchievementTracker.Instance.Init(AchievementSpecs.All));
            yield return null;

            LoadingStatus.Hide();

            IsReady = true;
            Ready?.Invoke();
        }
    }
}
