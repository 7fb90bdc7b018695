/*
 * Marks one row of a control-mapping UI that names an input control, shows its current mapping and
 * a lock icon, and reports pointer clicks by invoking clicked with the row's ControlId.
 */
using QuataNia.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GallaLia
{
	[RequireComponent(typeof(Selectable))]
	public class ControlMapRow : MonoBehaviour, IPointerClickHandler
	{
		[System.Serializable]
		public enum KeyControlType
		{
			Button,
			Axis2,
			Axis4,
		}

		[SerializeField] public InputWrapper.ControlId ControlId;
		[SerializeField] public bool KeyboardRemappable = true;
		[SerializeField] public bool GamepadRemappable = true;

		[SerializeField] public Localizer ControlNameText;
		[SerializeField] public Localizer MappedControl;
		[SerializeField] public GameObject ControlLockIcon;
		[SerializeField] public KeyControlType ControlType;
		[SerializeField] public InputWrapper.ControlId HorizontalAxisControlId;

		public System.Action<InputWrapper.ControlId> clicked;

		public void OnPointerClick(PointerEventData eventData)
		{
			// Passes the row's ControlId rather than the event data; with no subscribers the click
			// does nothing.
			clicked?.Invoke(ControlId);
		}
	}
}
