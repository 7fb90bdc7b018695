/*
 * When the object is enabled, picks an explosion animation variant by setting one Animator bool
 * per size. Only the bool for the selected ExplosionType is true.
 */
using UnityEngine;

public class SetExplosionType : MonoBehaviour {
    public enum ExplosionType
    {
        Normal,
        Small,
        Mid,
        Large,
        Huge
    }
    public ExplosionType explosionType;
    void OnEnable()
    {
        Animator anim = GetComponent<Animator>();
        // All five bools are written every time, so an object that is re-enabled with a different
        // type clears the previous variant.
        anim.SetBool("normal", explosionType == ExplosionType.Normal);
        anim.SetBool("small", explosionType == ExplosionType.Small);
        anim.SetBool("mid", explosionType == ExplosionType.Mid);
        anim.SetBool("large", explosionType == ExplosionType.Large);
        anim.SetBool("huge", explosionType == ExplosionType.Huge);
    }
}
