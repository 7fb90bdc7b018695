/*
 * Stand-in for LeanTween: tweens of a transform's position or scale, a RectTransform's anchored x,
 * a UI Graphic's colour or alpha, or a plain value, advanced each frame by a hidden runner object
 * made on first use. Each tween waits out its delay (in scaled or unscaled time), reads its start
 * value, eases from it to its end, may ping-pong, calls onUpdate with the value, and onComplete
 * at the end; cancel drops it without completing. LTSeq chains tweens, waits and calls in time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LTDescr
{
    static int _nextId;
    public readonly int uniqueId = ++_nextId;
    internal GameObject target;
    internal float time, delay, passed;
    internal bool started, cancelled, useUnscaled, backward;
    internal int loops;
    internal Func<Vector4> get, follow;
    internal Action<Vector4> set;
    internal Vector4 from, to;
    Func<float, float> _ease = t => t;
    Action _onComplete;
    Action<float> _onUpdate;

    public LTDescr setDelay(float delay) { this.delay = delay; return this; }
    public LTDescr setIgnoreTimeScale(bool useUnScaledTime) { useUnscaled = useUnScaledTime; return this; }
    public LTDescr setOnComplete(Action onComplete) { _onComplete = onComplete; return this; }
    public LTDescr setOnUpdate(Action<float> onUpdate) { _onUpdate = onUpdate; return this; }
    /// <summary>Plays there and back the given number of times; none or less than one is without end.</summary>
    public LTDescr setLoopPingPong(int loops = -1) { this.loops = loops > 0 ? loops * 2 - 1 : -1; return this; }
    public LTDescr setEaseInQuad() { _ease = t => t * t; return this; }
    public LTDescr setEaseInOutExpo()
    {
        _ease = t => t <= 0f ? 0f : t >= 1f ? 1f : t < 0.5f ? Mathf.Pow(2f, 20f * t - 10f) / 2f : 1f - Mathf.Pow(2f, 10f - 20f * t) / 2f;
        return this;
    }
    public LTDescr setEaseInOutBounce() { _ease = t => t < 0.5f ? (1f - OutBounce(1f - 2f * t)) / 2f : (1f + OutBounce(2f * t - 1f)) / 2f; return this; }
    static float OutBounce(float t)
    {
        const float n = 7.5625f, d = 2.75f;
        if (t < 1f / d) return n * t * t;
        if (t < 2f / d) return n * (t -= 1.5f / d) * t + 0.75f;
        if (t < 2.5f / d) return n * (t -= 2.25f / d) * t + 0.9375f;
        return n * (t -= 2.625f / d) * t + 0.984375f;
    }

    /// <summary>Starts the tween now if it waits, and applies its current value.</summary>
    public LTDescr updateNow() { if (!started) Begin(); Apply(); return this; }

    void Begin() { started = true; delay = 0f; if (get != null) from = get(); }

    void Apply()
    {
        if (follow != null) to = follow();
        float r = time > 0f ? Mathf.Clamp01(passed / time) : 1f, e = _ease(backward ? 1f - r : r);
        var value = from + (to - from) * e;
        set?.Invoke(value);
        _onUpdate?.Invoke(value.x);
    }

    /// <summary>Advances by dt; returns whether the tween has ended.</summary>
    internal bool Update(float dt)
    {
        if (!started)
        {
            if ((delay -= dt) > 0f) return false;
            dt = -delay;
            Begin();
        }
        passed += dt;
        bool end = passed >= time;
        if (end && loops != 0)
        {
            if (loops > 0) loops--;
            passed = time > 0f ? Mathf.Min(passed - time, time) : 0f;
            backward = !backward;
            end = false;
        }
        Apply();
        return end;
    }

    internal void Complete() => _onComplete?.Invoke();
}

public class LTSeq
{
    float _total;

    public LTSeq append(float delay) { _total += delay; return this; }
    public LTSeq append(LTDescr tween) { tween.setDelay(_total); _total += tween.time; return this; }
    public LTSeq append(Action callback) { LeanTween.Add(null, 0f, null, null, default).setDelay(_total).setOnComplete(callback); return this; }
    public LTSeq append(Action<object> callback, object obj) => append(() => callback(obj));
}

public class LeanTween
{
    static readonly List<LTDescr> _tweens = new List<LTDescr>();
    static LeanTweenRunner _runner;

    internal static LTDescr Add(GameObject target, float time, Func<Vector4> get, Action<Vector4> set, Vector4 to)
    {
        if (_runner == null)
        {
            var go = new GameObject("~LeanTween") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<LeanTweenRunner>();
        }
        var d = new LTDescr { target = target, time = time, get = get, set = set, to = to };
        _tweens.Add(d);
        return d;
    }

    internal static void Update()
    {
        foreach (var d in _tweens.ToArray())
        {
            if (d.cancelled) continue;
            if (!ReferenceEquals(d.target, null) && d.target == null) { _tweens.Remove(d); continue; }
            if (!d.Update(d.useUnscaled ? Time.unscaledDeltaTime : Time.deltaTime)) continue;
            _tweens.Remove(d);
            d.Complete();
        }
    }

    internal static void Clear() => _tweens.Clear();

    static Graphic[] Graphics(GameObject go) => go.GetComponentsInChildren<Graphic>();
    static Vector4 FirstColor(GameObject go) { var g = Graphics(go); return g.Length > 0 ? g[0].color : Color.clear; }

    public static LTSeq sequence(bool initSequence = true) => new LTSeq();

    public static LTDescr value(GameObject gameObject, float from, float to, float time)
        => Add(gameObject, time, () => new Vector4(from, 0f), null, new Vector4(to, 0f));
    public static LTDescr value(GameObject gameObject, Action<float> callOnUpdate, float from, float to, float time)
        => value(gameObject, from, to, time).setOnUpdate(callOnUpdate);

    public static LTDescr move(GameObject gameObject, Vector3 to, float time)
        => Add(gameObject, time, () => gameObject.transform.position, v => gameObject.transform.position = v, to);
    /// <summary>Moves towards the target transform, following it if it moves.</summary>
    public static LTDescr move(GameObject gameObject, Transform to, float time)
    {
        var d = Add(gameObject, time, () => gameObject.transform.position, v => gameObject.transform.position = v, to.position);
        d.follow = () => to.position;
        return d;
    }
    public static LTDescr moveX(RectTransform rectTrans, float to, float time)
        => Add(rectTrans.gameObject, time, () => new Vector4(rectTrans.anchoredPosition.x, 0f),
            v => rectTrans.anchoredPosition = new Vector2(v.x, rectTrans.anchoredPosition.y), new Vector4(to, 0f));

    public static LTDescr scale(GameObject gameObject, Vector3 to, float time)
        => Add(gameObject, time, () => gameObject.transform.localScale, v => gameObject.transform.localScale = v, to);
    public static LTDescr scaleX(GameObject gameObject, float to, float time)
        => Add(gameObject, time, () => new Vector4(gameObject.transform.localScale.x, 0f),
            v => { var s = gameObject.transform.localScale; s.x = v.x; gameObject.transform.localScale = s; }, new Vector4(to, 0f));

    /// <summary>Tweens the colour of the object's UI graphics and those of its children.</summary>
    public static LTDescr color(GameObject gameObject, Color to, float time)
        => Add(gameObject, time, () => FirstColor(gameObject), v => { foreach (var g in Graphics(gameObject)) g.color = v; }, to);
    /// <summary>Tweens the alpha of the object's UI graphics and those of its children.</summary>
    public static LTDescr alpha(GameObject gameObject, float to, float time)
        => Add(gameObject, time, () => new Vector4(FirstColor(gameObject).w, 0f),
            v => { foreach (var g in Graphics(gameObject)) { var c = g.color; c.a = v.x; g.color = c; } }, new Vector4(to, 0f));
    public static LTDescr alpha(RectTransform rectTrans, float to, float time) => alpha(rectTrans.gameObject, to, time);
    public static LTDescr alphaCanvas(CanvasGroup canvasGroup, float to, float time)
        => Add(canvasGroup.gameObject, time, () => new Vector4(canvasGroup.alpha, 0f), v => canvasGroup.alpha = v.x, new Vector4(to, 0f));

    public static void cancel(GameObject gameObject) => Cancel(d => d.target == gameObject);
    public static void cancel(GameObject gameObject, int uniqueId) => Cancel(d => d.target == gameObject && d.uniqueId == uniqueId);
    static void Cancel(Predicate<LTDescr> match)
    {
        foreach (var d in _tweens) if (!ReferenceEquals(d.target, null) && match(d)) d.cancelled = true;
        _tweens.RemoveAll(d => d.cancelled);
    }
}

/// <summary>The hidden object whose frames advance the tweens; its end (as at a reset) drops them.</summary>
class LeanTweenRunner : MonoBehaviour
{
    void Update() => LeanTween.Update();
    void OnDestroy() => LeanTween.Clear();
}
