namespace UnityEngine
{
    public class RectTransform : Transform { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
}
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : UnityEngine.MonoBehaviour { }
    public class EventSystem : UIBehaviour { }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
    }
    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { }
    public interface IDragHandler : IEventSystemHandler { }
    public interface IEndDragHandler : IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { }
    public class BaseRaycaster : UIBehaviour { }
}
namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.EventSystems.UIBehaviour
    {
        protected virtual void OnPopulateMesh(VertexHelper vh) { }
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { }
    public class Selectable : UnityEngine.EventSystems.UIBehaviour { }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
    }
    public class GraphicRaycaster : UnityEngine.EventSystems.BaseRaycaster { }
    public class VertexHelper { }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent { }
}
namespace UnityEngine
{
    public static class RectTransformUtility { }
}
namespace UnityEngine.UI
{
    public class CanvasScaler : UnityEngine.EventSystems.UIBehaviour { }
    public struct ColorBlock { }
    public class LayoutElement : UnityEngine.EventSystems.UIBehaviour { }
    public static class LayoutRebuilder { }
    public class Outline : UnityEngine.EventSystems.UIBehaviour { }
    public class RectMask2D : UnityEngine.EventSystems.UIBehaviour { }
    public class ScrollRect : UnityEngine.EventSystems.UIBehaviour { }
    public class Scrollbar : Selectable { }
}
