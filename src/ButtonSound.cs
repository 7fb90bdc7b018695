/*
 * Plays the serialized FMOD event at volume 1 through AudioManager whenever OnClick is called.
 */
using UnityEngine;

public class ButtonSound : MonoBehaviour
{
	[SerializeField] [FMODUnity.EventRef] string selectedSoundEvent;

	public void OnClick()
	{
		AudioManager.PlaySFX(selectedSoundEvent, 1f);
	}
}
