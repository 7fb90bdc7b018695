/*
 * Stand-in for the Unity engine's Texture, Texture2D and Sprite. A Texture2D keeps the pixels
 * SetPixels writes on the CPU side; Apply has no GPU to upload to.
 */
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed partial class Texture2D : Texture
    {
        readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }

        // Fills the blockWidth x blockHeight block at (x, y) from colors, row by row from the bottom.
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("Texture2D.SetPixels: block is outside the texture");
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Texture2D.SetPixels: array is too small");
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, _pixels, (y + row) * width + x, blockWidth);
        }
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // The sprite's box in its own units, with the pivot at the origin.
        public Bounds bounds => new Bounds(new Vector3(rect.width / 2f - pivot.x, rect.height / 2f - pivot.y) / pixelsPerUnit,
            new Vector3(rect.width, rect.height) / pixelsPerUnit);

        // pivot is given relative to the rect (0..1) and kept in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }
}
