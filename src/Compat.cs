/*
 * Invokes an instance method by name through reflection. Among public and non-public overloads it
 * picks the one with the fewest parameters that can take the given number of arguments, and fills
 * the trailing parameters from their defaults. Overloads are matched by count only, not by
 * argument type, and each lookup is cached by type, name and count, misses included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MapVote;

internal static class Compat
{
    private static readonly Dictionary<(Type, string, int), MethodInfo?> Methods = new();

    public static object? Call(object target, string name, params object?[] args)
    {
        var type = target.GetType();
        var key = (type, name, args.Length);
        // A cached null still throws below.
        if (!Methods.TryGetValue(key, out var method)) Methods[key] = method = Find(type, name, args.Length);
        if (method is null) throw new MissingMethodException(type.Name, name);
        var ps = method.GetParameters();
        var full = new object?[ps.Length];
        Array.Copy(args, full, args.Length);
        for (var i = args.Length; i < ps.Length; i++) full[i] = ps[i].DefaultValue;
        return method.Invoke(target, full);
    }

    private static MethodInfo? Find(Type type, string name, int given) =>
        type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(m => m.Name == name)
            .Select(m => (m, ps: m.GetParameters()))
            .Where(x => x.ps.Length >= given && x.ps.Skip(given).All(p => p.HasDefaultValue))
            .OrderBy(x => x.ps.Length).Select(x => x.m).FirstOrDefault();
}
