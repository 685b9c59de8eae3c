/*
 * Reads and writes OpenEXR images through TinyEXR. Read parses the header to learn how many
 * channels the file holds, loads the pixels, and keeps only that many channels. WriteMap chooses
 * one or three channel arrays from the map and passes them to WriteExr with the PixelType and
 * Compression properties. WriteExr checks the arrays, builds the header, reorders the channels to
 * B, G, R and saves the file.
 */
#region Using Directives

using System.Buffers.Binary;
using System.Text;
using TinyEXR;

#endregion

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class EXR : FileFormat
{
    #region Methods

    public override string Extension => ".exr";

    public override string Name => "Extended Dynamic Range";

    public override bool CanWriteMap => true;

    /// <summary>
    /// Sample type the channels are stored as; the values handed in stay 32-bit float.
    /// </summary>
    public PixelType PixelType { get; set; } = PixelType.Float;

    /// <summary>
    /// Compression named in the header the file is written with.
    /// </summary>
    public CompressionType Compression { get; set; } = CompressionType.None;

    public static ExrHeader ReadExrHeader(string path)
    {
        // The parsed version is discarded, and any result other than Success becomes an
        // IOException that names the result code.
        ResultCode header = Exr.ParseEXRHeaderFromFile(path, out var version, out var exrHeader);
        return header != ResultCode.Success ? throw new IOException($"Failed to read EXR File '{header}'") : exrHeader;
    }

    public override Map Read(string filename)
    {
        ExrHeader header = ReadExrHeader(filename);

        // The pixels come back as four interleaved values per pixel, so the image is split into 4
        // channels. header.Channels.Count then decides how many are kept; for example, a
        // one-channel file yields a one-channel Map.
        var exrResult = Exr.LoadEXR(filename, out var data, out int w, out int h);
        if (exrResult != ResultCode.Success)
            throw new InvalidOperationException($"Failed to read EXR {exrResult}.");

        // Read the image directly
        Map image = MapConversions.FromInterleaved(data, w, 4);

        var channels = new List<Map.Channel>();
        for (int i = 0; i < header.Channels.Count; ++i)
        {
            channels.Add(image[i]);
        }

        return new Map(channels.ToArray());
    }

    public override void WriteMap(string filename, Map map)
    {
        // Any map with two or more channels is written as three channels. With exactly two, the
        // third is a zero-filled array of Width*Height, and channels past the third are not
        // written. A single channel goes out alone through map.ToArray().
        if (map.NumberOfChannels > 1)
        {
            WriteExr(filename, map.Width, map.Height, PixelType, Compression,
                map[0].ToArray(),
                map[1].ToArray(),
                map.NumberOfChannels > 2 ? map[2].ToArray() : new float[map.Width * map.Height]);
        }
        else
        {
            WriteExr(filename, map.Width, map.Height, PixelType, Compression,
                map.ToArray());
        }
    }

    /// <summary>
    /// Channels arrive in R, G, B order, or as one channel, and each array must hold exactly
    /// width*height floats; a null array or a wrong length throws ArgumentException.
    /// </summary>
    public static void WriteExr(string path, int width, int height, PixelType pixelType, CompressionType compression, params float[][] channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        if (width <= 0 || height <= 0)
            throw new ArgumentException("Width and Height must be greater than 1.");

        var numChannels = channels.Length;
        if (numChannels is not (1 or 3))
            throw new ArgumentException("Unsupported number of channels (1 or 4).", nameof(channels));

        // Checked arithmetic turns an oversized image into an OverflowException instead of a
        // wrapped, too-small buffer; for example, 4096x4096 gives 16,777,216 pixels and 67,108,864
        // bytes per channel.
        int pixelCount = checked(width * height);
        int byteCount = checked(pixelCount * sizeof(float));

        // Validate per-channel lengths
        for (int i = 0; i < channels.Length; i++)
        {
            if (channels[i] == null || channels[i].Length != pixelCount)
                throw new ArgumentException($"Channel {i} data size mismatch (expected {pixelCount}).", nameof(channels));
        }

        // Data window equals full image; no overscan
        var dataWindow = new ExrBox2i(0, 0, width - 1, height - 1);
        var header = new ExrHeader
        {
            Compression = compression,
            DataWindow = dataWindow,
            DisplayWindow = dataWindow
        };

        // Adds a string attribute whose UTF-8 bytes are a fixed text followed by
        // BuildInfo.VersionMajorMinor.
        header.CustomAttributes.Add(new ExrAttribute(
            name: "SloGlobalHints",
            type: "string",
            value: Encoding.UTF8.GetBytes("angleOfView:0x3fde147b\nequirectangular:0x00" + BuildInfo.VersionMajorMinor)
        ));

        // Prepare 32 bit float per channel input
        // Channel names are in bgr order
        var outImageChannels = new ExrImageChannel[channels.Length];
        // With three inputs, file slot i takes input 2 - i: slot 0 ("B") gets channels[2], slot 1
        // ("G") gets channels[1], and slot 2 ("R") gets channels[0]. A single input is written as
        // "R".
        string[] names = channels.Length == 3 ? ["B", "G", "R"] : ["R"];
        for (int i = 0; i < channels.Length; i++)
        {
            int idx = channels.Length == 3 ? (2 - i) : 0; // reverse order

            // Convert floats (little endian) into bytes
            byte[] bytes = new byte[byteCount];
            Buffer.BlockCopy(channels[idx], 0, bytes, 0, byteCount);

            // Define the EXR channel
            var ch = new ExrChannel(names[i], (ExrPixelType)pixelType);
            // Header channel i and outImageChannels[i] share the same ExrChannel, so each name
            // stays paired with its data by index.
            header.Channels.Add(ch);

            // Attach data as ExrImageChannel (the data stays float; the header's pixel type is the one stored)
            outImageChannels[i] = new ExrImageChannel(
                ch,
                pixelType: ExrPixelType.Float,
                data: bytes
            );
        }

        // Save all channels to the EXR file
        var result = Exr.SaveEXRImageToFile(
            new ExrImage(width, height, outImageChannels),
            header,
            path
        );

        // Any save result other than Success becomes an IOException that carries the result code.
        if (result != ResultCode.Success)
            throw new IOException($"Failed to save the EXR file {result}");
    }

    #endregion
}
