/*
 * Holds game-wide starting values and caps as read-only static fields.
 */
using UnityEngine;

namespace GallaLia
{
    public static class StaticGameData
    {
        /// <summary>
        /// Health starts at 3 of a maximum 6, grenades at 2 of 4, and jetpack fuel starts at its
        /// cap of 10.
        /// </summary>
        [Header("Game Defaults")]
        public static readonly float StartingHealth = 3;
        public static readonly float MaxHealth = 6;

        public static readonly int StartingMaxGrenades = 2;
        public static readonly int MaxGrenades = 4;
        public static readonly float StartingMaxJetpackFuel = 10;
        public static readonly float MaxJetpackFuel = 10;
        public static readonly float StartingPlayerSpeed = 18;

        public static readonly int MaxShipParts = 10;

        /// <summary>
        /// Eight key colors, with RGBA components from 0 to 1 and alpha always 1.
        /// </summary>
        [Header("Key Colors")]
        public static readonly Color[] KeyColors = { new Color(0.28235295f, 0.81960785f, 0.8f, 1f), new Color(0.007843138f, 0.48235294f, 1f, 1f), new Color(1f, 0.6117647f, 0.007843138f, 1f), new Color(1f, 0.007843138f, 0.5019608f, 1f), new Color(0.60784316f, 0.3254902f, 0.6901961f, 1f), new Color(0.89411765f, 0.8784314f, 0.007843138f, 1f), new Color(0f, 0f, 0f, 1f), new Color(1f, 0f, 0f, 1f) }; // https://html-color-codes.info/
    }
}
