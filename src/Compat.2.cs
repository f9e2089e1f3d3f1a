using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MapVote;

/// <summary>
/// Calls a method on an object we don't reference at compile time. The overload is
/// resolved at run time and cached, not when the compiler built it.
/// </summary>
internal static class Compat
{
    private static readonly Dictionary<(Type, string, int), MethodInfo> Methods = new();

    public static object Call(object target, string name, params object[] args)
    {
        var type = target.GetType();
        if (!Methods.TryGetValue((type, name, args.Length), out var method))
            Methods[(type, name, args.Length)] = method = Find(type, name, args.Length);

        // The cache also stores null for a name with no match, so a failed lookup is not repeated
        // but throws every time.
        if (method == null) throw new MissingMethodException(type.Name, name);

        var parameters = method.GetParameters();
        var padded = new object[parameters.Length];
        Array.Copy(args, padded, args.Length);
        // Parameters the caller left out take their declared defaults, so optional arguments can
        // be omitted.
        for (var i = args.Length; i < parameters.Length; i++) padded[i] = parameters[i].DefaultValue;

        return method.Invoke(target, padded);
    }

    /// <summary>
    /// Picks the overload with the fewest parameters among those whose unfilled trailing parameters
    /// all have defaults; argument types are not checked.
    /// </summary>
    private static MethodInfo Find(Type type, string name, int given) =>
        type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == name)
            .Select(m => (m, p: m.GetParameters()))
            .Where(x => x.p.Length >= given && x.p.Skip(given).All(p => p.HasDefaultValue))
            .OrderBy(x => x.p.Length).Select(x => x.m).FirstOrDefault();
}
