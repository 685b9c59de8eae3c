/*
 * Reads and writes headerless sample arrays. Reading always loads 32-bit floats and needs
 * ReadWidth and ReadChannels set beforehand. Writing converts the map to floats and stores them as
 * float32, half precision or scaled 16-bit integers according to SampleType.
 */
using System;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the RAW format.
/// </summary>
public sealed class RAW : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanRead => true;
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWriteMap => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".raw";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "RAW";
	
	/// <summary>
	/// Gets or sets the sample type.
	/// </summary>
	public RawSampleType SampleType { get; set; }
	
	/// <summary>
	/// Gets or sets the read width in pixels, if loading data. Default is 0.
	/// </summary>
	public int ReadWidth { get; set; }
	
	/// <summary>
	/// Gets or sets the number of read channels. Default is 1.
	/// </summary>
	public int ReadChannels { get; set; } = 1;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override Map Read(string filename)
	{
		// The file carries no dimensions, so the width must come from the caller; SampleType plays
		// no part in reading.
		if (ReadWidth <= 0)
			throw new InvalidOperationException("Cannot import RAW data without a valid number of pixels. Set ReadWidth to the width or height of the image.");
		
		var pixels = RawFileIO.ReadArray<float>(filename);
		return MapExtensions.ToMapInterleaved(pixels, ReadWidth, ReadChannels);
	}
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WriteMap(string filename, Map map)
	{
		var pixels = MapExtensions.ToFloatArray(map);
		
		// Any SampleType other than Float16 and UInt16 writes the floats unchanged at 4 bytes per
		// sample.
		switch (SampleType)
		{
			case RawSampleType.Float16:
				WriteHalfPrecision(filename, pixels);
				break;
			case RawSampleType.UInt16:
				WriteUnsignedSixteenBit(filename, pixels);
				break;
			default:
				RawFileIO.WriteArray(filename, pixels);
				break;
		}
	}
	
	/// <summary>
	/// Converts to half precision floating-point before writing.
	/// </summary>
	private static void WriteHalfPrecision(string filename, float[] pixels)
	{
		var results = new Half[pixels.Length];
		// Each index writes only its own slot, so the loop splits per sample; each value is
		// rounded to the nearest Half.
		Parallel.For(0, pixels.Length, i => { results[i] = (Half)pixels[i]; });
		RawFileIO.WriteArray(filename, results);
	}
	
	/// <summary>
	/// Converts to unsigned 16-bit integers before writing.
	/// </summary>
	private static void WriteUnsignedSixteenBit(string filename, float[] pixels)
	{
		var results = new ushort[pixels.Length];
		// Samples are scaled from 0..1 to 0..65535 and then truncated: 1.0 gives 65535, and 0.5
		// gives 32767 from 32767.5.
		Parallel.For(0, pixels.Length, i => { results[i] = (ushort)(ushort.MaxValue * pixels[i]); });
		RawFileIO.WriteArray(filename, results);
	}
}
