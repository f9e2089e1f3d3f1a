// Stand-in for Unity's player loop: what the host program calls to run frames and load scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Engine;

public static class Loop
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<Component> Components = new();
    internal static readonly List<Object> Doomed = new();

    /// <summary>One frame: time moves on, every active and enabled MonoBehaviour updates, then what was destroyed goes.</summary>
    public static void Step(float deltaTime)
    {
        Time.frameCount++;
        Time.unscaledDeltaTime = deltaTime;
        Time.unscaledTime += deltaTime;
        foreach (var b in Components.OfType<MonoBehaviour>().ToList())
            if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "Update");
        EndFrame();
    }

    /// <summary>Destroys every root object that isn't kept across loads, as a scene load does.</summary>
    public static void UnloadScene()
    {
        Doomed.AddRange(Objects.Where(o => o && o.transform.parent is null && !o.KeepOnLoad));
        EndFrame();
    }

    static void EndFrame()
    {
        while (Doomed.Count > 0)
        {
            var o = Doomed[0];
            Doomed.RemoveAt(0);
            if (!o) continue;
            if (o is GameObject go) Kill(go);
            else if (o is Component c) Kill(c);
            else o.Destroyed = true;
        }
    }

    static void Kill(GameObject go)
    {
        foreach (var child in go.transform.Children.ToList()) Kill(child.gameObject);
        foreach (var c in go.Components.ToList()) Kill(c);
        go.transform.SetParent(null, false);
        go.Destroyed = true;
        Objects.Remove(go);
    }

    static void Kill(Component c)
    {
        if (c is MonoBehaviour b) Send(b, "OnDestroy");
        c.gameObject.Components.Remove(c);
        Components.Remove(c);
        c.Destroyed = true;
    }

    /// <summary>As in Unity, an exception in one behaviour is logged and the frame goes on.</summary>
    static void Send(MonoBehaviour b, string message)
    {
        try { b.Run(message); }
        catch (TargetInvocationException e) { Console.WriteLine($"[Error  :     Unity] {b.GetType().Name}.{message}: {e.InnerException}"); }
    }
}
