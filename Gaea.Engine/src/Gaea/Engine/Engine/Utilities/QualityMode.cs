namespace Gaea.Engine.Engine.Utilities
{
    /// <summary>
    /// Available Quality Modes
    /// </summary>
	public enum QualityMode
	{
		/// <summary>
		/// Low quality
		/// </summary>
		Low,

		/// <summary>
		/// Mid quality
		/// </summary>
		Medium,

		/// <summary>
		/// High Quality
		/// </summary>
        High
	}
}
