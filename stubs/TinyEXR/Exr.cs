// Stand-in for TinyEXR's Exr API: writes and reads single-part, uncompressed scanline OpenEXR files.
using System.Buffers.Binary;
using System.Text;

namespace TinyEXR;

public static class Exr
{
    private const int Magic = 20000630;
    private const int TiledFlag = 0x200, MultipartFlag = 0x1000;
    private static readonly string[] Rgba = ["R", "G", "B", "A"];

    public static ResultCode SaveEXRImageToFile(ExrImage image, ExrHeader header, string path)
    {
        if (image == null || header == null || string.IsNullOrEmpty(path) || image.Channels.Length != header.Channels.Count)
            return ResultCode.InvalidArgument;
        if (header.Compression != CompressionType.None)
            return ResultCode.UnsupportedFeature;
        var window = header.DataWindow;
        if (window.Width != image.Width || window.Height != image.Height || image.Width <= 0 || image.Height <= 0)
            return ResultCode.InvalidArgument;
        var samples = image.Width * image.Height;
        foreach (var channel in image.Channels)
            if (channel.Data == null || channel.Data.Length != samples * SampleSize(channel.PixelType))
                return ResultCode.InvalidArgument;

        // OpenEXR keeps the channel list in name order and stores each scanline's channels in that order.
        var order = Enumerable.Range(0, header.Channels.Count).OrderBy(i => header.Channels[i].Name, StringComparer.Ordinal).ToArray();

        try
        {
            using var stream = File.Create(path);
            using var writer = new BinaryWriter(stream);
            writer.Write(Magic);
            writer.Write(2);

            using (var list = new MemoryStream())
            using (var w = new BinaryWriter(list))
            {
                foreach (var i in order)
                {
                    WriteName(w, header.Channels[i].Name);
                    w.Write((int)header.Channels[i].PixelType);
                    w.Write(0); // pLinear and three reserved bytes
                    w.Write(1); // x sampling
                    w.Write(1); // y sampling
                }
                w.Write((byte)0);
                WriteAttribute(writer, "channels", "chlist", list.ToArray());
            }
            WriteAttribute(writer, "compression", "compression", [(byte)CompressionType.None]);
            WriteAttribute(writer, "dataWindow", "box2i", Box(window));
            WriteAttribute(writer, "displayWindow", "box2i", Box(header.DisplayWindow));
            WriteAttribute(writer, "lineOrder", "lineOrder", [0]);
            WriteAttribute(writer, "pixelAspectRatio", "float", BitConverter.GetBytes(1f));
            WriteAttribute(writer, "screenWindowCenter", "v2f", new byte[8]);
            WriteAttribute(writer, "screenWindowWidth", "float", BitConverter.GetBytes(1f));
            foreach (var attribute in header.CustomAttributes)
                WriteAttribute(writer, attribute.Name, attribute.Type, attribute.Value);
            writer.Write((byte)0);

            // One scanline per block when uncompressed: the offset table, then y, size and the samples.
            var lineBytes = order.Sum(i => image.Width * SampleSize(header.Channels[i].PixelType));
            var first = stream.Position + 8L * image.Height;
            for (var y = 0; y < image.Height; y++)
                writer.Write(first + (long)y * (8 + lineBytes));
            var sample = new byte[4];
            for (var y = 0; y < image.Height; y++)
            {
                writer.Write(window.MinY + y);
                writer.Write(lineBytes);
                foreach (var i in order)
                {
                    var source = image.Channels[i];
                    var target = header.Channels[i].PixelType;
                    for (var x = 0; x < image.Width; x++)
                    {
                        var value = ReadSample(source.Data, (y * image.Width + x) * SampleSize(source.PixelType), source.PixelType);
                        WriteSample(sample, 0, target, value);
                        writer.Write(sample, 0, SampleSize(target));
                    }
                }
            }
            return ResultCode.Success;
        }
        catch (IOException) { return ResultCode.CantWriteFile; }
        catch (UnauthorizedAccessException) { return ResultCode.CantWriteFile; }
    }

