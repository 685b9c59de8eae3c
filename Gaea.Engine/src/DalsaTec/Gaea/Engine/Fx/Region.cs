/*
 * A region of the world used for partial generation. It adds a preview color, a proportionate
 * position and width, a render size and a blend overlap to the name, grid position, enabled flag
 * and width inherited from WorldPortion.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Fx
{
	/// <summary>
	/// Container for handling partial generation for Regions
	/// </summary>
	public class Region : WorldPortion
	{
		/// <summary>
		/// Color for the preview rect
		/// </summary>
		private Color _color;
		private Float2 _proportionatePosition;
		/// <summary>
		/// Defaults: proportionate width 15, render size 181 and blend 4. Size is separate from the
		/// inherited Width, which WorldPortion uses for its world-proportion bounds.
		/// </summary>
		private float _proportionateWidth = 15;
		private int _size = 181;
		private float _blend = 4;

		/// <summary>
		/// Color for the preview rect
		/// </summary>
		public Color Color
		{
			get => _color;
			set => _color = value;
        }

		/// <summary>
		/// Position proportionate to overall generated world
		/// </summary>
		public Float2 ProportionatePosition
		{
			get => _proportionatePosition;
			set => _proportionatePosition = value;
        }

		/// <summary>
		/// Width of this item proportionate to overall generated world
		/// </summary>
		public float ProportionateWidth
		{
			get => _proportionateWidth;
			set => _proportionateWidth = value;
        }

		/// <summary>
		/// Size of render for region
		/// </summary>
		public int Size
		{
			get => _size;
			set => _size = value;
        }

		/// <summary>
		/// Amount of overlap into neighboring render
		/// </summary>
		public float Blend
		{
			get => _blend;
			set => _blend = value;
        }
	}
}
