/*
 * Reads a binary gradient analysis catalog and turns it into a GradientCatalog. ReadPacked checks
 * the envelope header, decrypts the payload with AES-GCM and deserializes the LZ4-compressed
 * MessagePack graph of the nested Packed types. Load then checks the format version and stop
 * count, and can compare the catalog's stored SHA-256 of a CLUT file against that file on disk. It
 * expands each packed gradient through Unpack, which scales byte scores to 0–1 doubles and, from
 * format 2 on, 16-bit OKLab samples. MatchesClut does the same read and hash comparison but
 * returns a bool instead of throwing.
 */
using System.Text;

using MessagePack;

using DalsaTec.Gaea.Engine.Fx;
using System.IO;

namespace DalsaTec.Gaea.ColorAnalysis;

public static class GradientAnalysisCatalogLoader
{
	private const uint Magic = 0x41434751; // "QGCA"
	private const ushort EnvelopeVersion = 1;
	/// <summary>
	/// Both bounds are inclusive, so versions 1 and 2 are accepted; only version 2 and above decode
	/// OKLab samples in Unpack.
	/// </summary>
	private const int MinimumFormatVersion = 1;
	private const int CurrentFormatVersion = 2;
	/// <summary>
	/// A gradient's sample list must have exactly this many entries unless it is empty, the same 32
	/// the analyzer engine requires before it reuses a cached analysis.
	/// </summary>
	private const int SimilaritySampleCount = 32;
	private const int NonceSize = 12;
	private const int TagSize = 16;
	private const double OklabChromaLimit = 0.5d;
	/// <summary>
	/// Divisor for the signed A and B sample channels: 65535 - 1 = 65534, so a stored 32767 decodes
	/// to exactly 0.5.
	/// </summary>
	private const double OklabChromaScale = (double)ushort.MaxValue - 1d;
	/// <summary>
	/// Payloads are decoded with the standard resolver and LZ4 block-array compression.
	/// </summary>
	private static readonly MessagePackSerializerOptions Options = MessagePackSerializerOptions.Standard
		.WithCompression(MessagePackCompression.Lz4BlockArray);

	public static GradientCatalog Load(string analysisPath, string? clutPath = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(analysisPath);

		var packed = ReadPacked(analysisPath);
		ValidateFormatVersion(packed.FormatVersion);

		// The stop count is fixed at 512, and any other value is rejected after decryption rather
		// than resampled.
		if (packed.StopCount != 512)
		{
			throw new InvalidDataException($"Expected a 512-stop catalog, but found {packed.StopCount} stops.");
		}

		// Without a CLUT path the hash is not checked and SourceFile stays empty, but SourceHash
		// still reports the stored hash.
		if (!string.IsNullOrWhiteSpace(clutPath))
		{
			ValidateClutHash(packed.ClutHash, clutPath);
		}

		var gradients = packed.Gradients.Select(x => Unpack(x, packed.StopCount, packed.FormatVersion)).ToArray();
		// AnalyzerVersion is the literal "binary", GeneratedUtc is the analysis file's last write
		// time, and DuplicateGroups is always empty because the packed catalog has no field for
		// it.
		return new GradientCatalog
		{
			SchemaVersion = packed.FormatVersion,
			AnalyzerVersion = "binary",
			GeneratedUtc = File.GetLastWriteTimeUtc(analysisPath),
			SourceFile = string.IsNullOrWhiteSpace(clutPath) ? string.Empty : Path.GetFullPath(clutPath),
			SourceHash = Convert.ToHexString(packed.ClutHash),
			StopCount = packed.StopCount,
			GradientCount = gradients.Length,
			Gradients = gradients,
			DuplicateGroups = Array.Empty<DuplicateGroup>()
		};
	}

