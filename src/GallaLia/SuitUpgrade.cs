using UnityEngine;

namespace GallaLia {
    [RequireComponent(typeof(Item))]
    public class SuitUpgrade : MonoBehaviour {

        /// <summary>
        /// The amount to increase the max charges of the fuel by
        /// </summary>
        public int MaxFuelIncrease = 5;

        /// <summary>
        /// The amount to increase the max charges of the grenade by
        /// </summary>
        public int MaxGrenadesIncrease = 1;

        /// <summary>
        /// The amount to increase the max charges of the health by
        /// </summary>
        public int MaxHealthIncrease = 1;

        /// <summary>
        /// The amount to increase the maximum amount of ammo for the rifle by.
        /// </summary>
        public int MaxRifleAmmoIncrease = 0;

        /// <summary>
        /// If true, unlocks unlimited jetpack fuel.
        /// </summary>
        public bool UnlockUnlimitedFuel = false;
    }
}
