/*
 * Saves and loads any object as MessagePack bytes in a file, using contractless serialization so
 * types need no attributes, with LZ4 block-array compression.
 */
using MessagePack;
using MessagePack.Resolvers;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public static class GradientBinary
{
    static readonly MessagePackSerializerOptions _options = MessagePackSerializerOptions.Standard
        .WithResolver(ContractlessStandardResolver.Instance)
        .WithCompression(MessagePackCompression.Lz4BlockArray);

    public static void Save<T>(string path, T data)
    {
        byte[] bytes = MessagePackSerializer.Serialize(data, GradientBinary._options);
        // The file is overwritten directly, without a temp file, and reads back only with these
        // same options, which Load uses.
        File.WriteAllBytes(path, bytes);
    }

    public static T? Load<T>(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        T? result = MessagePackSerializer.Deserialize<T>(bytes, GradientBinary._options);
        return result;
    }
}
