/*
 * Holds the gain and the per-channel DC offsets that the Map-based frequency filter uses, and
 * exposes the shelf and bell formulas as per-sample callbacks.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine.Processing;
namespace DalsaTec.Gaea.Nodes.Core;
internal sealed class GainFilters
{
	public float gain;
	public Vector<float>[] dcCorrection;
	internal Vector<float> LowShelf(Vector<float> lowSample, Vector<float> highSample)
	{
		return MathV.Mix(lowSample - highSample, lowSample, this.gain);
	}
	internal Vector<float> HighShelf(Vector<float> highSample, Vector<float> lowSample)
	{
		return MathV.Mix(lowSample, highSample, this.gain);
	}
	internal Vector<float> Bell(Vector<float> originalSamples, Vector<float> lowSamples, Vector<float> highSamples)
	{
		// Gain 1 returns the original; gain 2 adds the band once more.
		return (lowSamples - highSamples) * (this.gain - 1f) + originalSamples;
	}
}
