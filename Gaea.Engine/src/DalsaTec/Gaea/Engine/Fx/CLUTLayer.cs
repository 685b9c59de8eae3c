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
		private int _sourceLayer;

		/// <summary>
		/// Position in the reduce color array if lower than final, or graph if not
		/// </summary>
		private int _position;

		/// <summary>
		/// Position.X = Clip Base
		/// Position.Y = Clip Top
		/// </summary>
		private Float2 _clip;

		/// <summary>
		/// Position.X = Fade Base
		/// Position.Y = Fade Top
		/// </summary>
		private Float2 _fade;

        // bool definitions
        private bool _isEnabled;
		private bool _flip;

        /// <summary>
        /// Source layer for this definition
        /// </summary>
        public int SourceLayer
		{
			get => _sourceLayer;
            set => _sourceLayer = value;
        }

		/// <summary>
		/// Position in the reduce color array if lower than final, or graph if not
		/// </summary>
		public int Position
		{
			get => _position;
            set => _position = value;
        }

		/// <summary>
		/// Position.X = Clip Base
		/// Position.Y = Clip Top
		/// </summary>
		public Float2 Clip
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
		public Float2 Fade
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
