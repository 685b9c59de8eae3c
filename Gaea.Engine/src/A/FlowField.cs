/*
 * Holds three jagged grids (a boolean mask, a heightfield and a flow grid) behind get/set
 * properties that store and return the given arrays without copying or validating them.
 */
namespace A
{
	internal sealed class FlowField
	{
		private bool[][] bitMask;

		private float[][] heightfield;

		private float[][] flow;
	
		internal float[][] Heightfield
		{
			get
			{
				return heightfield;
			}
			set
			{
				heightfield = value;
			}
		}
		
		internal float[][] Flow
		{
			get
			{
				return flow;
			}
			set
			{
				flow = value;
			}
		}
		
		internal bool[][] BitMask
		{
			get
			{
				return bitMask;
			}
			set
			{
				bitMask = value;
			}
		}
		
		internal void Apply(string value)
		{
		}
	}
}
