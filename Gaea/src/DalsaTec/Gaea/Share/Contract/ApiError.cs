/*
 * Error payload that pairs a code with a readable message.
 */
namespace DalsaTec.Gaea.Share.Contract;

public sealed record ApiError
{
    public required string Code { get; init; }

    public required string Message { get; init; }
}
