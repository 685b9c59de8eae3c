/*
 * A canvas where a double-click adds a 34-pixel draggable Thumb centered on the cursor, and
 * dragging keeps each thumb inside the canvas. ThumbAdded reports each new thumb. ThumbDelta
 * reports the thumb's position as fractions 0..1 of its free travel, not in pixels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DalsaTec.Gaea.UI.Utilities;

namespace DalsaTec.Gaea.UI.Editor
{
    class DragCanvas : Canvas
    {
        public delegate void ThumbDeltaHandler(object sender, Thumb thumb, double x, double y);

        public delegate void ThumbAddedHandler(object sender, Thumb thumb);

        internal void ResizeToRatio()
        {
            // Makes the canvas square at its smaller side, so 300 by 200 becomes 200 by 200.
            double size = Math.Min(ActualHeight, ActualWidth);
            Height = size;
            Width = Height;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);

            if (e.ClickCount == 2)
            {
                AddThumb(e.GetPosition(this));
            }
        }

        private void AddThumb(Point pos)
        {
            var thumb = new Thumb()
            {
                Width = 34,
                Height = 34,
            };

            thumb.DragDelta += Thumb_DragDelta;
            // Offsets by half the size so the center lands on the click: a click at (100, 50)
            // gives Left 83 and Top 33.
            thumb.SetCanvasPosition(pos.X - thumb.Width / 2, pos.Y - thumb.Height / 2);
            Children.Add(thumb);
            RaiseThumbAdded(thumb);
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double x, y, a, b;
            var thumb = sender as Thumb;

            x = Canvas.GetLeft(thumb) + e.HorizontalChange;
            // Left is clamped to 0..ActualWidth - Width and divided by that span; on a 234-wide
            // canvas the span is 200, so Left 50 reports 0.25.
            x = Math.Max(0, Math.Min(ActualWidth - thumb.Width, x));
            a = x / (ActualWidth - thumb.Width);

            y = Canvas.GetTop(thumb) + e.VerticalChange;
            y = Math.Max(0, Math.Min(ActualHeight - thumb.Height, y));
            b = y / (ActualHeight - thumb.Height);

            thumb.SetCanvasPosition(x, y);
            RaiseThumbDelta(sender as Thumb, a, b);
        }

        public event ThumbDeltaHandler ThumbDelta;

        protected virtual void RaiseThumbDelta(Thumb thumb, double x, double y)
        {
            ThumbDelta?.Invoke(this, thumb, x, y);
        }

        public event ThumbAddedHandler ThumbAdded;

        protected virtual void RaiseThumbAdded(Thumb thumb)
        {
            ThumbAdded?.Invoke(this, thumb);
        }
    }
}
