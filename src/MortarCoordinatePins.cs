/*
 * Mirrors the minimap's pins onto a separate square UI panel, with one child UI marker per visible
 * pin. Refresh reads the minimap's private pin list, type visibility flags and shared-data fade
 * through Harmony field accessors. It projects each pin's world X/Z around a center point into
 * panel-local units, then creates or updates a marker for each pin that lands inside the panel.
 * Markers are kept in a dictionary keyed by pin object. After each pass, any marker whose pin was
 * not accepted is destroyed, so Refresh must run on every frame the panel is shown for the markers
 * to stay in step.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MortarMod;

public sealed class MortarCoordinatePins : MonoBehaviour
{
    /// <summary>
    /// A pin keeps its marker across passes, so each Refresh only rewrites position and appearance.
    /// </summary>
    private readonly Dictionary<Minimap.PinData, Marker> _markers = new Dictionary<Minimap.PinData, Marker>();
    /// <summary>
    /// Pins accepted in the current pass; cleared at the start of Refresh and used afterwards to
    /// find stale markers.
    /// </summary>
    private readonly HashSet<Minimap.PinData> _current = new HashSet<Minimap.PinData>();
    /// <summary>
    /// Scratch list of stale pins, needed because _markers cannot be changed while its keys are
    /// being enumerated.
    /// </summary>
    private readonly List<Minimap.PinData> _removed = new List<Minimap.PinData>();
    /// <summary>
    /// These accessors bind to private Minimap members by name when the class is initialized.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    private static readonly AccessTools.FieldRef<Minimap, bool[]> VisibleTypes = AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
    private static readonly AccessTools.FieldRef<Minimap, float> SharedFade = AccessTools.FieldRefAccess<Minimap, float>("m_sharedMapDataFade");
    /// <summary>
    /// Delegate bound to Minimap's private UpdateDynamicPins, taking the map and a float.
    /// </summary>
    internal static readonly System.Action<Minimap, float> UpdateDynamicPins =
        AccessTools.MethodDelegate<System.Action<Minimap, float>>(AccessTools.Method(typeof(Minimap), "UpdateDynamicPins"));

    /// <summary>
    /// center is the world point shown at the panel middle, pixels is the scale from world units to
    /// panel units, and size is the panel side length; zoom only decides whether labels show.
    /// </summary>
    internal void Refresh(Minimap map, Vector3 center, float pixels, float size, float zoom)
    {
        _current.Clear();
        bool[] visible = VisibleTypes(map);
        float fade = SharedFade(map);
        foreach (Minimap.PinData pin in Pins(map))
        {
            int type = (int)pin.m_type;
            // Skips pins with no icon, pins marked for deletion, and pin types outside the
            // visibility array or switched off. It also skips pins with a non-zero owner ID while
            // the shared-data fade is zero or below.
            if (!pin.m_icon || pin.m_shouldDelete || type < 0 || type >= visible.Length || !visible[type] || pin.m_ownerID != 0L && fade <= 0f)
                continue;
            // A pin that is outside the square or has a non-finite position is not added to
            // _current, so any marker it had is removed below.
            if (!Project(pin.m_pos, center, pixels, size, out Vector2 local))
                continue;
            _current.Add(pin);
            if (!_markers.TryGetValue(pin, out Marker marker))
            {
                marker = Create(map);
                _markers.Add(pin, marker);
            }
            marker.Root.anchoredPosition = local;
            marker.Icon.sprite = pin.m_icon;
            // Pins with owner ID 0 are white; others are grey with alpha 0.8 times fade, e.g. a
            // fade of 0.5 gives alpha 0.4.
            Color color = pin.m_ownerID == 0L ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.8f * fade);
            marker.Icon.color = color;
            // Base size is 19 or 28; animated pins scale by 0.6 to 1.0 following sin(5t), e.g. a
            // 19 pin pulses between 11.4 and 19.
            float pinSize = pin.m_doubleSize ? 28f : 19f;
            if (pin.m_animate)
                pinSize *= 0.8f + Mathf.Sin(Time.time * 5f) * 0.2f;
            marker.Root.sizeDelta = new Vector2(pinSize, pinSize);
            // The check overlay shows only for checked pins and only when Create found a check
            // sprite.
            marker.Check.gameObject.SetActive(pin.m_checked && marker.Check.sprite);
            // A null name becomes an empty string, and it is localized only when a Localization
            // instance exists.
            marker.Name.text = Localization.instance == null ? pin.m_name ?? "" : Localization.instance.Localize(pin.m_name ?? "");
            marker.Name.color = color;
            // Labels need non-empty text and appear at zoom 2 or more, except Ping pins, which are
            // labelled at any zoom.
            marker.Name.gameObject.SetActive(marker.Name.text.Length > 0 && (zoom >= 2f || pin.m_type == Minimap.PinType.Ping));
        }
        // Any marker whose pin was not accepted in this pass is destroyed, including markers for
        // pins that are filtered out, off-panel, or gone from the list.
        _removed.Clear();
        foreach (Minimap.PinData pin in _markers.Keys)
            if (!_current.Contains(pin))
                _removed.Add(pin);
        foreach (Minimap.PinData pin in _removed)
        {
            Destroy(_markers[pin].Root.gameObject);
            _markers.Remove(pin);
        }
    }

    /// <summary>
    /// Scales the X and Z offsets from center by pixels, and accepts the point when both lie within
    /// half of size. Example: center at origin, pixels 2, size 200 and a position x 40, z -30 give
    /// local (80, -60), which is accepted since both are within 100. local is written even when
    /// false is returned.
    /// </summary>
    internal static bool Project(Vector3 position, Vector3 center, float pixels, float size, out Vector2 local)
    {
        local = new Vector2((position.x - center.x) * pixels, (position.z - center.z) * pixels);
        return MortarViewMath.IsFinite(position) && Mathf.Abs(local.x) <= size * 0.5f && Mathf.Abs(local.y) <= size * 0.5f;
    }

    /// <summary>
    /// Builds a marker under this object: a root RectTransform carrying the pin Image, a Checked
    /// child Image stretched over it, and a Name label below it. The check sprite comes from the
    /// Checked child of the minimap's pin prefab when present, and is null otherwise. All three
    /// have raycasts off, so markers do not catch pointer input.
    /// </summary>
    private Marker Create(Minimap map)
    {
        Marker marker = new Marker();
        marker.Root = Rect("MapPin", transform);
        marker.Icon = marker.Root.gameObject.AddComponent<Image>();
        marker.Icon.preserveAspect = true;
        marker.Icon.raycastTarget = false;
        marker.Check = Rect("Checked", marker.Root).gameObject.AddComponent<Image>();
        marker.Check.rectTransform.anchorMin = Vector2.zero;
        marker.Check.rectTransform.anchorMax = Vector2.one;
        marker.Check.rectTransform.offsetMin = marker.Check.rectTransform.offsetMax = Vector2.zero;
        Transform checkedIcon = map.m_pinPrefab ? map.m_pinPrefab.transform.Find("Checked") : null;
        Image prefabCheck = checkedIcon ? checkedIcon.GetComponent<Image>() : null;
        marker.Check.sprite = prefabCheck ? prefabCheck.sprite : null;
        marker.Check.raycastTarget = false;
        marker.Check.preserveAspect = true;
        marker.Name = Rect("Name", marker.Root).gameObject.AddComponent<TextMeshProUGUI>();
        // The font is copied from the HUD hover name, so Hud.instance must exist whenever a new
        // marker is created.
        marker.Name.font = Hud.instance.m_hoverName.font;
        marker.Name.fontSharedMaterial = Hud.instance.m_hoverName.fontSharedMaterial;
        marker.Name.fontSize = 11f;
        marker.Name.richText = false;
        marker.Name.alignment = TextAlignmentOptions.Top;
        // Bottom-center anchor with a top pivot hangs the label 2 units below the icon's lower
        // edge, with a 150 by 32 box.
        marker.Name.rectTransform.anchorMin = marker.Name.rectTransform.anchorMax = new Vector2(0.5f, 0f);
        marker.Name.rectTransform.pivot = new Vector2(0.5f, 1f);
        marker.Name.rectTransform.anchoredPosition = new Vector2(0f, -2f);
        marker.Name.rectTransform.sizeDelta = new Vector2(150f, 32f);
        marker.Name.raycastTarget = false;
        return marker;
    }

    /// <summary>
    /// SetParent with false keeps local values instead of world position; pivot and anchors are
    /// centered.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        return rect;
    }

    /// <summary>
    /// Holds the UI pieces of one marker; Root owns the other three, so destroying it removes them
    /// all.
    /// </summary>
    private sealed class Marker
    {
        internal RectTransform Root;
        internal Image Icon;
        internal Image Check;
        internal TMP_Text Name;
    }
}
