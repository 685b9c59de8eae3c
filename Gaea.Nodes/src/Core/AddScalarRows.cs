/*
 * Adds one broadcast scalar to row u of a square row-major grid and writes into result in
 * Vector<float>-wide chunks, so Parallel.For can run the rows independently.
 */
using System.Numerics;
namespace DalsaTec.Gaea.Nodes.Core;
internal sealed class AddScalarRows
{
	public float[] data;
	public int resolution;
	public Vector<float> vscalar;
	public float[] result;
	public int vectorSize;
	internal void Run(int u)
	{
		int i = 0;
		while (i < this.resolution)
		{
			Vector<float> vector = new Vector<float>(this.data, u * this.resolution + i);
			Vector<float> vector2 = default(Vector<float>);
			vector2 = vector + this.vscalar;
			vector2.CopyTo(this.result, u * this.resolution + i);
			i += this.vectorSize;
		}
	}
}
