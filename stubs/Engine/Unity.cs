// Stand-in for the Unity engine (UnityEngine): objects, components, the transform hierarchy,
// the frame loop and the math types the plugin uses. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

/// <summary>A destroyed or null object tests false and equals null, as in Unity.</summary>
public class Object
{
    internal bool Destroyed;
    internal bool KeepOnLoad;
    string _name = "";
    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }

    public static implicit operator bool(Object? o) => o is not null && !o.Destroyed;
    public static bool operator ==(Object? a, Object? b) => !a && !b || ReferenceEquals(a, b);
    public static bool operator !=(Object? a, Object? b) => !(a == b);

    /// <summary>Takes effect at the end of the frame.</summary>
    public static void Destroy(Object? o)
    {
        if (o) Engine.Loop.Doomed.Add(o!);
    }

    public static void DontDestroyOnLoad(Object o)
    {
        var go = o as GameObject ?? (o as Component)?.gameObject;
        // Unity accepts only a root object here and, for a child, logs a warning and keeps
        // nothing, while this stub marks the child's root object to survive loading.
        if (go) go!.transform.root.gameObject.KeepOnLoad = true;
    }

    /// <summary>
    /// Only the loop's component list is searched, so a GameObject, texture or other asset is never
    /// found, whereas Unity finds any loaded object of the type.
    /// </summary>
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        Engine.Loop.Components.OfType<T>()
            .Where(c => c && (includeInactive || c is not Component k || k.gameObject.activeInHierarchy)).ToArray();

    public override string ToString() => name;
}

public class ScriptableObject : Object { }

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    bool _active = true;

    public GameObject(string name = "", params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(transform);
        foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        Engine.Loop.Objects.Add(this);
    }

    public Transform transform { get; private set; }
    public int layer { get; set; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes, while Unity also sends OnEnable or OnDisable to the object's
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>As in Unity, Awake runs before this returns; a UI component turns the Transform into a RectTransform.</summary>
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true)!;
        if (c.NeedsRect && transform is not RectTransform) UseRect();
        Attach(c);
        // Awake runs here even when the object or a parent is inactive, while Unity holds it back
        // until the object is first active; this call also sends no OnEnable.
        if (c is MonoBehaviour b) b.Run("Awake");
        return c;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    void Attach(Component c)
    {
        c.gameObject = this;
        Components.Add(c);
        Engine.Loop.Components.Add(c);
    }

    void UseRect()
    {
        var old = transform;
        var rect = new RectTransform { gameObject = this, localPosition = old.localPosition, localScale = old.localScale };
        Components[Components.IndexOf(old)] = rect;
        Engine.Loop.Components.Remove(old);
        Engine.Loop.Components.Add(rect);
        transform = rect;
        foreach (var child in old.Children.ToList()) child.SetParent(rect, false);
        if (old.parent is not null) rect.SetParent(old.parent, false);
        old.SetParent(null, false);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    internal virtual bool NeedsRect => false;

    /// <summary>As in Unity, a component's name is its object's.</summary>
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return default!;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        if (!includeInactive && !gameObject.activeInHierarchy) return default!;
        if (GetComponent<T>() is { } mine) return mine;
        foreach (var child in transform.Children)
            if (child.GetComponentInChildren<T>(includeInactive) is { } found) return found;
        return default!;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

/// <summary>Awake, Update and OnDestroy are found by name, private ones too, as Unity does.</summary>
public class MonoBehaviour : Behaviour
{
    internal void Run(string message)
    {
        for (var type = GetType(); type is not null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method is null) continue;
            method.Invoke(this, null);
            return;
        }
    }
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    public Transform? parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public int childCount => Children.Count;
    public Transform root => parent is null ? this : parent.root;

    public Transform GetChild(int index) => Children[index];

    /// <summary>
    /// worldPositionStays is ignored and the local position, scale and rotation never change, so
    /// the object moves with its new parent, while Unity with true adjusts the local values to keep
    /// the world position.
    /// </summary>
    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        parent?.Children.Remove(this);
        parent = newParent;
        newParent?.Children.Add(this);
    }

    public bool IsChildOf(Transform other)
    {
        for (var t = this; t is not null; t = t.parent)
            if (ReferenceEquals(t, other)) return true;
        return false;
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    /// <summary>The lower-left corner's offset; setting it keeps the upper-right one.</summary>
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            var shift = value - offsetMin;
            sizeDelta -= shift;
            anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
        }
    }

    /// <summary>The upper-right corner's offset; setting it keeps the lower-left one.</summary>
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            var shift = value - offsetMax;
            sizeDelta += shift;
            anchoredPosition += Vector2.Scale(shift, pivot);
        }
    }
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Random
{
    static readonly System.Random Rng = new();
    /// <summary>
    /// NextDouble never returns 1, whereas Unity's value includes both 0 and 1.
    /// </summary>
    public static float value => (float)Rng.NextDouble();
    public static int Range(int minInclusive, int maxExclusive) => Rng.Next(minInclusive, maxExclusive);
}

