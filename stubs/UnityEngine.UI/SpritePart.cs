/*
 * The Sprite type that Image shows; Sprite itself (its rect, texture...) belongs to the rendering stand-ins.
 */
namespace UnityEngine
{
    public partial class Sprite : Object { }
}
