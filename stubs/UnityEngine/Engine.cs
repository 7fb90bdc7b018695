/*
 * Stand-in for the Unity engine's player loop: registers live objects, sends the lifecycle
 * messages by name (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable,
 * OnDestroy), runs coroutines and Invoke, and destroys objects at the end of the frame.
 * EngineHost is the small public entry for the host's part (the start program or a test).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static partial class Engine
    {
        public const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<Behaviour> _behaviours = new List<Behaviour>();
        static readonly HashSet<Component> _awoken = new HashSet<Component>(), _enabled = new HashSet<Component>(), _started = new HashSet<Component>();
        static readonly List<Object> _toDestroy = new List<Object>();
        static readonly List<(Object obj, float at)> _delayedDestroy = new List<(Object, float)>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<Invocation> _invokes = new List<Invocation>();
        static readonly List<AsyncOperation> _operations = new List<AsyncOperation>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        internal static int assetDepth, suspendDepth;
        static readonly List<GameObject> _pendingWake = new List<GameObject>();
        internal static bool inFixedUpdate;

        class Invocation { public MonoBehaviour target; public string method; public float at; }

        public static bool IsSerializable(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0;

        /// <summary>Whether the engine serializes a field: all the state of its own components; of a script, the
        /// public or [SerializeField] fields, not static, readonly or [NonSerialized], of a type it serializes.</summary>
        public static bool IsSerialized(FieldInfo f)
        {
            if (f.DeclaringType.Assembly == typeof(Engine).Assembly) return f.IsPublic || !f.IsDefined(typeof(NonSerializedAttribute));
            return !f.IsStatic && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                && !f.IsDefined(typeof(NonSerializedAttribute)) && IsSerializedType(f.FieldType);
        }
        static bool IsSerializedType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializedType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializedType(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || IsSerializable(t) && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        }

        /// <summary>The scene and prefab reader never leaves a script's serialized string, array, list or serializable class null.</summary>
        public static void FillSerialized(object target, int depth = 0)
        {
            for (var type = target.GetType(); type != null && type.Assembly != typeof(Engine).Assembly; type = type.BaseType)
                foreach (var f in type.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (!IsSerialized(f) || ft.IsValueType || typeof(Object).IsAssignableFrom(ft)) continue;
                    var value = f.GetValue(target);
                    if (value == null)
                    {
                        if (ft.IsAbstract || !ft.IsArray && ft != typeof(string) && ft.GetConstructor(Type.EmptyTypes) == null) continue;
                        f.SetValue(target, value = ft == typeof(string) ? "" : ft.IsArray ? Array.CreateInstance(ft.GetElementType(), 0) : Activator.CreateInstance(ft));
                    }
                    // Recursion stops at depth 7, short of the ten levels Unity's serializer goes.
                    if (depth < 7 && !(value is string) && !(value is System.Collections.IEnumerable)) FillSerialized(value, depth + 1);
                }
        }

        public static void Register(GameObject go)
        {
            if (assetDepth > 0) { go.isAsset = true; return; }
            _objects.Add(go);
            if (suspendDepth > 0) _pendingWake.Add(go);
        }
        public static IEnumerable<GameObject> AllObjects() => _objects.Where(g => !g.destroyed).ToArray();

        public static MethodInfo FindMethod(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return _methods[(type, name)] = m;
        }

        /// <summary>Calls a message by name; returns whether the object has it.</summary>
        public static bool SendMessageTo(Object target, string name, object arg = null)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            try
            {
                var ps = m.GetParameters();
                var result = m.Invoke(target, ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
                if (result is IEnumerator routine && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        static bool IsLive(Component c) => !c.gameObject.isAsset && suspendDepth == 0;

        public static void ComponentAdded(Component c)
        {
            if (!IsLive(c)) return;
            if (c is Behaviour b) _behaviours.Add(b);
            Wake(c);
        }
        static void Wake(Component c)
        {
            if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            if (c is Behaviour b && !_behaviours.Contains(b)) _behaviours.Add(b);
            if (_awoken.Add(c)) SendMessageTo(c, "Awake");
            if (c is Behaviour be && be.enabled && !c.destroyed && c.gameObject.activeInHierarchy && _enabled.Add(c)) SendMessageTo(c, "OnEnable");
        }
        static void Sleep(Component c)
        {
            if (_enabled.Remove(c)) SendMessageTo(c, "OnDisable");
            if (c is MonoBehaviour mb) StopCoroutines(mb);
        }

        public static void HierarchyActivationChanged(GameObject go, bool active)
        {
            if (go.isAsset || suspendDepth > 0) return;
            foreach (var c in go.components.ToArray())
            {
                if (active && go.activeInHierarchy) Wake(c);
                else if (!active) Sleep(c);
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf) HierarchyActivationChanged(child.gameObject, active);
        }

        public static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (b.gameObject.isAsset || suspendDepth > 0) return;
            if (enabled) Wake(b);
            else if (_enabled.Remove(b)) SendMessageTo(b, "OnDisable");
        }

        /// <summary>Runs a build with the lifecycle held back, then wakes what it made, as a scene load does.</summary>
        public static void Build(Action build)
        {
            suspendDepth++;
            try { build(); }
            finally { suspendDepth--; }
            if (suspendDepth > 0) return;
            var made = _pendingWake.ToArray();
            _pendingWake.Clear();
            foreach (var go in made)
                foreach (var c in go.components) FillSerialized(c);
            foreach (var go in made)
                foreach (var c in go.components.ToArray())
                {
                    if (c is Behaviour b && !_behaviours.Contains(b)) _behaviours.Add(b);
                    Wake(c);
                }
        }

        public static void MarkForDestroy(Object obj) { if (!_toDestroy.Contains(obj)) _toDestroy.Add(obj); }
        public static void DestroyLater(Object obj, float at) => _delayedDestroy.Add((obj, at));

        public static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var c in go.GetComponentsInChildren<Component>(true)) Sleep(c);
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.destroyed = go.transform.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                _objects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                if (c.gameObject.activeInHierarchy) Sleep(c);
                bool awake = _awoken.Remove(c);
                if (c is MonoBehaviour mb) { StopCoroutines(mb); CancelInvokes(mb); }
                if (awake) SendMessageTo(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                if (c is Behaviour b) _behaviours.Remove(b);
                _started.Remove(c);
            }
            else
            {
                SendMessageTo(obj, "OnDestroy");
                obj.destroyed = true;
            }
        }

        public static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            co.Advance();
            if (!co.done) _coroutines.Add(co);
            return co;
        }
        public static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in _coroutines.Where(c => c.owner == (object)owner && c.Root == routine).ToArray()) co.Stop();
        }
        public static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in _coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToArray()) co.Stop();
        }

        public static void AddInvoke(MonoBehaviour target, string method, float delay)
            => _invokes.Add(new Invocation { target = target, method = method, at = Time.time + delay });
        public static void CancelInvokes(MonoBehaviour target) => _invokes.RemoveAll(i => ReferenceEquals(i.target, target));

        public static void AddOperation(AsyncOperation op) => _operations.Add(op);

        static void CallAll(string message, Func<Behaviour, bool> filter = null)
        {
            foreach (var b in _behaviours.ToArray())
            {
                if (b.destroyed || !b.isActiveAndEnabled || !_started.Contains(b)) continue;
                if (filter != null && !filter(b)) continue;
                SendMessageTo(b, message);
            }
        }

        static void RunStarts()
        {
            foreach (var b in _behaviours.ToArray())
                if (!b.destroyed && b.isActiveAndEnabled && _awoken.Contains(b) && _started.Add(b))
                    SendMessageTo(b, "Start");
        }

        static void RunCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.done) continue;
                if (ready(co)) co.Advance();
            }
            _coroutines.RemoveAll(c => c.done);
        }

        public static void Step(float dt)
        {
            Time.Advance(dt);
            foreach (var op in _operations.ToArray()) if (op.TryComplete()) _operations.Remove(op);
            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                inFixedUpdate = true;
                CallAll("FixedUpdate");
                Physics2D.Simulate(Time.fixedDeltaTime);
                RunCoroutines(c => c.Waiting is WaitForFixedUpdate);
                inFixedUpdate = false;
            }
            CallAll("Update");
            foreach (var inv in _invokes.ToArray())
            {
                if (inv.at > Time.time || !_invokes.Contains(inv)) continue;
                _invokes.Remove(inv);
                if (!inv.target.destroyed) SendMessageTo(inv.target, inv.method);
            }
            // A coroutine that yields null, or a wait that has already elapsed, earlier in this
            // same frame (from Start, FixedUpdate or Update) is resumed here in that frame; Unity
            // resumes yield null only after the next frame's Update calls.
            RunCoroutines(c => !(c.Waiting is WaitForEndOfFrame) && !(c.Waiting is WaitForFixedUpdate) && c.IsReady());
            CallAll("LateUpdate");
            RunCoroutines(c => c.Waiting is WaitForEndOfFrame);
            foreach (var d in _delayedDestroy.Where(d => d.at <= Time.time).ToArray()) { _delayedDestroy.Remove(d); MarkForDestroy(d.obj); }
            while (_toDestroy.Count > 0)
            {
                var batch = _toDestroy.ToArray();
                _toDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        public static void Reset()
        {
            foreach (var go in _objects.Where(g => g.transform.parent == null).ToArray()) DestroyNow(go);
            _objects.Clear(); _behaviours.Clear(); _awoken.Clear(); _enabled.Clear(); _started.Clear();
            _toDestroy.Clear(); _delayedDestroy.Clear(); _coroutines.Clear(); _invokes.Clear(); _operations.Clear();
            _pendingWake.Clear(); assetDepth = suspendDepth = 0;
            Time.Reset();
            SceneManagement.SceneManager.Reset();
            Application.Reset();
            Physics2D.Reset();
        }
    }

    /// <summary>The host's part of the engine: load hooks, scenes, frames and data paths.</summary>
    public static partial class EngineHost
    {
        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] hooks of the given assemblies, BeforeSceneLoad first.</summary>
        public static void RunLoadHooks(params Assembly[] assemblies)
        {
            var hooks = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(h => h.attr != null)
                .OrderBy(h => h.attr.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1);
            // Every hook runs here at once, AfterSceneLoad ones included, before any scene is
            // loaded; in Unity, AfterSceneLoad hooks run only after the first scene has loaded and
            // woken.
            foreach (var (m, _) in hooks) m.Invoke(null, null);
        }

        public static void LoadScene(string name) => SceneManagement.SceneManager.LoadScene(name, SceneManagement.LoadSceneMode.Single);

        /// <summary>Runs one frame whose unscaled length is dt seconds.</summary>
        public static void Step(float dt) => Engine.Step(dt);

        /// <summary>Runs frames of dt seconds, a millisecond apart so that file work on other threads can end, until the condition holds or maxFrames pass; returns whether it held.</summary>
        public static bool StepUntil(Func<bool> condition, int maxFrames = 600, float dt = 1f / 60f)
        {
            for (int i = 0; i < maxFrames && !condition(); i++)
            {
                Engine.Step(dt);
                System.Threading.Thread.Sleep(1);
            }
            return condition();
        }

        public static void SetDataPaths(string persistentDataPath, string streamingAssetsPath)
        {
            Application.persistentDataPath = persistentDataPath;
            Application.streamingAssetsPath = streamingAssetsPath;
        }

        /// <summary>Builds objects as a scene or prefab file would hold them: Awake and OnEnable wait until the build returns.</summary>
        public static void Build(Action build) => Engine.Build(build);

        /// <summary>Builds a prefab: objects made inside are assets that never wake; Instantiate makes live copies.</summary>
        public static GameObject Prefab(string name, Action<GameObject> build = null)
        {
            Engine.assetDepth++;
            try
            {
                var go = new GameObject(name);
                build?.Invoke(go);
                foreach (var c in go.GetComponentsInChildren<Component>(true)) Engine.FillSerialized(c);
                return go;
            }
            finally { Engine.assetDepth--; }
        }

        /// <summary>Destroys every object and resets time, scenes and the registry, as a fresh start of the player.</summary>
        public static void Reset()
        {
            Engine.Reset();
            AssetRegistry.Clear();
        }
    }
}
