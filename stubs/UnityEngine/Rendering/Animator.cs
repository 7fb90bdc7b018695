/*
 * Stand-in for the Unity engine's Animator, AnimatorStateInfo and StateMachineBehaviour. There is
 * no controller asset: the Animator is a store of the parameters it is given (a trigger stays set
 * until ResetTrigger) and of the state Play puts each layer in, whose time Update advances.
 */
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        readonly HashSet<int> _triggers = new HashSet<int>();
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        readonly Dictionary<int, AnimatorStateInfo> _states = new Dictionary<int, AnimatorStateInfo>();

        public float speed { get; set; } = 1f;

        // A CRC-32 of the UTF-8 name: the same name always gives the same id.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) ? v : _triggers.Contains(id);

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => _triggers.Remove(id);

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => _floats[id] = value;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => _ints[id] = value;
        public int GetInteger(string name) => _ints.TryGetValue(StringToHash(name), out var v) ? v : 0;

        public void SetLayerWeight(int layerIndex, float weight) => _weights[layerIndex] = weight;

        // A name with a dot is a full path; a plain name is taken to be on the base layer.
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int dot = stateName.LastIndexOf('.');
            Enter(layer, StringToHash(dot < 0 ? stateName : stateName.Substring(dot + 1)),
                StringToHash(dot < 0 ? "Base Layer." + stateName : stateName), normalizedTime);
        }
        // Hash 0 means the layer's current state, so only its time changes.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var current = GetCurrentAnimatorStateInfo(layer < 0 ? 0 : layer);
            if (stateNameHash == 0) Enter(layer, current.shortNameHash, current.fullPathHash, normalizedTime);
            else Enter(layer, stateNameHash, stateNameHash, normalizedTime);
        }
        void Enter(int layer, int shortHash, int fullHash, float normalizedTime)
        {
            if (layer < 0) layer = 0;
            var current = GetCurrentAnimatorStateInfo(layer);
            bool same = current.fullPathHash == fullHash;
            _states[layer] = new AnimatorStateInfo
            {
                shortNameHash = shortHash, fullPathHash = fullHash,
                normalizedTime = float.IsNegativeInfinity(normalizedTime) ? (same ? current.normalizedTime : 0f) : normalizedTime
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => _states.TryGetValue(layerIndex, out var s) ? s : default;

        // Advances every layer's state by deltaTime at the animator's speed; with no clips to
        // measure, a state is taken to last one second.
        public void Update(float deltaTime)
        {
            foreach (var layer in new List<int>(_states.Keys))
            {
                var s = _states[layer];
                s.normalizedTime += deltaTime * speed;
                _states[layer] = s;
            }
        }
    }

    public abstract partial class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
