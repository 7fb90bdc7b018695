/*
 * Relays the save and discard button callbacks to UnityEvents set in the Inspector; a MenuHandler
 * on the same object is required.
 */
using GallaLia.Core;
using UnityEngine;




namespace GallaLia
{
	[RequireComponent(typeof(MenuHandler))]
	public class SaveDiscardDialog : MonoBehaviour
	{
		[System.Serializable]
		public class MenuEvent : UnityEngine.Events.UnityEvent
		{
		}

		public MenuEvent save;
		public MenuEvent discard;

		public void OnSaveButton()
		{
			save?.Invoke();
		}

		public void OnDiscardButton()
		{
			discard?.Invoke();
		}
	}
}
