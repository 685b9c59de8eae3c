// Hidden tables of the obfuscated engine: their data is an embedded resource that is not shipped, and no decoder exists, so every read stops here.
using System.Resources;

internal static class HiddenTable
{
    /// <summary>
    /// The exception a read of a hidden table ends in: the table's embedded resource is not in this assembly.
    /// </summary>
    internal static MissingManifestResourceException Missing(string table, int index) =>
        new($"{table}: embedded resource '{table}' of {typeof(HiddenTable).Assembly.GetName().Name} is not shipped (index {index}).");
}

internal static class StringTable
{
    internal static string Lookup(int offset) => throw HiddenTable.Missing(nameof(StringTable), offset);
}

internal static class ResourceStrings
{
    internal static string LookupString(int offset) => throw HiddenTable.Missing(nameof(ResourceStrings), offset);
}

internal static class ResourceArrays
{
    internal static int GetInt32(int index) => throw HiddenTable.Missing(nameof(ResourceArrays), index);
    internal static float GetSingle(int index) => throw HiddenTable.Missing(nameof(ResourceArrays), index);
    internal static double GetDouble(int index) => throw HiddenTable.Missing(nameof(ResourceArrays), index);
}

internal static class NumericConstants
{
    internal static int Get(int index) => throw HiddenTable.Missing(nameof(NumericConstants), index);
    internal static int Int(int index) => throw HiddenTable.Missing(nameof(NumericConstants), index);
    internal static int GetInt(int index) => throw HiddenTable.Missing(nameof(NumericConstants), index);
    internal static int gnd(int index) => throw HiddenTable.Missing(nameof(NumericConstants), index);
    internal static float GetFloat(int index) => throw HiddenTable.Missing(nameof(NumericConstants), index);
    internal static float hqi(int index) => throw HiddenTable.Missing(nameof(NumericConstants), index);
    internal static double GetDouble(int index) => throw HiddenTable.Missing(nameof(NumericConstants), index);
    internal static double hqj(int index) => throw HiddenTable.Missing(nameof(NumericConstants), index);
}

internal static class lg
{
    internal static int dvv(int index) => throw HiddenTable.Missing(nameof(lg), index);
    internal static float dvx(int index) => throw HiddenTable.Missing(nameof(lg), index);
    internal static double dvy(int index) => throw HiddenTable.Missing(nameof(lg), index);
}

internal static class sn
{
    internal static int fbq(int index) => throw HiddenTable.Missing(nameof(sn), index);
    internal static float fym(int index) => throw HiddenTable.Missing(nameof(sn), index);
}

internal static class ld
{
    internal static string dvp(int offset) => throw HiddenTable.Missing(nameof(ld), offset);
}

internal static class sk
{
    internal static string fbk(int offset) => throw HiddenTable.Missing(nameof(sk), offset);
}

/// <summary>
/// The obfuscator's call-by-token: the method a call reaches is hidden behind a metadata token of the
/// original assembly, which this build does not have, so the call stops here.
/// </summary>
internal static class ReflectionInvoker
{
    internal static object Invoke2(int token, object target, object[] typeArguments, object[] arguments) =>
        throw new MissingMethodException($"ReflectionInvoker: the method behind token {token} of the original assembly is not known.");
}
