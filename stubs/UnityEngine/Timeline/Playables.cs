/*
 * Stand-in for the Unity engine's Playables: a PlayableDirector keeps its asset and its play state
 * (Play raises played). Track bindings are kept by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }

    public struct PlayableBinding
    {
        public string streamName { get; }
        public Object sourceObject { get; }
        internal PlayableBinding(string streamName, Object sourceObject) { this.streamName = streamName; this.sourceObject = sourceObject; }
    }

    public abstract class PlayableAsset : ScriptableObject
    {
        public virtual IEnumerable<PlayableBinding> outputs => Enumerable.Empty<PlayableBinding>();
    }

    public class PlayableDirector : Behaviour
    {
        readonly Dictionary<Object, Object> _bindings = new Dictionary<Object, Object>();

        public PlayableAsset playableAsset { get; set; }
        public PlayState state { get; private set; }
        public event Action<PlayableDirector> played;

        public void Play()
        {
            // Once the state is Playing, nothing here sets it back, because no timeline time
            // passes.
            if (playableAsset == null || state == PlayState.Playing) return;
            state = PlayState.Playing;
            played?.Invoke(this);
        }

        public void SetGenericBinding(Object key, Object value) => _bindings[key] = value;
    }
}
