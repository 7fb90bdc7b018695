/*
 * The asset a DrawableDictionary points to for what its inspector drawing needs. Nothing is drawn
 * outside the editor, so it holds nothing.
 */
using UnityEngine;

namespace RotaryHeart.Lib.SerializableDictionary
{
    public class RequiredReferences : ScriptableObject
    {
    }
}
