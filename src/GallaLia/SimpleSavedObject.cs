/*
 * Generic saved object that stores its position, rotation, local scale and the data of every
 * ISavedComponent on its GameObject as one JSON string, and writes them back on Restore. The
 * bundle and prefab path come from serialized fields set per prefab, so SavedLevel can load any
 * prefab carrying this component. Unlike the door and the trigger volume, its ObjectState holds no
 * version number.
 */
using System.Collections.Generic;
using UnityEngine;
using GallaLia.Data;

namespace GallaLia
{
    public class SimpleSavedObject : MonoBehaviour, ISavedObject
    {
        public string ObjectBundle { get { return _prefabBundle; } }

        public string ObjectType { get { return _prefabPath; } }

        public string Name { get { return gameObject.name; } }

        [SerializeField] private string _prefabPath;
        /// <summary>
        /// An empty bundle makes SavedLevel fall back to loading from Resources and log an error.
        /// </summary>
        [SerializeField] private string _prefabBundle;

        [System.Serializable]
        public class ComponentState
        {
            public string T;
            public string D;
            public int V = -1;
        }

        [System.Serializable]
        public class ObjectState
        {
            public string Pos;
            public string Rot;
            public string Scale;
            public List<ComponentState> D;
        }

        public string Save()
        {
            ISavedComponent[] scripts = transform.GetComponents<ISavedComponent>();
            ObjectState state = new ObjectState()
            {
                Pos = SaveUtils.EncodeValue(transform.position),
                Rot = SaveUtils.EncodeValue(transform.rotation),
                Scale = SaveUtils.EncodeValue(transform.localScale),
                D = new List<ComponentState>(scripts.Length),
            };
            for (int i = 0; i < scripts.Length; ++i)
            {
                ISavedComponent script = scripts[i];
                // Each entry records the component's SaveVersion, its full type name for lookup on
                // restore, and its own Save output.
                ComponentState component = new ComponentState()
                {
                    V = script.SaveVersion,
                    T = script.GetType().FullName,
                    D = script.Save(),
                };
                state.D.Add(component);
            }
            return JsonUtility.ToJson(state);
        }

        public void Restore(string data)
        {
            ObjectState state = JsonUtility.FromJson<ObjectState>(data);
            Vector3 pos = default(Vector3);
            Quaternion rot = default(Quaternion);
            Vector3 scale = default(Vector3);
            SaveUtils.ParseValue(ref pos, state.Pos);
            SaveUtils.ParseValue(ref rot, state.Rot);
            SaveUtils.ParseValue(ref scale, state.Scale);
            transform.SetPositionAndRotation(pos, rot);
            transform.localScale = scale;

            foreach (ComponentState component in state.D)
            {
                // Each component is matched by its stored type name. A component missing from this
                // object is logged and skipped, and the remaining components are still restored.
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
        }

        public void PostRestore()
        {
            // Runs after every saved object has been restored, so components can rely on other
            // restored objects existing.
            var scripts = transform.GetComponents<ISavedComponent>();
            foreach (var script in scripts)
            {
                script.PostRestore();
            }
        }
    }
}
