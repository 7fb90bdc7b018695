/*
 * Keeps unlock and progress state for a fixed set of achievements through one lazily created
 * instance. Init stores the achievements and then polls LoadState once per frame until the saved
 * state has been read. CheckAchievements evaluates every achievement that is not yet achieved,
 * updates its stored status and raises OnAchieved or OnProgress. When anything changed, it writes
 * the whole state on a worker task. LoadState is a step you call repeatedly: the first call starts
 * the file read, and later calls either report that it is still pending or apply the result once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace QuataNia.Core
{
    public class AchievementTracker
    {
        [Serializable]
        public class AchievementStatus
        {
            public int AchievementId;
            public float Progress;
            public bool Achieved;
        }

        [Serializable]
        public class AchievementState
        {
            /// <summary>
            /// Holds at most one entry per achievement id, because CheckAchievements adds an entry
            /// only when Find returns null.
            /// </summary>
            public List<AchievementStatus> achievementStates = new();
        }

        private static AchievementTracker _instance;

        public static AchievementTracker Instance
        {
            get
            {
                // The constructor is private, so this getter creates the only instance on first
                // access.
                if (_instance == null)
                {
                    _instance = new AchievementTracker();
                }

                return _instance;
            }
        }

        public Action<Achievement> OnAchieved;
        public Action<Achievement, float> OnProgress;

        private AchievementState _state = new();
        private string _achievementsPath;

        private Achievement[] _achievements;

        /// <summary>
        /// Set only once state has been parsed, or once a failed read has been replaced with empty
        /// state, and never cleared afterwards.
        /// </summary>
        private bool _stateLoaded;
        /// <summary>
        /// Non-null only while a file read is in flight or finished but not yet consumed by
        /// LoadState.
        /// </summary>
        private FileUtils.ILoadPromise _stateLoadPromise;
        private Task _saveTask = Task.CompletedTask;

        private AchievementTracker()
        {
            _achievementsPath = Application.persistentDataPath + "/ach.json";
        }

        public IEnumerator Init(Achievement[] achievements)
        {
            Debug.LogFormat("Achievement initialized with {0} achievements", achievements.Length);

            _achievements = achievements;

            // WaitUntil calls LoadState every frame, so the read is started, polled and applied
            // without any other caller.
            yield return new WaitUntil(LoadState);
        }

        public void CheckAchievements()
        {
            // Until state is loaded, each call advances the load by one step and skips the check,
            // so those evaluations are simply lost.
            if (!_stateLoaded)
            {
                LoadState();
                if (!_stateLoaded)
                {
                    return;
                }
            }

            bool changed = false;

            for (var i = 0; i < _achievements.Length; i++)
            {
                var ach = _achievements[i];
                var achState = _state.achievementStates.Find(x => x.AchievementId == ach.Id);
                // Skipping achieved entries means OnAchieved fires once per achievement and its
                // conditions are no longer evaluated.
                if (achState != null && achState.Achieved)
                {
                    continue;
                }

                if (achState == null)
                {
                    achState = new AchievementStatus
                    {
                        AchievementId = ach.Id,
                        Progress = 0,
                        Achieved = false,
                    };
                    _state.achievementStates.Add(achState);
                }

                // Progress is the product of the conditions' progress values, so two conditions at
                // 0.5 and 0.8 give 0.4. Unlocking needs every IsEarned call to return true, and an
                // achievement with no conditions unlocks on the first check.
                var earnedCond = true;
                var newProgress = 1.0f;
                for (var j = 0; j < ach.Conditions.Length; j++)
                {
                    earnedCond &= ach.Conditions[j].IsEarned();
                    newProgress *= ach.Conditions[j].Progress;
                }

                if (earnedCond)
                {
                    achState.Achieved = true;
                    achState.Progress = 1.0f;
                    changed = true;
                    OnAchieved?.Invoke(ach);
                }
                else if (newProgress > Mathf.Epsilon)
                {
                    // Progress at or below Epsilon is never stored, so a drop to zero keeps the
                    // previous value.
                    float prevProgress = 0;
                    prevProgress = achState.Progress;
                    achState.Progress = newProgress;
                    // A new entry going from 0 to 0.4 fires OnProgress, while repeated equal
                    // values do not.
                    var progressChanged = Mathf.Abs(newProgress - prevProgress) > Mathf.Epsilon;
                    changed |= progressChanged;
                    if (progressChanged)
                    {
                        OnProgress?.Invoke(ach, newProgress);
                    }
                }
            }

            if (changed)
            {
                SaveState(() => { });
            }
        }

        public void SaveState(Action done)
        {
            // done runs on the worker thread after the write, and any exception it throws is only
            // logged. If writing throws, the OnlyOnFaulted continuation still calls done.
            var stateStr = JsonUtility.ToJson(_state);
            var data = Encoding.UTF8.GetBytes(stateStr);
            _saveTask = _saveTask.ContinueWith(_ =>
                {
                    FileUtils.WriteFileData(_achievementsPath, data);
                    try
                    {
                        done?.Invoke();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }, TaskScheduler.Default)
                .ContinueWith(task => done?.Invoke(), TaskContinuationOptions.OnlyOnFaulted);
        }

        public bool LoadState()
        {
            if (_stateLoaded)
            {
                return true;
            }

            if (_stateLoadPromise != null)
            {
                if (!_stateLoadPromise.IsDone)
                {
                    return false;
                }

                if (_stateLoadPromise.IsSuccess)
                {
                    try
                    {
                        var stateJson = _stateLoadPromise.Data;
                        JsonUtility.FromJsonOverwrite(Encoding.UTF8.GetString(stateJson),
                            _state);
                        _stateLoaded = true;
                    }
                    catch (Exception e)
                    {
                        // _stateLoaded stays false here while the promise is cleared, so this call
                        // returns false and the next one starts a new read.
                        Debug.LogErrorFormat("Failed to process loaded achievement data: {0}", e.Message);
                        _state = new AchievementState();
                        FileUtils.RemoveFile(_achievementsPath);
                    }
                }
                else
                {
                    // A failed read, for example when no file exists, starts from empty state and
                    // counts as loaded.
                    _state = new AchievementState();
                    _stateLoaded = true;
                }

                _stateLoadPromise = null;

                return _stateLoaded;
            }
            else
            {
                _stateLoadPromise = FileUtils.LoadFileData(_achievementsPath);
                return false;
            }
        }
    }
}
