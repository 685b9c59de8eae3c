namespace DalsaTec.Gaea.Commands;

using Gaea.Core;
using System;

/// <summary>
/// Simple facade so callers just say:
/// QActions.Register("foo.bar", () => ...)
/// </summary>
public static class QActions {
    /// <summary>
    /// Underlying registry.
    /// </summary>
    public static ActionRegistry Registry { get; } = new ActionRegistry();

    // ---- void ----

    public static ActionBuilder Register(string id, Action handler)
        => Registry.Register(id, handler);

    // ---- 1 param ----

    public static ActionBuilder Register<T>(string id, Action<T> handler)
        => Registry.Register(id, handler);

    // ---- 2 params ----

    public static ActionBuilder Register<T1, T2>(string id, Action<T1, T2> handler)
        => Registry.Register(id, handler);

    // ---- 3 params ----

    public static ActionBuilder Register<T1, T2, T3>(string id, Action<T1, T2, T3> handler)
        => Registry.Register(id, handler);

    // Optional helpers if you want them
    public static bool Execute(string id)
        => Registry.Execute(id);

    /// <summary>
    /// Each Execute overload forwards to the registry, and its bool result passes straight back to
    /// the caller.
    /// </summary>
    public static bool Execute<T>(string id, T arg)
        => Registry.Execute<T>(id, arg);

    public static bool Execute<T1, T2>(string id, T1 arg1, T2 arg2)
        => Registry.Execute<T1, T2>(id, arg1, arg2);

    public static bool Execute<T1, T2, T3>(string id, T1 arg1, T2 arg2, T3 arg3)
        => Registry.Execute<T1, T2, T3>(id, arg1, arg2, arg3);

    /// <summary>
    /// The arguments are passed as an untyped array, so their number and types are not checked when
    /// this compiles.
    /// </summary>
    public static bool ExecuteRaw(string id, params object?[] args)
        => Registry.ExecuteRaw(id, args);

    public static string GetCommandText(string id) {
        // Get is used rather than TryGet, so an unknown id follows whatever Get does with a
        // missing action.
        var action = Registry.Get(id);
        return action.Title;
    }

    public static string GetCommandCategory(string id) {
        var action = Registry.Get(id);
        return action.Category;
    }

}
