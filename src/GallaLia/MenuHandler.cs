/*
 * Runs keyboard and gamepad navigation over an ordered array of control GameObjects through an
 * InputWrapper handler set. The handler set is pushed once the app and common assets are ready and
 * popped on disable, so the menu reacts only while enabled. Axis handlers only record a direction;
 * Update turns a held direction into steps to the next active, interactable Button, with a repeat
 * delay. Submit clicks the selected Button at most once per enable, and pointer hover temporarily
 * shows the hovered control's label.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections;
using Rewired;
using QuataNia.Core;

using static QuataNia.Core.InputWrapper;
using UnityEngine.EventSystems;
using GallaLia.Data;
using GallaLia.Core;

namespace GallaLia
{
	public class MenuHandler : MonoBehaviour
	{
		[SerializeField] private GameObject[] controls;
		[SerializeField] private Localizer _currentSelectionLabel;
		/// <summary>
		/// Label keys indexed like controls; a missing or empty entry leaves the label unchanged.
		/// </summary>
		[SerializeField] private string[] _controlLabelKey;
		/// <summary>
		/// Chooses whether the vertical or the horizontal menu axis moves the selection; the other
		/// axis is ignored.
		/// </summary>
		[SerializeField] private bool _verticalControls = true;
		[SerializeField, FMODUnity.EventRef] private string selectionChangedSoundEvent;

		/// <summary>
		/// Held direction, set by the axis handlers and read each frame in Update.
		/// </summary>
		private AxisDirection _currentDirection = AxisDirection.None;

		private HandlerSet _controlHandlers = new HandlerSet("Menu", nameof(MenuHandler));

		public System.Action CancelRequested;
		private int _selectedControl;
		/// <summary>
		/// Seconds until the next step; set to 0.25 after each move, so a held direction steps
		/// about four times a second.
		/// </summary>
		private float _selectionChangeDelay;
		
		/// <summary>
		/// _selected blocks further submits until Start or OnEnable resets it; _selectDelay ignores
		/// submits for half a second after enabling or submitting.
		/// </summary>
		private bool _selected;
		private float _selectDelay;
		private bool _started;

		void Awake()
		{
			_controlHandlers.AddButtonHandler(ControlId.ButtonSubmit, null, OnSubmitButton);
			_controlHandlers.AddButtonHandler(ControlId.ButtonCancel, null, OnCancelButton);
			_controlHandlers.AddDigitalAxisHandler(ControlId.AxisMenuVertical, OnVerticalPositive, OnVerticalNegative, OnVerticalNeutral);
			_controlHandlers.AddDigitalAxisHandler(ControlId.AxisMenuHorizontal, OnHorizontalPositive, OnHorizontalNegative, OnHorizontalNeutral);
			_controlHandlers.Activate = OnControlsActivated;
		}

		void Start()
		{
			_selected = false;
			_selectDelay = 0.5f;
			SetSelectedControl(0);
			
			// OnEnable runs before Start and skips the coroutine the first time because _started
			// is still false, so only Start pushes the handler set then.
			_started = true;
			StartCoroutine(WaitForInitialization());
		}
		
		private IEnumerator WaitForInitialization()
		{
			yield return new WaitUntil(() => AppManager.IsReady);
			yield return new WaitUntil(AssetBundleManager.Instance.EnsureCommonAssetBundles);

			// Settings are initialized before the handler set is pushed, so input reaches this
			// menu only after both waits finish.
			Data.Settings.instance.Initialize();
			InputWrapper.Instance.PushHandlerSet(_controlHandlers);
		}
		
		void OnEnable()
		{
			_selected = false;
			_selectDelay = 0.5f;
			SetSelectedControl(_selectedControl);
			
			if(_started)
			{
				StartCoroutine(WaitForInitialization());
			}
		}
		
		void OnDisable()
		{
			// Pops only if Start ran and the game is playing; InstanceNoConstruct with ?. skips
			// the pop when no wrapper exists.
			if(_started && Application.isPlaying)
			{
				InputWrapper.InstanceNoConstruct?.PopHandlerSet(_controlHandlers);
			}
		}
		
		void Update()
		{
			if(_selectionChangeDelay > 0)
			{
				_selectionChangeDelay -= Time.unscaledDeltaTime;
			}
			else if(_currentDirection != AxisDirection.None)
			{
				int newControl = _selectedControl;
				switch(_currentDirection)
				{
					case AxisDirection.Positive:
						// Moving forward skips inactive or non-interactable controls but stops at
						// the last index: with 4 controls, selection 0 and control 1 inactive, the
						// loop goes to 1, then 2, and stops there if 2 is usable.
						if(_selectedControl < controls.Length - 1)
						{
							do
							{
								newControl += 1;
							} while(newControl < controls.Length - 1 && !(controls[newControl].activeSelf && controls[newControl].GetComponent<Button>().IsInteractable()));
						}
						break;
					case AxisDirection.Negative:
						if(_selectedControl > 0)
						{
							do
							{
								newControl -= 1;
								// Moving back stops at index 0 whatever its state; the check below
								// rejects it if it is unusable.
								if(newControl <= 0)
								{
									break;
								}
							} while(!controls[newControl].activeSelf || !controls[newControl].GetComponent<Button>().IsInteractable());
						}
						break;
				}
				
				// The step applies only if the target is usable, so with no usable control in that
				// direction the selection, sound and delay stay unchanged.
				if(_selectedControl != newControl && controls[newControl].activeSelf && controls[newControl].GetComponent<Button>().IsInteractable())
				{
					SetSelectedControl(newControl);
					
					AudioManager.PlaySFX(selectionChangedSoundEvent, 1);
					_selectionChangeDelay = 0.25f;
				}
			}
			
			// Keeps counting down below zero; OnSubmitButton only checks that it is at most zero.
			_selectDelay -= Time.unscaledDeltaTime;
		}

		private void OnControlsActivated()
		{
			// Reapplies the current selection when the handler set becomes active.
			SetSelectedControl(Mathf.Max(0, _selectedControl));
		}

		private void SetSelectedControl(int controlIndex)
		{
			if(controlIndex < 0 || controlIndex >= controls.Length)
			{
				return;
			}
			
			for(int i = 0; i < controls.Length; ++i)
			{
				// Searches forward from controlIndex and wraps: with 5 controls and index 3 it
				// tries 3, 4, 0, 1, 2 and stops at the first active one that has no Selectable or
				// an interactable one.
				int thisControl = (controlIndex + i) % controls.Length;
				
				if(controls[thisControl] != null && controls[thisControl].activeInHierarchy)
				{
					_selectedControl = thisControl;
					
					Selectable selectable = controls[thisControl].GetComponent<Selectable>();
					if(selectable != null) 
					{
						if(selectable.interactable == false)
						{
							continue;
						}
						selectable.Select();
						selectable.OnSelect(null);
					}
					else
					{
						// Objects without a Selectable are selected through the EventSystem
						// instead.
						EventSystem.current.SetSelectedGameObject(controls[_selectedControl]);
					}
					
					UpdateCurrentControlLabel(thisControl);
					break;
				}
			}
		}

		private void UpdateCurrentControlLabel(int controlIndex)
		{
			if(_currentSelectionLabel != null)
			{
				if(_controlLabelKey.Length > controlIndex && !string.IsNullOrEmpty(_controlLabelKey[controlIndex]))
				{
					_currentSelectionLabel.LocalizationKey = _controlLabelKey[controlIndex];
					_currentSelectionLabel.UpdateLocalization();
				}
			}
		}

		/// <summary>
		/// Returns true whether or not the click happened.
		/// </summary>
		private bool OnSubmitButton()
		{
			if(_selected == false && _selectDelay <= 0)
			{
				controls[_selectedControl].GetComponent<Button>().OnSubmit(null);
				_selected = true;
				_selectDelay = 0.5f;
			}
			return true;
		}
		
		private bool OnCancelButton()
		{
			// Cancel is forwarded to CancelRequested subscribers; with none it does nothing.
			CancelRequested?.Invoke();
			return true;
		}

		/// <summary>
		/// Vertical handlers act only when _verticalControls is true and otherwise return false,
		/// leaving the direction untouched; the horizontal handlers below mirror this.
		/// </summary>
		private bool OnVerticalPositive()
		{
			if(_verticalControls == true)
			{
				_currentDirection = AxisDirection.Positive;
				return true;
			}
			return false;
		}
		
		private bool OnVerticalNegative()
		{
			if(_verticalControls == true)
			{
				_currentDirection = AxisDirection.Negative;
				return true;
			}
			return false;
		}

		private bool OnVerticalNeutral()
		{
			if(_verticalControls == true)
			{
				_currentDirection = AxisDirection.None;
				return true;
			}
			return false;
		}

		private bool OnHorizontalPositive()
		{
			if(_verticalControls == false)
			{
				_currentDirection = AxisDirection.Positive;
				return true;
			}
			return false;
		}
		
		private bool OnHorizontalNegative()
		{
			if(_verticalControls == false)
			{
				_currentDirection = AxisDirection.Negative;
				return true;
			}
			return false;
		}
		
		private bool OnHorizontalNeutral()
		{
			if(_verticalControls == false)
			{
				_currentDirection = AxisDirection.None;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Hover shows the label of the control under the pointer without changing the selection; a
		/// pointer over anything not in controls leaves the label as is.
		/// </summary>
		public void OnPointerEnter(BaseEventData evt)
		{
			if(evt is PointerEventData evtPointerData) 
			{
				if(_currentSelectionLabel != null)
				{
					for(int i = 0; i < controls.Length; ++i)
					{
						if(controls[i] == evtPointerData.pointerEnter)
						{
							UpdateCurrentControlLabel(i);
							break;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Restores the selected control's label when the pointer leaves.
		/// </summary>
		public void OnPointerExit(BaseEventData evt)
		{
			if(evt is PointerEventData evtPointerData) 
			{
				UpdateCurrentControlLabel(_selectedControl);
			}
		}
	}
}
