/*
 * Scales the difference of two vector samples by a stored amplitude.
 */
using System.Numerics;
namespace DalsaTec.Gaea.Nodes.Core;
internal sealed class BandPassFilter
{
	public float amp;
	internal Vector<float> Run(Vector<float> a, Vector<float> b)
	{
		return (a - b) * this.amp;
	}
}
