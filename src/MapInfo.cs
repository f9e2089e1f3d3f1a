/*
 * Builds and caches what the vote UI shows for each map: an upper-case name, the loading-screen
 * sprite with its UV rectangle in the texture, and a colour. DisplayName works from a level name
 * alone. It uses the session's pool when that has the level, and a stripped form of the name
 * otherwise. Crop fits the art to a target aspect.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MapVote;

/// <summary>A map's display name and loading screen art, cached off the live Level.</summary>
internal sealed class MapInfo
{
    public string Name = "";
    public Rect ArtUv = new(0f, 0f, 1f, 1f);
    public Texture? Art;
    public Color Color = Ui.Amber;

    /// <summary>
    /// Keyed by level name, so the first Level seen for a name fixes its info.
    /// </summary>
    private static readonly Dictionary<string, MapInfo> Cache = new();
    private static readonly Dictionary<string, string> Stripped = new();

    public static string DisplayName(string levelName)
    {
        if (string.IsNullOrEmpty(levelName)) return "";
        if (levelName == VoteLogic.RandomChoice) return "RANDOM";
        // Pool levels go through the full cache; other names are stripped once and remembered.
        return VoteSession.TryGetPoolLevel(levelName, out var level) ? Get(level, levelName).Name
            : Stripped.TryGetValue(levelName, out var name) ? name : Stripped[levelName] = Strip(levelName);
    }

    public static MapInfo Get(Level level) => Get(level, level.name);

    private static MapInfo Get(Level level, string key)
    {
        if (Cache.TryGetValue(key, out var cached)) return cached;

        var info = new MapInfo { Name = NameOf(level), Color = ColorOf(level) };
        var graphic = ArtOf(level);
        if (graphic)
        {
            info.Art = graphic.texture;
            var r = graphic.textureRect;
            var t = graphic.texture;
            // Pixel rect to UV: a 512×256 sprite at x 256 in a 1024×512 texture gives (0.25, 0,
            // 0.5, 0.5).
            info.ArtUv = new Rect(r.x / t.width, r.y / t.height, r.width / t.width, r.height / t.height);
        }

        return Cache[key] = info;
    }

    /// <summary>Crops to the largest centred region of the given aspect.</summary>
    public static Rect Crop(Rect uv, Texture tex, float aspect)
    {
        var w = uv.width * tex.width;
        var h = uv.height * tex.height;
        // A full 1024×512 image cropped to aspect 1 is wider than needed, so it keeps width 0.5
        // starting at x 0.25.
        return w / h > aspect
            ? new Rect(uv.x + (uv.width - h * aspect / tex.width) / 2f, uv.y, h * aspect / tex.width, uv.height)
            : new Rect(uv.x, uv.y + (uv.height - w / aspect / tex.height) / 2f, uv.width, w / aspect / tex.height);
    }

    /// <summary>
    /// "Level - " is eight characters, so "Level - Foo " becomes "FOO".
    /// </summary>
    private static string Strip(string name) =>
        (name.StartsWith("Level - ", System.StringComparison.OrdinalIgnoreCase) ? name[8..] : name).Trim().ToUpperInvariant();

    private static string NameOf(Level level)
    {
        try
        {
            // The localized string is fetched by name through Compat. Any failure is logged and
            // falls back to the plain narrative name, then to the stripped asset name.
            if (level.NarrativeNameLocalized &&
                Compat.Call(level.NarrativeNameLocalized, "GetLocalizedString") is string text && !string.IsNullOrWhiteSpace(text))
                return text.Trim().ToUpperInvariant();
        }
        catch (System.Exception e) { Plugin.Log.LogDebug($"No localized name for {level.name}: {e.Message}"); }

        return string.IsNullOrWhiteSpace(level.NarrativeName) ? Strip(level.name) : level.NarrativeName.Trim().ToUpperInvariant();
    }

    private static Sprite? ArtOf(Level level)
    {
        foreach (var ref_ in new[] { level.LoadingGraphic01, level.LoadingGraphic02, level.LoadingGraphic03 })
        {
            try { if (ref_ != null && ref_.IsValid() && ref_.Prefab) return ref_.Prefab; }
            catch (System.Exception e) { Plugin.Log.LogDebug($"Loading graphic for {level.name} unavailable: {e.Message}"); }
        }
        return null;
    }

    /// <summary>The level's own light, lifted out of the mud. A map with no hue at all gets one from its name.</summary>
    private static Color ColorOf(Level level)
    {
        Color.RGBToHSV(level.FogColor, out var h, out var s, out _);
        if (s < 0.15f)
        {
            // FNV-1a over the name, with its low 16 bits scaled to a hue between 0 and 1.
            uint hash = 2166136261;
            foreach (var c in level.name) hash = (hash ^ c) * 16777619u;
            h = (hash & 0xFFFF) / 65535f;
        }
        // Saturation is raised to at least 0.55 and value set to 0.95.
        return Color.HSVToRGB(h, Mathf.Max(s, 0.55f), 0.95f);
    }
}
