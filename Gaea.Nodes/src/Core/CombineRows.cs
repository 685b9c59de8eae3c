/*
 * Writes coefficient1*data1 + coefficient2*data2 into result for row u of a square row-major grid,
 * one Vector<float>-wide chunk per step.
 */
using System.Numerics;
namespace DalsaTec.Gaea.Nodes.Core;
internal sealed class CombineRows
{
	public float[] data1;
	public int resolution;
	public float[] data2;
	public float coefficient1;
	public float coefficient2;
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
			// Example: coefficients 0.5 and 2 with samples 4 and 1 give 2 + 2 = 4.
			vector3 = vector * this.coefficient1 + vector2 * this.coefficient2;
			vector3.CopyTo(this.result, u * this.resolution + i);
			i += this.vectorSize;
		}
	}
}
