/*
 * Writes a map as a PNG through Magick, choosing the PNG variant from BitDepth and then applying
 * the alpha and color-space rules before saving.
 */
using ImageMagick;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the PNG format.
/// </summary>
public sealed class PNG : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWriteMap => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".png";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "PNG";
	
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
		using var result = MapExtensions.ToMagickImage(map);
		
		// Png48 holds 16 bits per RGB channel and Png64 16 bits per RGBA channel. Any BitDepth
		// other than 8, 16 or 32 keeps the format ToMagickImage set.
		result.Format = BitDepth switch
		{
			8 => MagickFormat.Png8,
			16 => MagickFormat.Png48,
			32 => MagickFormat.Png64,
			_ => result.Format,
		};

		ImageChannelHelper.ApplyAlphaPolicy(result, map);
		
		// Color space is skipped for single-channel maps and for 32-bit output.
		if (!IgnoreColorSpace && map.NumberOfChannels > 1 && BitDepth < 32)
			ImageChannelHelper.ApplyColorSpace(result, map);
		// Zero fuzz makes Magick treat two colors as equal only when they are identical in the
		// 8-bit palette output.
		if (BitDepth == 8)
			result.ColorFuzz = new Percentage(0);
		
		result.Write(filename);
	}
}
