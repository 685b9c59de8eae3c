/*
 * Writes any value to a file as MessagePack bytes and reads it back, with LZ4 block-array
 * compression and the contractless resolver, so types need no MessagePack attributes. Save and
 * Load share one options object, which keeps the written and expected formats the same.
 */
using MessagePack;
using MessagePack.Resolvers;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public static class GradientBinary
{
    public static void Save<T>(string path, T data)
    {
        byte[] bytes = MessagePackSerializer.Serialize(data, MessagePackOptions);
        File.WriteAllBytes(path, bytes);
    }

    public static T Load<T>(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        return MessagePackSerializer.Deserialize<T>(bytes, MessagePackOptions);
    }

    /// <summary>
    /// Both methods must use these same options; bytes written with a different resolver or
    /// compression setting would not deserialize here.
    /// </summary>
    private static readonly MessagePackSerializerOptions MessagePackOptions =
        MessagePackSerializerOptions.Standard
            .WithResolver(ContractlessStandardResolver.Instance)
            .WithCompression(MessagePackCompression.Lz4BlockArray);
}
