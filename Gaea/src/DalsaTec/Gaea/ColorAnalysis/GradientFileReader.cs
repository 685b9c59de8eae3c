/*
 * Loads a binary gradient file made of a 32-bit gradient count followed by that many blocks of 512
 * stops, with three bytes (red, green, blue) per stop. Read checks the count and the exact file
 * length before reading any colors, then builds one Byte3 array per gradient. It reverses the
 * order of the gradients when the file name starts with "0". Finally it rewinds the stream and
 * hashes the whole file with SHA-256 into an uppercase hex string, which goes into the returned
 * GradientFileData.
 */
using System.Security.Cryptography;

using DalsaTec.Gaea.Engine.Fx;
using System.IO;

namespace DalsaTec.Gaea.ColorAnalysis;

/// <summary>
/// Reads the binary gradient format.
/// </summary>
public static class GradientFileReader
{
    /// <summary>
    /// Every gradient file uses exactly 512 stops.
    /// </summary>
    public const int StopCount = 512;

    private const int BytesPerColor = 3;

    /// <summary>
    /// 512 stops × 3 bytes = 1536 bytes per gradient block.
    /// </summary>
    private const int BytesPerGradient = StopCount * BytesPerColor;

    /// <summary>
    /// Reads a gradient file and returns all gradients with exactly 512 stops each.
    /// </summary>
    public static GradientFileData Read(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);

        using var reader = new BinaryReader(stream);

        // Checked first so that a file shorter than four bytes gives a clear InvalidDataException
        // instead of an EndOfStreamException from ReadInt32.
        if (stream.Length < sizeof(int))
        {
            throw new InvalidDataException("The file is too small to contain a gradient count.");
        }

        int gradientCount = reader.ReadInt32();

        if (gradientCount <= 0)
        {
            throw new InvalidDataException($"Invalid gradient count: {gradientCount}.");
        }

        // The long cast keeps a large count from overflowing int. For example, 2 gradients need 4
        // + 2 × 1536 = 3076 bytes.
        long expectedLength =
                sizeof(int) +
                ((long)gradientCount * BytesPerGradient);

        // Requiring an exact match rejects both truncated files and trailing bytes, so the read
        // loops below can never run past the end of the stream.
        if (stream.Length != expectedLength)
        {
            throw new InvalidDataException(
                    $"The file length does not match {gradientCount} gradients with exactly {StopCount} stops. " +
                    $"Expected {expectedLength} bytes, found {stream.Length} bytes.");
        }

        var gradients = new List<Byte3[]>(gradientCount);

        for (int g = 0; g < gradientCount; g++)
        {
            var gradient = new Byte3[StopCount];

            for (int i = 0; i < StopCount; i++)
            {
                byte r = reader.ReadByte();
                byte gr = reader.ReadByte();
                byte b = reader.ReadByte();

                gradient[i] = new Byte3(r, gr, b);
            }

            gradients.Add(gradient);
        }

        string filename = Path.GetFileNameWithoutExtension(filePath);

        if (filename.StartsWith("0"))
        {
            // Only the order of the gradients in the list changes. The stops inside each gradient
            // keep the order they were read in.
            gradients.Reverse();
        }

        // The reader has left the position at the end of the stream. Rewinding makes the hash
        // cover the whole file, including the count header.
        stream.Position = 0;
        string sourceHash = Convert.ToHexString(SHA256.HashData(stream));

        return new GradientFileData(StopCount, gradients, sourceHash);
    }
}