	/// <summary>
	/// Any exception, such as a missing file, a bad header, failed authentication or a bad payload,
	/// yields false, so a mismatch and an unreadable file look the same to the caller.
	/// </summary>
	public static bool MatchesClut(string analysisPath, string clutPath)
	{
		try
		{
			var packed = ReadPacked(analysisPath);
			var actual = ComputeFileHash(clutPath);
			// FixedTimeEquals also returns false when the stored hash is not the same length as
			// the 32-byte SHA-256.
			return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(packed.ClutHash, actual);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Envelope layout, read little-endian by BinaryReader: 4-byte magic, 2-byte envelope version,
	/// 12-byte nonce, 16-byte tag, 4-byte ciphertext length, then the ciphertext.
	/// </summary>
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
			throw new InvalidDataException($"Unsupported gradient analysis envelope version {envelopeVersion}.");
		}

		var nonce = ReadExactly(reader, NonceSize);
		var tag = ReadExactly(reader, TagSize);
		var cipherLength = reader.ReadInt32();
		// Bounding the length by the bytes left stops a corrupted header from forcing a huge
		// allocation; for example, a length of 200 with 100 bytes remaining is rejected here.
		if (cipherLength < 0 || cipherLength > stream.Length - stream.Position)
		{
			throw new InvalidDataException("Invalid encrypted payload length.");
		}

		var cipherBytes = ReadExactly(reader, cipherLength);
		// AES-GCM plaintext is exactly as long as its ciphertext.
		var plainBytes = new byte[cipherLength];
		try
		{
			// Decrypt throws when the 16-byte tag does not authenticate the ciphertext, and the
			// catch turns that into InvalidDataException like the other format errors.
			using var aes = new System.Security.Cryptography.AesGcm(GradientAnalysisKey.GetKey(), TagSize);
			aes.Decrypt(nonce, cipherBytes, tag, plainBytes);
		}
		catch (System.Security.Cryptography.CryptographicException exception)
		{
			throw new InvalidDataException("The gradient analysis file could not be authenticated or decrypted.", exception);
		}

		// A null result from the serializer is reported as an empty payload.
		return MessagePackSerializer.Deserialize<PackedGradientCatalog>(plainBytes, Options)
			?? throw new InvalidDataException("The gradient analysis payload is empty.");
	}

	/// <summary>
	/// Each score array has a fixed length and a fixed slot order; the index-to-name mapping below
	/// defines what each stored byte means, so reordering it reassigns scores.
	/// </summary>
	private static GradientAnalysis Unpack(PackedGradientAnalysis source, int stopCount, int formatVersion)
	{
		var categories = Require(source.Categories, 14, "categories");
		var presence = Require(source.Presence, 7, "presence");
		var properties = Require(source.Properties, 9, "properties");
		var direction = Require(source.Direction, 3, "direction");

		// Dominant colors keep their packed order, and names become lowercased enum names such as
		// "blue".
		var dominant = source.DominantColors.Select(v =>
			new DominantColor { Name = ColorName(v.Name), Coverage = Decode(v.Coverage) }).ToArray();
		return new GradientAnalysis
		{
			Index = source.Index,
			ContentHash = Convert.ToHexString(source.ContentHash),
			StopCount = stopCount,
			Categories = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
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
			DominantColors = dominant.Select(v => v.Name).ToArray(),
			DominantColorDetails = dominant,
			Samples = formatVersion >= 2 ? UnpackSamples(source) : Array.Empty<GradientSample>()
		};
	}

	/// <summary>
	/// Missing or empty samples are allowed and yield an empty list. L is unsigned and divided by
	/// 65535 (65535 gives 1.0), while A and B are signed and divided by 65534 (-16383 gives about
	/// -0.25).
	/// </summary>
	private static GradientSample[] UnpackSamples(PackedGradientAnalysis source)
	{
		var samples = source.Samples ?? Array.Empty<PackedGradientSample>();
		if (samples.Length == 0)
		{
			return Array.Empty<GradientSample>();
		}

		if (samples.Length != SimilaritySampleCount)
		{
			throw new InvalidDataException(
				$"Gradient {source.Index} contains {samples.Length} OKLab samples; expected {SimilaritySampleCount}.");
		}

		return samples.Select(x => new GradientSample(
			x.L / (double)ushort.MaxValue,
			x.A / OklabChromaScale,
			x.B / OklabChromaScale)).ToArray();
	}

	private static void ValidateFormatVersion(int version)
	{
		if (version is < MinimumFormatVersion or > CurrentFormatVersion)
		{
			throw new InvalidDataException($"Unsupported gradient analysis format version {version}.");
		}
	}

