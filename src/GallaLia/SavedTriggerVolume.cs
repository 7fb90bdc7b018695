/*
 * Saves and restores a trigger volume: its position, rotation, local scale, every ISavedComponent
 * on it, and the settings of its 2D box, circle and capsule colliders. Because its bundle is
 * "scripting", SavedLevel loads its prefab from the asset root without the world-object folder. On
 * restore, each existing collider of a saved kind gets the saved shape or is disabled. A kind that
 * was saved enabled but is absent from the prefab is added as a trigger. PostRestore is forwarded
 * to the saved components.
 */
using System.Collections.Generic;
using UnityEngine;

using GallaLia.Data;

namespace GallaLia
{
    public class SavedTriggerVolume : MonoBehaviour, ISavedObject
    {
        public string ObjectBundle { get { return "scripting"; } }

        public string ObjectType { get { return _prefabPath; } }

        public string Name { get { return gameObject.name; } }

        [SerializeField] private string _prefabPath;

        [System.Serializable]
        public class ComponentState
        {
            public string T;
            public string D;
            public int V = -1;
        }

        [System.Serializable]
        public class BoxColliderState
        {
            public bool Enabled;
            public Vector2 Offset;
            public Vector2 Size;
        }

        [System.Serializable]
        public class CircleColliderState
        {
            public bool Enabled;
            public Vector2 Offset;
            public float Radius;
        }

        [System.Serializable]
        public class CapsuleColliderState
        {
            public bool Enabled;
            public Vector2 Offset;
            public Vector2 Size;
            public CapsuleDirection2D Direction;
        }

        [System.Serializable]
        public class ObjectState
        {
            public string Pos;
            public string Rot;
            public string Scale;
            public List<ComponentState> D;

            /// <summary>
            /// Each supported collider kind has its own slot. Enabled false means either that the
            /// collider was disabled or that there was none when saved.
            /// </summary>
            public BoxColliderState Box;
            public CircleColliderState Cir;
            public CapsuleColliderState Caps;
            public int V = -1;
        }

        public const int SaveComponentVersion = 1;

        public string Save()
        {
            ISavedComponent[] scripts = transform.GetComponents<ISavedComponent>();
            ObjectState state = new ObjectState()
            {
                V = SaveComponentVersion,
                Pos = SaveUtils.EncodeValue(transform.position),
                Rot = SaveUtils.EncodeValue(transform.rotation),
                Scale = SaveUtils.EncodeValue(transform.localScale),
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

            // Collider settings are stored per supported 2D collider type rather than generically.
            BoxCollider2D box2d = GetComponent<BoxCollider2D>();
            // A missing box is saved with Enabled false and a default offset and size, so Restore
            // treats it the same as a disabled box.
            if (box2d != null)
            {
                // GetComponent returns only the first collider of a type, so only that collider's
                // values are saved.
                state.Box = new BoxColliderState() { Enabled = box2d.enabled, Offset = box2d.offset, Size = box2d.size, };
            } else
            {
                state.Box = new BoxColliderState() { Enabled = false };
            }

            CircleCollider2D cir2d = GetComponent<CircleCollider2D>();
            if (cir2d != null)
            {
                state.Cir = new CircleColliderState() { Enabled = cir2d.enabled, Offset = cir2d.offset, Radius = cir2d.radius, };
            } else
            {
                state.Cir = new CircleColliderState() { Enabled = false };
            }

            CapsuleCollider2D caps2d = GetComponent<CapsuleCollider2D>();
            if (caps2d != null)
            {
                state.Caps = new CapsuleColliderState() { Enabled = caps2d.enabled, Offset = caps2d.offset, Direction = caps2d.direction, Size = caps2d.size };
            } else
            {
                state.Caps = new CapsuleColliderState() { Enabled = false };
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
            // Position and rotation are applied in world space, and scale as local scale.
            transform.SetPositionAndRotation(pos, rot);
            transform.localScale = scale;

            foreach (ComponentState component in state.D)
            {
                // Each component is matched by its stored type name; a missing one is logged and
                // skipped.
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

            // We need to restore the Box, Circle, and Capsule collider states.
            var hasBox = false;
            var hasCircle = false;
            var hasCapsule = false;
            // Every Collider2D on the object is visited, so multiple colliders of one kind all
            // receive the values from that kind's single slot.
            var fobColliders = GetComponents<Collider2D>();
            for (int i=0; i< fobColliders.Length; ++i)
            {
                if (fobColliders[i] is BoxCollider2D)
                {
                    hasBox = true;
                    // When the box was saved enabled, its offset and size overwrite the prefab's
                    // values. Its enabled flag and isTrigger stay as the prefab set them.
                    if (state.Box != null && state.Box.Enabled)
                    {
                        BoxCollider2D target = fobColliders[i] as BoxCollider2D;
                        target.offset = state.Box.Offset;
                        target.size = state.Box.Size;
                    } else
                    {
                        // When the box was saved disabled or absent, the existing collider is
                        // turned off rather than removed.
                        fobColliders[i].enabled = false;
                    }
                }
                else if (fobColliders[i] is CircleCollider2D)
                {
                    hasCircle = true;
                    if (state.Cir != null && state.Cir.Enabled)
                    {
                        CircleCollider2D target = fobColliders[i] as CircleCollider2D;
                        target.offset = state.Cir.Offset;
                        target.radius = state.Cir.Radius;
                    }
                    else
                    {
                        fobColliders[i].enabled = false;
                    }
                }
                else if (fobColliders[i] is CapsuleCollider2D)
                {
                    hasCapsule = true;
                    if (state.Caps != null && state.Caps.Enabled)
                    {
                        CapsuleCollider2D target = fobColliders[i] as CapsuleCollider2D;
                        target.offset = state.Caps.Offset;
                        target.size = state.Caps.Size;
                        target.direction = state.Caps.Direction;
                    }
                    else
                    {
                        fobColliders[i].enabled = false;
                    }
                }
            }
            // hasBox is false when the prefab has no box collider. For example, a box saved
            // enabled with offset (0,1) and size (2,2) on a prefab without one gets a new
            // BoxCollider2D with those values, made a trigger.
            if (!hasBox && state.Box != null && state.Box.Enabled)
            {
                BoxCollider2D target = base.gameObject.AddComponent<BoxCollider2D>();
                target.offset = state.Box.Offset;
                target.size = state.Box.Size;
                // isTrigger is set only on added colliders; existing colliders keep their prefab
                // setting.
                target.isTrigger = true;
            }
            if (!hasCircle && state.Cir != null && state.Cir.Enabled)
            {
                CircleCollider2D target = base.gameObject.AddComponent<CircleCollider2D>();
                target.offset = state.Cir.Offset;
                target.radius = state.Cir.Radius;
                target.isTrigger = true;
            }
            if (!hasCapsule && state.Caps != null && state.Caps.Enabled)
            {
                CapsuleCollider2D target = base.gameObject.AddComponent<CapsuleCollider2D>();
                target.offset = state.Caps.Offset;
                target.size = state.Caps.Size;
                target.direction = state.Caps.Direction;
                target.isTrigger = true;
            }
        }

        public void PostRestore()
        {
            // Forwards PostRestore to every ISavedComponent on this GameObject.
            var scripts = transform.GetComponents<ISavedComponent>();
            foreach (var script in scripts)
            {
                script.PostRestore();
            }
        }
    }
}