    /// <summary>Writes interleaved float samples (1, 3 or 4 per pixel) as 32-bit float channels.</summary>
    public static ResultCode SaveEXR(ReadOnlySpan<float> data, int width, int height, int components, bool useZip, string outfilename) =>
        useZip ? ResultCode.UnsupportedFeature : Save(data, width, height, components, outfilename);

    /// <summary>Reads the header of a single-part scanline file.</summary>
    public static ResultCode ParseEXRHeaderFromFile(string path, out ExrVersion version, out ExrHeader header)
    {
        version = null;
        header = null;
        if (!File.Exists(path))
            return ResultCode.CantOpenFile;
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            return ReadHeader(reader, out version, out header);
        }
        catch (EndOfStreamException) { return ResultCode.InvalidHeader; }
        catch (IOException) { return ResultCode.CantOpenFile; }
    }

    /// <summary>Loads an image as interleaved RGBA floats; a one-channel image fills R, G and B; missing A is 1.</summary>
    public static ResultCode LoadEXR(string filename, out float[] rgba, out int width, out int height)
    {
        rgba = null;
        width = height = 0;
        if (!File.Exists(filename))
            return ResultCode.CantOpenFile;
        try
        {
            using var reader = new BinaryReader(File.OpenRead(filename));
            var result = ReadHeader(reader, out _, out var header);
            if (result != ResultCode.Success)
                return result;
            if (header.Compression != CompressionType.None)
                return ResultCode.UnsupportedFeature;

            var window = header.DataWindow;
            int w = window.Width, h = window.Height;
            if (w <= 0 || h <= 0)
                return ResultCode.InvalidData;
            // Slot in the RGBA pixel for each channel: -1 fills R, G and B (a lone channel), -2 skips a channel named otherwise.
            var slots = header.Channels.Select(c => header.Channels.Count == 1 ? -1 : Array.IndexOf(Rgba, c.Name) is var k and >= 0 ? k : -2).ToArray();
            var pixels = new float[w * h * 4];
            for (var p = 0; p < w * h; p++)
                pixels[p * 4 + 3] = 1f;

            var offsets = new long[h];
            for (var i = 0; i < h; i++)
                offsets[i] = reader.ReadInt64();
            foreach (var offset in offsets)
            {
                reader.BaseStream.Position = offset;
                var y = reader.ReadInt32() - window.MinY;
                var size = reader.ReadInt32();
                var line = reader.ReadBytes(size);
                if (y < 0 || y >= h || line.Length != size)
                    return ResultCode.InvalidData;
                var position = 0;
                for (var c = 0; c < header.Channels.Count; c++)
                {
                    var type = header.Channels[c].PixelType;
                    if (position + w * SampleSize(type) > line.Length)
                        return ResultCode.InvalidData;
                    for (var x = 0; x < w; x++, position += SampleSize(type))
                    {
                        var value = (float)ReadSample(line, position, type);
                        var p = (y * w + x) * 4;
                        if (slots[c] == -1)
                            pixels[p] = pixels[p + 1] = pixels[p + 2] = value;
                        else if (slots[c] >= 0)
                            pixels[p + slots[c]] = value;
                    }
                }
            }

            rgba = pixels;
            width = w;
            height = h;
            return ResultCode.Success;
        }
        catch (EndOfStreamException) { return ResultCode.InvalidData; }
        catch (IOException) { return ResultCode.CantOpenFile; }
    }

    private static ResultCode Save(ReadOnlySpan<float> data, int width, int height, int components, string path)
    {
        if (width <= 0 || height <= 0 || components is not (1 or 3 or 4) || data.Length < (long)width * height * components)
            return ResultCode.InvalidArgument;
        string[] names = components switch { 1 => ["Y"], 3 => ["R", "G", "B"], _ => ["R", "G", "B", "A"] };
        var window = new ExrBox2i(0, 0, width - 1, height - 1);
        var header = new ExrHeader { Compression = CompressionType.None, DataWindow = window, DisplayWindow = window };
        var channels = new ExrImageChannel[components];
        for (var c = 0; c < components; c++)
        {
            var bytes = new byte[width * height * 4];
            for (var p = 0; p < width * height; p++)
                BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(p * 4), data[p * components + c]);
            var channel = new ExrChannel(names[c], ExrPixelType.Float);
            header.Channels.Add(channel);
            channels[c] = new ExrImageChannel(channel, ExrPixelType.Float, bytes);
        }
        return SaveEXRImageToFile(new ExrImage(width, height, channels), header, path);
    }

    private static ResultCode ReadHeader(BinaryReader reader, out ExrVersion version, out ExrHeader header)
    {
        version = null;
        header = null;
        if (reader.BaseStream.Length < 8 || reader.ReadInt32() != Magic)
            return ResultCode.InvalidMagicNumber;
        var field = reader.ReadInt32();
        version = new ExrVersion { Version = field & 0xFF, Tiled = (field & TiledFlag) != 0, Multipart = (field & MultipartFlag) != 0 };
        if (version.Version != 2)
            return ResultCode.InvalidExrVersion;
        if (version.Tiled || version.Multipart)
            return ResultCode.UnsupportedFeature;

        header = new ExrHeader();
        bool hasChannels = false, hasWindow = false;
        while (true)
        {
            var name = ReadName(reader);
            if (name.Length == 0)
                break;
            var type = ReadName(reader);
            var value = reader.ReadBytes(reader.ReadInt32());
            switch (name)
            {
                case "channels":
                    hasChannels = true;
                    using (var list = new BinaryReader(new MemoryStream(value)))
                        for (var channel = ReadName(list); channel.Length > 0; channel = ReadName(list))
                        {
                            var pixelType = (ExrPixelType)list.ReadInt32();
                            list.ReadBytes(4);
                            if (list.ReadInt32() != 1 | list.ReadInt32() != 1)
                                return ResultCode.UnsupportedFeature;
                            header.Channels.Add(new ExrChannel(channel, pixelType));
                        }
                    break;
                case "compression":
                    header.Compression = (CompressionType)value[0];
                    break;
                case "dataWindow":
                    hasWindow = true;
                    header.DataWindow = ReadBox(value);
                    break;
                case "displayWindow":
                    header.DisplayWindow = ReadBox(value);
                    break;
                case "lineOrder" or "pixelAspectRatio" or "screenWindowCenter" or "screenWindowWidth":
                    break;
                default:
                    header.CustomAttributes.Add(new ExrAttribute(name, type, value));
                    break;
            }
        }
        return hasChannels && hasWindow ? ResultCode.Success : ResultCode.InvalidHeader;
    }

    private static int SampleSize(ExrPixelType type) => type == ExrPixelType.Half ? 2 : 4;

    private static double ReadSample(byte[] data, int offset, ExrPixelType type) => type switch
    {
        ExrPixelType.Half => (double)BinaryPrimitives.ReadHalfLittleEndian(data.AsSpan(offset)),
        ExrPixelType.UInt => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)),
        _ => BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset))
    };

    private static void WriteSample(byte[] data, int offset, ExrPixelType type, double value)
    {
        switch (type)
        {
            case ExrPixelType.Half: BinaryPrimitives.WriteHalfLittleEndian(data.AsSpan(offset), (Half)value); break;
            case ExrPixelType.UInt: BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset), (uint)Math.Clamp(value, 0, uint.MaxValue)); break;
            default: BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset), (float)value); break;
        }
    }

    private static void WriteAttribute(BinaryWriter writer, string name, string type, byte[] value)
    {
        WriteName(writer, name);
        WriteName(writer, type);
        writer.Write(value.Length);
        writer.Write(value);
    }

    private static void WriteName(BinaryWriter writer, string name)
    {
        writer.Write(Encoding.UTF8.GetBytes(name));
        writer.Write((byte)0);
    }

    private static string ReadName(BinaryReader reader)
    {
        var bytes = new List<byte>();
        for (var b = reader.ReadByte(); b != 0; b = reader.ReadByte())
            bytes.Add(b);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static byte[] Box(ExrBox2i box)
    {
        var bytes = new byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(0), box.MinX);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), box.MinY);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), box.MaxX);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), box.MaxY);
        return bytes;
    }

    private static ExrBox2i ReadBox(byte[] value) => new(
        BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(0)), BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(4)),
        BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(8)), BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(12)));
}
