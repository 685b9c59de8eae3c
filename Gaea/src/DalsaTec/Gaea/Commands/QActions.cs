/*
 * Static entry point that forwards every call to one shared ActionRegistry, so registration,
 * execution and lookups anywhere in the program see the same actions. The Register overloads take
 * handlers with zero to three typed arguments and return the registry's builder. The Execute
 * overloads pass matching typed arguments and return the registry's result.
 */
namespace DalsaTec.Gaea.Commands;

public static class QActions {
    public static ActionRegistry Registry { get; } = new();

    public static ActionBuilder Register(
        string id,
        Action handler) {
        return Registry.Register(id, handler);
    }

    public static ActionBuilder Register<T>(
        string id,
        Action<T> handler) {
        return Registry.Register(id, handler);
    }

    public static ActionBuilder Register<T1, T2>(
        string id,
        Action<T1, T2> handler) {
        return Registry.Register(id, handler);
    }

    public static ActionBuilder Register<T1, T2, T3>(
        string id,
        Action<T1, T2, T3> handler) {
        return Registry.Register(id, handler);
    }

    public static bool Execute(string id) => Registry.Execute(id);

    public static bool Execute<T>(
        string id,
        T arg) => Registry.Execute(id, arg);

    public static bool Execute<T1, T2>(
        string id,
        T1 arg1,
        T2 arg2) => Registry.Execute(id, arg1, arg2);

    public static bool Execute<T1, T2, T3>(
        string id,
        T1 arg1,
        T2 arg2,
        T3 arg3) => Registry.Execute(id, arg1, arg2, arg3);

    /// <summary>
    /// Passes the arguments as an untyped object array instead of through a typed overload.
    /// </summary>
    public static bool ExecuteRaw(
        string id,
        params object[] args) => Registry.ExecuteRaw(id, args);

    public static string GetCommandText(string id)
        => Registry.Get(id).Title;

    public static string GetCommandCategory(string id)
        => Registry.Get(id).Category;
}
