// Stand-in for the game's HUD and views: Hud, GuiBar, MessageHud, Minimap (+PinData), InventoryGui, GameCamera,
// DepthCamera, Chat, Console, Menu, TextInput and Localization. Plain behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
    public GuiBar m_stealthBar;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // The hover label shows the hovered object's hover text, as the game's crosshair does (host: m_hoverName.text).
    void Update()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var hover = player.GetHoverObject();
        var hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable == null ? "" : Localization.instance.Localize(hoverable.GetHoverText());
        UpdateStealth(player, 0f);
    }

    // Nobody sneaks here, so the stealth bar is hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateStealth(Player player, float bowDrawPercentage) => m_stealthBar.gameObject.SetActive(false);
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 100f;
    public void SetValue(float value)
    {
        if (m_bar) m_bar.sizeDelta = new Vector2(m_width * Mathf.Clamp01(value), m_bar.sizeDelta.y);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    // Host-facing: every message shown, localized.
    public static event Action<MessageType, string> Message;
    public static MessageHud instance;
    public TMP_Text m_messageText;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (m_messageText) m_messageText.text = text;
        Message?.Invoke(type, text);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon3 = 3, Ping = 12 }
    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public long m_ownerID;
        public bool m_checked, m_doubleSize, m_animate, m_shouldDelete;
    }

    public static Minimap instance;
    public RawImage m_mapImageSmall;
    public GameObject m_pinPrefab;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    List<PinData> m_pins = new();
    bool[] m_visibleIconTypes = new bool[(int)PinType.Ping + 1];
    float m_sharedMapDataFade = 1f;

    void Awake()
    {
        instance = this;
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
    }
    void OnDestroy() { if (instance == this) instance = null; }

    // The large map never opens here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsOpen() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => UpdateDynamicPins(Time.deltaTime);

    // Pins that follow the world (players, pings) would move here; the pins of this world stay where they are.
    void UpdateDynamicPins(float dt) => m_pins.RemoveAll(p => p.m_shouldDelete);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_checked = isChecked, m_ownerID = ownerID };
        var tex = new Texture2D(32, 32) { name = "mapicon_" + type };
        pin.m_icon = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        m_pins.Add(pin);
        return pin;
    }
}

public class InventoryElement : MonoBehaviour { public Button m_button; }
public class InventoryGrid : MonoBehaviour { public GameObject m_elementPrefab; }

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    void Awake() => instance = this;
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    void Awake() => instance = this;
    public bool HasFocus() => false;
}

// The game's console. In the global namespace it shadows System.Console, so plain writes are handed on to that.
public static class Console
{
    public static bool IsVisible() => false;
    public static void WriteLine(object value) => System.Console.WriteLine(value);
}
public static class Menu { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }

// Holds the main camera: each LateUpdate places it behind the local player's eye, looking along the player's look.
public class GameCamera : MonoBehaviour
{
    public float m_minDistance = 1f;
    float m_distance = 4f;

    void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        Vector3 look = player.GetLookDir();
        transform.SetPositionAndRotation(player.GetEyePoint() - look * m_distance, Quaternion.LookRotation(look));
    }
}

// Renders the scene's depth from above the view into m_texture for the water and sky shaders, every frame here.
public class DepthCamera : MonoBehaviour
{
    public float m_offset = 50f;
    public Shader m_depthShader;
    public RenderTexture m_texture;
    Camera m_camera;

    void Awake()
    {
        m_camera = GetComponent<Camera>();
        m_texture ??= new RenderTexture(256, 256, 16) { name = "DepthTexture" };
    }
    void LateUpdate() => RenderDepth();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RenderDepth()
    {
        var main = Utils.GetMainCamera();
        if (!main || !m_camera) return;
        transform.position = main.transform.position + Vector3.up * m_offset;
        m_camera.RenderWithShader(m_depthShader, "RenderType");
        Shader.SetGlobalTexture("_SkyAlphaTexture", m_texture);
        Shader.SetGlobalVector("_SkyAlphaPosition", transform.position);
    }
}

// The game's words by "$key"; CustomLocalization (Jotunn) adds its own with AddWord. SetLanguage starts the language
// again from the game's (English) words and raises OnLanguageChange, on which translations are added again.
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public static event Action OnLanguageChange;
    static readonly Dictionary<string, string> s_gameWords = new();
    readonly Dictionary<string, string> m_words = new(s_gameWords);
    string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        foreach (var pair in s_gameWords) m_words[pair.Key] = pair.Value;
        OnLanguageChange?.Invoke();
    }
    public void AddWord(string key, string text) => m_words[key] = text;
    // Known words of the game, in every language here (GameContent adds them).
    internal static void AddGameWord(string key, string text) { s_gameWords[key] = text; instance.m_words[key] = text; }

    // Replaces each $token it knows ($KEY_<button> by the button's key); unknown tokens stay as they are.
    public string Localize(string text) => text == null ? "" : Regex.Replace(text, @"\$(\w+)", m => Word(m.Groups[1].Value) ?? m.Value);
    string Word(string key) => m_words.TryGetValue(key, out var w) ? w : key.StartsWith("KEY_") ? ZInput.KeyName(key.Substring(4)) : null;
}
