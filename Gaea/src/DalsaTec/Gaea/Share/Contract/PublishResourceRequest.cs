/*
 * Request body for publishing a resource, with required name, display name, type, license and
 * content; description, tags and minimum Gaea version default to empty.
 */
namespace DalsaTec.Gaea.Share.Contract;

public sealed record PublishResourceRequest
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public required string Type { get; init; }

    public required string License { get; init; }

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> Tags { get; init; } = [];

    public string MinimumGaeaVersion { get; init; } = string.Empty;

    public required string Content { get; init; }
}
