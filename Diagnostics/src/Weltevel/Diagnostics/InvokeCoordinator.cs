// Obfuscator's virtualized-method runtime that Simcrypt calls: the method bodies live in an embedded resource that is not shipped.
using System.Reflection;

namespace Weltevel.Diagnostics;

internal static class InvokeCoordinator
{
    internal static object Invoke(int id, MethodBase? method, object? instance, object[] args) =>
        ResourceStringTable.Read(nameof(InvokeCoordinator), id.ToString());
}
