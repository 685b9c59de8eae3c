/*
 * A canvas for editing a 1D curve. A Curve draws the spline through the control-point thumbs on
 * it, and preview mouse handlers move or remove those thumbs. After each move or release, the
 * thumbs' positions are copied into points as normalized values and CollectionUpdated is raised,
 * which is how the owning editor learns of edits. points must be set before any mouse event, since
 * it is cleared and refilled without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Editor
{
    public partial class Spline1DCanvas : Canvas
    {
        public delegate void CollectionUpdatedHandler(object sender);

        internal Curve curve;
        private bool dragging = false;
        private ControlPointThumb pointDragged;
        private ControlPointThumb pointToAdd;
        private Point positionPrevious;
        private Point positionOriginal;
        private Point pointOffset;
        private bool justAdded = false;
        /// <summary>
        /// Holds the Timestamp of the last button-up that got past the filter in the release
        /// handler.
        /// </summary>
        private int timestamp = 185;
        internal List<Float2> points;

        public Spline1DCanvas()
        {
            curve = new Curve(this);

            PreviewMouseLeftButtonDown += Spline1DCanvas_PreviewMouseLeftButtonDown;
            PreviewMouseLeftButtonUp += Canvas_PreviewMouseLeftButtonUp;
            PreviewMouseMove += Canvas_PreviewMouseMove;
            Loaded += Canvas_Loaded;
        }

        private void Canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Drops a button-up that comes within 59 ms of the last handled one. Since timestamp
            // starts at 185, an event whose Timestamp is 185 to 244 is dropped too.
            if (unchecked((uint)(e.Timestamp - timestamp)) <= 59)
            {
                return;
            }
            timestamp = e.Timestamp;

            var position = Mouse.GetPosition(this);

            dragging = false;
            ReleaseMouseCapture();

            if (pointDragged is not null)
            {
                // A release at the exact press position counts as a click, which removes the point
                // unless it is terminal or justAdded is set.
                if (position == positionOriginal)
                {
                    if (!justAdded && !pointDragged.Terminal)
                    {
                        curve.RemoveControlPoint(ref pointDragged);
                    }
                }
                pointDragged = null;
            }
            justAdded = false;

            // pointToAdd never outlasts a release: it is taken off the curve and the canvas here.
            if (pointToAdd is not null)
            {
                curve.RemoveControlPoint(ref pointToAdd);
                pointToAdd = null;
            }

            RaiseCollectionUpdated();
        }

        private void Canvas_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (dragging)
            {
                if (pointDragged is not null)
                {
                    Point position = Mouse.GetPosition(this);

                    // Terminal points keep their X and follow the mouse only vertically; other
                    // points move to the mouse position plus pointOffset.
                    if (!pointDragged.Terminal)
                    {
                        position = new Point(position.X + pointOffset.X, position.Y + pointOffset.Y);
                    }
                    else
                    {
                        position = new Point(pointDragged.Position.X, position.Y + pointOffset.Y);
                    }

                    position.X = Math.Max(0, position.X);
                    // Non-terminal points stop 10 pixels short of the right edge, while terminal
                    // ones may reach it; Y may span the full height.
                    position.X = Math.Min(ActualWidth - (pointDragged.Terminal ? 0 : 10), position.X);
                    position.Y = Math.Max(0, position.Y);
                    position.Y = Math.Min(ActualHeight, position.Y);

                    pointDragged.Position = position;
                    curve.Update();
                    RaiseCollectionUpdated();
                }
            }
        }

        public event CollectionUpdatedHandler? CollectionUpdated;

        protected virtual void RaiseCollectionUpdated()
        {
            var cpts = curve.thumbs.ToArray();
            var positions = cpts.Select(x => x.Position).ToArray();
            points.Clear();
            foreach (var pos in positions)
            {
                // Points are written in the thumbs' list order, not sorted by X; on a 200 by 100
                // canvas a thumb at (50, 25) becomes (0.25, 0.75).
                points.Add(new Float2(pos.X / ActualWidth, 1 - pos.Y / ActualHeight));
            }
            CollectionUpdated?.Invoke(this);
        }
    }
}
