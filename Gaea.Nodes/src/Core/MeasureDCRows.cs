/*
 * Sums row v of a square grid in vector-wide chunks and stores the per-lane partial sums in _dc[v]
 * for later reduction.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
namespace DalsaTec.Gaea.Nodes.Core;
internal sealed class MeasureDCRows
{
	public float[] data;
	public int resolution;
	public int vectorSize;
	public PoolArray<Vector<float>> _dc;
	public void Run(int v)
	{
		Vector<float> vector = new Vector<float>(0f);
		for (int i = 0; i < this.resolution; i += this.vectorSize)
		{
			vector += new Vector<float>(this.data, v * this.resolution + i);
		}
		this._dc[v] = vector;
	}
}
