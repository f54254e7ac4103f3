// Stand-in for UnityEngine's screen-space UI layout and input: Screen (fixed 1920 x 1080), RectTransform, RectTransformUtility,
// Canvas, Input (the host sets keys) and KeyCode. Written from the mod's callers; overlay canvases only.
using System.Collections.Generic;

namespace UnityEngine;

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public enum RenderMode { ScreenSpaceOverlay }

// A root overlay canvas covers the screen: its rect is the screen in canvas units, its position the screen's centre,
// so every UI element's world position is its position in screen pixels.
[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode;
    public Camera worldCamera;
    public float scaleFactor => 1f;
    public bool isRootCanvas => rootCanvas == this;
    public Canvas rootCanvas
    {
        get
        {
            var root = this;
            for (var t = transform.parent; t; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c) root = c;
            return root;
        }
    }
}

// Layout as Unity's: anchoredPosition is the pivot's offset from the anchor reference point in the parent's rect;
// localPosition is derived from it, so a parent's size change moves its children.
public sealed class RectTransform : Transform
{
    public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), sizeDelta = new(100, 100), anchoredPosition;

    Canvas Overlay => _parent is not RectTransform && GetComponent<Canvas>() is { renderMode: RenderMode.ScreenSpaceOverlay } c ? c : null;
    Vector2 AnchorPoint => _parent is RectTransform p ? p.rect.min + p.rect.size * (anchorMin + (anchorMax - anchorMin) * pivot) : Vector2.zero;

    public Rect rect
    {
        get
        {
            var size = Overlay is Canvas c ? new Vector2(Screen.width, Screen.height) / c.scaleFactor
                : (_parent is RectTransform p ? p.rect.size * (anchorMax - anchorMin) : Vector2.zero) + sizeDelta;
            return new Rect(-size * pivot, size);
        }
    }

    public override Vector3 localPosition
    {
        get
        {
            if (Overlay) { var centre = new Vector3(Screen.width / 2f, Screen.height / 2f, 0); return _parent ? _parent.InverseTransformPoint(centre) : centre; }
            var p = AnchorPoint + anchoredPosition;
            return new Vector3(p.x, p.y, _localPosition.z);
        }
        set { anchoredPosition = (Vector2)value - AnchorPoint; _localPosition.z = value.z; }
    }

    public Vector2 offsetMin
    {
        get => anchoredPosition - sizeDelta * pivot;
        set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += d * (Vector2.one - pivot); }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
        set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += d * pivot; }
    }

    // Bottom-left, top-left, top-right, bottom-right, in world space (screen pixels on an overlay canvas).
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        var r = rect;
        fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
        fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
        fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
        fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
    }
}

// Overlay canvases only (camera null): screen pixels are world units on the rect's plane.
public static class RectTransformUtility
{
    public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
    {
        worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
        return true;
    }

    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world);
        localPoint = rect.InverseTransformPoint(world);
        return true;
    }
}

// The host presses and releases keys with SetKey; StubEngine.Step calls EndFrame, so the Down/Up edges last one frame.
public static class Input
{
    static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new();
    public static bool GetKey(KeyCode key) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
    public static void SetKey(KeyCode key, bool pressed) { if (pressed ? Held.Add(key) : Held.Remove(key)) (pressed ? Down : Up).Add(key); }
    public static void EndFrame() { Down.Clear(); Up.Clear(); }
}

public enum KeyCode
{
    None, Escape = 27, Space = 32, A = 97, D = 100, E, J = 106, S = 115, U = 117, W = 119, Y = 121,
    RightShift = 303, LeftShift, LeftControl = 306, Mouse0 = 323, Mouse1
}
