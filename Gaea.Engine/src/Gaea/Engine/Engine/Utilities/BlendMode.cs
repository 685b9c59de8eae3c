namespace Gaea.Engine.Engine.Utilities
{
	/// <summary>
	/// Available modes to blend two image together.
	/// </summary>
	public enum BlendMode
	{
		/// <summary>
		/// Average between the two images
		/// </summary>
		Average,

		/// <summary>
		/// Sum of both images
		/// </summary>
		Add,

		/// <summary>
		/// Numeric values follow declaration order, so inserting or reordering members changes the
		/// number of every later mode for anything stored as an integer.
		/// </summary>
		Screen,

		Subtract,

		/// <summary>
		/// Multiplication of the two values
		/// </summary>
		Multiply,

		/// <summary>
		/// Select highest value between each pixel
		/// </summary>
		Max,

		/// <summary>
		/// Select lowest value between each pixel
		/// </summary>
		Min,

		/// <summary>
		/// Difference between each pixel
		/// </summary>
		Difference,

		/// <summary>
		/// Division between the two images
		/// </summary>
		Divide
	}
}
