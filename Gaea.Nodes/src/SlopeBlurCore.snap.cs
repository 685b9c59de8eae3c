/*
 * Applies slope-guided warping or blurring to each channel of a map, with every channel steered by
 * the same guide map. The enum settings are turned into integers, the sample count is derived from
 * quality, and the per-channel work is done by the slope blur kernels; the output keeps the
 * input's resolution.
 */
using System.Runtime.CompilerServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes;

internal static class SlopeBlurCore
{
	/// <summary>
	/// Pushes each channel along the guide's slopes. Only the width is passed as resolution, so the
	/// kernels receive a single side length.
	/// </summary>
	internal static Map Warp(Map map, Map guide, float Intensity = 0.25f, int Iterations = 1, float Direction = 0f, bool Normalized = false, SlopeQuality Quality = SlopeQuality.Medium, SlopeAntialiasing Antialiasing = SlopeAntialiasing.Off)
	{
		var resolution = map.Resolution.X;
		var guideData = guide.ToArray();
		var quality = (int)Quality;
		var samples = (quality + global::oa.edr(1)) * global::oa.edr(5);
		var antialiasing = (int)Antialiasing;
		var channels = new float[map.NumberOfChannels][];
		for (var i = global::oa.edr(0); i < map.NumberOfChannels; i += global::oa.edr(1))
		{
			// Each channel is processed independently with the same guide data and settings, and a
			// new array is stored for each one.
			channels[i] = Core.SlopeBlurKernels.Push(map[i].Data, guideData, null, resolution, Intensity, Iterations, Direction, Normalized, quality, antialiasing, samples);
		}
		return new Map(map.Resolution, channels);
	}

	/// <summary>
	/// Smears each channel along the guide's slopes, using a window shape and an asymmetry setting.
	/// Its sample count is derived from quality in the same way as Warp but with a different
	/// multiplier.
	/// </summary>
	internal static Map Blur(Map map, Map guide, float Intensity = 0.25f, int Iterations = 1, float Direction = 0f, float Asymmetry = 1f, bool Normalized = false, SlopeWindow Window = SlopeWindow.Bell, SlopeQuality Quality = SlopeQuality.Medium, SlopeAntialiasing Antialiasing = SlopeAntialiasing.Off)
	{
		var resolution = map.Resolution.X;
		var guideData = guide.ToArray();
		var quality = (int)Quality;
		var antialiasing = (int)Antialiasing;
		// The public window enum is cast straight to the kernel's window enum, so their numeric
		// values must line up.
		var window = (Core.SlopeBlurKernels.Window)Window;
		var samples = (quality + global::oa.edr(1)) * global::oa.edr(7);
		var channels = new float[map.NumberOfChannels][];
		for (var i = global::oa.edr(0); i < map.NumberOfChannels; i += global::oa.edr(1))
		{
			channels[i] = Core.SlopeBlurKernels.Smear(map[i].Data, guideData, resolution, Intensity, quality, Direction, Asymmetry, Normalized, window, antialiasing, samples, Iterations, global::oa.edr(0) != 0);
		}
		return new Map(map.Resolution, channels);
	}
}
