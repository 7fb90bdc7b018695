// Stand-in for the Unity engine's LayerMask, written for this project.
using System;

namespace UnityEngine
{
    [Serializable]
    // JSON holds the fields only, as Unity's serializer does, never computed properties such as normalized.
    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.Fields)]
    public struct LayerMask
    {
        [SerializeField] private int m_Mask;

        // The layer table of the project settings: Unity's built-in layers, plus any the host adds
        // with SetLayerName (for example "Hero" or "Monster") before the game looks them up.
        private static readonly string[] s_LayerNames = CreateDefaultNames();

        private static string[] CreateDefaultNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Host-side set-up of a named layer; a null or empty name clears it.
        public static void SetLayerName(int layer, string name)
        {
            if (layer < 0 || layer > 31) throw new ArgumentOutOfRangeException(nameof(layer), "Layer index must be 0..31.");
            s_LayerNames[layer] = string.IsNullOrEmpty(name) ? null : name;
        }

        // -1 for a name that no layer has.
        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            for (int i = 0; i < 32; i++)
                if (s_LayerNames[i] == layerName) return i;
            return -1;
        }

        // One bit per named layer; unknown names are skipped.
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
