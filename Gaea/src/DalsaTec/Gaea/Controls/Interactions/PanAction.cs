/*
 * Pans the graph view during a drag, including one made with the middle button. Each move shifts
 * the viewport by the cursor's movement scaled by zoom, then reapplies the view transform. Release
 * reports completion and returns to Select.
 */
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class PanAction : Action
    {
        private Point _prevScreen;
        private Vector _lastDelta;
        private const double Threshold = 20.0;

        public PanAction()
        {
            Type = Actions.Pan;
            AllowMMB = true;
        }

        public override void MouseDown(Point graphPoint, MouseButton button)
        {
            if (Features.RecordGraphMovementUndos)
            {
                U.Add(U.GraphModified("Graph panned"));
            }

            base.MouseDown(graphPoint, button);
            // Positions come from the mouse in the parent's coordinates, not from the passed graph
            // point.
            _prevScreen = Mouse.GetPosition(this.Parent);
            _lastDelta = new Vector();
        }

        public override void MouseMove(Point graphPoint)
        {
            Point currentScreen = Mouse.GetPosition(this.Parent);
            Vector screenDelta = currentScreen - _prevScreen;

            // Dividing by zoom converts screen movement to viewport units. At zoom 2, a 10-unit
            // drag to the right lowers ViewportLocation.X by 5.
            this.Parent.ViewportLocation -= screenDelta / this.Parent.ViewportZoom;
            _prevScreen = currentScreen;

            _lastDelta += screenDelta;
            if (_lastDelta.Length > Threshold)
            {
                _lastDelta = new Vector();
            }

            this.Parent.ApplyTransform();
        }

        public override void MouseUp(Point position)
        {
            base.MouseUp(position);
            Parent.GraphPanCompleted();
            Parent.ChangeAction(Actions.Select);
        }
    }
}