	/// <summary>
	/// The error message names only the CLUT file, not its directory.
	/// </summary>
	private static void ValidateClutHash(byte[] expected, string clutPath)
	{
		var actual = ComputeFileHash(clutPath);
		if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, actual))
		{
			throw new InvalidDataException($"'{Path.GetFileName(clutPath)}' does not match the supplied gradient analysis catalog.");
		}
	}

	private static byte[] ComputeFileHash(string path)
	{
		using var stream = File.OpenRead(path);
		return System.Security.Cryptography.SHA256.HashData(stream);
	}

	/// <summary>
	/// Maps a byte score to the 0–1 range, rounded to four places: 128 gives 0.50196…, stored as
	/// 0.502, and 255 gives 1.0.
	/// </summary>
	private static double Decode(byte value) => Math.Round(value / 255d, 4);

	private static string ColorName(GradientColorName name) => name.ToString().ToLowerInvariant();

	/// <summary>
	/// Rejecting arrays of the wrong length keeps the fixed indices in Unpack from going out of
	/// range.
	/// </summary>
	private static byte[] Require(byte[] value, int count, string name) =>
		value.Length == count ? value : throw new InvalidDataException($"Invalid {name} score count {value.Length}; expected {count}.");

	/// <summary>
	/// BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so a short
	/// read is turned into EndOfStreamException here.
	/// </summary>
	private static byte[] ReadExactly(BinaryReader reader, int count)
	{
		var bytes = reader.ReadBytes(count);
		return bytes.Length == count ? bytes : throw new EndOfStreamException();
	}

	/// <summary>
	/// Key numbers fix each property's position in the serialized array, so changing them makes
	/// existing files read into the wrong properties.
	/// </summary>
	[MessagePackObject]
	public sealed class PackedGradientCatalog
	{
		[Key(0)] public int FormatVersion { get; set; } = 1;
		[Key(1)] public int StopCount { get; set; } = 512;
		[Key(2)] public byte[] ClutHash { get; set; } = Array.Empty<byte>();
		[Key(3)] public PackedGradientAnalysis[] Gradients { get; set; } = Array.Empty<PackedGradientAnalysis>();
	}

	[MessagePackObject]
	public sealed class PackedGradientAnalysis
	{
		[Key(0)] public int Index { get; set; }
		[Key(1)] public byte[] ContentHash { get; set; } = Array.Empty<byte>();
		[Key(2)] public byte[] Categories { get; set; } = Array.Empty<byte>();
		[Key(3)] public byte[] Presence { get; set; } = Array.Empty<byte>();
		[Key(4)] public byte[] Properties { get; set; } = Array.Empty<byte>();
		[Key(5)] public byte[] Direction { get; set; } = Array.Empty<byte>();
		[Key(6)] public PackedDominantColor[] DominantColors { get; set; } = Array.Empty<PackedDominantColor>();
		[Key(7)] public PackedGradientSample[] Samples { get; set; } = Array.Empty<PackedGradientSample>();
	}

	[MessagePackObject]
	public readonly record struct PackedDominantColor([property: Key(0)] GradientColorName Name, [property: Key(1)] byte Coverage);

	[MessagePackObject]
	public readonly record struct PackedGradientSample([property: Key(0)] ushort L, [property: Key(1)] short A, [property: Key(2)] short B);

	/// <summary>
	/// Stored as its byte value, so members are identified by position: inserting or reordering
	/// entries changes the name that stored bytes decode to.
	/// </summary>
	public enum GradientColorName : byte
	{
		Unknown,
		Black,
		White,
		Gray,
		Brown,
		Beige,
		Red,
		Orange,
		Yellow,
		Olive,
		Green,
		Teal,
		Blue,
		Purple,
		Pink,
		Neutral
	}
}

/// <summary>
/// Derives the 32-byte AES key as the SHA-256 of the two constants joined by '|', so any file read
/// here must have been encrypted with those same derived bytes.
/// </summary>
internal static class GradientAnalysisKey
{
	private const string PartA = "Weltevel-Gradient-Analysis-2026";
	private const string PartB = "DalsaTec-QGCA-v1";

	public static byte[] GetKey() =>
		System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"{PartA}|{PartB}"));
}
