// Stand-in for UnityEngine.EventSystems: pointer events, their handler interfaces, and PointerInput for the host to
// deliver a click or a drag to an object the way the event system would.
using System;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public GameObject pointerDrag;
        public Vector2 position;
        public Vector2 delta;
        public bool dragging;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public static class PointerInput
    {
        private static T[] Handlers<T>(GameObject go) => go == null || !go.activeInHierarchy ? Array.Empty<T>() :
            go.GetComponents<Component>().Where(c => !(c is Behaviour b) || b.isActiveAndEnabled).OfType<T>().ToArray();

        /// <summary>The object that takes T for a pointer over go: go or its nearest parent with an active handler.</summary>
        public static GameObject Target<T>(GameObject go)
        {
            for (var t = go?.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Length > 0) return t.gameObject;
            return null;
        }

        private static void Send<T>(GameObject go, Action<T> call)
        {
            foreach (var h in Handlers<T>(go))
                try { call(h); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Press and release over go: its click handler (a Button's onClick) runs.</summary>
        public static void Click(GameObject go) => Click(go, new PointerEventData { position = Input.mousePosition });
        private static void Click(GameObject go, PointerEventData e) =>
            Send<IPointerClickHandler>(Target<IPointerClickHandler>(go), h => h.OnPointerClick(e));

        /// <summary>Press over go, move by delta, release: begin/drag/end go to its drag handler unless OnBeginDrag
        /// drops pointerDrag; the release over the pressed object is then a click, as in the event system.</summary>
        public static void Drag(GameObject go, Vector2 delta)
        {
            var e = new PointerEventData { position = Input.mousePosition, pointerDrag = Target<IDragHandler>(go) };
            if (e.pointerDrag != null)
            {
                Send<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
                e.dragging = true;
                e.delta = delta;
                e.position += delta;
                if (e.pointerDrag != null) Send<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
                if (e.pointerDrag != null) Send<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
                e.dragging = false;
            }
            Click(go, e);
        }
    }
}
