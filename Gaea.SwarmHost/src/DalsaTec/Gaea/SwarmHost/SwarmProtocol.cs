/*
 * Frames pipe messages as a 4-byte little-endian length followed by a MessagePack payload.
 * Requests carry argument arrays, and replies carry output text, error text or a final exit code.
 * Reading rejects bad lengths and fails if the stream ends early.
 */
using System.Buffers.Binary;
using MessagePack;

namespace DalsaTec.Gaea.SwarmHost;

/// <summary>
/// Members are keyed by integer position, so changing a Key number changes the wire format both
/// ends must share.
/// </summary>
[MessagePackObject]
internal sealed class SwarmRequest
{
    [Key(0)]
    public string[] Arguments { get; set; } = Array.Empty<string>();
}

[MessagePackObject]
internal sealed class SwarmMessage
{
    [Key(0)]
    public SwarmMessageType Type { get; set; }

    [Key(1)]
    public string? Text { get; set; }

    [Key(2)]
    public int ExitCode { get; set; }

    public static SwarmMessage Output(string text) => new()
    {
        Type = SwarmMessageType.Output,
        Text = text
    };

    public static SwarmMessage Error(string text) => new()
    {
        Type = SwarmMessageType.Error,
        Text = text
    };

    public static SwarmMessage Completed(int exitCode) => new()
    {
        Type = SwarmMessageType.Completed,
        ExitCode = exitCode
    };
}

internal static class SwarmProtocol
{
    /// <summary>
    /// For a 300-byte payload, the header bytes are 2C 01 00 00.
    /// </summary>
    private const int HeaderSize = sizeof(int);
    private const int MaxMessageSize = 4 * 1024 * 1024;

    /// <summary>
    /// Deserialisation uses MessagePack's untrusted-data security settings.
    /// </summary>
    private static readonly MessagePackSerializerOptions Options =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        var payload = MessagePackSerializer.Serialize(value, Options);
        var header = new byte[HeaderSize];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);

        // Writing the header and payload as two calls means concurrent writers on one stream must
        // be serialised by the caller.
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(payload, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[HeaderSize];
        await ReadExactlyAsync(stream, header, cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);

        // Zero, negative values (a set high bit) and anything over 4,194,304 bytes are rejected
        // before allocating.
        if (length <= 0 || length > MaxMessageSize)
            throw new InvalidDataException($"Invalid Swarm message size: {length} bytes.");

        var payload = new byte[length];
        await ReadExactlyAsync(stream, payload, cancellationToken);
        return MessagePackSerializer.Deserialize<T>(payload, Options);
    }

    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // A read may return fewer bytes than requested, so the loop continues from the offset
            // already filled.
            var count = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken);
            // A zero-byte read means the peer closed the pipe mid-frame.
            if (count == 0)
                throw new EndOfStreamException("The Swarm pipe was closed unexpectedly.");

            read += count;
        }
    }
}
