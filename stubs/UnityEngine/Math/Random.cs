// Stand-in for the Unity engine's Random, written for this project.
namespace UnityEngine
{
    // A seeded xorshift128 generator. Like Unity's, it is seeded at random on start-up, and
    // InitState(seed) makes the sequence repeatable.
    public static class Random
    {
        private static uint s0, s1, s2, s3;

        static Random()
        {
            InitState(System.Environment.TickCount ^ System.Guid.NewGuid().GetHashCode());
        }

        public static void InitState(int seed)
        {
            // Spread the seed over the four words with the usual multiplicative recurrence.
            uint s = (uint)seed;
            s0 = s;
            s1 = s = 1812433253u * (s ^ (s >> 30)) + 1u;
            s2 = s = 1812433253u * (s ^ (s >> 30)) + 2u;
            s3 = 1812433253u * (s ^ (s >> 30)) + 3u;
            if ((s0 | s1 | s2 | s3) == 0u) s3 = 1u;
        }

        // The generator's whole state, to save and put back.
        [System.Serializable]
        public struct State { internal uint s0, s1, s2, s3; }

        public static State state
        {
            get => new State { s0 = s0, s1 = s1, s2 = s2, s3 = s3 };
            set { s0 = value.s0; s1 = value.s1; s2 = value.s2; s3 = value.s3; }
        }

        private static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // A float in [0, 1], both ends included.
        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        // Min inclusive, max inclusive.
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        // Min inclusive, max exclusive; returns min when the two are equal, and when max < min
        // returns a value in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                ulong span = (ulong)((long)maxExclusive - minInclusive);
                return (int)(minInclusive + (long)(NextUInt() % span));
            }
            if (minInclusive > maxExclusive)
            {
                ulong span = (ulong)((long)minInclusive - maxExclusive);
                return (int)(minInclusive - (long)(NextUInt() % span));
            }
            return minInclusive;
        }

        // A point uniformly distributed over the unit disc.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }
}
