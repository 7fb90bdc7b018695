// Stand-in for the Unity engine's BoundsInt: a box of integer cells, min inclusive and max exclusive.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct BoundsInt
    {
        public Vector3Int position;
        public Vector3Int size;

        public BoundsInt(Vector3Int position, Vector3Int size) { this.position = position; this.size = size; }

        public Vector3Int max => position + size;
    }
}
