/*
 * Builds and caches display data for each level: an upper-case name, a loading-screen sprite
 * converted to a normalized UV rect, and a colour. Get fills the cache keyed by level name. The
 * name comes from the localized narrative name, reached through Compat's run-time method lookup,
 * then from the plain narrative name, then from the level's own name with its prefix stripped.
 * DisplayName turns vote choices into labels, including the random sentinel. Crop trims that UV
 * rect to a thumbnail's aspect ratio.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MapVote;

/// <summary>
/// A map's display name and artwork, taken from the level's localized narrative name
/// and its loading graphics.
/// </summary>
internal sealed class MapInfo
{
    /// <summary>
    /// Entries are created only in Get and nothing here removes them, so a level's name, art and
    /// colour are fixed after the first lookup.
    /// </summary>
    private static readonly Dictionary<string, MapInfo> Cache = new();

    public string Name = "";
    public Texture Art;
    public Rect ArtUv = new Rect(0, 0, 1, 1);
    public Color Color = Ui.Amber;

    public static string DisplayName(string levelName)
    {
        if (string.IsNullOrEmpty(levelName)) return "";
        // The "__random__" sentinel is the random-map choice offered alongside the real maps.
        if (levelName == "__random__") return "RANDOM";

        // Names that are not in the pool fall through to Strip, so a choice for a map missing from
        // the pool still gets a readable label.
        foreach (var level in VoteSession.Pool)
            if (level.name == levelName) return Get(level).Name;

        return Strip(levelName);
    }

    public static MapInfo Get(Level level)
    {
        if (Cache.TryGetValue(level.name, out var cached)) return cached;

        var info = new MapInfo { Name = NameOf(level), Color = ColorOf(level) };

        var sprite = ArtOf(level);
        if (sprite)
        {
            info.Art = sprite.texture;
            var r = sprite.textureRect;
            // Divides the sprite's pixel rect by the texture size: a 512×256 region at (0,256) on
            // a 1024×512 atlas becomes (0, 0.5, 0.5, 0.5).
            info.ArtUv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height,
                                  r.width / sprite.texture.width, r.height / sprite.texture.height);
        }

        Cache[level.name] = info;
        return info;
    }

    /// <summary>The middle of a texture, so a wide banner still fills a tall thumbnail.</summary>
    public static Rect Crop(Rect uv, Texture tex, float aspect)
    {
        var w = uv.width * tex.width;
        var h = uv.height * tex.height;

        // A 200×100 px region (2.0) shown at aspect 1.8 is too wide, so it keeps 100×1.8 = 180 px
        // and shifts x by 10 px to stay centred.
        if (w / h > aspect)
        {
            float width = h * aspect / tex.width;
            return new Rect(uv.x + (uv.width - width) / 2, uv.y, width, uv.height);
        }

        float height = w / aspect / tex.height;
        return new Rect(uv.x, uv.y + (uv.height - height) / 2, uv.width, height);
    }

    /// <summary>
    /// Substring(8) removes exactly the eight characters of the prefix, which is matched
    /// case-insensitively.
    /// </summary>
    private static string Strip(string name) =>
        (name.StartsWith("Level - ", StringComparison.OrdinalIgnoreCase) ? name.Substring(8) : name).Trim().ToUpperInvariant();

    private static string NameOf(Level level)
    {
        try
        {
            var localized = level.NarrativeNameLocalized
                ? Compat.Call(level.NarrativeNameLocalized, "GetLocalizedString") as string : null;
            if (!string.IsNullOrWhiteSpace(localized)) return localized.Trim().ToUpperInvariant();
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"No localized name for {level.name}: {e.Message}");
        }

        return string.IsNullOrWhiteSpace(level.NarrativeName) ? Strip(level.name) : level.NarrativeName.Trim().ToUpperInvariant();
    }

    private static Sprite ArtOf(Level level)
    {
        foreach (var graphic in new[] { level.LoadingGraphic01, level.LoadingGraphic02, level.LoadingGraphic03 })
        {
            try
            {
                // The graphics are tried in order 01, 02, 03, and the first valid one wins. An
                // exception skips only that graphic.
                if (graphic != null && graphic.IsValid() && graphic.Prefab) return graphic.Prefab;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Loading graphic for {level.name} unavailable: {e.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// A distinct colour per map. When the fog colour is nearly grey, the hue is derived
    /// from the level name instead; saturation and brightness are then raised to stand out.
    /// </summary>
    private static Color ColorOf(Level level)
    {
        Color.RGBToHSV(level.FogColor, out var h, out var s, out _);

        if (s < 0.15f)
        {
            // FNV-1a over the name's characters gives a stable hue; the low 16 bits are scaled to
            // 0..1.
            uint hash = 2166136261;
            foreach (var c in level.name)
            {
                hash ^= c;
                hash *= 16777619;
            }
            h = (hash & 0xFFFF) / 65535f;
        }

        // Value is fixed at 0.95 and saturation is raised to at least 0.55, so even a grey fog
        // gives a vivid colour.
        return Color.HSVToRGB(h, Mathf.Max(s, 0.55f), 0.95f);
    }
}
