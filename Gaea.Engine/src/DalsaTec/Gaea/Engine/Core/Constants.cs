namespace DalsaTec.Gaea.Engine.Core;

/// <summary>
/// Names a node uses for its default ports, its cosmetic-change notices and its readout tokens
/// (the same literals as the other rendering of Node).
/// </summary>
internal static class Constants
{
    internal static class Port
    {
        internal const string X = "In";
        internal const string Y = "Out";
    }

    /// <summary>
    /// The editor's node element switches on these names (nameof the changed property).
    /// </summary>
    internal static class CosmeticTrigger
    {
        internal const string Color = "CustomColor";
        internal const string Quality = "IsHQ";
    }

    internal static class Token
    {
        internal const string BuildFrame = "<% mstime %>";
        internal const string BuildTime = "<% time %>";
        internal const string Secondary = "<% secondary %>";
        internal const string Family = "<% type %>";
        internal const string Name = "<% name %>";
    }
}
