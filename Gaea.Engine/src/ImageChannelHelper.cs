/*
 * Adjusts a Magick image to the map's channel count: alpha is kept only for four-channel maps, and
 * the color space is taken from the current build definition only for multi-channel maps.
 */
using ImageMagick;
using DalsaTec.Gaea.Engine;
using EngineSession = global::ProjectSession;

/// <summary>
/// Helper methods for handling image channel conversions.
/// </summary>
internal static class ImageChannelHelper
{
	/// <summary>
	/// Helper method to configure image alpha based on the provided map source.
	/// </summary>
	public static void ApplyAlphaPolicy(MagickImage magick, Map map)
	{
		if (map.NumberOfChannels != 4)
			magick.Alpha(AlphaAction.Remove);
	}
	
	/// <summary>
	/// Helper method to configure color space based on the provided map source.
	/// </summary>
	public static void ApplyColorSpace(MagickImage magick, Map map)
	{
		if (map.NumberOfChannels <= 1)
			return;
		magick.ColorSpace = DalsaTec.Gaea.Engine.Fx.ColorspaceExtensions.ToMagick(EngineSession.CurrentBuildDefinition.Output.ColorSpace);
	}
}
