namespace DalsaTec.Gaea.Share.Contract;

/// <summary>
/// A published resource as the share service returns it.
/// </summary>
public sealed partial record ResourceInfo
{
    public string Name { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Type { get; init; } = string.Empty;

    public string License { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> Tags { get; init; } = [];
}

/// <summary>
/// One page of a resource search, with the number of all matches.
/// </summary>
public sealed record ResourceSearchResult
{
    public IReadOnlyList<ResourceInfo> Items { get; init; } = [];

    public int Total { get; init; }
}

/// <summary>
/// The fields of an existing resource an update may change; null leaves a field as it is.
/// </summary>
public sealed record UpdateResourceRequest
{
    public string? DisplayName { get; init; }

    public string? License { get; init; }

    public string? Description { get; init; }

    public IReadOnlyList<string>? Tags { get; init; }

    public string? Content { get; init; }
}
