/*
 * Declares the serializable ScaleMode enum naming how content is scaled against a panel; nothing
 * here uses the imported namespaces.
 */
using UnityEngine;
using TMPro;
using Rewired;

namespace GallaLia
{
    /// <summary>
    /// Unity stores a serialized enum as its integer, so NoAutoScaling is 0 and the rest count 1 to
    /// 5 in order, and reordering members changes what saved values mean.
    /// </summary>
    [System.Serializable]
    public enum ScaleMode
    {
        /// <summary>We do not ajust any scaling at all.</summary>
        NoAutoScaling = 0,

        /// <summary>We fit to a tile count along the vertical.</summary>        
        FitToVerticalTileCount,

        /// <summary>We fit to a tile count along the horizontal.</summary>        
        FitToHorizontalTileCount,

        /// <summary>Scale so that the whole object can fit the panel.</summary>
        GrowToFit,

        /// <summary>Scale so that the object isn't clipped by the panel.</summary>
        ShrinkToFit,

        /// <summary>Scale so that the object matches the panel as closely as possible.</summary>
        AverageFit,
    };
}
