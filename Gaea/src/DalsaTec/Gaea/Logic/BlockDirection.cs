/*
 * Names the two orientations a block can take: horizontal or vertical.
 */
using System.Windows.Media.Media3D;
using SharedMemory;

namespace DalsaTec.Gaea.Logic;

public enum BlockDirection
{
	Horizontal,
	Vertical
}
