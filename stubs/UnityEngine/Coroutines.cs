/*
 * Stand-in for the Unity engine's coroutine types: Coroutine, the yield instructions and
 * AsyncOperation. The engine loop (Engine.cs) advances them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool done;
        internal object Waiting;
        float _resumeAt;
        internal IEnumerator Root { get; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Root = routine; _stack.Push(routine); }

        internal void Stop() { done = true; _stack.Clear(); }

        internal bool IsReady()
        {
            switch (Waiting)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= _resumeAt;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Advance()
        {
            while (!done && _stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (done) return;
                if (!more) { _stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { _stack.Push(nested); continue; }
                Waiting = current;
                if (current is WaitForSeconds w) _resumeAt = Time.time + w.seconds;
                if (current is CustomYieldInstruction c && !c.keepWaiting) { Waiting = null; }
                if (current is Coroutine co && co.done) continue;
                if (current is AsyncOperation op && op.isDone) { Waiting = null; }
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    /// <summary>An operation finished by the engine loop at the start of a later frame.</summary>
    public class AsyncOperation : YieldInstruction
    {
        readonly Action _work;
        bool _isDone;
        internal bool loadsScene;
        /// <summary>Holds back a scene load only; other operations complete whatever it says.</summary>
        public bool allowSceneActivation { get; set; } = true;
        public bool isDone => _isDone;
        /// <summary>
        /// Raised once, from TryComplete, so a handler added after completion never runs; Unity
        /// calls a handler added to an already completed operation right away.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal AsyncOperation(Action work = null) { _work = work; Engine.AddOperation(this); }

        internal bool TryComplete()
        {
            if (loadsScene && !allowSceneActivation) return false;
            _isDone = true;
            _work?.Invoke();
            completed?.Invoke(this);
            return true;
        }
    }
}
