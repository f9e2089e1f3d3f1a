using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MapVote;

/// <summary>Palette, sprites and small helpers shared by the two voting surfaces.</summary>
internal static class Ui
{
    /// <summary>
    /// A colour that fails to parse shows as magenta.
    /// </summary>
    public static readonly Color Panel = Hex("0D0D10F2");
    public static readonly Color Text = Hex("F3EEE4");
    public static readonly Color Muted = Hex("8E887E");
    public static readonly Color Amber = Hex("FFB31A");
    public static readonly Color Ink = Hex("141414");
    /// <summary>
    /// Labels that follow the resolved font; ones given their own font are never added.
    /// </summary>
    private static readonly List<TextMeshProUGUI> Texts = [];

    /// <summary>Generated rounded-rect sprites, built on first use.</summary>
    private static Sprite? _rounded;
    private static Sprite? _roundedSmall;
    private static Sprite? _fade;
    private static TMP_FontAsset? _font;

    public static Sprite Rounded => _rounded ??= MakeRounded(64, 14);
    public static Sprite RoundedSmall => _roundedSmall ??= MakeRounded(32, 6);

    /// <summary>White, clear at the left: reveals a label whose text outgrew its box at the edge instead of by snapping.</summary>
    public static Sprite FadeRight => _fade ??= MakeFade(64);

    /// <summary>
    /// Unity's object check: false until a font is resolved, and false again if that asset is
    /// destroyed.
    /// </summary>
    public static bool FontReady => _font;

    public static Color Hex(string hex) => ColorUtility.TryParseHtmlString("#" + hex, out var c) ? c : Color.magenta;
    public static string HexOf(Color c) => ColorUtility.ToHtmlStringRGB(c);
    public static Color WithAlpha(this Color c, float a) => new(c.r, c.g, c.b, a);

    /// <summary>The colour of that player's marker: the same for everyone, by actor number.</summary>
    public static Color PlayerColor(int actor) => PlayerColors[(actor % PlayerColors.Length + PlayerColors.Length) % PlayerColors.Length];

    /// <summary>
    /// Indexed modulo the length, so colours repeat every 8 actors. Actor 9 gets the second colour,
    /// and actor -1 gets the last: (-1 % 8 + 8) % 8 = 7.
    /// </summary>
    private static readonly Color[] PlayerColors =
    [
        Hex("FFB31A"), Hex("4FD1C5"), Hex("F56565"), Hex("9F7AEA"),
        Hex("68D391"), Hex("63B3ED"), Hex("F687B3"), Hex("F6E05E"),
    ];

    /// <summary>Framerate-independent lerp toward target.</summary>
    public static float Damp(float current, float target, float speed) =>
        Mathf.Lerp(current, target, 1f - Mathf.Exp(-speed * Time.unscaledDeltaTime));

    /// <summary>
    /// No keyboard, or an unbound key (Key.None), never counts as a press.
    /// </summary>
    public static bool KeyDown(Key key) =>
        Keyboard.current != null && key != Key.None && Keyboard.current[key].wasPressedThisFrame;

    public static bool ShiftHeld => Keyboard.current != null && Keyboard.current.shiftKey.isPressed;

    public static RectTransform Rect(string name, Transform parent)
    {
        var rt = new GameObject(name, typeof(RectTransform)).transform;
        // The new object takes the parent's layer so it is drawn by whatever renders the parent.
        rt.gameObject.layer = parent.gameObject.layer;
        // false keeps local position and scale instead of preserving the world transform under the
        // parent's scale.
        rt.SetParent(parent, false);
        return (RectTransform)rt;
    }

    public static Image Image(string name, Transform parent, Color color, Sprite? sprite = null)
    {
        var img = Rect(name, parent).gameObject.AddComponent<Image>();
        img.color = color;
        // Decoration never takes pointer input meant for what lies beneath.
        img.raycastTarget = false;
        if (sprite)
        {
            img.sprite = sprite;
            // Only a sliced sprite's corners stay put while it resizes; the rest stretch instead of scaling
            img.type = sprite.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
        }
        return img;
    }

    /// <remarks><paramref name="font"/> fixes the label's face for good; left unset, the label takes the
    /// resolved menu font and follows it when <see cref="TryResolveFont"/> finds one.</remarks>
    public static TextMeshProUGUI Label(string name, Transform parent, float size, Color color,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, FontStyles style = FontStyles.Bold, TMP_FontAsset? font = null)
    {
        var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.fontStyle = style;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        t.richText = true;
        // Negative vertical margins let glyphs overhang the box, except on the side the text is aligned to.
        var v = (int)align & 0xFF00;
        t.margin = new Vector4(0f, v == (int)VerticalAlignmentOptions.Top ? 0f : -size,
            0f, v == (int)VerticalAlignmentOptions.Bottom ? 0f : -size);
        // A fixed face is never tracked, so TryResolveFont leaves it alone.
        if (font)
        {
            t.font = font;
            return t;
        }
        if (_font)
            t.font = _font;
        // Destroyed labels are pruned only once the list passes 256 entries.
        if (Texts.Count > 256)
            Texts.RemoveAll(x => !x); // ours are destroyed with the tree; don't leak the references
        Texts.Add(t);
        return t;
    }

