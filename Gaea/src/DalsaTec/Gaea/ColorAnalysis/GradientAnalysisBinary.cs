/*
 * Stores a gradient catalog as an encrypted, compressed file and reads it back. Save quantizes
 * each analysis into the Packed types and serializes them with MessagePack and LZ4 block
 * compression. It then encrypts the bytes with AES-GCM under GradientAnalysisKey's key and a fresh
 * random nonce, and writes a small header followed by the ciphertext. Load reverses this:
 * ReadPacked checks the header, decrypts and deserializes, then Unpack expands the byte scores
 * back to doubles. Scores are identified only by array position, so Pack and Unpack must list them
 * in the same order.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using MessagePack;

namespace DalsaTec.Gaea.ColorAnalysis;

/// <summary>
/// Integer keys fix each member's position in the serialized array, so renumbering or reusing a key
/// makes existing files deserialize into the wrong members.
/// </summary>
[MessagePackObject]
internal sealed class PackedGradientCatalog
{
    [Key(0)]
    public int FormatVersion { get; set; } = GradientAnalysisBinary.CurrentFormatVersion;

    [Key(1)]
    public int StopCount { get; set; } = 512;

    [Key(2)]
    public byte[] ClutHash { get; set; } = [];

    [Key(3)]
    public PackedGradientAnalysis[] Gradients { get; set; } = [];
}

/// <summary>
/// Each score array holds one byte per score, 0..255 standing for 0..1, in Pack's order: 14
/// categories, 7 presence, 9 property and 3 direction values.
/// </summary>
[MessagePackObject]
internal sealed class PackedGradientAnalysis
{
    [Key(0)] public int Index { get; set; }
    [Key(1)] public byte[] ContentHash { get; set; } = [];
    [Key(2)] public byte[] Categories { get; set; } = [];
    [Key(3)] public byte[] Presence { get; set; } = [];
    [Key(4)] public byte[] Properties { get; set; } = [];
    [Key(5)] public byte[] Direction { get; set; } = [];
    [Key(6)] public PackedDominantColor[] DominantColors { get; set; } = [];
    [Key(7)] public PackedGradientSample[] Samples { get; set; } = [];
}

/// <summary>
/// Name is stored as the enum, so differently cased spellings of one color collapse to the same
/// value and load back lowercased.
/// </summary>
[MessagePackObject]
internal readonly record struct PackedDominantColor(
    [property: Key(0)] GradientColorName Name,
    [property: Key(1)] byte Coverage);

/// <summary>
/// Fixed-point sample: L spans 0..65535 for 0..1. A and B are clamped to ±0.5 and scaled by 65534,
/// so they reach at most ±32767 and fit in a short.
/// </summary>
[MessagePackObject]
internal readonly record struct PackedGradientSample(
    [property: Key(0)] ushort L,
    [property: Key(1)] short A,
    [property: Key(2)] short B);

internal static class GradientAnalysisBinary
{
    private static readonly MessagePackSerializerOptions Options = MessagePackSerializerOptions.Standard
        .WithCompression(MessagePackCompression.Lz4BlockArray);

    /// <summary>
    /// Payloads with FormatVersion from 1 up to this value load; version 1 payloads get an empty
    /// sample list from Unpack.
    /// </summary>
    internal const int CurrentFormatVersion = 2;
    private const int MinimumSupportedFormatVersion = 1;
    private const uint Magic = 0x41434751;
    /// <summary>
    /// Versions the plain header layout, separate from FormatVersion, which travels inside the
    /// encrypted payload.
    /// </summary>
    private const ushort EnvelopeVersion = 1;
    /// <summary>
    /// The header is magic (4 bytes), envelope version (2), nonce (12), tag (16) and ciphertext
    /// length (4), which is 38 bytes before the ciphertext.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int ExpectedSampleCount = 32;
    private const double OklabChromaLimit = 0.5;
    private const double OklabChromaScale = 65534.0;

    public static void Save(GradientCatalog catalog, string path)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var packed = Pack(catalog);
        var serialized = MessagePackSerializer.Serialize(packed, Options);
        var key = GradientAnalysisKey.GetKey();
        // A fresh random nonce per save, because AES-GCM must not reuse a nonce under the same
        // key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // GCM ciphertext is exactly as long as the plaintext, and the tag is kept separately in
        // the header.
        var ciphertext = new byte[serialized.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
        {
            aes.Encrypt(nonce, serialized, ciphertext, tag);
        }

        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Writing to a sibling .tmp file and then moving it over the target leaves any existing
        // file intact if writing fails partway.
        var temporaryPath = fullPath + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: false))
            {
                writer.Write(Magic);
                writer.Write(EnvelopeVersion);
                writer.Write(nonce);
                writer.Write(tag);
                writer.Write(ciphertext.Length);
                writer.Write(ciphertext);
                writer.Flush();
            }
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // If writing or the move throws, the partial temporary file is removed. After a
            // successful move it is gone, so the delete is skipped.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// A missing file returns null. A file that exists but is truncated, malformed, fails
    /// authentication or has an unsupported version throws instead.
    /// </summary>
    public static GradientCatalog Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var packed = ReadPacked(path);
        return Unpack(packed, path);
    }

    private static PackedGradientCatalog ReadPacked(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        if (reader.ReadUInt32() != Magic)
        {
            throw new InvalidDataException("Invalid gradient analysis file.");
        }

        var envelopeVersion = reader.ReadUInt16();
        if (envelopeVersion != EnvelopeVersion)
        {
            throw new InvalidDataException(
                $"Unsupported gradient analysis envelope version {envelopeVersion}.");
        }

        var nonce = ReadExactly(reader, NonceSize);
        var tag = ReadExactly(reader, TagSize);
        var ciphertextLength = reader.ReadInt32();
        // Bounding the length by the bytes left in the stream rejects a corrupt length before a
        // buffer of that size is allocated.
        if (ciphertextLength < 0 || ciphertextLength > stream.Length - stream.Position)
        {
            throw new InvalidDataException("Invalid encrypted payload length.");
        }

        var ciphertext = ReadExactly(reader, ciphertextLength);
        var payload = new byte[ciphertextLength];
        using (var aes = new AesGcm(GradientAnalysisKey.GetKey(), TagSize))
        {
            // Decrypt checks the tag before anything is deserialized, so a different key or an
            // altered nonce, tag or ciphertext throws a CryptographicException here.
            aes.Decrypt(nonce, ciphertext, tag, payload);
        }

        var packed = MessagePackSerializer.Deserialize<PackedGradientCatalog>(payload, Options)
            ?? throw new InvalidDataException("The gradient analysis payload is empty.");
        ValidateFormatVersion(packed.FormatVersion);
        return packed;
    }

    private static PackedGradientCatalog Pack(GradientCatalog catalog)
    {
        // SourceHash and each ContentHash must be hex strings for FromHexString. Loading turns
        // them back with ToHexString, so a lowercase hash returns uppercase.
        return new PackedGradientCatalog
        {
            FormatVersion = CurrentFormatVersion,
            StopCount = catalog.StopCount,
            ClutHash = Convert.FromHexString(catalog.SourceHash),
            Gradients = catalog.Gradients.Select(Pack).ToArray()
        };
    }

    private static PackedGradientAnalysis Pack(GradientAnalysis source)
    {
        // Pack runs before any file is opened, so a catalog with a gradient lacking exactly 32
        // finite samples (L in 0..1) throws and writes nothing.
        ValidateSamples(source);

        return new PackedGradientAnalysis
        {
            Index = source.Index,
            ContentHash = Convert.FromHexString(source.ContentHash),
            Categories =
            [
                Category(source, "Rock"),
                Category(source, "Earthy"),
                Category(source, "Desert"),
                Category(source, "Vegetation"),
                Category(source, "Water"),
                Category(source, "SnowIce"),
                Category(source, "Mineral"),
                Category(source, "Lava"),
                Category(source, "Warm"),
                Category(source, "Cool"),
                Category(source, "Muted"),
                Category(source, "Vivid"),
                Category(source, "HighContrast"),
                Category(source, "Neutral")
            ],
            Presence =
            [
                Encode(source.Presence.Water),
                Encode(source.Presence.Vegetation),
                Encode(source.Presence.Sand),
                Encode(source.Presence.SnowIce),
                Encode(source.Presence.SoilClay),
                Encode(source.Presence.MineralOre),
                Encode(source.Presence.LavaHeat)
            ],
            Properties =
            [
                Encode(source.Properties.Warm),
                Encode(source.Properties.Cool),
                Encode(source.Properties.Contrast),
                Encode(source.Properties.Saturation),
                Encode(source.Properties.Brightness),
                Encode(source.Properties.BrightnessRange),
                Encode(source.Properties.NeutralCoverage),
                Encode(source.Properties.ColorComplexity),
                Encode(source.Properties.Smoothness)
            ],
            Direction =
            [
                Encode(source.Direction.DarkToLight),
                Encode(source.Direction.LightToDark),
                Encode(source.Direction.NonMonotonic)
            ],
            DominantColors = source.DominantColorDetails
                .Select(x => new PackedDominantColor(ParseColor(x.Name), Encode(x.Coverage)))
                .ToArray(),
            Samples = source.Samples.Select(PackSample).ToArray()
        };
    }

    private static GradientCatalog Unpack(PackedGradientCatalog packed, string path)
    {
        ValidateFormatVersion(packed.FormatVersion);
        // Every gradient takes the catalog-level StopCount and FormatVersion, since neither is
        // stored per gradient.
        var gradients = packed.Gradients
            .Select(x => Unpack(x, packed.StopCount, packed.FormatVersion))
            .ToArray();
        // DuplicateGroups are not stored, so a loaded catalog has none. SourceFile records the
        // path the catalog was loaded from, and SchemaVersion echoes the payload's FormatVersion.
        return new GradientCatalog
        {
            SchemaVersion = packed.FormatVersion,
            SourceFile = Path.GetFullPath(path),
            SourceHash = Convert.ToHexString(packed.ClutHash),
            StopCount = packed.StopCount,
            GradientCount = gradients.Length,
            Gradients = gradients,
            DuplicateGroups = []
        };
    }

    private static GradientAnalysis Unpack(PackedGradientAnalysis source, int stopCount, int formatVersion)
    {
        // Require rejects arrays of the wrong length before the fixed indices below read them.
        var categories = Require(source.Categories, 14, "categories");
        var presence = Require(source.Presence, 7, "presence");
        var properties = Require(source.Properties, 9, "properties");
        var direction = Require(source.Direction, 3, "direction");
        var dominant = source.DominantColors.Select(value => new DominantColor
        {
            Name = ColorName(value.Name),
            Coverage = Decode(value.Coverage)
        }).ToArray();
        // Version 1 payloads predate stored samples and get an empty list. From version 2 the
        // array must be empty or hold exactly 32 entries.
        var samples = formatVersion >= 2 ? UnpackSamples(source) : [];

        return new GradientAnalysis
        {
            Index = source.Index,
            ContentHash = Convert.ToHexString(source.ContentHash),
            StopCount = stopCount,
            Categories = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["Rock"] = Decode(categories[0]),
                ["Earthy"] = Decode(categories[1]),
                ["Desert"] = Decode(categories[2]),
                ["Vegetation"] = Decode(categories[3]),
                ["Water"] = Decode(categories[4]),
                ["SnowIce"] = Decode(categories[5]),
                ["Mineral"] = Decode(categories[6]),
                ["Lava"] = Decode(categories[7]),
                ["Warm"] = Decode(categories[8]),
                ["Cool"] = Decode(categories[9]),
                ["Muted"] = Decode(categories[10]),
                ["Vivid"] = Decode(categories[11]),
                ["HighContrast"] = Decode(categories[12]),
                ["Neutral"] = Decode(categories[13])
            },
            Presence = new PresenceScores
            {
                Water = Decode(presence[0]),
                Vegetation = Decode(presence[1]),
                Sand = Decode(presence[2]),
                SnowIce = Decode(presence[3]),
                SoilClay = Decode(presence[4]),
                MineralOre = Decode(presence[5]),
                LavaHeat = Decode(presence[6])
            },
            Properties = new GradientProperties
            {
                Warm = Decode(properties[0]),
                Cool = Decode(properties[1]),
                Contrast = Decode(properties[2]),
                Saturation = Decode(properties[3]),
                Brightness = Decode(properties[4]),
                BrightnessRange = Decode(properties[5]),
                NeutralCoverage = Decode(properties[6]),
                ColorComplexity = Decode(properties[7]),
                Smoothness = Decode(properties[8])
            },
            Direction = new GradientDirection
            {
                DarkToLight = Decode(direction[0]),
                LightToDark = Decode(direction[1]),
                NonMonotonic = Decode(direction[2])
            },
            DominantColors = dominant.Select(x => x.Name).ToArray(),
            DominantColorDetails = dominant,
            Samples = samples
        };
    }

    private static PackedGradientSample PackSample(GradientSample source)
    {
        // Banker's rounding applies: 0.5 × 65535 = 32767.5 rounds to the even 32768, which decodes
        // to about 0.500008.
        var l = (ushort)Math.Round(Math.Clamp(source.L, 0, 1) * ushort.MaxValue);
        var a = EncodeSignedOklabComponent(source.A);
        var b = EncodeSignedOklabComponent(source.B);
        return new PackedGradientSample(l, a, b);
    }

    private static GradientSample UnpackSample(PackedGradientSample source)
    {
        // Divides by the same scales PackSample multiplied by and, unlike Decode, does not round
        // the result.
        return new GradientSample(
            source.L / (double)ushort.MaxValue,
            source.A / OklabChromaScale,
            source.B / OklabChromaScale);
    }

    private static GradientSample[] UnpackSamples(PackedGradientAnalysis source)
    {
        // A null or empty array yields no samples. Any other length except 32 throws.
        var samples = source.Samples ?? [];
        if (samples.Length == 0)
        {
            return [];
        }

        if (samples.Length != ExpectedSampleCount)
        {
            throw new InvalidDataException(
                $"Gradient {source.Index} contains {samples.Length} OKLab samples; expected {ExpectedSampleCount}.");
        }

        return samples.Select(UnpackSample).ToArray();
    }

    private static short EncodeSignedOklabComponent(double value)
    {
        // Example: 0.1 × 65534 = 6553.4 → 6553, which decodes to about 0.099994. Inputs beyond
        // ±0.5 saturate at ±32767.
        return (short)Math.Round(Math.Clamp(value, -OklabChromaLimit, OklabChromaLimit) * OklabChromaScale);
    }

    private static void ValidateSamples(GradientAnalysis source)
    {
        if (source.Samples.Count != ExpectedSampleCount)
        {
            throw new InvalidDataException(
                $"Gradient {source.Index} contains {source.Samples.Count} OKLab samples; expected {ExpectedSampleCount}.");
        }

        foreach (var sample in source.Samples)
        {
            // NaN or infinity would quantize to meaningless integers, so they are rejected instead
            // of clamped.
            if (!double.IsFinite(sample.L) || !double.IsFinite(sample.A) || !double.IsFinite(sample.B))
            {
                throw new InvalidDataException(
                    $"Gradient {source.Index} contains an invalid OKLab similarity sample.");
            }

            if (sample.L is < 0 or > 1)
            {
                throw new InvalidDataException(
                    $"Gradient {source.Index} contains an OKLab lightness value outside 0..1: {sample.L}.");
            }
        }
    }

    private static void ValidateFormatVersion(int formatVersion)
    {
        if (formatVersion is < MinimumSupportedFormatVersion or > CurrentFormatVersion)
        {
            throw new InvalidDataException(
                $"Unsupported gradient analysis format version {formatVersion}. " +
                $"Supported versions are {MinimumSupportedFormatVersion} through {CurrentFormatVersion}.");
        }
    }

    private static byte Category(GradientAnalysis source, string name)
    {
        // An absent category encodes as 0, the same as a present score of zero.
        return source.Categories.TryGetValue(name, out var value) ? Encode(value) : (byte)0;
    }

    private static byte Encode(double value)
    {
        // Out-of-range scores clamp to 0..1. For example, 0.5 × 255 = 127.5 rounds to the even
        // 128.
        return (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
    }

    private static double Decode(byte value)
    {
        // The step is about 0.0039, so rounding to four places loses nothing meaningful: 128 gives
        // 0.50196, stored as 0.502.
        return Math.Round(value / 255.0, 4);
    }

    private static GradientColorName ParseColor(string name)
    {
        return Enum.TryParse<GradientColorName>(name, ignoreCase: true, out var color)
            ? color
            : GradientColorName.Unknown;
    }

    private static string ColorName(GradientColorName name)
    {
        // Lowercases the enum name, so Red loads back as "red".
        return name.ToString().ToLowerInvariant();
    }

    private static byte[] Require(byte[] value, int count, string name)
    {
        if (value.Length != count)
        {
            throw new InvalidDataException($"Invalid {name} score count {value.Length}; expected {count}.");
        }

        return value;
    }

    private static byte[] ReadExactly(BinaryReader reader, int count)
    {
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
        // becomes an EndOfStreamException here.
        var value = reader.ReadBytes(count);
        if (value.Length != count)
        {
            throw new EndOfStreamException();
        }

        return value;
    }
}
