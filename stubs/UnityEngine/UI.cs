// Stand-in for UnityEngine.UI: Graphic (mesh rebuilt through OnPopulateMesh), VertexHelper, Image, RawImage, RectMask2D,
// Selectable, Button, Toggle; plus UIDump, the host's listing of what the canvases draw and its pointer hit test.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

// Keeps what OnPopulateMesh added; the host reads the counts.
public class VertexHelper
{
    public readonly List<Vector3> Positions = new();
    public readonly List<int> Indices = new();
    public int currentVertCount => Positions.Count;
    public int currentIndexCount => Indices.Count;
    public void Clear() { Positions.Clear(); Indices.Clear(); }
    public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => Positions.Add(position);
    public void AddTriangle(int idx0, int idx1, int idx2) => Indices.AddRange(new[] { idx0, idx1, idx2 });
}

[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : UIBehaviour
{
    readonly VertexHelper _geometry = new();
    bool _dirty = true;
    Rect _builtRect;
    public virtual Color color { get; set; } = Color.white;
    public virtual Material material { get; set; }
    public bool raycastTarget = true;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>();
    public void SetVerticesDirty() => _dirty = true;

    // The mesh as the canvas would draw it now: rebuilt when marked dirty or when the rect changed, as Unity does before rendering.
    public VertexHelper Geometry
    {
        get
        {
            var r = rectTransform.rect;
            if (_dirty || !r.Equals(_builtRect)) { _dirty = false; _builtRect = r; OnPopulateMesh(_geometry); }
            return _geometry;
        }
    }

    protected virtual void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var r = rectTransform.rect;
        vh.AddVert(new Vector3(r.xMin, r.yMin, 0), color, Vector2.zero);
        vh.AddVert(new Vector3(r.xMin, r.yMax, 0), color, Vector2.zero);
        vh.AddVert(new Vector3(r.xMax, r.yMax, 0), color, Vector2.zero);
        vh.AddVert(new Vector3(r.xMax, r.yMin, 0), color, Vector2.zero);
        vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
    }
}

public abstract class MaskableGraphic : Graphic { }

public class Image : MaskableGraphic
{
    public enum Type { Sliced = 1 }
    public Sprite sprite;
    public Type type;
    public bool preserveAspect;
}

public class RawImage : MaskableGraphic
{
    public Texture texture;
    public Rect uvRect = new(0, 0, 1, 1);
}

// Clips its children: the hit test ignores points outside it.
public class RectMask2D : UIBehaviour { }

public struct Navigation
{
    public enum Mode { None }
    public Mode mode;
}

public class Selectable : UIBehaviour
{
    public Graphic targetGraphic;
    public Navigation navigation;
    public Image image => targetGraphic as Image;
}

public class Button : Selectable { }

// A left click flips isOn; the check graphic is shown only while on.
public class Toggle : Selectable, IPointerClickHandler
{
    public Graphic graphic;
    bool _isOn;
    public bool isOn { get => _isOn; set { _isOn = value; if (graphic) graphic.enabled = value; } }
    public void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) isOn = !isOn; }
}

public static class UIDump
{
    // One line per drawn graphic, bottom to top: path below its canvas, type, screen rect, colour, and its text, image or triangles.
    public static List<string> Describe() => Drawn(null).Select(g =>
    {
        var r = ScreenRect(g.rectTransform);
        Color32 c = g.color;
        var detail = g switch
        {
            TMP_Text t => $"\"{t.text}\"",
            Image i => i.sprite ? "sprite " + i.sprite.name : "",
            RawImage i => i.texture ? "texture " + i.texture.name : "",
            _ => g.Geometry.currentIndexCount / 3 + " triangles"
        };
        return $"{Path(g.transform)} {g.GetType().Name} at {r.xMin:0},{r.yMin:0} size {r.width:0}x{r.height:0} #{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2} {detail}".TrimEnd();
    }).ToList();

    // The top-most raycast target under a screen point: the last one drawn.
    public static Graphic Raycast(Vector2 screenPoint) => Drawn(screenPoint).LastOrDefault();

    public static Rect ScreenRect(RectTransform t)
    {
        var c = new Vector3[4];
        t.GetWorldCorners(c);
        float x = Mathf.Min(c[0].x, c[2].x), y = Mathf.Min(c[0].y, c[2].y);
        return new Rect(x, y, Mathf.Max(c[0].x, c[2].x) - x, Mathf.Max(c[0].y, c[2].y) - y);
    }

    static string Path(Transform t) => t.parent && !(t.parent.GetComponent<Canvas>() is Canvas c && c.isRootCanvas) ? Path(t.parent) + "/" + t.name : t.name;

    static List<Graphic> Drawn(Vector2? point)
    {
        var list = new List<Graphic>();
        foreach (var canvas in Object.FindObjectsOfType<Canvas>().Where(c => c.isActiveAndEnabled && c.isRootCanvas))
            Walk(canvas.transform, point, list);
        return list;
    }

    static void Walk(Transform t, Vector2? point, List<Graphic> list)
    {
        if (!t.gameObject.activeSelf || point is Vector2 p && t.GetComponent<RectMask2D>() && !ScreenRect((RectTransform)t).Contains(p)) return;
        if (t.GetComponent<Graphic>() is Graphic g && g.enabled && (point is not Vector2 q || g.raycastTarget && ScreenRect(g.rectTransform).Contains(q))) list.Add(g);
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), point, list);
    }
}
