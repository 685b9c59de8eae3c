/*
 * Writes a map as a TIFF. A bit depth of 32 goes through LibTiff as uncompressed IEEE float
 * samples, written one scanline at a time. Any other depth goes through an ImageMagick image,
 * which gets alpha handling and, unless IgnoreColorSpace is set, the project color space before
 * saving.
 */
using System;
using ImageMagick;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class TIF : FileFormat
{
    #region FILE INFO
	public override string Extension { get { return ".tif"; } }
    public override string Name { get { return "TIFF"; } }
    #endregion

    /// <summary>
    /// If active, the file can be written.
    /// </summary>
	public override bool CanWriteMap
	{
		get { return true; }
    }

	/// <summary>
	/// Only 8 and 32 change what WriteMap does; 16 and any other value keep the depth the
	/// ImageMagick conversion produced.
	/// </summary>
	int bitDepth = 16;

	/// <summary>
	/// Bit depth to save the file (32, 16, 8)
	/// </summary>
	public int BitDepth
	{
		get { return bitDepth; }
		set { bitDepth = value; }
	}

	bool ignoreColorSpace;

	/// <summary>
	/// If set to true, will ignore map's color space and save always linear.
	/// </summary>
	public bool IgnoreColorSpace
	{
		get { return ignoreColorSpace; }
		set { ignoreColorSpace = value; }
	}

    /// <summary>
    /// Write a tif file.
    /// </summary>
    /// <param name="filename">The file to write.</param>
    /// <param name="map">The map data to write.</param>
    public override void WriteMap(string filename, Map map)
	{
		if (BitDepth == 32)
			WriteTiff32(filename, map);
		else
		{
			using (MagickImage image = MapConversions.ToMagickImage(map))
			{
				if (BitDepth == 8)
				   image.SetBitDepth(8);

				ImageMagickHelpers.ApplyAlphaAction(image, map);

				// Unlike the PNG writer, color space is requested here at every depth;
				// ApplyColorSpace itself skips maps with a single channel.
				if (!IgnoreColorSpace)
					ImageMagickHelpers.ApplyColorSpace(image, map);

				image.Write(filename, MagickFormat.Tif);
			}
		}
	}

	/// <summary>
	/// Write a 32bit tiff
	/// </summary>
	/// <param name="filename"></param>
	/// <param name="map"></param>
	private static void WriteTiff32(string filename, Map map)
	{
		// Disposing the Tiff at the end of the using block closes the file after the last
		// scanline.
		using (BitMiracle.LibTiff.Classic.Tiff tiff32 = BitMiracle.LibTiff.Classic.Tiff.Open(filename, "w"))
		{
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH, map.Resolution.X);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH, map.Resolution.Y);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.NONE);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC, BitMiracle.LibTiff.Classic.Photometric.MINISBLACK);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.ORIENTATION, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
			// One strip holds every row, so the whole image is written as a single strip.
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP, map.Resolution.Y);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.XRESOLUTION, 72);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.YRESOLUTION, 72);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.RESOLUTIONUNIT, BitMiracle.LibTiff.Classic.ResUnit.CENTIMETER);
			// This count must match the interleaving of ToInterleavedArray and the channel factor
			// in tifSize, or the rows will be misaligned.
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL, map.NumberOfChannels);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE, 32);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLEFORMAT, BitMiracle.LibTiff.Classic.SampleFormat.IEEEFP);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG, BitMiracle.LibTiff.Classic.PlanarConfig.CONTIG);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.FILLORDER, BitMiracle.LibTiff.Classic.FillOrder.MSB2LSB);
			tiff32.SetField(BitMiracle.LibTiff.Classic.TiffTag.SOFTWARE, $"Gaea v.{BuildInfo.VersionMajorMinor}");

			// Bytes per row are width × 4 × channels, so a 1024-wide single-channel map gives
			// 4096. One buffer of that size is reused for every row.
			int tifSize = map.Resolution.X * sizeof(float) * map.NumberOfChannels;
			float[] tiffFloatSamples = map.ToInterleavedArray();
			byte[] tiffByteSamples = new byte[tifSize];

			for (int i = 0; i < map.Resolution.Y; i++)
			{
				// Buffer.BlockCopy offsets are in bytes, not floats, so row i starts at byte
				// tifSize*i of the float array; in the example above, row 3 starts at byte 12288.
				int byteIndex = (tifSize * i);

				Buffer.BlockCopy(tiffFloatSamples, byteIndex, tiffByteSamples, 0, tiffByteSamples.Length);
				// Rows are written in order from 0 to Y-1, which matches the TOPLEFT orientation
				// tag.
				tiff32.WriteScanline(tiffByteSamples, i);
			}
		}
	}
}
