namespace Gaea.Engine.Engine.Utilities
{
	public class Flip
	{
		public Flip() { }
		/// <summary>
		/// Flips the float a on it's X axis.
		/// </summary>
		/// <param name="a">float to flip</param>
		/// <returns>Float a flipped on the X axis.</returns>
		public float[,] FlipX(float[,] a)
		{
			int o = a.GetUpperBound(0) + 1;
			float[,] n = new float[o, o];

			for (int q = 0; q < o; q++)
			{
				for (int w = 0; w < o; w++)
				{
					n[o - 1 - w, q] = a[w, q];
				}
			}

			return n;
		}

		/// <summary>
		/// Flips the float a on it's Y axis.
		/// </summary>
		/// <param name="a">float to flip</param>
		/// <returns>Float a flipped on the Y axis.</returns>
		public float[,] FlipY(float[,] a)
		{
			int o = a.GetUpperBound(0) + 1;
			float[,] n = new float[o, o];

			for (int q = 0; q < o; q++)
			{
				for (int w = 0; w < o; w++)
				{
					n[w, o - 1 - q] = a[w, q];
				}
			}

			return n;
		}

		/// <summary>
		/// Flips the float a on it's X and Y axis.
		/// </summary>
		/// <param name="a">float to flip</param>
		/// <returns>Float a flipped on the X and Y axis.</returns>
		public float[,] FlipXy(float[,] a)
		{
			int o = a.GetUpperBound(0) + 1;
			float[,] n = new float[o, o];

			for (int q = 0; q < o; q++)
			{
				for (int w = 0; w < o; w++)
				{ 
					n[o - 1 - w, o - 1 - q] = a[w, q];
				}
			}

			return n;
		}
	}
}
