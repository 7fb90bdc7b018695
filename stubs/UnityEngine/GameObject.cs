/*
 * Stand-in for the Unity engine's GameObject: components, hierarchy through its Transform,
 * active state with OnEnable/OnDisable through the hierarchy, tag, layer, scene, SendMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// A new object gets a Transform, or a RectTransform when that type is listed, registers with
    /// Engine and joins SceneManager.SceneForNewObjects. activeInHierarchy is false once the object
    /// is destroyed, and otherwise needs this object and every parent to be active. SetActive tells
    /// Engine only when that value flips, and AddComponent reports to Engine only on an active
    /// object, after RequireComponent types are added; the Silently variants skip these notices.
    /// Lookups skip destroyed components, and the static finders scan Engine.AllObjects for active
    /// objects only.
    /// </summary>
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;
        internal SceneManagement.Scene sceneRef;
        internal bool isAsset;

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, false) { }
        public GameObject(string name, params Type[] components) : this(name, false, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool inactive, bool rectTransform)
        {
            this.name = name;
            _activeSelf = !inactive;
            transform = rectTransform ? new RectTransform() : new Transform();
            transform.Attach(this);
            components.Add(transform);
            sceneRef = SceneManagement.SceneManager.SceneForNewObjects;
            Engine.Register(this);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActivationChanged(this, now);
        }
        internal void SetActiveSilently(bool value) => _activeSelf = value;
        internal void ActivateClone(bool active)
        {
            _activeSelf = active;
            if (activeInHierarchy) Engine.HierarchyActivationChanged(this, true);
        }

        internal void MoveToScene(SceneManagement.Scene s) => sceneRef = s;

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = AddComponentSilently(type);
            if (activeInHierarchy) Engine.ComponentAdded(c);
            return c;
        }
        internal Component AddComponentSilently(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform)) return transform;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && !r.IsAbstract && GetComponent(r) == null) AddComponentSilently(r);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && t.gameObject.activeInHierarchy) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour && !c.destroyed && Engine.SendMessageTo(c, methodName, value)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                // Only a leading "/" anchors the path at a root object; else it may begin at any object.
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var start in Engine.AllObjects().Where(g => (g.transform.parent == null || name[0] != '/') && g.activeInHierarchy && g.name == parts[0]))
                {
                    var found = parts.Length == 1 ? start : start.transform.Find(parts[1])?.gameObject;
                    if (found != null && found.activeInHierarchy) return found;
                }
                return null;
            }
            return Engine.AllObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// Any string is accepted here, and an unused tag gives an empty array; Unity throws a
        /// UnityException for a tag that is not defined in its tag list.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => Engine.AllObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
    }
}
