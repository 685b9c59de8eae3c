/*
 * Pans the diagram while the mouse is dragged over empty space, under the name "QPanning Tool"
 * that CustomPointerTool activates. MouseDown saves the graph position and pointer point, and the
 * first qualifying MouseMove asks permission through a cancelable PreviewPan event. Later moves
 * publish Pan events with running graph positions. MouseUp publishes EndPan and returns control to
 * the primary tool. The graph positions hold NaN when no gesture is under way and are reset to NaN
 * on deactivation.
 */
using System;

namespace Gaea.UI.Graph.Internal
{
    using System.Windows;
    using Telerik.Windows.Diagrams.Core;

    public class QPanningTool : PrimaryMouseTool
    {
        /// <summary>
        /// NaN marks that no pan gesture has saved a position yet.
        /// </summary>
        private Point currentGraphPosition = new Point(double.NaN, double.NaN);
        private Point currentPoint;

        private bool isPanning;

        private Point originalGraphPosition = new Point(double.NaN, double.NaN);

        public static string ToolName;

        private Point updatedGraphPosition = new Point(double.NaN, double.NaN);

        /// <summary>
        ///     Initializes a new instance of the <see cref="QPanningTool" /> class.
        /// </summary>
        public QPanningTool()
            : base("QPanning Tool")
        {
            // Shows the panning cursor while this tool is active.
            this.Cursor = DiagramCursors.Panning;
        }

        public override bool MouseMove(PointerArgs e)
        {
            Point point = default(Point);

            try
            {
                // Pans only while the tool is active, no item was hit and a button is held down.
                if (this.IsActive && this.HitItem == null && this.ToolService.IsMouseDown)

                    if (this.isPanning || this.StartPan(e))
                    {
                        // Captures the mouse so moves outside the graph still reach the tool
                        // during the drag.
                        this.Graph.IsMouseCaptured = true;
                        point = e.Point;
                        // The new position is the last graph position plus the pointer's movement:
                        // a graph at (100,50) with the pointer going from (10,10) to (15,8)
                        // becomes (105,48).
                        this.updatedGraphPosition = new Point(
                            this.currentGraphPosition.X + point.X - this.currentPoint.X,
                            this.currentGraphPosition.Y + point.Y - this.currentPoint.Y
                        );
                        this.Graph.PublishDiagramEvent(
                            DiagramEvent.Pan,
                            new PositionChangedEventArgs(
                                this.currentGraphPosition
                                , this.updatedGraphPosition
                                , null
                            )
                        );
                        // Moving the reference point forward makes each following move add only
                        // its own step.
                        this.currentPoint = point;
                        this.currentGraphPosition = this.updatedGraphPosition;
                        return true;
                    }

                // Moves that do not pan fall through to the base tool.
                return base
                    .MouseMove(e);
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, e, point);
                throw;
            }
        }

        public override bool MouseDown(PointerArgs e)
        {
            Point point = default(Point);

            try
            {
                // Saved on press, because MouseMove measures every step from currentGraphPosition
                // and currentPoint.
                this.originalGraphPosition = this.Graph.Position;
                this.currentGraphPosition = this.originalGraphPosition;
                this.isPanning = false;
                this.currentPoint = point = e.Point;
                this.InitialPoint = point;
                return base.MouseDown(e);
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, e, point);
                throw;
            }
        }

        public override bool MouseUp(PointerArgs e)
        {
            Point? nullable = default(Point?);

            try
            {
                if (this.IsActive)
                {
                    if (this.isPanning)
                    {
                        // EndPan carries the press point and the release point, while Pan events
                        // carry graph positions.
                        nullable = this.InitialPoint;
                        this.Graph.PublishDiagramEvent(
                            DiagramEvent.EndPan,
                            new PositionChangedEventArgs(
                                nullable.Value
                                , e.Point
                                , null
                            )
                        );
                    }

                    this.isPanning = false;
                    // Any release while active hands control back to the primary tool, so one drag
                    // means one pan.
                    this.ToolService.ActivatePrimaryTool();
                }

                return base.MouseUp(e);
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, e, nullable);
                throw;
            }
        }

        public override bool KeyDown(KeyArgs key)
        {
            var ret = false;

            try
            {
                if (!this.IsActive)
                    return false;

                ret = base.KeyDown(key);

                // While Alt is held the tool stays active; any other key returns to the primary
                // tool and is reported as handled.
                if (this.ToolService.IsAltDown)
                    return ret;

                this.ToolService.ActivatePrimaryTool();

                return true;
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, key, ret);
                throw;
            }
        }

        protected override void OnDeactivated()
        {
            try
            {
                base.OnDeactivated();
                // Resetting to NaN keeps a finished gesture's positions from leaking into the next
                // activation.
                this.originalGraphPosition = new Point(double.NaN, double.NaN);
                this.currentGraphPosition = new Point(double.NaN, double.NaN);
                this.updatedGraphPosition = new Point(double.NaN, double.NaN);
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this);
                throw;
            }
        }

        private bool StartPan(PointerArgs e)
        {
            try
            {
                // A true result from publishing PreviewPan counts as a cancel; isPanning then
                // stays false, and the next move asks again.
                this.isPanning = !this.Graph.PublishDiagramEvent(
                    DiagramEvent.PreviewPan,
                    new CancelingPositionChangedEventArgs(
                        this.currentPoint
                        , e.Point
                    )
                );
                return this.isPanning;
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, e);
                throw;
            }
        }
    }
}
