/*
 * Shared building blocks for the plugin's uGUI overlay: a colour palette, rounded and fade sprites
 * drawn in code and cached on first use, factories for rect objects, images and TMP labels, anchor
 * helpers and guarded menu sounds. Labels made before the game's font is known are kept in Texts.
 * When TryResolveFont finds a font, it goes back and gives those labels the font.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MapVote;

internal static class Ui
{
    // Every graphic here is a flat rounded rect the plugin builds itself.
    internal static readonly Color Panel = Hex("0D0D10F2");
    internal static readonly Color Text = Hex("F3EEE4");
    internal static readonly Color Muted = Hex("8E887E");
    internal static readonly Color Amber = Hex("FFB31A");
    internal static readonly Color Ink = Hex("141414");
    static readonly Color[] PlayerColors =
    {
        Hex("FFB31A"), Hex("4FD1C5"), Hex("F56565"), Hex("9F7AEA"),
        Hex("68D391"), Hex("63B3ED"), Hex("F687B3"), Hex("F6E05E"),
    };

    static Sprite? _rounded, _roundedSmall, _fade;
    static TMP_FontAsset? _font;
    static readonly List<TextMeshProUGUI> Texts = new();

    public static Sprite Rounded => _rounded ??= MakeRounded(64, 14);
    public static Sprite RoundedSmall => _roundedSmall ??= MakeRounded(32, 6);
    public static Sprite FadeRight => _fade ??= MakeFade(64);
    public static bool FontReady => _font;

    /// <summary>
    /// A "#" is added before parsing, so eight-digit strings such as "0D0D10F2" carry alpha, and a
    /// string that can't be parsed shows as magenta.
    /// </summary>
    public static Color Hex(string hex) => ColorUtility.TryParseHtmlString("#" + hex, out Color c) ? c : Color.magenta;
    public static string HexOf(Color c) => ColorUtility.ToHtmlStringRGB(c);
    public static Color WithAlpha(this Color c, float a) => new(c.r, c.g, c.b, a);
    /// <summary>
    /// The second modulo keeps negative actor numbers in range: actor -3 gives -3 % 8 = -3, then
    /// (−3 + 8) % 8 = 5, and actor 9 maps to 1.
    /// </summary>
    public static Color PlayerColor(int actor) => PlayerColors[((actor % PlayerColors.Length) + PlayerColors.Length) % PlayerColors.Length];
    /// <summary>
    /// Exponential smoothing that doesn't depend on frame rate, and it uses unscaled time, so it
    /// still moves while the game's timeScale is zero. At speed 10 and a 0.016 s frame it closes
    /// about 15% of the gap.
    /// </summary>
    public static float Damp(float current, float target, float speed) => Mathf.Lerp(current, target, 1f - Mathf.Exp(-speed * Time.unscaledDeltaTime));
    public static bool KeyDown(Key key) => Keyboard.current != null && key != Key.None && Keyboard.current[key].wasPressedThisFrame;

    public static RectTransform Rect(string name, Transform parent)
    {
        // The new object takes its parent's layer, and SetParent with false keeps local values
        // rather than preserving world position.
        var obj = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var rt = (RectTransform)obj.transform;
        rt.SetParent(parent, false);
        return rt;
    }

    public static Image Image(string name, Transform parent, Color color, Sprite? sprite = null)
    {
        var image = Rect(name, parent).gameObject.AddComponent<Image>();
        image.color = color;
        // Graphics here never take pointer hits, so they don't block clicks on what lies beneath
        // them.
        image.raycastTarget = false;
        if (sprite)
        {
            image.sprite = sprite;
            // Sprites with a border, like the rounded ones, are sliced so corners keep their size
            // when stretched, while the borderless fade just stretches.
            image.type = sprite.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
        }

        return image;
    }

    public static TextMeshProUGUI Label(string name, Transform parent, float size, Color color,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft,
        FontStyles style = FontStyles.Bold, TMP_FontAsset? font = null)
    {
        var label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.fontSize = size;
        label.color = color;
        label.alignment = align;
        label.fontStyle = style;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;
        label.richText = true;
        // Margin breaks the ascent/descent padding out of the layout box, so centring lands on the glyph
        // rather than on the font's line.
        int vertical = (int)align & 0xFF00;
        label.margin = new Vector4(0f,
            vertical == (int)VerticalAlignmentOptions.Top ? 0f : -size,
            0f,
            vertical == (int)VerticalAlignmentOptions.Bottom ? 0f : -size);
        // A label given its own font is left out of Texts, so a later font resolution never
        // overrides it.
        if (font)
        {
            label.font = font;
            return label;
        }
        if (_font)
            label.font = _font;
        // Destroyed labels test false in Unity, so pruning them once the list passes 256 stops it
        // from growing without limit.
        if (Texts.Count > 256)
            Texts.RemoveAll(t => !t);
        Texts.Add(label);
        return label;
    }

    public static RectTransform Place(this RectTransform r, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        // Anchors and pivot share one point, so pos is an offset from that point and size is
        // absolute: anchor (1, 0) pins the rect's bottom-right corner.
        r.anchorMin = r.anchorMax = r.pivot = anchor;
        r.anchoredPosition = pos;
        r.sizeDelta = size;
        return r;
    }

    public static RectTransform Fill(this RectTransform r, float l = 0f, float t = 0f, float rt = 0f, float b = 0f)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.pivot = new Vector2(0.5f, 0.5f);
        r.offsetMin = new Vector2(l, b);
        // The offsets are negated so positive right and top insets pull the edges inward.
        r.offsetMax = new Vector2(-rt, -t);
        return r;
    }

    // The game's TMP font, preferring text that sits under the HUD or a menu page.
    public static void TryResolveFont(Transform ours)
    {
        // Once a font is found, every later call returns here straight away.
        if (_font)
            return;
        TMP_FontAsset? found = null;
        int best = -1;
        // Passing true includes inactive objects, so text on closed menu pages is searched as
        // well.
        foreach (TextMeshProUGUI text in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(true))
        {
            if (!text.font || text.transform.IsChildOf(ours))
                continue;
            // Text under the HUD or a menu page scores 2 and all other text scores 1. The strict
            // comparison keeps the first font found at the highest score.
            int scope = text.GetComponentInParent<HUDCanvas>() || text.GetComponentInParent<MenuPage>() ? 2 : 1;
            if (scope > best)
            {
                found = text.font;
                best = scope;
            }
        }
        found ??= TMP_Settings.defaultFontAsset;
        // With no font at all, nothing is stored, so a later call can try again.
        if (!found)
            return;
        _font = found;
        Texts.RemoveAll(t => !t);
        foreach (TextMeshProUGUI t in Texts)
            t.font = _font;
    }

    public static void Sound(Action<MenuManager> play)
    {
        // Sound failures are logged at debug level and swallowed, so a failed click never stops
        // the UI code that called it.
        try
        {
            if (MenuManager.instance) play(MenuManager.instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Menu sound failed: " + e.Message);
        }
    }

    public static void Click(MenuManager.MenuClickEffectType type, float pitch = -1f, float volume = -1f) =>
        Sound(m => Compat.Call(m, "MenuEffectClick", type, null, pitch, volume, true));

    public static void Tick(float pitch = 1f) => Click(MenuManager.MenuClickEffectType.Tick, pitch, 0.6f);

    // Built rather than shipping PNGs.
    static Sprite MakeRounded(int size, int radius)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // Distance from the pixel centre to a core rect inset by the radius. For size 64 and
            // radius 14, pixel (0, 32) gets dx 13.5 and dy 0, so alpha is 14 − 13.5 + 0.5 = 1.
            // Corner pixel (0, 0) lies about 19.1 away, so its alpha is 0, and the edge fades over
            // roughly one pixel.
            float dx = Mathf.Max(Mathf.Abs(x + 0.5f - size / 2f) - (size / 2f - radius), 0f);
            float dy = Mathf.Max(Mathf.Abs(y + 0.5f - size / 2f) - (size / 2f - radius), 0f);
            float alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
            tex.SetPixel(x, y, new Color(1, 1, 1, alpha));
        }

        // The border equals the radius, which is what lets Image slice the sprite and keep its
        // corners intact.
        return Finish(tex, new Vector4(radius, radius, radius, radius));
    }

    static Sprite MakeFade(int width)
    {
        var tex = new Texture2D(width, 1, TextureFormat.RGBA32, false);
        for (int x = 0; x < width; x++)
            tex.SetPixel(x, 0, new Color(1, 1, 1, Mathf.SmoothStep(0f, 1f, x / (width - 1f))));
        return Finish(tex, Vector4.zero);
    }

    static Sprite Finish(Texture2D tex, Vector4 border)
    {
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // No mipmaps, and the texture is made unreadable, which releases its CPU-side copy once
        // uploaded.
        tex.Apply(false, true);
        tex.hideFlags = HideFlags.HideAndDontSave;
        // The border passed here is what Image checks to choose sliced drawing.
        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
            100f, 0, SpriteMeshType.FullRect, border);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
