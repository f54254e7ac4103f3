// Stand-in for TextMeshPro's UI text (TMP_Text, TextMeshProUGUI): a Graphic holding its text and settings, written from the mod's callers.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions { TopLeft, Top, Left, Center, MidlineLeft }

public class TMP_FontAsset : Object { }

public abstract class TMP_Text : MaskableGraphic
{
    public string text = "";
    public TMP_FontAsset font;
    public Material fontSharedMaterial;
    public float fontSize = 36, fontSizeMin, fontSizeMax;
    public TextAlignmentOptions alignment;
    public bool enableAutoSizing, richText = true;
}

public class TextMeshProUGUI : TMP_Text { }
