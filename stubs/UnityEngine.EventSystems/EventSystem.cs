// Stand-in for UnityEngine.EventSystems: UIBehaviour, EventSystem, pointer event data and handler
// interfaces, and the raycaster/input module bases. The host delivers pointer events itself.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled event systems in the order they were enabled; the first is current, as in Unity.
        static readonly List<EventSystem> systems = new List<EventSystem>();

        static EventSystem()
        {
            UnityStandIn.Host.ResetHooks.Add(systems.Clear);
        }

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        void OnEnable() { systems.Add(this); }
        void OnDisable() { systems.Remove(this); }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }
}
