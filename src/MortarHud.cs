/*
 * Draws a mortar HUD with four parts: an ammo-queue panel, a vignette for aiming from afar, a
 * centred sight for first-person aiming, and a small top-down aim map cut from the game's small
 * minimap texture. LateUpdate drives the HUD each frame and builds the UI on the vanilla hover
 * label's root canvas once the HUD and local player exist. When hovering a mortar, the vanilla
 * hover label is moved beside it, and its original position and alignment are saved so
 * RestoreHover can put them back. MortarRenderFocus runs on a camera's cull and render callbacks.
 * It retargets a global shader vector and widens water visibility for that render, then undoes
 * both.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MortarMod {
    /// <summary>One mortar HUD, matching the vanilla fireplace fuel gauge and ammo queue.</summary>
    public sealed class MortarHud : MonoBehaviour {
        /// <summary>
        /// _root is a full-screen container on the hover label's root canvas. _panel holds the
        /// count text and slots and is repositioned every frame.
        /// </summary>
        RectTransform _root, _panel;
        /// <summary>
        /// Parallel arrays of AmmoQueue.MaxCapacity entries, where each _icons[i] image is a child
        /// of _slots[i].
        /// </summary>
        Image[] _slots, _icons;
        TMP_Text _count, _mapLegend;
        RawImage _vignette;
        MortarSightGraphic _sight;
        Texture2D _vignetteTexture;
        /// <summary>
        /// The hover label currently displaced by MoveHover, with the position and alignment it had
        /// before, which RestoreHover writes back.
        /// </summary>
        TMP_Text _movedHover;
        Vector2 _hoverOriginalPosition;
        TextAlignmentOptions _hoverOriginalAlignment;
        /// <summary>
        /// Time.time thresholds that throttle retries: the catalogue check runs at most every 2
        /// seconds, and the slot sprite lookup at most every 1 second.
        /// </summary>
        float _catalogRetryAt, _spriteRetryAt;
        bool _catalogLogged;
        RectTransform _mapFrame;
        /// <summary>
        /// _mapSource records which minimap image _mapMaterial was copied from, so the copy can be
        /// rebuilt when that image changes.
        /// </summary>
        RawImage _aimMap, _mapSource;
        Material _mapMaterial;
        RectTransform _mortarMarker;
        MortarFlightGraphic _flights;
        MortarRangeGraphic _range;
        /// <summary>
        /// World units shown across the aim map; with the 176-pixel map image the scale is 176 /
        /// 480, about 0.367 pixels per unit.
        /// </summary>
        const float MapWorldSpan = 480f;

        void Update() {
            MortarStreaming.Tick();
            // Ammo names are looked up at draw time, but the catalogue only fills after the game prefabs exist.
            // A simple periodic retry waits for them without requiring a zone reload.
            if (!_catalogLogged && Time.time >= _catalogRetryAt && ObjectDB.instance && ZNetScene.instance) {
                _catalogRetryAt = Time.time + 2f;
                // An empty item list means the game's item prefabs are not registered yet, so the
                // check repeats after the 2-second delay.
                if (ObjectDB.instance.m_items.Count > 0) {
                    // Wait until the scene is populated too, then record exactly what this client can see.
                    AmmoCatalog.LogAvailable();
                    _catalogLogged = true;
                }
            }
        }

        // Runs after the vanilla hover label has been composed; the queue appears only for a
        // recognised mortar, while ordinary hover text remains visible.
        void LateUpdate() {
            if (_mapLegend)
                _mapLegend.text = MortarText.Get("minimap_legend");
            MortarCreatureVisibility.Update();
            // Without the vanilla hover label or local player there is nothing to attach to, so
            // the label is restored and the whole HUD hidden.
            if (!Hud.instance || !Hud.instance.m_hoverName || !Player.m_localPlayer) {
                RestoreHover();
                if (_root)
                    _root.gameObject.SetActive(false);
                return;
            }
            // The UI is built lazily here, since CreateHud needs Hud.instance.m_hoverName, checked
            // just above.
            if (!_root)
                CreateHud();
            if (!_root)
                return;
            _root.gameObject.SetActive(true);
            bool aiming = MortarLogic.ActiveMortar;
            // close means aiming in first person; the vignette and aim map are for far aiming, the
            // sight for close aiming.
            bool close = aiming && MortarLogic.ActiveMortar.FirstPerson;
            _vignette.gameObject.SetActive(aiming && !close);
            // While any of these game overlays is open, the map, sight and queue panel are all
            // hidden.
            bool overlayOpen = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                || Minimap.IsOpen() || TextInput.IsVisible() || (Chat.instance && Chat.instance.HasFocus());
            UpdateAimMap(aiming && !close && !overlayOpen);
            _sight.gameObject.SetActive(close && !overlayOpen);

            GameObject hovered = Player.m_localPlayer.GetHoverObject();
            MortarLogic mortar = hovered
                ? hovered.GetComponentInParent<MortarLogic>()
                : null;
            // While aiming, the active mortar replaces whatever the player is hovering.
            if (aiming)
                mortar = MortarLogic.ActiveMortar;
            _panel.gameObject.SetActive(mortar && !overlayOpen);
            if (!mortar || overlayOpen) {
                RestoreHover();
                return;
            }

            Vector2 screen;
            if (aiming) {
                // The aiming panel sits 9% in from the left edge and centred vertically, e.g.
                // (172.8, 540) on a 1920x1080 screen.
                screen = new Vector2(Screen.width * 0.09f, Screen.height * 0.5f);
                RestoreHover();
            } else {
                Camera camera = Utils.GetMainCamera();
                if (!camera) {
                    _panel.gameObject.SetActive(false);
                    RestoreHover();
                    return;
                }
                Vector3 above = camera.WorldToScreenPoint(mortar.transform.position + Vector3.up * 0.7f);
                // A non-positive z means the point is behind the camera, so its screen coordinates
                // would be meaningless.
                if (above.z <= 0f) {
                    _panel.gameObject.SetActive(false);
                    RestoreHover();
                    return;
                }
                screen = new Vector2(above.x, above.y);
                // The hover label is placed 56 pixels right of the point and the panel 76 pixels
                // left, so they sit on either side of the mortar.
                MoveHover(screen + Vector2.right * 56f);
                screen.x -= 76f;
            }
            // Screen points must be converted by the canvas that owns the object.
            Canvas canvas = _root.GetComponentInParent<Canvas>().rootCanvas;
            // Screen-space overlay canvases need a null camera for the conversion; other modes use
            // the canvas's world camera.
            Camera uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, uiCamera, out Vector2 local);
            _panel.anchoredPosition = local;

            AmmoQueue queue = mortar.GetQueue();
            // If the inventory GUI did not exist when the HUD was built, the slots have no sprite,
            // and the lookup is retried once per second until it succeeds.
            if (!_slots[0].sprite && Time.time >= _spriteRetryAt) {
                _spriteRetryAt = Time.time + 1f;
                Sprite slotSprite = FindVanillaSlotSprite();
                foreach (Image slot in _slots)
                    slot.sprite = slotSprite;
            }
            int capacity = mortar.AmmoCapacity;
            // Showing max(capacity, count) keeps every queued item visible even if the queue holds
            // more than the capacity. For example, capacity 5 and count 3 give 5 slots, firstY = 4
            // * 45 / 2 = 90, slots at y 90, 45, 0, -45 and -90, the count at 123, and a panel
            // height of 247.
            int displayed = Mathf.Max(capacity, queue.Count);
            float step = 45f;
            float firstY = (displayed - 1) * step / 2f;

            _count.text = queue.Count + " / " + capacity;
            _count.rectTransform.anchoredPosition = new Vector2(0f, firstY + 33f);
            _panel.sizeDelta = new Vector2(48f, displayed * step + 22f);

            // The loop visits all MaxCapacity slots so that those beyond the displayed count are
            // deactivated.
            for (int i = 0; i < AmmoQueue.MaxCapacity; i++) {
                _slots[i].gameObject.SetActive(i < displayed);
                _slots[i].rectTransform.anchoredPosition = new Vector2(0f, firstY - i * step);
                ItemDrop.ItemData item = i < queue.Count ? AmmoCatalog.GetItem(queue[i]) : null;
                _icons[i].sprite = item?.GetIcon();
                // Unity's implicit bool conversion disables the icon image when there is no item
                // or no icon.
                _icons[i].enabled = _icons[i].sprite;
                // With a slot sprite, the first slot is tinted amber when the queue is non-empty
                // and the others stay white; without one, the slots fall back to a dark fill.
                _slots[i].color = _slots[i].sprite
                    ? (i == 0 && queue.Count > 0 ? new Color(1f, 0.85f, 0.48f, 1f) : Color.white)
                    : new Color(0.15f, 0.12f, 0.08f, 0.95f);
            }
        }

        void CreateHud() {
            // Live on the hover label's root canvas, so the panel can follow the hovered mortar
            // on screen.
            Canvas canvas = Hud.instance.m_hoverName.canvas.rootCanvas;
            _root = Rect("MortarHud", canvas.transform);
            Stretch(_root);
            _vignette = Rect("Vignette", _root).gameObject.AddComponent<RawImage>();
            Stretch(_vignette.rectTransform);
            _vignette.raycastTarget = false;
            // The vignette texture is reused if it already exists, so rebuilding the HUD does not
            // create a second one.
            if (!_vignetteTexture)
                _vignetteTexture = CreateVignette();
            _vignette.texture = _vignetteTexture;
            _vignette.gameObject.SetActive(false);
            // A compact sight in the screen centre for close first-person aiming.
            _sight = Rect("DirectSight", _root).gameObject.AddComponent<MortarSightGraphic>();
            _sight.rectTransform.sizeDelta = new Vector2(84f, 84f);
            _sight.raycastTarget = false;
            _sight.gameObject.SetActive(false);

            // Aiming uses the owner's game map as the ground reference.
            _mapFrame = Rect("AimMap", _root);
            // The 182-pixel rim behind the 176-pixel map leaves a 3-pixel border on each side.
            _mapFrame.sizeDelta = new Vector2(182f, 182f);
            Image rim = _mapFrame.gameObject.AddComponent<Image>();
            rim.color = new Color(0.48f, 0.37f, 0.18f, 1f);
            rim.raycastTarget = false;
            _aimMap = Rect("Map", _mapFrame).gameObject.AddComponent<RawImage>();
            _aimMap.rectTransform.sizeDelta = new Vector2(176f, 176f);
            _aimMap.raycastTarget = false;
            RectTransform flightClip = Rect("FlightClip", _mapFrame);
            flightClip.sizeDelta = new Vector2(176f, 176f);
            // RectMask2D clips the range and flight graphics to the map square, since they are
            // drawn in world-scaled pixels that can exceed it.
            flightClip.gameObject.AddComponent<RectMask2D>();
            _range = Rect("Range", flightClip).gameObject.AddComponent<MortarRangeGraphic>();
            Stretch(_range.rectTransform);
            _range.raycastTarget = false;
            _flights = Rect("Flights", flightClip).gameObject.AddComponent<MortarFlightGraphic>();
            Stretch(_flights.rectTransform);
            _flights.raycastTarget = false;
            TMP_Text north = Text("North", _mapFrame, "N", 14f);
            north.rectTransform.sizeDelta = new Vector2(20f, 20f);
            // The map is never rotated, so world +z is drawn upward and "N" sits at the top edge.
            north.rectTransform.anchoredPosition = new Vector2(0f, 76f);
            // The "+" stays at the frame centre because UpdateAimMap centres the map on the aim
            // target.
            TMP_Text target = Text("Target", _mapFrame, "+", 26f);
            target.rectTransform.sizeDelta = new Vector2(24f, 24f);
            target.color = new Color(0.15f, 1f, 0.25f, 1f);
            _mortarMarker = Rect("Mortar", _mapFrame);
            _mortarMarker.sizeDelta = new Vector2(6f, 6f);
            Image marker = _mortarMarker.gameObject.AddComponent<Image>();
            marker.color = new Color(1f, 0.72f, 0.22f, 1f);
            marker.raycastTarget = false;
            // The legend text is set here and again each LateUpdate.
            _mapLegend = Text("Legend", _mapFrame, MortarText.Get("minimap_legend"), 12f);
            _mapLegend.rectTransform.sizeDelta = new Vector2(200f, 20f);
            _mapLegend.rectTransform.anchoredPosition = new Vector2(0f, -102f);
            _mapFrame.gameObject.SetActive(false);

            _panel = Rect("AmmoQueue", _root);
            // This size and the count position below are only initial; LateUpdate recomputes both
            // from the capacity and queue length.
            _panel.sizeDelta = new Vector2(48f, 238f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            Sprite vanilla = FindVanillaSlotSprite();

            _count = Text("Count", _panel, "0 / 5", 16f);
            _count.rectTransform.sizeDelta = new Vector2(64f, 22f);
            _count.rectTransform.anchoredPosition = new Vector2(0f, 108f);

            // Eight slots are the hard cap; unused child objects remain inactive.
            _slots = new Image[AmmoQueue.MaxCapacity];
            _icons = new Image[AmmoQueue.MaxCapacity];
            for (int i = 0; i < AmmoQueue.MaxCapacity; i++) {
                RectTransform slot = Rect("Slot" + (i + 1), _panel);
                slot.sizeDelta = new Vector2(42f, 42f);
                // These are starting positions only, because LateUpdate recentres the slots around
                // the panel middle.
                slot.anchoredPosition = new Vector2(0f, 75f - i * 45f);
                Image slotImage = slot.gameObject.AddComponent<Image>();
                slotImage.sprite = vanilla;
                // Sliced drawing keeps the slot sprite's border at its native size when the image
                // is resized.
                slotImage.type = Image.Type.Sliced;
                slotImage.raycastTarget = false;
                if (!vanilla)
                    slotImage.color = new Color(0.15f, 0.12f, 0.08f, 0.95f);
                _slots[i] = slotImage;
                RectTransform icon = Rect("Icon", slot);
                icon.sizeDelta = new Vector2(34f, 34f);
                _icons[i] = icon.gameObject.AddComponent<Image>();
                _icons[i].preserveAspect = true;
                _icons[i].raycastTarget = false;
                // Each slot shows its 1-based queue position in its top-left corner.
                TMP_Text order = Text("Order", slot, (i + 1).ToString(), 11f);
                order.alignment = TextAlignmentOptions.TopLeft;
                order.rectTransform.sizeDelta = new Vector2(36f, 36f);
                order.color = new Color(1f, 0.89f, 0.65f, 0.8f);
            }
        }

        void UpdateAimMap(bool visible) {
            Minimap minimap = Minimap.instance;
            // The map needs the minimap, its small image and material, that material's main
            // texture, and a main camera; if any is missing, the frame is hidden.
            visible = visible && minimap && minimap.m_mapImageSmall && minimap.m_mapImageSmall.material
                && minimap.m_mapImageSmall.material.GetTexture("_MainTex") && Utils.GetMainCamera();
            _mapFrame.gameObject.SetActive(visible);
            if (!visible)
                return;
            RawImage source = minimap.m_mapImageSmall;
            // The material is copied rather than shared, so the properties set below do not change
            // the game's own minimap. The copy is rebuilt and the old one destroyed when the
            // source image or its shader changes.
            if (_mapSource != source || !_mapMaterial || _mapMaterial.shader != source.material.shader) {
                if (_mapMaterial)
                    Object.Destroy(_mapMaterial);
                _mapMaterial = new Material(source.material) { name = "MortarAimMapMaterial" };
                _mapSource = source;
                _aimMap.material = _mapMaterial;
            }
            // The texture is reassigned every frame so the map follows whatever texture the
            // minimap material currently holds.
            _aimMap.texture = source.material.GetTexture("_MainTex");
            // The map is centred on the active mortar's current target.
            Vector3 target = MortarLogic.ActiveMortar.GetTargetPosition();
            // worldSize is the world width covered by the whole minimap texture, with world origin
            // at UV 0.5. If worldSize were 4000, span would be 0.12, and a target at x = 1000
            // would give u = 0.75 and a uvRect from 0.69 to 0.81.
            float worldSize = minimap.m_textureSize * minimap.m_pixelSize;
            float span = MapWorldSpan / worldSize;
            Vector2 center = new Vector2(target.x / worldSize + 0.5f, target.z / worldSize + 0.5f);
            _aimMap.uvRect = new Rect(center.x - span * 0.5f, center.y - span * 0.5f, span, span);
            // The _zoom, _pixelSize and _mapCenter values are written to the copied material only.
            _mapMaterial.SetFloat("_zoom", span);
            _mapMaterial.SetFloat("_pixelSize", 200f / span);
            _mapMaterial.SetVector("_mapCenter", target);
            // The flight graphic, range graphic and mortar marker share one scale of 176 / 480
            // pixels per world unit, so they line up with the map image.
            _flights.SetView(MortarLogic.ActiveMortar, target, 176f / MapWorldSpan);
            _range.SetView(MortarLogic.ActiveMortar.transform.position, target, 176f / MapWorldSpan);
            Vector3 relative = MortarLogic.ActiveMortar.transform.position - target;
            // A mortar at (100, -50) from the target on x and z lands at about (36.7, -18.3)
            // pixels. The marker is hidden when either offset reaches 240 units, the map's
            // half-span.
            _mortarMarker.anchoredPosition = new Vector2(relative.x, relative.z) * (176f / MapWorldSpan);
            _mortarMarker.gameObject.SetActive(Mathf.Abs(relative.x) < MapWorldSpan * 0.5f && Mathf.Abs(relative.z) < MapWorldSpan * 0.5f);
            Vector3 screenTarget = Utils.GetMainCamera().WorldToScreenPoint(target);
            Canvas canvas = _root.GetComponentInParent<Canvas>().rootCanvas;
            Camera uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screenTarget, uiCamera, out Vector2 local);
            // Place the map below the target point and keep it on screen.
            local.y -= 145f;
            local.x = Mathf.Clamp(local.x, _root.rect.xMin + 100f, _root.rect.xMax - 100f);
            local.y = Mathf.Clamp(local.y, _root.rect.yMin + 120f, _root.rect.yMax - 100f);
            _mapFrame.anchoredPosition = local;
        }

        static Sprite FindVanillaSlotSprite() {
            // Returning null while the inventory GUI is not ready makes LateUpdate retry later.
            if (!InventoryGui.instance || !InventoryGui.instance.m_playerGrid)
                return null;
            GameObject prefab = InventoryGui.instance.m_playerGrid.m_elementPrefab;
            if (!prefab)
                return null;
            // Normal slots expose an actual Button whose image is the vanilla slot; otherwise
            // look for a background child before falling back to the root image.
            InventoryElement element = prefab.GetComponent<InventoryElement>();
            if (element && element.m_button && element.m_button.image && element.m_button.image.sprite)
                return element.m_button.image.sprite;
            // Inactive children are searched too, and the name match ignores case.
            foreach (Image image in prefab.GetComponentsInChildren<Image>(true))
                if (image.sprite && (image.name.ToLowerInvariant().Contains("bkg") || image.name.ToLowerInvariant().Contains("background")))
                    return image.sprite;
            Image root = prefab.GetComponent<Image>();
            return root ? root.sprite : null;
        }

        // Moves the vanilla hover label beside the hovered mortar and restores it once hidden.
        void MoveHover(Vector2 screenPosition) {
            TMP_Text text = Hud.instance.m_hoverName;
            // The original position and alignment are captured only when a new label is taken
            // over; a previously moved label is restored first.
            if (_movedHover != text) {
                RestoreHover();
                _movedHover = text;
                _hoverOriginalPosition = text.rectTransform.anchoredPosition;
                _hoverOriginalAlignment = text.alignment;
            }
            Canvas canvas = text.canvas.rootCanvas;
            Camera uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            RectTransform parent = text.rectTransform.parent as RectTransform;
            // The screen point becomes a world point on the parent's plane. It is then shifted
            // right by width times pivot.x so the label's left edge sits at the point, and
            // MidlineLeft alignment makes the text run away from the mortar.
            RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screenPosition, uiCamera, out Vector3 world);
            text.rectTransform.position = world + parent.TransformVector(Vector3.right * text.rectTransform.rect.width * text.rectTransform.pivot.x);
            text.alignment = TextAlignmentOptions.MidlineLeft;
        }

        void RestoreHover() {
            // With nothing moved this does nothing, so it can be called every frame.
            if (_movedHover) {
                _movedHover.rectTransform.anchoredPosition = _hoverOriginalPosition;
                _movedHover.alignment = _hoverOriginalAlignment;
            }
            _movedHover = null;
        }

        static RectTransform Rect(string name, Transform parent) {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Centre anchors make anchoredPosition measure from the parent's centre, which all the
            // layout offsets above assume.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            return rect;
        }

        static void Stretch(RectTransform rect) {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        static TMP_Text Text(string name, Transform parent, string value, float size) {
            TextMeshProUGUI text = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // The vanilla hover-name asset already carries the outline and material parameters.
            text.font = Hud.instance.m_hoverName.font;
            text.fontSharedMaterial = Hud.instance.m_hoverName.fontSharedMaterial;
            text.fontSize = size;
            text.text = value;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(1f, 0.9f, 0.7f, 1f);
            text.raycastTarget = false;
            return text;
        }

        static Texture2D CreateVignette() {
            var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) {
                name = "MortarVignette",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[256 * 256];
            for (int y = 0; y < 256; y++) {
                for (int x = 0; x < 256; x++) {
                    // Each pixel is mapped to -1..1 on both axes, so distance is 0 at the centre,
                    // about 1 at edge midpoints, and about 1.41 at corners.
                    float dx = 2f * x / 255f - 1f;
                    float dy = 2f * y / 255f - 1f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels within distance 0.30 are fully transparent, and alpha rises smoothly
                    // to 0.98 of full at 1.05 and beyond. At an edge midpoint t = 0.933, smoothed
                    // to 0.988, times 0.98 and 255 gives alpha 246.
                    byte alpha = (byte)(Mathf.SmoothStep(0f, 0.98f, Mathf.InverseLerp(0.30f, 1.05f, distance)) * 255f);
                    pixels[y * 256 + x] = new Color32(0, 0, 0, alpha);
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps are built, and the CPU-side pixel copy is released, so the texture is no
            // longer readable afterwards.
            texture.Apply(false, true);
            return texture;
        }

        void OnDestroy() {
            // Creature visibility and the hover label are put back before the UI objects are
            // destroyed, and streaming state is cleared last.
            MortarCreatureVisibility.RestoreAll();
            RestoreHover();
            if (_root)
                Destroy(_root.gameObject);
            if (_vignetteTexture)
                Destroy(_vignetteTexture);
            if (_mapMaterial)
                Destroy(_mapMaterial);
            MortarStreaming.Clear();
        }
    }

    /// <summary>While aiming from afar, centres shader references on the target and widens water visibility for this camera.</summary>
    public sealed class MortarRenderFocus : MonoBehaviour {
        /// <summary>
        /// Cached property IDs avoid a string lookup on every render.
        /// </summary>
        static readonly int NetRefPos = Shader.PropertyToID("_NetRefPos");
        static readonly int VisibleDistance = Shader.PropertyToID("_VisibleMaxDistance");
        /// <summary>
        /// Each water renderer's value from before the override, used by Restore and cleared
        /// afterwards.
        /// </summary>
        readonly Dictionary<MeshRenderer, float> _waterDistances = new Dictionary<MeshRenderer, float>();
        readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        Vector4 _reference;
        bool _overridden;

        void OnPreCull() {
            // Any override still active from an earlier render is undone first, so the saved
            // values below are always the game's own.
            Restore();
            MortarLogic mortar = MortarLogic.ActiveMortar;
            if (!mortar || mortar.FirstPerson || !ZoneSystem.instance)
                return;
            // The current global is saved before being replaced, and _overridden tells Restore
            // there is something to undo.
            _reference = Shader.GetGlobalVector(NetRefPos);
            _overridden = true;
            // Shaders that depend on this reference point now measure from the aim target.
            Shader.SetGlobalVector(NetRefPos, mortar.GetTargetPosition());
            // Vanilla water's shader culls the water plane beyond this distance. Widen it for
            // this render only; Restore puts the original values back.
            foreach (Water water in Water.Instances) {
                if (!water) continue;
                MeshRenderer renderer = water.GetComponent<MeshRenderer>();
                if (!renderer) continue;
                renderer.GetPropertyBlock(_properties);
                // Without a value in the block, the material's value is the one in use.
                _waterDistances[renderer] = _properties.HasFloat(VisibleDistance) ? _properties.GetFloat(VisibleDistance) : renderer.sharedMaterial.GetFloat(VisibleDistance);
                // The visible distance is set to two zone sizes for this render.
                _properties.SetFloat(VisibleDistance, 2f * ZoneSystem.instance.m_zoneSize);
                renderer.SetPropertyBlock(_properties);
            }
            mortar.DrawCircle(GetComponent<Camera>());
        }
        /// <summary>
        /// Restoring after each render keeps other cameras on the original values; OnDisable and
        /// OnDestroy cover the case where no post-render call follows.
        /// </summary>
        void OnPostRender() { Restore(); }
        void OnDisable() { Restore(); }
        void OnDestroy() { Restore(); }

        void Restore() {
            if (!_overridden)
                return;
            Shader.SetGlobalVector(NetRefPos, _reference);
            foreach (var water in _waterDistances) {
                // Renderers destroyed since the override are skipped.
                if (!water.Key) continue;
                // The current block is read back first so that only the visible distance is reset
                // and other block values are kept.
                water.Key.GetPropertyBlock(_properties);
                _properties.SetFloat(VisibleDistance, water.Value);
                water.Key.SetPropertyBlock(_properties);
            }
            _waterDistances.Clear();
            _overridden = false;
        }
    }
}
