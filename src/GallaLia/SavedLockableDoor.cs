/*
 * Saves and restores a door: its world position and rotation, every ISavedComponent on the door
 * itself, and the data of the separately referenced lock, all packed into one JSON string. Restore
 * applies the transform first, then the components, then the lock, and PostRestore follows the
 * same order. The bundle is fixed to "world-objects", so SavedLevel loads the prefab from that
 * bundle's world-object path.
 */
using UnityEngine;
using System.Collections.Generic;

using GallaLia.Data;

namespace GallaLia
{
    public class SavedLockableDoor : MonoBehaviour, ISavedObject
    {
        public string ObjectBundle { get { return "world-objects"; } }

        public string ObjectType { get { return _prefabPath; } }

        public string Name { get { return gameObject.name; } }

        [SerializeField] public LockBehavior _lock;
        [SerializeField] private string _prefabPath;

        /// <summary>
        /// Describes one saved component: T is the runtime type's full name used to find it again,
        /// D is its Save output, and V is its SaveVersion. The default -1 marks a value that was
        /// never set.
        /// </summary>
        [System.Serializable]
        public class ComponentState
        {
            public string T;
            public string D;
            public int V = -1;
        }

        [System.Serializable]
        public class DoorState
        {
            public string Pos;
            public string Rot;
            public List<ComponentState> D;

            public string LockData;
            public int V = -1;
        }

        public const int SaveStateVersion = 1;

        public string Save()
        {
            // Only components on this GameObject are included; components on children are not
            // saved.
            ISavedComponent[] scripts = transform.GetComponents<ISavedComponent>();
            DoorState state = new DoorState()
            {
                V = SaveStateVersion,
                Pos = SaveUtils.EncodeValue(transform.position),
                Rot = SaveUtils.EncodeValue(transform.rotation),
                D = new List<ComponentState>(scripts.Length),
            };
            for (int i = 0; i < scripts.Length; ++i)
            {
                ISavedComponent script = scripts[i];
                ComponentState component = new ComponentState()
                {
                    V = script.SaveVersion,
                    T = script.GetType().FullName,
                    D = script.Save(),
                };
                state.D.Add(component);
            }
            // The lock is saved through its own ISavedComponent and kept outside D, so it can live
            // on another object.
            if (_lock != null)
            {
                ISavedComponent lockScript = _lock.GetComponent<ISavedComponent>();
                state.LockData = lockScript.Save();
            }

            return JsonUtility.ToJson(state);
        }

        public void Restore(string data)
        {
            DoorState state = JsonUtility.FromJson<DoorState>(data);
            Vector3 pos = default(Vector3);
            Quaternion rot = default(Quaternion);
            SaveUtils.ParseValue(ref pos, state.Pos);
            SaveUtils.ParseValue(ref rot, state.Rot);
            transform.SetPositionAndRotation(pos, rot);

            foreach (ComponentState component in state.D)
            {
                // Each component is matched by its stored type name. A component missing from the
                // door is logged and skipped, and the rest of the restore continues.
                Component script = transform.GetComponent(component.T);
                if (script == null)
                {
                    Debug.LogErrorFormat("Missing component {0} on {1} of type {2}", ObjectType, this.name, component.T);
                    continue;
                }

                ISavedComponent restoreRequest = script as ISavedComponent;
                if (restoreRequest != null)
                {
                    restoreRequest.Restore(component.V, component.D);
                }
            }

            if (_lock != null)
            {
                _lock.Restore(state.V, state.LockData);
            }
        }

        public void PostRestore()
        {
            var scripts = transform.GetComponents<ISavedComponent>();
            foreach (var script in scripts)
            {
                script.PostRestore();
            }

            if (_lock != null)
            {
                _lock.PostRestore();
            }
        }
    }
}