    /// <summary>Anchor, pivot and size in one.</summary>
    public static RectTransform Place(this RectTransform r, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        // A single point serves as anchor and pivot, so pos is the offset between matching points
        // of parent and child.
        r.anchorMin = r.anchorMax = r.pivot = anchor;
        r.anchoredPosition = pos;
        r.sizeDelta = size;
        return r;
    }

    /// <summary>Pin all four sides, each inset by the given amount.</summary>
    public static RectTransform Fill(this RectTransform r, float l = 0, float t = 0, float rt = 0, float b = 0)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.pivot = new Vector2(0.5f, 0.5f);
        r.offsetMin = new Vector2(l, b);
        // offsetMax is negated so positive insets always move the edge inward.
        r.offsetMax = new Vector2(-rt, -t);
        return r;
    }

    /// <summary>
    /// Adopt a font from text already on screen outside our own tree, preferring text on the game's HUD
    /// or a menu page, then TMP's default font. The answer is cached, and every label made without a
    /// font of its own switches to it.
    /// </summary>
    public static void TryResolveFont(Transform ours)
    {
        if (_font)
            return;
        TMP_FontAsset? best = null;
        var bestRank = -1;
        // true includes inactive objects, so hidden menu pages can still supply a font.
        foreach (var t in Object.FindObjectsOfType<TextMeshProUGUI>(true))
        {
            // Skipping our own tree keeps labels from adopting the fallback font they were created
            // with.
            if (!t.font || t.transform.IsChildOf(ours))
                continue;
            var rank = t.GetComponentInParent<HUDCanvas>() || t.GetComponentInParent<MenuPage>() ? 2 : 1;
            // > not >=: of two pieces of text with the same rank, the first one found wins
            if (rank > bestRank)
            {
                best = t.font;
                bestRank = rank;
            }
        }
        // `is null` tests for no candidate at all; the Unity check after it also catches a
        // destroyed default asset. With neither, _font stays unset and the next call searches
        // again.
        if (best is null)
            best = TMP_Settings.defaultFontAsset;
        if (!best)
            return;
        _font = best;
        Texts.RemoveAll(x => !x);
        foreach (var t in Texts)
            t.font = _font;
    }

    /// <summary>Plays a menu sound through the game's MenuManager, if there is one; a failure is only logged.</summary>
    public static void Sound(System.Action<MenuManager> play)
    {
        try
        {
            if (MenuManager.instance)
                play(MenuManager.instance);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogDebug($"Menu sound failed: {e.Message}");
        }
    }

    /// <summary>The game's menu click, called by name through <c>Compat</c>.</summary>
    public static void Click(MenuManager.MenuClickEffectType type, float pitch = -1f, float volume = -1f)
        => Sound(m => Compat.Call(m, "MenuEffectClick", type, null, pitch, volume, true));

    /// <summary>The game's own menu tick.</summary>
    public static void Tick(float pitch = 1f) => Click(MenuManager.MenuClickEffectType.Tick, pitch, 0.6f);

    private static Sprite Finish(Texture2D tex, Vector4 border)
    {
        // Clamp keeps bilinear filtering from blending opposite edges into each other.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // No mipmaps, and the CPU copy is released: SetPixel on this texture afterwards would
        // fail.
        tex.Apply(false, true);
        // HideAndDontSave also keeps asset unloading from freeing the cached sprites' textures.
        tex.hideFlags = HideFlags.HideAndDontSave;
        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
            new Vector2(0.5f, 0.5f), pixelsPerUnit: 100f, 0, SpriteMeshType.FullRect, border);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    private static Sprite MakeRounded(int size, int radius)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // The nearest point of the corner box; fully clear past the rounding plus feather.
            var dx = Mathf.Max(Mathf.Abs(x + 0.5f - size / 2f) - (size / 2f - radius), 0);
            var dy = Mathf.Max(Mathf.Abs(y + 0.5f - size / 2f) - (size / 2f - radius), 0);
            var a = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
            tex.SetPixel(x, y, new Color(1, 1, 1, a));
        }
        // A border equal to the radius makes the sprite sliced, so corners keep their curve at any
        // size.
        return Finish(tex, new Vector4(radius, radius, radius, radius));
    }

    private static Sprite MakeFade(int width)
    {
        var tex = new Texture2D(width, 1, TextureFormat.RGBA32, false);
        for (var x = 0; x < width; x++)
            tex.SetPixel(x, 0, new Color(1, 1, 1, Mathf.SmoothStep(0, 1, x / (width - 1f))));
        // A zero border makes Image draw this as Simple, stretched rather than sliced.
        return Finish(tex, Vector4.zero);
    }
}
