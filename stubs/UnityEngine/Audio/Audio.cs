/*
 * Stand-in for the Unity engine's AudioClip and AudioSource. No sound is made: a source keeps its
 * settings and its playback position, which advances each frame in real time (scaled by pitch);
 * a clip that is not looping ends after its length, a looping one wraps.
 */
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
    }

    public class AudioSource : Behaviour
    {
        bool _playing;
        float _volume = 1f, _oneShotLeft;

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float time { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool bypassEffects { get; set; }
        public bool isPlaying => _playing || _oneShotLeft > 0f;

        public void Play()
        {
            if (clip == null) return;
            if (time >= clip.length) time = 0f;
            _playing = true;
        }
        public void Stop() { _playing = false; time = 0f; _oneShotLeft = 0f; }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            _oneShotLeft = Mathf.Max(0f, _oneShotLeft - dt);
            if (!_playing) return;
            if (clip == null) { Stop(); return; }
            time += dt * pitch;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else { _playing = false; time = 0f; }
        }
    }
}