public static class Mathf
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Exp(float x) => (float)Math.Exp(x);
    public static float Pow(float x, float y) => (float)Math.Pow(x, y);
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
    public static float Sin(float x) => (float)Math.Sin(x);
    public static float Abs(float x) => Math.Abs(x);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
    public static int CeilToInt(float v) => (int)Math.Ceiling(v);
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
    public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public override string ToString() => $"({x:F2}, {y:F2})";
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Vector4 zero => default;
    /// <summary>
    /// This is an exact comparison, while Unity counts two vectors as equal when they are within a
    /// small tolerance.
    /// </summary>
    public static bool operator ==(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
    public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
}

public struct Quaternion
{
    public float x, y, z, w;
    public static Quaternion identity => new() { w = 1f };

    /// <summary>Degrees about z, then x, then y.</summary>
    public static Quaternion Euler(float x, float y, float z)
    {
        double r = Math.PI / 360.0, cx = Math.Cos(x * r), sx = Math.Sin(x * r), cy = Math.Cos(y * r), sy = Math.Sin(y * r), cz = Math.Cos(z * r), sz = Math.Sin(z * r);
        return new Quaternion
        {
            x = (float)(sx * cy * cz + cx * sy * sz), y = (float)(cx * sy * cz - sx * cy * sz),
            z = (float)(cx * cy * sz - sx * sy * cz), w = (float)(cx * cy * cz + sx * sy * sz),
        };
    }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color black => new(0f, 0f, 0f);
    public static Color gray => new(0.5f, 0.5f, 0.5f);
    public static Color magenta => new(1f, 0f, 1f);
    /// <summary>
    /// This is an exact comparison, where Unity compares colours as Vector4 values and so within a
    /// small tolerance.
    /// </summary>
    public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
    public static bool operator !=(Color x, Color y) => !(x == y);

    public static Color Lerp(Color x, Color y, float t)
    {
        t = Mathf.Clamp01(t);
        return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }

    public static void RGBToHSV(Color c, out float H, out float S, out float V)
    {
        float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
        V = max;
        S = max <= 0f ? 0f : d / max;
        if (d <= 0f) { H = 0f; return; }
        H = max == c.r ? (c.g - c.b) / d : max == c.g ? 2f + (c.b - c.r) / d : 4f + (c.r - c.g) / d;
        H /= 6f;
        if (H < 0f) H += 1f;
    }

    public static Color HSVToRGB(float H, float S, float V)
    {
        var h = (H - (float)Math.Floor(H)) * 6f;
        var i = (int)h % 6;
        float f = h - (int)h, p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
        return i switch
        {
            0 => new(V, t, p), 1 => new(q, V, p), 2 => new(p, V, t),
            3 => new(p, q, V), 4 => new(t, p, V), _ => new(V, p, q),
        };
    }
}

public static class ColorUtility
{
    /// <summary>#RGB, #RGBA, #RRGGBB or #RRGGBBAA.</summary>
    public static bool TryParseHtmlString(string html, out Color color)
    {
        color = default;
        // Only the hex forms with # parse here, while Unity also accepts colour names such as red
        // or blue without a #.
        if (html is null || !html.StartsWith("#")) return false;
        var hex = html.Substring(1);
        if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
        if (hex.Length == 6) hex += "FF";
        if (hex.Length != 8 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
        color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
        return true;
    }

    public static string ToHtmlStringRGB(Color c)
    {
        static int Byte(float f) => (int)Math.Round(Mathf.Clamp01(f) * 255f);
        return $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";
    }
}

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum SpriteMeshType { FullRect, Tight }

public class Texture : Object
{
    public virtual int width { get; protected set; }
    public virtual int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
}

public sealed class Texture2D : Texture
{
    Color[]? _pixels;

    public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[width * height];
    }

    public void SetPixel(int x, int y, Color color)
    {
        // Unity throws a UnityException for an unreadable texture, not InvalidOperationException.
        if (_pixels is null) throw new InvalidOperationException($"Texture '{name}' is not readable");
        _pixels[y * width + x] = color;
    }

    /// <summary>Nothing is uploaded; no longer readable drops the CPU copy.</summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
        if (makeNoLongerReadable) _pixels = null;
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; } = null!;
    public Rect textureRect { get; private set; }
    public Vector4 border { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
        uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
        new() { texture = texture, textureRect = rect, border = border };
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public sealed class Canvas : Behaviour
{
    internal override bool NeedsRect => true;
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}

public sealed class CanvasGroup : Component
{
    public float alpha { get; set; } = 1f;
}
