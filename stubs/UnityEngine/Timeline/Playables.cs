/*
 * Stand-in for the Unity engine's Playables: a PlayableDirector plays its asset frame by frame
 * (time advances in Update with the game's clock) for the asset's duration, then holds, loops or
 * stops by its wrap mode, raising played, paused and stopped. Track bindings are kept by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }
    public enum DirectorWrapMode { Hold, Loop, None }

    public struct PlayableBinding
    {
        public string streamName { get; }
        public Object sourceObject { get; }
        internal PlayableBinding(string streamName, Object sourceObject) { this.streamName = streamName; this.sourceObject = sourceObject; }
    }

    public abstract class PlayableAsset : ScriptableObject
    {
        public virtual double duration => 0;
        public virtual IEnumerable<PlayableBinding> outputs => Enumerable.Empty<PlayableBinding>();
    }

    public class PlayableDirector : Behaviour
    {
        readonly Dictionary<Object, Object> _bindings = new Dictionary<Object, Object>();
        bool _started;

        public PlayableAsset playableAsset { get; set; }
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        public double time { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0;
        public PlayState state { get; private set; }
        public event Action<PlayableDirector> played, paused, stopped;

        public void Play()
        {
            if (playableAsset == null || state == PlayState.Playing) return;
            _started = true;
            state = PlayState.Playing;
            played?.Invoke(this);
        }
        public void Pause()
        {
            if (state != PlayState.Playing) return;
            state = PlayState.Paused;
            paused?.Invoke(this);
        }
        public void Stop()
        {
            if (!_started) return;
            _started = false;
            state = PlayState.Paused;
            time = 0;
            stopped?.Invoke(this);
        }

        public void SetGenericBinding(Object key, Object value) => _bindings[key] = value;
        public Object GetGenericBinding(Object key) => key != null && _bindings.TryGetValue(key, out var value) ? value : null;

        void Update()
        {
            if (state != PlayState.Playing) return;
            time += Time.deltaTime;
            if (time < duration) return;
            if (extrapolationMode == DirectorWrapMode.Loop && duration > 0) time %= duration;
            else if (extrapolationMode == DirectorWrapMode.Hold) time = duration;
            else Stop();
        }
    }
}
