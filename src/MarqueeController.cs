/*
 * Plays the "Hurt" trigger on this object's animator, and does nothing until Start has fetched the
 * animator.
 */
using UnityEngine;

public class MarqueeController : MonoBehaviour
{
	[SerializeField] private UnityEngine.UI.Image MarqueeWhite;
	[SerializeField] private UnityEngine.UI.Image MarqueeHurt;
	private Animator anim;

	private void Start()
	{
		anim = GetComponent<Animator>();
	}

	public void ShowMarqueeHurt()
	{
		if (anim == null)
			return;

		anim.SetTrigger("Hurt");
	}
}
