/*
 * Gradient stop thumb: a draggable WPF Thumb that holds the stop position and selection state as
 * dependency properties and the engine colour in ColorFx. ToFloat4 packs R, G, B and the position
 * into one Float4.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
namespace DalsaTec.Gaea.Controls
{
	internal sealed class ColorThumb : Thumb
    {
        public double Position
        {
            get => (double)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public DalsaTec.Gaea.Engine.Color ColorFx
        {
            get;
            set;
        }

        public delegate void PositionUpdatedHandler(object sender, double position);

        /// <summary>
        /// Raised only through RaisePositionUpdated, which passes this thumb as the sender.
        /// </summary>
        public event PositionUpdatedHandler PositionUpdated;

        private void RaisePositionUpdated(double position)
        {
            PositionUpdated?.Invoke(this, position);
        }

		public Float4 ToFloat4()
		{
			// The position is narrowed from double to float for the fourth component.
			return new Float4(ColorFx.R, ColorFx.G, ColorFx.B, (float)Position);
		}

		public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(double), typeof(ColorThumb), new PropertyMetadata(0.0));
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(ColorThumb), new PropertyMetadata(false));
	}
}
