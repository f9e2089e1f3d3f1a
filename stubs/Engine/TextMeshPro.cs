// Stand-in for TextMesh Pro (TMPro): labels keep their text and settings, and measure it plainly.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public sealed class TMP_FontAsset : ScriptableObject { }

public static class TMP_Settings
{
    public static TMP_FontAsset? defaultFontAsset { get; set; }
}

/// <summary>TextMesh Pro's own numbers: horizontal in the low byte, vertical in the high one.</summary>
public enum TextAlignmentOptions
{
    TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
    Left = 0x201, Center = 0x202, Right = 0x204,
    BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
    BaselineLeft = 0x801, Baseline = 0x802, BaselineRight = 0x804,
    MidlineLeft = 0x2001, Midline = 0x2002, MidlineRight = 0x2004,
    CaplineLeft = 0x4001, Capline = 0x4002, CaplineRight = 0x4004,
}

public enum VerticalAlignmentOptions { Top = 0x100, Middle = 0x200, Bottom = 0x400, Baseline = 0x800, Geometry = 0x1000, Capline = 0x2000 }

[System.Flags]
public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

public abstract class TMP_Text : MaskableGraphic
{
    public string text { get; set; } = "";
    public TMP_FontAsset? font { get; set; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; }
    public float fontSizeMax { get; set; }
    public bool enableAutoSizing { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public FontStyles fontStyle { get; set; }
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public bool richText { get; set; } = true;
    public Vector4 margin { get; set; }
    public float characterSpacing { get; set; }

    /// <summary>Each visible character is half the font size wide; a line is one font size high.</summary>
    public Vector2 GetPreferredValues(string text)
    {
        var plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
        return new Vector2(plain.Length * (fontSize * 0.5f + characterSpacing), fontSize);
    }
}

public sealed class TextMeshProUGUI : TMP_Text { }
