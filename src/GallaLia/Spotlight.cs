/*
 * Adds no behavior to BaseLight beyond requiring a Light and Animator.
 */
using UnityEngine;

namespace GallaLia {
[RequireComponent(typeof(Light))]
[RequireComponent(typeof(Animator))]
public class Spotlight: BaseLight {
	
}

} // End namespace
