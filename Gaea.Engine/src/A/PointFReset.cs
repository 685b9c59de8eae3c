/*
 * Resets the referenced PointF in place to its default, (0, 0).
 */
using System.Drawing;

namespace A
{
	internal sealed class PointFReset
	{
		internal static void Clear(ref PointF point)
		{
			point = default(PointF);
		}
	}
}
