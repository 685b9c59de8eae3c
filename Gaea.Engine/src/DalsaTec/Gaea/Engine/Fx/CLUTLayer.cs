/*
 * Settings for a color lookup layer: a source layer index, a position, clip and fade ranges, and
 * per-layer enabled and flip flags.
 */
namespace DalsaTec.Gaea.Engine.Fx
{
	//--------------------------------------------------------------------

	public class CLUTLayer
	{
		/// <summary>
		/// Source layer for this definition
		/// </summary>
		private static int _sourceLayer;

		/// <summary>
		/// Position in the reduce color array if lower than final, or graph if not
		/// </summary>
		private static int _position;

		/// <summary>
		/// Position.X = Clip Base
		/// Position.Y = Clip Top
		/// </summary>
		private static Float2 _clip;

		/// <summary>
		/// Position.X = Fade Base
		/// Position.Y = Fade Top
		/// </summary>
		private static Float2 _fade;

        // bool definitions
        private bool _isEnabled;
		private bool _flip;

        /// <summary>
        /// Source layer for this definition
        /// </summary>
        public static int SourceLayer
		{
			// Backed by a static field, like Position, Clip and Fade: every CLUTLayer reads and
			// writes the same value, so only IsEnabled and Flip differ between instances.
			get => _sourceLayer;
            set => _sourceLayer = value;
        }

		/// <summary>
		/// Position in the reduce color array if lower than final, or graph if not
		/// </summary>
		public static int Position
		{
			get => _position;
            set => _position = value;
        }

		/// <summary>
		/// Position.X = Clip Base
		/// Position.Y = Clip Top
		/// </summary>
		public static Float2 Clip
		{
			// X holds the clip base and Y the clip top; Fade uses the same X/Y split for its base
			// and top.
			get => _clip;
            set => _clip = value;
        }

		/// <summary>
		/// Position.X = Fade Base
		/// Position.Y = Fade Top
		/// </summary>
		public static Float2 Fade
		{
			get => _fade;
            set => _fade = value;
        }

		/// <summary>
		/// True if this layer is enabled
		/// </summary>
		public bool IsEnabled
		{
			get => _isEnabled;
			set => _isEnabled = value;
        }

		/// <summary>
		/// Flip Y
		/// </summary>
		public bool Flip
		{
			get => _flip;
			set => _flip = value;
        }
	}

	//--------------------------------------------------------------------
}
