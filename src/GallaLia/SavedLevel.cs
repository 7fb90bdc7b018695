/*
 * Captures the level's saveable world objects as a list of prefab references, each with its own
 * serialized data, and rebuilds them from that list. SaveData records the current level name. It
 * then asks each direct child of the world object container that carries an ISavedObject with a
 * non-empty ObjectType to serialize itself. RestoreSaveData is a coroutine that runs three
 * time-sliced phases in order: destroy the existing saveable children, instantiate the saved
 * prefabs and feed each its data, then call PostRestore once every object exists. The whole
 * instance round-trips through JsonUtility with ToJSON and FromJSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using GallaLia.Core;

namespace GallaLia
{
    [Serializable]
    public class SavedLevel
    {
        #region Fields

        /// <summary>
        /// Prefix used for Resources lookups when a saved object has no bundle.
        /// </summary>
        public readonly string PrefabPath = "World Objects/";

        public string LevelName;

        /// <summary>
        /// Holds one entry per saved object, in container child order. RestoreObjects instantiates
        /// them in that same order.
        /// </summary>
        public List<ObjectState> Objects = new List<ObjectState>();

        #endregion

        #region Saving

        [Serializable]
        public class ObjectState
        {
            public string ObjectBundle; // "ship"
            public string ObjectType; // "ShipPart_Engine_01"
            public string ObjectName; // "Player"
            /// <summary>
            /// Holds the opaque string from ISavedObject.Save, which is passed back unchanged to
            /// Restore.
            /// </summary>
            public string SerializedData;
        }

        [Serializable]
        public class PlayerState
        {
            public string Name;
            public Vector3 Position;
            public Quaternion Rotation;
            public string SerializedData;
        }

        public void SaveData()
        {
            LevelName = SceneManager.instance.CurrentLevel;

            // Appends to Objects without clearing it, so calling SaveData twice on one instance
            // records every object twice.
            InitObjectData();
        }

        #endregion

        #region Restoring        

        private void InitObjectData()
        {
            Transform worldObjectContainer = GameplayManager.instance.WorldObjectContainer;
            // Only direct children are visited, and only the first ISavedObject that GetComponent
            // returns on each one. Nested saveable objects are not recorded as separate entries.
            for (int i = 0; i < worldObjectContainer.childCount; ++i)
            {
                Transform parentFob = worldObjectContainer.GetChild(i);
                ISavedObject parentObject = parentFob.GetComponent<ISavedObject>();
                if (parentObject != null && string.IsNullOrEmpty(parentObject.ObjectType) == false)
                {
                    ObjectState state = ConstructObjectState(parentObject);
                    if (state != null)
                    {
                        Objects.Add(state);
                    }
                }
            }
        }

        #endregion

        #region Restore Helpers

        /// <summary>
        /// Returns null for a null or empty ObjectType; InitObjectData has already filtered those
        /// out.
        /// </summary>
        private ObjectState ConstructObjectState(ISavedObject parentObject)
        {
            ObjectState state = null;
            if (!string.IsNullOrEmpty(parentObject.ObjectType))
            {
                state = new ObjectState()
                {
                    ObjectBundle = parentObject.ObjectBundle,
                    ObjectType = parentObject.ObjectType,
                    ObjectName = parentObject.Name,
                    SerializedData = parentObject.Save(),
                };
            }
            return state;
        }

        /// <summary>
        /// Loads only when the bundle is empty. It first tries "World Objects/" plus the type, then
        /// the type alone. For objectType "Crate" that means "World Objects/Crate", then "Crate".
        /// When a bundle is set, it returns null without loading anything.
        /// </summary>
        private GameObject LookupObjectType(string objectBundle, string objectType, string objectName)
        {
            string prefabPath = PrefabPath + objectType;
            GameObject prefab = null;
            if (string.IsNullOrEmpty(objectBundle))
            {
                Debug.LogErrorFormat("Missing Object bundle for resource {0} name {1}", objectType, objectName);
                prefab = Resources.Load<GameObject>(prefabPath);
                if (prefab == null)
                {
                    prefab = Resources.Load<GameObject>(objectType);
                }
                if (prefab == null)
                {
                    Debug.LogErrorFormat("{0} Failed to load prefab at path {1}", objectName, prefabPath);
                }
            }
            return prefab;
        }

        /// <summary>
        /// 0.033 seconds is about one frame at 30 frames per second. Each phase yields a frame once
        /// its current slice runs longer than this.
        /// </summary>
        const float MAX_ITERATION_SECONDS = 0.033f;

        /// <summary>
        /// Clears active objects from the object container
        /// </summary>
        private IEnumerable ClearObjectsToBeReplaced()
        {
            float iterationStart = Time.realtimeSinceStartup;

            Transform objectContainer = GameplayManager.instance.WorldObjectContainer;
            int objectIdx = 0;
            while (objectIdx < objectContainer.childCount)
            {
                Transform child = objectContainer.GetChild(objectIdx);
                // Uses GetComponents rather than GetComponent, so a child is cleared if any one of
                // its ISavedObject components has a type. The break stops the loop after the first
                // match, since the whole object is already queued for destruction.
                ISavedObject[] scriptComponents = child.gameObject.GetComponents<ISavedObject>();
                if (scriptComponents.Length > 0)
                {
                    foreach (ISavedObject script in scriptComponents)
                    {
                        if (string.IsNullOrEmpty(script.ObjectType) == false)
                        {
                            // Destroy only takes effect at the end of the frame.
                            GameObject.Destroy(child.gameObject);
                            break;
                        }
                    }
                }

                // Elapsed time is checked after every child. For example, a slice that started at
                // 5.000 s and reaches 5.040 s yields, and the next slice starts timing afresh.
                if ((Time.realtimeSinceStartup - iterationStart) > MAX_ITERATION_SECONDS)
                {
                    yield return null;
                    iterationStart = Time.realtimeSinceStartup;
                }

                ++objectIdx;
            }
        }

        /// <summary>
        /// Spawns prefab save slates
        /// </summary>
        private IEnumerable RestoreObjects()
        {
            float lastIterationStart = Time.realtimeSinceStartup;

            Transform objectContainer = GameplayManager.instance.WorldObjectContainer;
            int objectIdx = 0;
            while (objectIdx < Objects.Count)
            {
                ObjectState state = Objects[objectIdx];
                string prefabPath = PrefabPath + state.ObjectType;

                GameObject prefab = null;
                // An empty bundle falls back to Resources, using the same two paths as
                // LookupObjectType, and logs an error even when the load succeeds.
                if (string.IsNullOrEmpty(state.ObjectBundle))
                {
                    Debug.LogErrorFormat("Missing Object bundle for resource {0} name {1}", state.ObjectType, state.ObjectName);
                    prefab = Resources.Load<GameObject>(prefabPath);
                    if (prefab == null)
                    {
                        prefab = Resources.Load<GameObject>(state.ObjectType);
                    }
                    if (prefab == null)
                    {
                        Debug.LogErrorFormat("{0} Failed to load prefab at path {1}", state.ObjectName, prefabPath);
                    }
                } else
                {
                    string assetPath;
                    // For the "scripting" bundle the path omits WORLD_OBJECT_ROOT; every other
                    // bundle includes it. For example, type "T" in "world-objects" gives
                    // PREFAB_ASSET_ROOT + WORLD_OBJECT_ROOT + "T.prefab".
                    if (state.ObjectBundle != "scripting")
                    {
                        assetPath = AssetBundleManager.PREFAB_ASSET_ROOT + AssetBundleManager.WORLD_OBJECT_ROOT + state.ObjectType + ".prefab";
                    }
                    else
                    {
                        assetPath = AssetBundleManager.PREFAB_ASSET_ROOT + state.ObjectType + ".prefab";
                    }
                    var loader = new AssetBundleManager.PrefabAssetLoader(state.ObjectBundle, assetPath);
                    if (!loader.IsReady)
                    {
                        // Yields the loader itself. RestoreSaveData forwards it as its Current, so
                        // the coroutine runner can wait on it before asset is read.
                        yield return loader;
                    }

                    prefab = loader.asset;
                    if (prefab == null)
                    {
                        Debug.LogFormat("Failed to load saved object prefab {0} in bundle {1} at path {2}", state.ObjectType, state.ObjectBundle, assetPath);
                    }
                }

                // An entry whose prefab failed to load is skipped, so that object does not
                // reappear in the scene.
                if (prefab != null)
                {
                    GameObject fob = GameObject.Instantiate(prefab, objectContainer);
                    fob.name = state.ObjectName;

                    ISavedObject savedObject = fob.GetComponent<ISavedObject>();
                    savedObject.Restore(state.SerializedData);
                    // The name is set both before and after Restore, so the saved name holds even
                    // if Restore changed it.
                    fob.name = state.ObjectName;

                    // Yield mid-way through the restore process to avoid chugging the main frame on ancient PCs
                    if ((Time.realtimeSinceStartup - lastIterationStart) > MAX_ITERATION_SECONDS)
                    {
                        // This time check runs only after an object was instantiated; skipped
                        // entries never yield.
                        yield return null;
                        lastIterationStart = Time.realtimeSinceStartup;
                    }
                }

                ++objectIdx;
            }
        }

        /// <summary>
        /// Called in the post restore process for objects
        /// </summary>
        private IEnumerable PostRestoreObjects()
        {
            float iterationStart = Time.realtimeSinceStartup;

            Transform objectContainer = GameplayManager.instance.WorldObjectContainer;
            // GetComponentsInChildren without includeInactive skips inactive objects, which is why
            // RestoreSaveData activates the container before this phase. It also searches every
            // depth and the container itself, not only direct children.
            ISavedObject[] restoredObjects = objectContainer.GetComponentsInChildren<ISavedObject>();
            int objectIdx = 0;
            while (objectIdx < restoredObjects.Length)
            {
                ISavedObject subject = restoredObjects[objectIdx];

                // PostRestore of one object may destroy other game objects (e.g. storage containers),
                // so objects gathered earlier can already be gone here.
                MonoBehaviour behavior = subject as MonoBehaviour;
                // Unity's overloaded equality reports a destroyed object as null. This check
                // therefore catches an object destroyed by an earlier PostRestore, even though the
                // array still holds a reference to it.
                if (behavior == null)
                {
                    Debug.LogFormat("Restore: object at [idx={0}] was destroyed - probably during another object's restore.", objectIdx);
                } else
                {
                    if ((string.IsNullOrEmpty(subject.ObjectType) == false) && (behavior != null))
                    {
                        subject.PostRestore();
                    }
                    if ((Time.realtimeSinceStartup - iterationStart) > MAX_ITERATION_SECONDS)
                    {
                        yield return null;
                        iterationStart = Time.realtimeSinceStartup;
                    }
                }

                ++objectIdx;
            }
        }

        /// <summary>
        /// Called to restore saved data
        /// </summary>
        public IEnumerator RestoreSaveData()
        {
            IEnumerator restoreRoutine;
            // The phase methods return lazy IEnumerables, so none of their code runs until
            // MoveNext. Each inner yield is passed through, so the caller's coroutine sees it.
            restoreRoutine = ClearObjectsToBeReplaced().GetEnumerator();
            while (restoreRoutine.MoveNext())
            {
                yield return restoreRoutine.Current;
            }

            // The extra frame after clearing lets the pending Destroy calls complete before new
            // objects are instantiated under the same container.
            yield return null;

            restoreRoutine = RestoreObjects().GetEnumerator();
            while (restoreRoutine.MoveNext())
            {
                yield return restoreRoutine.Current;
            }

            yield return null;
            // The container must be active before PostRestoreObjects gathers components, or the
            // inactive objects would be missed.
            if (!GameplayManager.instance.WorldObjectContainer.gameObject.activeSelf)
            {
                GameplayManager.instance.WorldObjectContainer.gameObject.SetActive(true);
            }

            restoreRoutine = PostRestoreObjects().GetEnumerator();
            while (restoreRoutine.MoveNext())
            {
                yield return restoreRoutine.Current;
            }

            yield return PostRestoreObjects();
            yield break;
        }

        #endregion

        #region Utilities

        public string ToJSON()
        {
            return JsonUtility.ToJson(this);
        }

        public void FromJSON(string data)
        {
            // FromJsonOverwrite writes into this existing instance rather than creating a new one,
            // so fields missing from data keep their current values.
            JsonUtility.FromJsonOverwrite(data, this);
        }

        #endregion
    }
}
