/*
 * Stand-in for Unity UI's EventSystem: the current selection, changed by SetSelectedGameObject, which
 * sends OnDeselect to the old object's and OnSelect to the new object's handlers; event data and the
 * handler interfaces.
 */
namespace UnityEngine.EventSystems
{
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) => this.eventSystem = eventSystem;
        public EventSystem eventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public GameObject pointerEnter { get; set; }
    }

    public partial class EventSystem : UIBehaviour
    {
        static EventSystem _current;
        GameObject _selected;

        /// <summary>The enabled event system; one is made when a selection is asked of a scene that has none.</summary>
        public static EventSystem current
        {
            get => _current != null ? _current : _current = new GameObject("EventSystem").AddComponent<EventSystem>();
            set => _current = value;
        }
        public GameObject currentSelectedGameObject => _selected != null ? _selected : null;
        public bool alreadySelecting { get; private set; }

        protected override void OnEnable() => _current = this;
        protected override void OnDisable() { if (_current == this) _current = null; }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            try
            {
                if (currentSelectedGameObject != null)
                    foreach (var h in currentSelectedGameObject.GetComponents<IDeselectHandler>()) if (Live(h)) h.OnDeselect(pointer);
                _selected = selected;
                if (selected != null)
                    foreach (var h in selected.GetComponents<ISelectHandler>()) if (Live(h)) h.OnSelect(pointer);
            }
            finally { alreadySelecting = false; }
        }

        static bool Live(object handler) => !(handler is Behaviour b) || b.isActiveAndEnabled;
    }
}
