/*
 * Stand-in for the Unity engine's RectTransform: the layout values a UI object keeps.
 */
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f), pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Unlike Unity, ignores anchors and parent: sizeDelta alone gives the size.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        internal static void CopyLayout(RectTransform from, RectTransform to)
        {
            foreach (var f in typeof(RectTransform).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                f.SetValue(to, f.GetValue(from));
        }
    }
}
