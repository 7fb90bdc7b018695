/*
 * Stand-in for FMOD for Unity (FMOD, FMOD.Studio, FMODUnity): no sound is made. Event instances
 * are handles to kept state: playback state (playing from start until stop; a fade-out stop is
 * STOPPING until the next update, then STOPPED), parameters, volume, 3D position (followed from an
 * attached transform). Released instances end at the next update and are then destroyed (their
 * handle turns invalid), as no sound length is known. Bus volumes are kept per bus path. A hidden
 * RuntimeManager object, made on first use, runs the update each frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT { OK, ERR_EVENT_NOTFOUND, ERR_INVALID_HANDLE }

    public struct VECTOR { public float x, y, z; }
    public struct ATTRIBUTES_3D { public VECTOR position, forward, up; }

    /// <summary>The core system: keeps its 3D settings.</summary>
    public struct System
    {
        internal static float dopplerScale = 1f, distanceFactor = 1f, rolloffScale = 1f;

        /// <summary>
        /// The values are only stored in statics; nothing in this stub reads them to shape sound,
        /// unlike FMOD, where they scale doppler, distance and rolloff.
        /// </summary>
        public RESULT set3DSettings(float dopplerscale, float distancefactor, float rolloffscale)
        {
            dopplerScale = dopplerscale; distanceFactor = distancefactor; rolloffScale = rolloffscale;
            return RESULT.OK;
        }
    }
}

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING, STOPPED, STOPPING }
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }
    [global::System.Flags] public enum EVENT_CALLBACK_TYPE : uint { }
    public delegate RESULT EVENT_CALLBACK(EVENT_CALLBACK_TYPE type, global::System.IntPtr instance, global::System.IntPtr parameters);

    public struct EventInstance
    {
        internal int handle;

        internal class State
        {
            public string path;
            public PLAYBACK_STATE playback = PLAYBACK_STATE.STOPPED;
            public readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
            public float volume = 1f;
            public ATTRIBUTES_3D attributes;
            public Transform attached;
            public bool released;
        }

        State Get() => FMODUnity.RuntimeManager.instances.TryGetValue(handle, out var s) ? s : null;

        public bool isValid() => Get() != null;

        public RESULT start()
        {
            var s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.playback = PLAYBACK_STATE.PLAYING;
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            var s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (mode == STOP_MODE.IMMEDIATE || s.playback == PLAYBACK_STATE.STOPPED) s.playback = PLAYBACK_STATE.STOPPED;
            else s.playback = PLAYBACK_STATE.STOPPING;
            return RESULT.OK;
        }

        public RESULT release()
        {
            var s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.released = true;
            return RESULT.OK;
        }

        public RESULT getPlaybackState(ref PLAYBACK_STATE state)
        {
            var s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            state = s.playback;
            return RESULT.OK;
        }

        /// <summary>
        /// Any name is accepted and stored, and ignoreseekspeed is ignored. FMOD instead returns an
        /// error for a name the event does not define.
        /// </summary>
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            var s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.parameters[name] = value;
            return RESULT.OK;
        }

        /// <summary>
        /// A parameter that was never set here gives ERR_EVENT_NOTFOUND, whereas FMOD reports the
        /// event's default value for a parameter it defines.
        /// </summary>
        public RESULT getParameterByName(string name, out float value, out float finalvalue)
        {
            value = finalvalue = 0f;
            var s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (!s.parameters.TryGetValue(name, out value)) return RESULT.ERR_EVENT_NOTFOUND;
            finalvalue = value;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            var s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.volume = volume;
            return RESULT.OK;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            var s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.attributes = attributes;
            return RESULT.OK;
        }
    }

    public struct Bus
    {
        internal string path;

        public RESULT setVolume(float volume)
        {
            if (path == null) return RESULT.ERR_INVALID_HANDLE;
            FMODUnity.RuntimeManager.busVolumes[path] = volume;
            return RESULT.OK;
        }
    }
}

namespace FMODUnity
{
    using FMOD;
    using FMOD.Studio;

    [global::System.AttributeUsage(global::System.AttributeTargets.Field)]
    public sealed class EventRefAttribute : PropertyAttribute { }

    /// <summary>Marks the object that hears the sound; the plain stand-in only keeps it enabled or not.</summary>
    public class StudioListener : MonoBehaviour { }

    public static class RuntimeUtils
    {
        public static ATTRIBUTES_3D To3DAttributes(Vector3 pos) => new ATTRIBUTES_3D
        {
            position = ToVector(pos), forward = new VECTOR { z = 1f }, up = new VECTOR { y = 1f }
        };
        internal static VECTOR ToVector(Vector3 v) => new VECTOR { x = v.x, y = v.y, z = v.z };
    }

    public class RuntimeManager : MonoBehaviour
    {
        internal static readonly Dictionary<int, EventInstance.State> instances = new Dictionary<int, EventInstance.State>();
        internal static readonly Dictionary<string, float> busVolumes = new Dictionary<string, float>();
        static int _nextHandle;
        static RuntimeManager _instance;

        static void EnsureRunning()
        {
            if (_instance != null) return;
            var go = new GameObject("FMOD.UnityIntegration.RuntimeManager") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RuntimeManager>();
        }

        public static FMOD.System CoreSystem => default;

        public static EventInstance CreateInstance(string path)
        {
            // Any non-empty path makes a new instance, unlike FMODUnity, which throws
            // EventNotFoundException for a path that names no event.
            if (string.IsNullOrEmpty(path)) throw new global::System.ArgumentException("Event not found: " + path);
            EnsureRunning();
            instances[++_nextHandle] = new EventInstance.State { path = path };
            return new EventInstance { handle = _nextHandle };
        }

        public static void PlayOneShot(string path, Vector3 position = default)
        {
            var instance = CreateInstance(path);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            instance.start();
            instance.release();
        }

        /// <summary>The instance's 3D position follows the transform each update (the body would give velocity).</summary>
        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, Component rigidBody2D)
        {
            if (instances.TryGetValue(instance.handle, out var s)) s.attached = transform;
        }

        /// <summary>
        /// Any path, even null, gives a bus without a check; null only fails later in setVolume.
        /// FMODUnity instead throws BusNotFoundException for an unknown path.
        /// </summary>
        public static Bus GetBus(string path)
        {
            EnsureRunning();
            return new Bus { path = path };
        }

        void Update()
        {
            foreach (var pair in new List<KeyValuePair<int, EventInstance.State>>(instances))
            {
                var s = pair.Value;
                if (s.attached != null) s.attributes.position = RuntimeUtils.ToVector(s.attached.position);
                if (s.playback == PLAYBACK_STATE.STOPPING || s.released) s.playback = PLAYBACK_STATE.STOPPED;
                if (s.released) instances.Remove(pair.Key);
            }
        }

        void OnDestroy()
        {
            if (_instance != this) return;
            instances.Clear(); busVolumes.Clear();
            FMOD.System.dopplerScale = FMOD.System.distanceFactor = FMOD.System.rolloffScale = 1f;
        }
    }
}
