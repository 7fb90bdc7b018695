/*
 * Plays the "Hurt" trigger on this object's animator, which Awake fetches when UIManager first
 * activates the marquee to show it.
 */
using UnityEngine;

public class MarqueeController : MonoBehaviour
{
	[SerializeField] private UnityEngine.UI.Image MarqueeWhite;
	[SerializeField] private UnityEngine.UI.Image MarqueeHurt;
	private Animator anim;

	private void Awake()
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
