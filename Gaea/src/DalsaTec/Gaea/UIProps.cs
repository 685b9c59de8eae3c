// UIProps: the property panel's view state kept for the session.
namespace DalsaTec.Gaea;

internal static class UIProps
{
    /// <summary>Whether each property group was open, by node id and group title.</summary>
    internal static Dictionary<string, bool> ExpandedState { get; } = new();
}
