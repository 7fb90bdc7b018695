/*
 * Names the in-context animations, with NONE at zero meaning none.
 */
using UnityEngine;

namespace GallaLia
{
    [System.Serializable]
    public enum ContextualAnimationType
    {
        NONE = 0,
        SAVING = 1,
        EMERGE_FROM_CHECKPOINT = 2,
        ENTER_VIA_DOOR = 3
    }
}
