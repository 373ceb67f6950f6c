// Stand-in for the Unity engine's UnityEngine.EventSystems (UIBehaviour, EventSystem, event data and the
// pointer handler interfaces), written from how the mod calls them. No input module raycasts the UI: a
// test or the host calls a handler with the event data it builds. EventSystem.current is the most
// recently enabled event system. Not Unity's code.
namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components; like the engine's, they take a RectTransform when added.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        internal override void AddRequiredComponents() => EnsureRectTransform(this);

        internal static void EnsureRectTransform(Component component)
        {
            if (!(component.transform is RectTransform)) component.gameObject.AddComponent<RectTransform>();
        }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
}
