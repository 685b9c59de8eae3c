/*
 * Reads and writes OpenEXR maps through TinyEXR. Read parses the header first to learn how many
 * channels the file holds, loads the image as four interleaved channels, and keeps only that many.
 * WriteMap chooses between one grayscale channel and three colour channels and passes them to
 * WriteExr. WriteExr checks sizes, builds an uncompressed float header and image, and throws
 * IOException when TinyEXR reports failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalsaTec.Gaea.Engine.Fx;
using TinyEXR;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class EXR : FileFormat
{
    public override string Extension => ".exr";
    public override string Name => "OpenEXR";
    public override bool CanWriteMap => true;

    public static ExrHeader ReadExrHeader(string path)
    {
        var result = Exr.ParseEXRHeaderFromFile(path, out _, out var header);
        if (result != ResultCode.Success)
            throw new IOException($"TinyEXR header read failed: {result}");
        return header;
    }

    public override Map Read(string filename)
    {
        var header = ReadExrHeader(filename);

        var result = Exr.LoadEXR(filename, out var data, out var width, out var height);

        if (result != ResultCode.Success)
            throw new InvalidOperationException($"TinyEXR map read failed: {result}");

        // LoadEXR returns four floats per pixel, so the data is split into four channels and
        // trimmed by the header's channel count below.
        var all = MapExtensions.ToMapInterleaved(data, width, 4);
        var channels = new List<Map.Channel>();

        for (var i = 0; i < header.Channels.Count; i++)
            channels.Add(all[i]);

        var map = new Map(channels.ToArray());
        return map;
    }

    public override void WriteMap(string filename, Map map)
    {
        // A map with more than one channel is written as colour from channels 0, 1 and 2, a missing
        // third channel as zeros; a single channel is written as grayscale.
        if (map.NumberOfChannels > 1)
        {
            WriteExr(filename, map.Width, map.Height, map[0].ToArray(), map[1].ToArray(), map.NumberOfChannels > 2 ? map[2].ToArray() : new float[map.Width * map.Height]);
            return;
        }

        WriteExr(filename, map.Width, map.Height, map.ToArray());
    }
    
    /// <summary>
    /// Writes 1 or 3 point-ordered float channels as an uncompressed OpenEXR image.
    /// </summary>
    public static void WriteExr(string path, int width, int height, params float[][] channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        
        if (width <= 0 || height <= 0)
            throw new ArgumentException(nameof(width));

        if (channels.Length is not (1 or 3))
            throw new ArgumentException("Expected one grayscale or three color channels.", nameof(channels));

        // checked turns an oversized image into OverflowException; a 1024 by 1024 channel needs
        // 4,194,304 bytes.
        var pointCount = checked(width * height);
        var imageBytesPerChannel = checked(pointCount * sizeof(float));
        
        for (var channel = 0; channel < channels.Length; channel++)
        {
            if (channels[channel] is null || channels[channel].Length != pointCount)
                throw new ArgumentException($"Channel {channel} does not match the layer resolution {pointCount}.", nameof(channels));
        }

        // The data window bounds are inclusive, hence width - 1 and height - 1.
        var dataWindow = new ExrBox2i(0, 0, width - 1, height - 1);
        var header = new ExrHeader
        {
            Compression = CompressionType.None,
            DataWindow = dataWindow,
            DisplayWindow = dataWindow
        };

        var gaeaVersion = "Gaea " + BuildInfo.VersionBuild;
        header.CustomAttributes.Add(new ExrAttribute("Software", "string", System.Text.Encoding.UTF8.GetBytes(gaeaVersion)));

        var image = new ExrImageChannel[channels.Length];
        // Channel names stay in alphabetical order B, G, R, so the source index runs in reverse:
        // slot 0, named B, takes channels[2], and slot 2, named R, takes channels[0]. A single
        // channel is stored as R.
        var names = channels.Length != 1 ? new[] { "B", "G", "R" } : new[] { "R" };

        for (var channel = 0; channel < channels.Length; channel++)
        {
            var sourceIndex = channels.Length == 1 ? 0 : 2 - channel;
            var data = new byte[imageBytesPerChannel];
            // BlockCopy copies the float array's raw bytes, exactly pointCount floats per channel.
            Buffer.BlockCopy(channels[sourceIndex], 0, data, 0, imageBytesPerChannel);

            var channelHeader = new ExrChannel(names[channel], ExrPixelType.Float);
            header.Channels.Add(channelHeader);
            image[channel] = new ExrImageChannel(channelHeader, ExrPixelType.Float, data);
        }

        var result = Exr.SaveEXRImageToFile(new ExrImage(width, height, image), header, path);

        if (result != ResultCode.Success)
            throw new IOException($"TinyEXR map write failed: {result}");
    }
}
