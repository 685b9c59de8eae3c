/*
 * A property editor that shows a curve node's points in a Spline1DCanvas and keeps the node and
 * the canvas in step. OnInitialized builds the bordered canvas and hands it the node's point list.
 * Each CollectionUpdated from the canvas writes the canvas list back to the node's Points and
 * raises Changed. SetDefault resets the node to two corner points and, if the canvas exists, gives
 * it the new list and redraws. Node must be a DalsaTec.Gaea.Nodes.Curve, since each cast to it is
 * dereferenced straight away.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea.UI.Editor
{
    public class CurveEditor : ContentControl, IEditorControl
    {
        private Node node;
        private EditorBase editor;
        private PropertyInfo property;
        private IPropable additionalObject;

        private Spline1DCanvas splineCanvas;

        public CurveEditor(Node node, PropertyInfo property)
        {
            this.node = node;
            this.property = property;
        }

        public Node Node
        {
            get { return node; }
            set { node = value; }
        }

        public EditorBase Editor
        {
            get
            {
                return editor;
            }
            set
            {
                editor = value;
            }
        }

        public PropertyInfo Property
        {
            get
            {
                return property;
            }
            set
            {
                property = value;
            }
        }

        public IPropable AdditionalObject
        {
            get { return additionalObject; }
            set { additionalObject = value; }
        }

        public void SetDefault()
        {
            // The full name is needed because Curve alone would resolve to the editor's own Curve
            // class in this namespace.
            var curveNode = Node as DalsaTec.Gaea.Nodes.Curve;
            // Sets two points, (0, 0) and (1, 1), which are the lower-left and upper-right corners
            // in the normalized space the canvas writes.
            List<Float2> points = [
                new Float2(0, 0),
                new Float2(1, 1),
            ];

            curveNode.Points = points;

            if (splineCanvas != null)
            {
                splineCanvas.points = curveNode.Points;
                splineCanvas.InvalidateVisual();
            }
        }

        public event IEditorControl.ChangedHandler? Changed;

        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            Border border = new ()
            {
                BorderBrush = TryFindResource("ForeInvisibleBrush") as Brush,
                BorderThickness = new Thickness(16, 16, 0, 16),
                Height = 76,
                Width = 72,
                Padding = new Thickness(13),
                Background = TryFindResource("BackLow1Brush") as Brush
            };

            splineCanvas = new Spline1DCanvas()
            {
                Background = TryFindResource("Blue2PBrush") as Brush,
                points = (Node as DalsaTec.Gaea.Nodes.Curve).Points
            };

            splineCanvas.CollectionUpdated += SplineCanvas_CollectionUpdated;

            border.Child = splineCanvas;
            Content = border;
        }

        /// <summary>
        /// Runs after each drag step or release on the canvas; the node is updated before Changed
        /// is raised, so listeners see the new points.
        /// </summary>
        private void SplineCanvas_CollectionUpdated(object sender)
        {
            (Node as DalsaTec.Gaea.Nodes.Curve).Points = splineCanvas.points;
            RaiseChanged();
        }
    }
}
