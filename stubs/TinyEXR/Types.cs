// Stand-in for TinyEXR's header, channel and image types (OpenEXR's own codes for pixel types and compression).
namespace TinyEXR;

public enum ResultCode
{
    Success = 0,
    InvalidMagicNumber = -1,
    InvalidExrVersion = -2,
    InvalidArgument = -3,
    InvalidData = -4,
    CantOpenFile = -7,
    InvalidHeader = -9,
    UnsupportedFeature = -10,
    CantWriteFile = -11
}

/// <summary>Sample types as OpenEXR numbers them.</summary>
public enum ExrPixelType
{
    UInt = 0,
    Half = 1,
    Float = 2
}

/// <summary>Sample types for the one-call writers.</summary>
public enum PixelType
{
    UInt = 0,
    Half = 1,
    Float = 2
}

/// <summary>Compression codes as OpenEXR numbers them; this library writes and reads only None.</summary>
public enum CompressionType
{
    None = 0,
    RLE = 1,
    ZIPS = 2,
    ZIP = 3,
    PIZ = 4,
    PXR24 = 5,
    B44 = 6,
    B44A = 7,
    DWAA = 8,
    DWAB = 9
}

public sealed class ExrVersion
{
    public int Version { get; init; }
    public bool Tiled { get; init; }
    public bool Multipart { get; init; }
}

/// <summary>An integer box with inclusive bounds.</summary>
public readonly record struct ExrBox2i(int MinX, int MinY, int MaxX, int MaxY)
{
    public int Width => MaxX - MinX + 1;
    public int Height => MaxY - MinY + 1;
}

public sealed class ExrAttribute(string name, string type, byte[] value)
{
    public string Name { get; } = name;
    public string Type { get; } = type;
    public byte[] Value { get; } = value;
}

public sealed class ExrChannel(string name, ExrPixelType pixelType)
{
    public string Name { get; } = name;
    public ExrPixelType PixelType { get; } = pixelType;
}

public sealed class ExrHeader
{
    public CompressionType Compression { get; set; }
    public ExrBox2i DataWindow { get; set; }
    public ExrBox2i DisplayWindow { get; set; }
    public List<ExrChannel> Channels { get; } = new();
    public List<ExrAttribute> CustomAttributes { get; } = new();
}

/// <summary>One channel's samples, row by row, as little-endian bytes of <see cref="PixelType"/>.</summary>
public sealed class ExrImageChannel(ExrChannel channel, ExrPixelType pixelType, byte[] data)
{
    public ExrChannel Channel { get; } = channel;
    public ExrPixelType PixelType { get; } = pixelType;
    public byte[] Data { get; } = data;
}

public sealed class ExrImage(int width, int height, ExrImageChannel[] channels)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public ExrImageChannel[] Channels { get; } = channels;
}
