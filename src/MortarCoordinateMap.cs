/*
 * Shows a full-screen overlay around a mortar. It displays the minimap terrain with a lettered and
 * numbered coordinate grid, and the player can hover over cells, left-click to pick one, scroll to
 * zoom and middle-drag to pan. Open binds the mortar and records its position as Origin and its
 * cell count, then builds the UI on the first call only. After that, LateUpdate calls Refresh
 * every frame, which lays the panel out from the canvas size, maps a copy of the minimap material
 * onto the visible window and places the axis labels. The grid graphic sends pointer events back
 * to the map and calls Draw when its mesh is rebuilt. Draw, Cell and the label placement all turn
 * world offsets into frame units the same way: subtract Pan from the offset, then multiply by
 * pixels per world unit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MortarMod;

public sealed class MortarCoordinateMap : MonoBehaviour
{
    private RectTransform _root;
    private RectTransform _frame;
    private RawImage _terrain;
    private Material _material;
    private MortarCoordinateGridGraphic _grid;
    private MortarCoordinatePins _pins;
    private TMP_Text _legend;
    private TMP_Text _title;
    private TMP_Text _help;
    private Toggle _precision;
    private Toggle _deferred;
    private TMP_Text[] _columns;
    private TMP_Text[] _rows;

    internal MortarLogic Mortar { get; private set; }
    /// <summary>
    /// Starts at the global default and is replaced by the mortar's own cell count on every Open.
    /// </summary>
    internal int Cells { get; private set; } = MortarCoordinateGrid.Cells;
    /// <summary>
    /// Magnification of the view. At 1 the whole grid fills the frame, and Scroll clamps it to the
    /// range 1 to 8.
    /// </summary>
    internal float Zoom = 1f;
    /// <summary>
    /// World-space offset of the view centre from Origin. Its y component is world z. ClampPan
    /// bounds it so the view stays inside the grid.
    /// </summary>
    internal Vector2 Pan;
    /// <summary>
    /// Recorded once per Open, so the grid stays anchored there. Draw places the mortar marker at
    /// its current offset from this point.
    /// </summary>
    internal Vector3 Origin { get; private set; }
    /// <summary>
    /// Side length of the square frame in canvas units. Refresh recomputes it every frame.
    /// </summary>
    private float _size;
    /// <summary>
    /// A value of -1 means no cell is hovered. The column and row are always set or cleared
    /// together.
    /// </summary>
    private int _hoverColumn = -1;
    private int _hoverRow = -1;
    private float WorldSpan => Cells * MortarCoordinateGrid.CellSize;

    /// <summary>
    /// The Unity null checks make these properties false before Create has run.
    /// </summary>
    internal bool IsOpen => _root && _root.gameObject.activeSelf;
    internal bool HighPrecision => _precision && _precision.isOn;
    internal bool Deferred => _deferred && _deferred.isOn;

    internal void Open(MortarLogic mortar)
    {
        // Returns without changing anything if the HUD or minimap are missing. Create borrows the
        // HUD hover-name canvas and font, and Refresh reads the minimap texture.
        if (!Hud.instance || !Minimap.instance || !Minimap.instance.m_mapImageSmall || !Hud.instance.m_hoverName) return;
        Mortar = mortar;
        Origin = mortar.transform.position;
        Cells = mortar.CoordinateCells;
        Zoom = 1f;
        Pan = Vector2.zero;
        _hoverColumn = _hoverRow = -1;
        // The UI tree is built only once. Later opens reuse it and only reset the view state
        // above.
        if (!_root) Create();
        _root.gameObject.SetActive(true);
        _root.SetAsLastSibling();
        Refresh();
    }

    internal void Close()
    {
        // Notifies the mode only when the map was actually open, so repeated Close calls report
        // the closing once.
        if (IsOpen) MortarCoordinateMode.MapClosed();
        if (_root) _root.gameObject.SetActive(false);
        // Clearing Mortar stops the grid graphic from drawing, because its OnPopulateMesh checks
        // Map.Mortar.
        Mortar = null;
    }

    private void Create()
    {
        var canvas = Hud.instance.m_hoverName.canvas.rootCanvas;
        _root = Rect("MortarCoordinateMap", canvas.transform);
        _root.anchorMin = Vector2.zero;
        _root.anchorMax = Vector2.one;
        _root.offsetMin = _root.offsetMax = Vector2.zero;
        _root.gameObject.AddComponent<Image>().color = new Color(0.025f, 0.035f, 0.025f, 0.96f);

        _frame = Rect("TopographicMap", _root);
        _terrain = _frame.gameObject.AddComponent<RawImage>();
        _terrain.color = new Color(0.85f, 0.9f, 0.75f, 1f);

        // The grid graphic fills the frame. It is both the drawing surface for Draw and the
        // receiver of every pointer event.
        _grid = Rect("Grid", _frame).gameObject.AddComponent<MortarCoordinateGridGraphic>();
        _grid.rectTransform.anchorMin = Vector2.zero;
        _grid.rectTransform.anchorMax = Vector2.one;
        _grid.rectTransform.offsetMin = _grid.rectTransform.offsetMax = Vector2.zero;
        _grid.Map = this;

        var pinRoot = Rect("Pins", _frame);
        pinRoot.anchorMin = Vector2.zero;
        pinRoot.anchorMax = Vector2.one;
        pinRoot.offsetMin = pinRoot.offsetMax = Vector2.zero;
        // The RectMask2D clips pins that fall outside the frame.
        pinRoot.gameObject.AddComponent<RectMask2D>();
        _pins = pinRoot.gameObject.AddComponent<MortarCoordinatePins>();

        _title = Text("Title", _root, MortarText.Get("map_title"), 19f);
        _legend = Text("Legend", _root, "", 15f);
        _help = Text("Help", _root, MortarText.Get("map_help"), 15f);
        _help.alignment = TextAlignmentOptions.Center;
        _precision = Checkbox("HighPrecision", MortarText.Get("precision"));
        _deferred = Checkbox("DeferredFire", MortarText.Get("deferred"));

        // Creates labels for the largest possible grid. Refresh hides any whose index is not below
        // the current Cells.
        _columns = new TMP_Text[MortarCoordinateGrid.ExtendedCells];
        _rows = new TMP_Text[MortarCoordinateGrid.ExtendedCells];
        for (var i = 0; i < MortarCoordinateGrid.ExtendedCells; i++)
        {
            _columns[i] = Text($"Column{i}", _frame, MortarCoordinateGrid.Column(i), 10f);
            _columns[i].rectTransform.sizeDelta = new Vector2(36f, 20f);
            _rows[i] = Text($"Row{i}", _frame, (i + 1).ToString(), 10f);
            _rows[i].rectTransform.sizeDelta = new Vector2(32f, 20f);
        }
    }

    private void LateUpdate()
    {
        if (!IsOpen) return;
        // Closes the map if the mortar or the local player has gone away while it is open.
        if (!Mortar || !Hud.instance || !Player.m_localPlayer) { Close(); return; }
        _root.SetAsLastSibling();
        Refresh();
    }

    private void Refresh()
    {
        var size = _root.rect.size;
        // Fits a square frame into the canvas, leaving 600 units of width for the checkboxes and
        // 210 of height for the text, with a minimum of 100. For a 1920 by 1080 canvas this gives
        // min(1320, 870) = 870.
        _size = Mathf.Max(100f, Mathf.Min(size.x - 600f, size.y - 210f));
        _frame.sizeDelta = new Vector2(_size, _size);
        _frame.anchoredPosition = new Vector2(10f, 8f);
        _title.rectTransform.sizeDelta = new Vector2(size.x - 40f, 30f);
        _title.rectTransform.anchoredPosition = new Vector2(0f, _size * .5f + 52f);
        _legend.rectTransform.sizeDelta = new Vector2(_size + 100f, 26f);
        _legend.rectTransform.anchoredPosition = new Vector2(10f, -_size * .5f - 25f);
        _help.rectTransform.sizeDelta = new Vector2(_size + 100f, 64f);
        _help.rectTransform.anchoredPosition = new Vector2(10f, -_size * .5f - 73f);
        var precisionRect = (RectTransform)_precision.transform;
        var deferredRect = (RectTransform)_deferred.transform;
        precisionRect.sizeDelta = deferredRect.sizeDelta = new Vector2(260f, 36f);
        // Places the checkboxes to the right of the frame. The x value is the frame centre (10),
        // plus half the frame, a 24-unit gap and half the 260-unit checkbox width. The y value is
        // 62 above the frame's bottom edge.
        precisionRect.anchoredPosition = new Vector2(10f + _size * .5f + 24f + 130f, 8f - _size * .5f + 62f);
        deferredRect.anchoredPosition = precisionRect.anchoredPosition + new Vector2(0f, -42f);
        var cell = _hoverColumn < 0 ? MortarText.Get("choose_cell") : MortarCoordinateGrid.Column(_hoverColumn) + (_hoverRow + 1);
        _legend.text = MortarText.Get("map_legend", cell, WorldSpan, MortarText.Get(HighPrecision ? "spread_precise" : "spread_normal"));
        // The texts are reassigned every frame so that a change in MortarText shows up while the
        // map is open.
        _title.text = MortarText.Get("map_title");
        _help.text = MortarText.Get("map_help");
        _precision.GetComponentInChildren<TMP_Text>().text = MortarText.Get("precision");
        _deferred.GetComponentInChildren<TMP_Text>().text = MortarText.Get("deferred");

        var source = Minimap.instance.m_mapImageSmall;
        if (!source || !source.material) return;
        // Copies the minimap material once, and again only if its shader changes. The previous
        // copy is destroyed before it is replaced.
        if (!_material || _material.shader != source.material.shader)
        {
            if (_material) Destroy(_material);
            _material = new Material(source.material) { name = "MortarCoordinateMapMaterial" };
            _terrain.material = _material;
        }

        _terrain.texture = source.material.GetTexture("_MainTex");
        // World width covered by the whole minimap texture. The texture is centred on world zero,
        // so world x maps to u = x / textureWorld + 0.5.
        var textureWorld = Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize;
        var visibleWorld = WorldSpan / Zoom;
        // Fraction of the texture that is visible. With WorldSpan 1000, Zoom 2 and textureWorld
        // 20000, visibleWorld is 500 and uv is 0.025.
        var uv = visibleWorld / textureWorld;
        var center = Origin + new Vector3(Pan.x, 0f, Pan.y);
        // Subtracts half the window from the centre's texture coordinate to get the window's
        // lower-left corner.
        _terrain.uvRect = new Rect(center.x / textureWorld + .5f - uv * .5f,
            center.z / textureWorld + .5f - uv * .5f, uv, uv);
        _material.SetFloat("_zoom", uv);
        _material.SetFloat("_pixelSize", 200f / uv);
        _material.SetVector("_mapCenter", center);

        // Canvas units per world unit inside the frame.
        var pixels = _size / visibleWorld;
        // Labels every cell when a cell is at least 24 units wide on screen, otherwise only every
        // tenth cell.
        var stride = pixels * MortarCoordinateGrid.CellSize >= 24f ? 1 : 10;
        for (var i = 0; i < MortarCoordinateGrid.ExtendedCells; i++)
        {
            if (i >= Cells)
            {
                _columns[i].gameObject.SetActive(false);
                _rows[i].gameObject.SetActive(false);
                continue;
            }
            // Passing i as both column and row gives column i's x and row i's z in a single call,
            // measured from a zero origin.
            var point = MortarCoordinateGrid.Center(Vector3.zero, i, i, Cells);
            // The frame centre shows Origin plus Pan, so a position relative to Origin only needs
            // Pan subtracted.
            float x = (point.x - Pan.x) * pixels, y = (point.z - Pan.y) * pixels;
            // Hides a label when it is scrolled beyond the frame's half-size or skipped by the
            // stride.
            _columns[i].gameObject.SetActive(i % stride == 0 && Mathf.Abs(x) <= _size * .5f);
            _columns[i].rectTransform.anchoredPosition = new Vector2(x, _size * .5f + 12f);
            _rows[i].gameObject.SetActive(i % stride == 0 && Mathf.Abs(y) <= _size * .5f);
            _rows[i].rectTransform.anchoredPosition = new Vector2(-_size * .5f - 20, y);
        }

        // Marks the grid dirty so its mesh is rebuilt through Draw with this frame's hover, zoom
        // and pan.
        _grid.SetVerticesDirty();
        _pins.Refresh(Minimap.instance, center, pixels, _size, Zoom);
    }

    internal bool Cell(PointerEventData data, out int column, out int row)
    {
        column = row = -1;
        // The frame's pivot is centred, so a local point of (0, 0) is the view centre. Points
        // outside the frame rect are rejected.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_frame, data.position, data.pressEventCamera, out var local)
            || !_frame.rect.Contains(local)) return false;
        // Converts frame units back to a world offset from Origin. With _size 800, span 500 and
        // local.x 400, the result is Pan.x + 250.
        var span = WorldSpan / Zoom;
        return MortarCoordinateGrid.TryCell(
            Pan.x + local.x / _size * span,
            Pan.y + local.y / _size * span,
            out column, out row, Cells);
    }

    internal void Hover(PointerEventData data)
    {
        // Only stores the hover state. The next LateUpdate refresh redraws the highlight and the
        // legend.
        if (Cell(data, out var column, out var row)) { _hoverColumn = column; _hoverRow = row; }
        else _hoverColumn = _hoverRow = -1;
    }

    internal void Pick(PointerEventData data)
    {
        // Only left clicks that land on a valid cell reach the mode's Select.
        if (data.button != PointerEventData.InputButton.Left
            || !Cell(data, out var column, out var row)) return;
        MortarCoordinateMode.Instance.Select(column, row);
    }

    internal void Scroll(PointerEventData data)
    {
        // Each scroll notch multiplies or divides the zoom by 1.5. A delta of zero or less counts
        // as zooming out.
        Zoom = Mathf.Clamp(Zoom * (data.scrollDelta.y > 0 ? 1.5f : 1f / 1.5f), 1f, 8f);
        // Zooming out shrinks the allowed pan range, so the pan is clamped again afterwards.
        ClampPan();
    }

    internal void Drag(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Middle) return;
        var canvas = _root.GetComponentInParent<Canvas>().rootCanvas;
        // The pointer delta is in screen pixels. Dividing by the canvas scale gives canvas units,
        // and multiplying by world per canvas unit gives world units. Subtracting it makes the map
        // follow the cursor, and the 0.01 floor avoids dividing by zero.
        Pan -= data.delta / Mathf.Max(.01f, canvas.scaleFactor) * (WorldSpan / Zoom / _size);
        ClampPan();
    }

    private void ClampPan()
    {
        // Keeps the visible window inside the grid. With WorldSpan 1000 and Zoom 4, the limit is
        // 375 and the half-window is 125, which together reach the grid edge at 500. At Zoom 1 the
        // limit is 0.
        var limit = WorldSpan * .5f * (1f - 1f / Zoom);
        Pan = new Vector2(Mathf.Clamp(Pan.x, -limit, limit), Mathf.Clamp(Pan.y, -limit, limit));
    }

    internal void Draw(VertexHelper vh, Rect rect)
    {
        // Equals Refresh's _size / visibleWorld when rect is the frame's rect.
        var pixels = rect.width * Zoom / WorldSpan;
        var light = new Color(.1f, .18f, .13f, .55f);
        var heavy = new Color(.08f, .13f, .08f, .9f);
        if (_hoverColumn >= 0)
        {
            var cell = MortarCoordinateGrid.Center(Vector3.zero, _hoverColumn, _hoverRow, Cells);
            // Half-size of the highlight in world units. The highlight is smaller when high
            // precision is on.
            var half = HighPrecision ? 5f : 10f;
            Quad(vh, rect, (cell.x - Pan.x - half) * pixels, (cell.z - Pan.y - half) * pixels,
                (cell.x - Pan.x + half) * pixels, (cell.z - Pan.y + half) * pixels,
                new Color(1, .8f, .2f, .45f));
        }

        // Draws Cells + 1 lines so that both outer edges appear. Every tenth line is heavier and
        // darker.
        for (var i = 0; i <= Cells; i++)
        {
            var x = (-WorldSpan * .5f + i * MortarCoordinateGrid.CellSize - Pan.x) * pixels;
            // Horizontal lines start at the top edge and step downwards.
            var y = (WorldSpan * .5f - i * MortarCoordinateGrid.CellSize - Pan.y) * pixels;
            var width = i % 10 == 0 ? 1.5f : .65f;
            var color = i % 10 == 0 ? heavy : light;
            // Each line is a thin quad spanning the whole rect, clipped by Quad.
            Quad(vh, rect, x - width * .5f, rect.yMin, x + width * .5f, rect.yMax, color);
            Quad(vh, rect, rect.xMin, y - width * .5f, rect.xMax, y + width * .5f, color);
        }

        // The marker shows where the mortar is now relative to where it stood when the map opened.
        var offset = Mortar.transform.position - Origin;
        var mx = (offset.x - Pan.x) * pixels; var my = (offset.z - Pan.y) * pixels;
        Quad(vh, rect, mx - 4f, my - 4f, mx + 4f, my + 4f, new Color(1, .25f, .08f, 1));
    }

    private static void Quad(VertexHelper vh, Rect clip, float x0, float y0, float x1, float y1, Color color)
    {
        // Clips the quad to the rect. A quad that is empty after clipping adds no vertices.
        x0 = Mathf.Max(x0, clip.xMin); x1 = Mathf.Min(x1, clip.xMax);
        y0 = Mathf.Max(y0, clip.yMin); y1 = Mathf.Min(y1, clip.yMax);
        if (x1 <= x0 || y1 <= y0) return;
        var i = vh.currentVertCount;
        vh.AddVert(new Vector3(x0, y0), color, Vector2.zero);
        vh.AddVert(new Vector3(x1, y0), color, Vector2.zero);
        vh.AddVert(new Vector3(x1, y1), color, Vector2.zero);
        vh.AddVert(new Vector3(x0, y1), color, Vector2.zero);
        vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
    }

    private Toggle Checkbox(string name, string caption)
    {
        var root = Rect(name, _root);
        // The transparent image makes the whole checkbox row clickable.
        root.gameObject.AddComponent<Image>().color = Color.clear;
        var toggle = root.gameObject.AddComponent<Toggle>();
        // Turning navigation off stops keyboard or gamepad navigation from moving onto the
        // toggles.
        toggle.navigation = new Navigation { mode = Navigation.Mode.None };
        var box = Rect("Box", root);
        box.anchorMin = box.anchorMax = new Vector2(0f, .5f);
        box.anchoredPosition = new Vector2(13, 0);
        box.sizeDelta = new Vector2(24, 24);
        var frame = box.gameObject.AddComponent<Image>();
        frame.color = new Color(.85f, .87f, .67f, 1);
        var inside = Rect("Inside", box);
        inside.sizeDelta = new Vector2(20, 20);
        inside.gameObject.AddComponent<Image>().color = new Color(.08f, .1f, .07f, 1f);
        var checkRect = Rect("Check", box);
        checkRect.sizeDelta = new Vector2(20, 20);
        var check = checkRect.gameObject.AddComponent<MortarCoordinateCheckGraphic>();
        // The tick ignores raycasts so that clicks reach the toggle.
        check.color = frame.color; check.raycastTarget = false;
        // The toggle shows or hides the tick as its graphic. Each one starts unchecked.
        toggle.targetGraphic = frame; toggle.graphic = check; toggle.isOn = false;
        var label = Text("Label", root, caption, 16f);
        label.alignment = TextAlignmentOptions.Left;
        label.enableAutoSizing = true;
        label.fontSizeMin = 12;
        label.fontSizeMax = 16;
        label.rectTransform.anchorMin = Vector2.zero;
        label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.offsetMin = new Vector2(36, 0);
        label.rectTransform.offsetMax = Vector2.zero;
        return toggle;
    }

    private static RectTransform Rect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // Passing false to SetParent keeps the local layout values instead of preserving the world
        // position.
        rect.SetParent(parent, false); rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        return rect;
    }

    private static TMP_Text Text(string name, Transform parent, string value, float size)
    {
        var text = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        // Needs Hud.instance, which Open checks before Create runs.
        text.font = Hud.instance.m_hoverName.font;
        text.fontSharedMaterial = Hud.instance.m_hoverName.fontSharedMaterial;
        text.fontSize = size; text.text = value; text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(.85f, .87f, .67f, 1f); text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Destroys the overlay tree and the copied material, both of which the map created.
    /// </summary>
    private void OnDestroy() { if (_root) Destroy(_root.gameObject); if (_material) Destroy(_material); }
}

/// <summary>
/// Draws the tick mark for the checkboxes.
/// </summary>
public sealed class MortarCoordinateCheckGraphic : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // Two strokes join at (-1.5, -5.5) to form a tick, in units around the pivot.
        Stroke(vh, new Vector2(-7, 0), new Vector2(-1.5f, -5.5f));
        Stroke(vh, new Vector2(-1.5f, -5.5f), new Vector2(8, 7));
    }

    private void Stroke(VertexHelper vh, Vector2 a, Vector2 b)
    {
        var direction = (b - a).normalized;
        // Offsetting by 1.3 on each side gives a stroke 2.6 units wide.
        var normal = new Vector2(-direction.y, direction.x) * 1.3f;
        var i = vh.currentVertCount;
        vh.AddVert(a - normal, color, Vector2.zero); vh.AddVert(a + normal, color, Vector2.zero);
        vh.AddVert(b + normal, color, Vector2.zero); vh.AddVert(b - normal, color, Vector2.zero);
        vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
    }
}

/// <summary>
/// Mesh and input surface for the map. It draws through Map.Draw and hands pointer events to the
/// map.
/// </summary>
public sealed class MortarCoordinateGridGraphic :
    MaskableGraphic, IPointerClickHandler, IPointerMoveHandler, IScrollHandler, IDragHandler, IBeginDragHandler
{
    internal MortarCoordinateMap Map;
    /// <summary>
    /// Clears the mesh on every rebuild and draws only while a mortar is bound.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); if (Map && Map.Mortar) Map.Draw(vh, rectTransform.rect); }
    public void OnPointerClick(PointerEventData data) { if (Map) Map.Pick(data); }
    public void OnPointerMove(PointerEventData data) { if (Map) Map.Hover(data); }
    public void OnScroll(PointerEventData data) { if (Map) Map.Scroll(data); }
    public void OnDrag(PointerEventData data) { if (Map) Map.Drag(data); }
    public void OnBeginDrag(PointerEventData data) { }
}
