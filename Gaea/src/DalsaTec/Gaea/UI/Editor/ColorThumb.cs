/*
 * Defines one draggable color stop for the color-table editor. Position and IsSelected are
 * dependency properties with defaults 0.5 and false, while the engine color is kept in a plain
 * field. ToFloat4 packs the stop into a Float4 with its color and position. PositionUpdated is
 * exposed through lock-free accessors, and raising it is left to subclasses or internal callers.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Editor
{
    using Color = DalsaTec.Gaea.Engine.Fx.Color;
    internal class ColorThumb : Thumb
    {
        public static readonly DependencyProperty PositionProperty =
                DependencyProperty.Register("Position", typeof(double), typeof(ColorThumb), new PropertyMetadata((double)0.5f));
        public static readonly DependencyProperty IsSelectedProperty =
                DependencyProperty.Register("IsSelected", typeof(bool), typeof(ColorThumb), new PropertyMetadata((bool)false));
        public double Position
        {
            get { return (double)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        private Color colorFx;
        public Color ColorFx
        {
            get => colorFx;
            set => colorFx = value;
        }

        private PositionUpdatedHandler? PositionUpdateHandler;
        public event PositionUpdatedHandler PositionUpdated
        {
            add
            {
                PositionUpdatedHandler? x, y;
                y = PositionUpdateHandler;
                do
                {
                    x = y;
                    // The CompareExchange loop retries until no other thread has changed the
                    // handler between the read and the swap.
                    y = System.Threading.Interlocked.CompareExchange(ref PositionUpdateHandler, x + value, y);
                } while (x != y);
            }

            remove
            {
                PositionUpdatedHandler? x, y;
                y = PositionUpdateHandler;
                do
                {
                    x = y;
                    y = System.Threading.Interlocked.CompareExchange(ref PositionUpdateHandler, x - value, y);
                } while (x != y);
            }
        }
        protected virtual void RaisePositionUpdated(double position)
        {
            // Raising with no subscribers is a no-op.
            if ((PositionUpdateHandler == null ? 0 : 1) == 0)
                return;

            PositionUpdateHandler(this, position);
        }

        public delegate void PositionUpdatedHandler(object sender, double position);

        public Float4 ToFloat4()
        {
            // The fourth component carries the position, not alpha, and is narrowed to float; for
            // example, red at 0.25 becomes (R, G, B, 0.25).
            return new Float4(ColorFx.R, ColorFx.G, ColorFx.B, (float)Position);
        }

    }
}
