namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Cache port names a node commits its stages under (the same names the other rendering of Node uses):
/// the map before modifiers, the map with modifiers applied, and the primary output.
/// </summary>
internal static class PortBuild
{
    internal const string MODONLY = "Modified";
    internal const string PREAPP = "PreModified";
    internal const string OUT = "Out";
}
