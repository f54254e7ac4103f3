// Stand-in for UnityEngine.EventSystems: pointer events with their data and handler interfaces, and an EventSystem that the
// host drives (Pointer, Click, Scroll, Drag at screen pixels), delivering each event to the top-most raycast target.
using System;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems;

public abstract class UIBehaviour : MonoBehaviour { }

public interface IEventSystemHandler { }
public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

public class PointerEventData
{
    public enum InputButton { Left, Middle = 2 }
    public PointerEventData(EventSystem eventSystem) { }
    public Vector2 position, delta, scrollDelta;
    public InputButton button;
    public Camera pressEventCamera => null;
}

public class EventSystem : UIBehaviour
{
    static Vector2 _pointer;

    // Each call returns the object whose handlers took the event, or null when none did.
    public static GameObject Pointer(Vector2 position)
    {
        var data = Data(position, PointerEventData.InputButton.Left);
        data.delta = position - _pointer;
        _pointer = position;
        return Send<IPointerMoveHandler>(position, h => h.OnPointerMove(data));
    }

    public static GameObject Click(Vector2 position, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        Pointer(position);
        var data = Data(position, button);
        return Send<IPointerClickHandler>(position, h => h.OnPointerClick(data));
    }

    public static GameObject Scroll(Vector2 position, float delta)
    {
        Pointer(position);
        var data = Data(position, PointerEventData.InputButton.Left);
        data.scrollDelta = new Vector2(0, delta);
        return Send<IScrollHandler>(position, h => h.OnScroll(data));
    }

    // Press at position, move by delta and release: begin-drag and drag go to the drag handler under the press point.
    public static GameObject Drag(Vector2 position, Vector2 delta, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        Pointer(position);
        var data = Data(position + delta, button);
        data.delta = delta;
        var target = Send<IDragHandler>(position, h => { });
        if (target)
        {
            foreach (var h in Handlers<IBeginDragHandler>(target.transform)) h.OnBeginDrag(data);
            foreach (var h in Handlers<IDragHandler>(target.transform)) h.OnDrag(data);
        }
        _pointer = position + delta;
        return target;
    }

    static PointerEventData Data(Vector2 position, PointerEventData.InputButton button) => new(null) { position = position, button = button };

    static T[] Handlers<T>(Transform t) => t.GetComponents<MonoBehaviour>().Where(b => b.isActiveAndEnabled).OfType<T>().ToArray();

    // Like Unity's ExecuteHierarchy: the first object from the hit upwards that has handlers of T gets the event.
    static GameObject Send<T>(Vector2 position, Action<T> action)
    {
        var hit = UIDump.Raycast(position);
        for (var t = hit ? hit.transform : null; t; t = t.parent)
        {
            var handlers = Handlers<T>(t);
            if (handlers.Length == 0) continue;
            Array.ForEach(handlers, action);
            return t.gameObject;
        }
        return null;
    }
}
