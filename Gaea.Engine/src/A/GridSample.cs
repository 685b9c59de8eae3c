/*
 * A mutable value type that pairs an integer grid position, X and Y, with four float values, all
 * assigned together by its constructor.
 */
namespace A
{
	internal struct GridSample
	{
		internal int X;
		
		internal int Y;
		
		internal float First;
		
		internal float Second;
		
		internal float Third;
		
		internal float Fourth;
	
		internal GridSample(int x, int y, float first, float second, float third, float fourth)
		{
			X = x;
			Y = y;
			
			First = first;
			Second = second;
			
			Third = third;
			Fourth = fourth;
		}
	}
}
