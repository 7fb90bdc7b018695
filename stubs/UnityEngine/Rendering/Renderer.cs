/*
 * Stand-in for the Unity engine's renderers (Renderer, SpriteRenderer, LineRenderer, TrailRenderer),
 * MaterialPropertyBlock, Light and RenderSettings. Nothing is drawn: each keeps the state it is
 * given; a SpriteRenderer's bounds are its sprite's bounds placed by its transform.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
    }

    public abstract partial class Renderer : Component
    {
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Reading fills the block with this renderer's values, replacing what it held.
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            foreach (var p in _block.values) properties.values[p.Key] = p.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            if (properties != null) foreach (var p in properties.values) _block.values[p.Key] = p.Value;
        }
    }

    public sealed partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }

        // The world box around the sprite's corners (mirrored about the pivot when flipped) as the transform places them.
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                var local = sprite.bounds;
                if (flipX) local.center = new Vector3(-local.center.x, local.center.y, local.center.z);
                if (flipY) local.center = new Vector3(local.center.x, -local.center.y, local.center.z);
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint(new Vector3((i & 1) != 0 ? local.max.x : local.min.x,
                        (i & 2) != 0 ? local.max.y : local.min.y, (i & 4) != 0 ? local.max.z : local.min.z)));
                return b;
            }
        }
    }

    public sealed partial class LineRenderer : Renderer
    {
        readonly List<Vector3> _positions = new List<Vector3> { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public Gradient colorGradient { get; set; } = new Gradient();
        public float widthMultiplier { get; set; } = 1f;

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Count) Debug.LogError("LineRenderer.SetPosition index out of bounds!");
            else _positions[index] = position;
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < _positions.Count ? _positions[index] : Vector3.zero;
    }

    // Records no trail points, as nothing is drawn, so Clear has nothing to drop.
    public sealed partial class TrailRenderer : Renderer
    {
        public void Clear() { }
    }

    public sealed partial class Light : Behaviour { }

    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }
}

namespace UnityEngine.Rendering
{
    // Present because the game's files import this namespace; nothing in them uses its members.
    public sealed partial class SortingGroup : Behaviour { }
}

namespace UnityEngine.U2D
{
    // Present because the game's files import this namespace; nothing in them uses its members.
    public partial class SpriteAtlas : Object { }
}
