/*
 * Writes a map as a JPEG by converting it to a Magick image, optionally applying the session's
 * color space, and dropping alpha before saving; IgnoreColorSpace stays set on the instance across
 * writes.
 */
using ImageMagick;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the JPG format.
/// </summary>
public sealed class JPG : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWriteMap => true;

	/// <summary>
	/// Gets or sets a value that specifies if color space conversion should be ignored upon write. Default is false.
	/// </summary>
	public bool IgnoreColorSpace { get; set; }

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".jpg";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "JPG";
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WriteMap(string filename, Map map)
	{
		using var result = MapExtensions.ToMagickImage(map);
		result.Format = MagickFormat.Jpeg;
		if (!IgnoreColorSpace)
			ImageChannelHelper.ApplyColorSpace(result, map);
		// Alpha is removed after the color-space step because JPEG stores no alpha channel.
		result.Alpha(AlphaAction.Remove);
		result.Write(filename);
	}
}
