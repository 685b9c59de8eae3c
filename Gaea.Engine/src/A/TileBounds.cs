/*
 * Describes a rectangle by two Coord values, set by its constructors through JFB.D and RFB.D, and
 * derives width, height and an overlap test from them.
 */
using Gaea.Engine.Core.Painter;

namespace A
{
	internal sealed class TileBounds
	{
		private Coord topLeft;

		private Coord bottomRight;
	
		internal TileBounds()
		{
		}
		
		internal TileBounds(Coord topLeft, Coord bottomRight)
		{
			JFB.D(this, topLeft);
			RFB.D(this, bottomRight);
		}
		
		internal TileBounds(int left, int top, int right, int bottom)
		{
			JFB.D(this, new Coord(left, top));
			RFB.D(this, new Coord(right, bottom));
		}
		
		internal Coord TopLeft
		{
			get
			{
				return topLeft;
			}
			set
			{
				topLeft = value;
			}
		}
		
		internal Coord BottomRight
		{
			get
			{
				return bottomRight;
			}
			set
			{
				bottomRight = value;
			}
		}
		
		/// <summary>
		/// Width and Height subtract one corner's coordinate from the other's with no +1, so
		/// corners sharing a coordinate give zero.
		/// </summary>
		internal int Width
		{
			get
			{
				return BFB.D(UFB.O(this)) - BFB.D(NFB.O(this));
			}
		}
		
		internal int Height
		{
			get
			{
				return FFB.D(UFB.O(this)) - FFB.D(NFB.O(this));
			}
		}
	
		/// <summary>
		/// Each test checks one edge of this rectangle against the other's span on the same axis.
		/// The innermost comparison is reached only when the first three edges each fall at or
		/// outside that span, and it then asks whether the last edge lies strictly inside. Every
		/// other path returns a fixed constant.
		/// </summary>
		internal bool Overlaps(TileBounds other)
		{
			if (BFB.D(NFB.O(this)) <= BFB.D(NFB.D(other)) || BFB.D(NFB.O(this)) >= BFB.D(UFB.D(other)))
			{
				if (BFB.D(UFB.O(this)) <= BFB.D(NFB.D(other)) || BFB.D(UFB.O(this)) >= BFB.D(UFB.D(other)))
				{
					if (FFB.D(NFB.O(this)) <= FFB.D(NFB.D(other)) || FFB.D(NFB.O(this)) >= FFB.D(UFB.D(other)))
					{
						if (FFB.D(UFB.O(this)) > FFB.D(NFB.D(other)))
						{
							return FFB.D(UFB.O(this)) < FFB.D(UFB.D(other));
						}
						return KYU.D(84228) != 0;
					}
				}
			}
			return KYU.D(84232) != 0;
		}
	}
}
