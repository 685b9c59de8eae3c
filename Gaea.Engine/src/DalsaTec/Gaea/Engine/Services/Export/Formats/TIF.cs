/*
 * Writes a map as TIFF. 8- and 16-bit output goes through Magick with the shared alpha and
 * color-space rules. 32-bit output is written with LibTiff as uncompressed IEEE floating-point
 * samples, one scanline at a time, from the map's interleaved data.
 */
using System;
using BitMiracle.LibTiff.Classic;
using ImageMagick;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the TIF format.
/// </summary>
public sealed class TIF : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWriteMap => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".tif";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "TIF";
	
	/// <summary>
	/// Gets or sets the bit depth. 8, 16 or 32. Default is 16
	/// </summary>
	public int BitDepth { get; set; } = 16;
	
	/// <summary>
	/// Gets or sets a value that specifies if color space conversion should be ignored upon write. Default is false.
	/// </summary>
	public bool IgnoreColorSpace { get; set; }

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WriteMap(string filename, Map map)
	{
		// 32-bit output bypasses Magick entirely, so IgnoreColorSpace and the alpha rule have no
		// effect on it.
		if (BitDepth == 32)
		{
			WriteThirtyTwoBit(filename, map);
			return;
		}
		
		using var result = MapExtensions.ToMagickImage(map);

		// Any BitDepth other than 8 or 32 keeps the depth ToMagickImage produced.
		if (BitDepth == 8)
			result.SetBitDepth(8);
			
		ImageChannelHelper.ApplyAlphaPolicy(result, map);
		if (!IgnoreColorSpace)
			ImageChannelHelper.ApplyColorSpace(result, map);
		result.Write(filename, MagickFormat.Tif);
	}

	/// <summary>
	/// Writes 32-bit floating-point TIF files.
	/// </summary>
	private static void WriteThirtyTwoBit(string filename, Map map)
	{
		using var tiff = Tiff.Open(filename, "w");
		
		tiff.SetField(TiffTag.IMAGEWIDTH, map.Resolution.X);
		tiff.SetField(TiffTag.IMAGELENGTH, map.Resolution.Y);
		tiff.SetField(TiffTag.COMPRESSION, (int) Compression.NONE);
		tiff.SetField(TiffTag.PHOTOMETRIC, (int) Photometric.MINISBLACK);
		tiff.SetField(TiffTag.ORIENTATION, (int) Orientation.TOPLEFT);
		// Rows per strip equals the height, so the whole image is stored as one strip.
		tiff.SetField(TiffTag.ROWSPERSTRIP, map.Resolution.Y);
		tiff.SetField(TiffTag.XRESOLUTION, 72);
		tiff.SetField(TiffTag.YRESOLUTION, 72);
		tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
		tiff.SetField(TiffTag.SAMPLESPERPIXEL, map.NumberOfChannels);
		tiff.SetField(TiffTag.BITSPERSAMPLE, 32);
		tiff.SetField(TiffTag.SAMPLEFORMAT, (int) SampleFormat.IEEEFP);
		tiff.SetField(TiffTag.PLANARCONFIG, (int) PlanarConfig.CONTIG);
		tiff.SetField(TiffTag.FILLORDER, (int) FillOrder.MSB2LSB);
		tiff.SetField(TiffTag.SOFTWARE, "Gaea" + BuildInfo.VersionBuild);
		
		// Stride is in bytes because Buffer.BlockCopy offsets are in bytes: a 1024-pixel-wide,
		// one-channel map gives 1024 * 4 * 1 = 4096 bytes per row, and row y starts at byte 4096 *
		// y.
		var stride = map.Resolution.X * 4 * map.NumberOfChannels;
		
		var output = map.ToInterleavedArray();
		var scanline = new byte[stride];
		for (var y = 0; y < map.Resolution.Y; y++)
		{
			var offset = stride * y;
			Buffer.BlockCopy(output, offset, scanline, 0, scanline.Length);
			
			// Rows are written in ascending y, which matches the top-left orientation tag set
			// above.
			tiff.WriteScanline(scanline, y);
		}
	}
}
