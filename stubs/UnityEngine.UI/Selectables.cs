/*
 * Stand-in for Unity UI's selectable controls: Selectable (interactable, selection through the
 * EventSystem), Button (onClick on submit or click), Toggle and ToggleGroup (isOn, one on per group),
 * Slider (value clamped to its range, onValueChanged).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>Interactable, and no CanvasGroup above it forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            foreach (var g in GetComponentsInParent<CanvasGroup>())
            {
                if (!g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (!es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }
        /// <summary>
        /// No colour or sprite transition follows selection here, whereas Unity's Selectable
        /// changes its transition state on select and deselect.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
        /// <summary>
        /// Any pointer button presses it here, whereas Unity's Button ignores every button but the
        /// left one.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Press();
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        public ToggleGroup group
        {
            get => m_Group;
            set { m_Group?.toggles.Remove(this); m_Group = value; if (value != null && IsActive()) Register(); }
        }

        void Register()
        {
            if (!m_Group.toggles.Contains(this)) m_Group.toggles.Add(this);
            if (m_IsOn) m_Group.NotifyToggleOn(this, true);
        }
        protected override void OnEnable() { if (m_Group != null) Register(); }
        protected override void OnDisable() => m_Group?.toggles.Remove(this);

        internal void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            // Turning off the group's only toggle that is on is refused here with no callback,
            // whereas Unity turns it back on and still invokes onValueChanged; the group's own
            // enabled state is also left unchecked here, unlike Unity.
            if (!value && m_Group != null && IsActive() && !m_Group.allowSwitchOff && m_Group.toggles.Contains(this)
                && !m_Group.toggles.Any(t => t != this && t.m_IsOn)) return;
            m_IsOn = value;
            if (value && m_Group != null && IsActive()) m_Group.NotifyToggleOn(this, notify);
            if (notify) onValueChanged.Invoke(m_IsOn);
        }

        void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        /// <summary>
        /// Any pointer button flips it here, whereas Unity's Toggle reacts only to the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Flip();
        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        [NonSerialized] internal readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }
        public bool AnyTogglesOn() => toggles.Any(t => t.isOn);

        internal void NotifyToggleOn(Toggle on, bool notify)
        {
            foreach (var t in toggles.ToArray()) if (t != on) t.Set(false, notify);
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) m_OnValueChanged.Invoke(v);
        }
    }
}
