/*
 * Stand-in for the Unity engine's Timeline assets: a TimelineAsset has one output per
 * track, named by the track and keyed by it for the director's bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    public class TrackAsset : PlayableAsset
    {
    }

    [Serializable]
    public class TimelineAsset : PlayableAsset
    {
        [SerializeField] List<TrackAsset> _tracks = new List<TrackAsset>();

        public override IEnumerable<PlayableBinding> outputs => _tracks.Select(t => new PlayableBinding(t.name, t));
    }
}
