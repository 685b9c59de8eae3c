// The content hash the share service reports for a published resource (shown after publishing a gradient).
namespace DalsaTec.Gaea.Share.Contract;

public sealed partial record ResourceInfo
{
    public string ContentHash { get; init; } = string.Empty;
}
