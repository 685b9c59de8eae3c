/*
 * User-editable settings for one gradient, stored in the library file's Preferences map separately
 * from the gradient's analysis data.
 */
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis
{
	public sealed class GradientUserData
	{
		public bool IsFavorite { get; set; }
		public string? Nickname { get; set; }
		public string? Notes { get; set; }
		public bool IsHidden { get; set; }
		public List<string> Tags { get; set; } = new();
	}
}
