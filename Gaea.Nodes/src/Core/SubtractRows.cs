/*
 * Writes data1 minus data2 element-wise into result for row u of a square row-major grid, one
 * Vector<float>-wide chunk at a time, so Parallel.For can process the rows independently.
 */
using System.Numerics;
namespace DalsaTec.Gaea.Nodes.Core;
internal sealed class SubtractRows
{
	public float[] data1;
	public int resolution;
	public float[] data2;
	public float[] result;
	public int vectorSize;
	internal void Run(int u)
	{
		int i = 0;
		while (i < this.resolution)
		{
			Vector<float> vector = new Vector<float>(this.data1, u * this.resolution + i);
			Vector<float> vector2 = new Vector<float>(this.data2, u * this.resolution + i);
			Vector<float> vector3 = default(Vector<float>);
			vector3 = vector - vector2;
			vector3.CopyTo(this.result, u * this.resolution + i);
			i += this.vectorSize;
		}
	}
}
