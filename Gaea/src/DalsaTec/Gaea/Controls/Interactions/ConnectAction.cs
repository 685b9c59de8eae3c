/*
 * Drives dragging a new wire out of a port. MouseDown opens a preview line at the start point, and
 * MouseMove stretches it to the cursor or snaps it to a nearby port. MouseUp turns the drop into a
 * connection, a ports menu or a node search, then returns to the Select action. FromPort is
 * assigned from outside, as SelectAction does right after switching here, and is read on every
 * move and release. SnappedPort on the parent and the privately hovered connection carry state
 * between moves and are reset on a normal release.
 */
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.Controls.Elements;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class ConnectAction : Action
    {
        /// <summary>
        /// Copied from the user's snap-to-ports option at each MouseDown, so a change to the option
        /// takes effect on the next drag, not in the middle of one.
        /// </summary>
        public bool SnapToPort { get; set; }

        /// <summary>
        /// The connection highlighted under the cursor. At most one is highlighted at a time, and
        /// it is unhighlighted before it is replaced or forgotten.
        /// </summary>
        private ConnectionElement _hoveredConnection;

        public ConnectAction()
        {
            Type = Actions.Connect;
            FromPort = null;
            ToPort = null;
        }

        public PortElement FromPort { get; set; }
        public PortElement ToPort { get; set; }

        public override void MouseDown(Point position, MouseButton button)
        {
            base.MouseDown(position, button);

            SnapToPort = User.Options.Graph.SnapToPorts;

            // A fresh preview visual is made for each drag. Both ends start at MouseStart, so the
            // line has zero length until the first move.
            Parent.Visual = Parent.PrepareConnectionVisual();
            // Capturing the mouse sends moves and the release to this control even when the cursor
            // leaves it.
            Parent.CaptureMouse();
            Parent.Visual.X1 = MouseStart.X;
            Parent.Visual.Y1 = MouseStart.Y;
            Parent.Visual.X2 = MouseStart.X;
            Parent.Visual.Y2 = MouseStart.Y;
        }

        public override void MouseMove(Point position)
        {
            base.MouseMove(position);

            // Connection hover is updated before snapping, so a port snap further down can clear
            // it again.
            UpdateConnectionHover(position);

            // Without snapping, the end follows the cursor exactly, and any port still highlighted
            // from an earlier snap is released.
            if (SnapToPort == false)
            {
                if (Parent.SnappedPort != null)
                {
                    Parent.SnappedPort.IsSnappingHover = false;
                    Parent.SnappedPort = null;
                }

                Parent.Visual.X2 = position.X;
                Parent.Visual.Y2 = position.Y;
                Parent.SetConnectionDotted();
            }
            else
            {
                var snapPort = Parent.GetSnapPort(position, FromPort);
                // A stacked port is not a snap target. The whole move is ignored, which leaves the
                // line end and SnappedPort as they were on the last move.
                if (snapPort != null && snapPort.IsInStack)
                {
                    return;
                }

                // The old port is unhighlighted only when the target changes, so staying over one
                // port does not toggle its hover.
                if (Parent.SnappedPort != null && Parent.SnappedPort != snapPort)
                {
                    Parent.SnappedPort.IsSnappingHover = false;
                }

                Parent.SnappedPort = snapPort;

                if (snapPort != null)
                {
                    // A port snap takes priority over a connection highlight.
                    if (_hoveredConnection != null)
                    {
                        _hoveredConnection.IsSnappingHover = false;
                        _hoveredConnection = null;
                    }

                    var snapPosition = snapPort.GetGlobalPosition();
                    // The end sits just outside the port: 5 units left of an input, or 6 units
                    // right of any other port. SelectAction.TryStartConnect uses the same offsets
                    // for the start. For example, an input at (200, 80) puts the end at (195, 80).
                    var xOffset = snapPort.Direction == PortDirection.In ? -5 : 6;
                    Parent.Visual.X2 = snapPosition.X + xOffset;
                    Parent.Visual.Y2 = snapPosition.Y;
                    // A solid line marks a snapped end; both free-end branches draw dotted.
                    Parent.SetConnectionSolid();
                    snapPort.IsSnappingHover = true;
                }
                else
                {
                    Parent.Visual.X2 = position.X;
                    Parent.Visual.Y2 = position.Y;
                    Parent.SetConnectionDotted();
                }
            }
        }

        public override void MouseUp(Point position)
        {
            // Capture is released before anything else, so even the early return below leaves the
            // mouse free.
            Parent.ReleaseMouseCapture();
            // Only the snapped port counts here. With snapping off, SnappedPort is kept null, so
            // the drop falls through to the hit test in HandleReleaseWithoutPort.
            ToPort = Parent.SnappedPort;

            if (ToPort != null)
            {
                // Dropping on a stacked port returns before base.MouseUp and before the switch
                // back to Select. The preview line, FromPort and SnappedPort are left in place.
                if (ToPort is { IsInStack: true })
                {
                    return;
                }

                ToPort.IsSnappingHover = false;
            }

            base.MouseUp(position);

            if (ToPort != null)
            {
                Parent.HandleConnection(FromPort, ToPort);
                Parent.RemoveConnectionVisual();
            }
            else
            {
                HandleReleaseWithoutPort(position);
            }

            // On every release that gets this far, the parent's snap target, both ports and the
            // connection highlight are cleared, so the next drag starts from nothing.
            Parent.SnappedPort = null;
            FromPort = null;
            ToPort = null;

            if (_hoveredConnection != null)
            {
                _hoveredConnection.IsSnappingHover = false;
                _hoveredConnection = null;
            }

            Parent.ChangeAction(Actions.Select, startingPoint: MouseStart);
        }

        /// <summary>
        /// Resolves a drop with no snapped port by hit-testing the release point. On a connection,
        /// it joins FromPort to that wire's far end. On a node, it connects to the port under the
        /// mouse or else opens that node's ports menu. On empty canvas, it opens node search for a
        /// dragged connection. The preview line is removed here only in the two direct-connect
        /// cases.
        /// </summary>
        private void HandleReleaseWithoutPort(Point position)
        {
            var hit = Parent.HitPoint(position);

            if (hit is ConnectionElement connection)
            {
                HandleDroppedConnection(connection);
                Parent.RemoveConnectionVisual();
                return;
            }

            if (hit is NodeElement hitNode)
            {
                var targetPort = hitNode.GetPortUnderMouse();
                if (targetPort != null)
                {
                    Parent.HandleConnection(FromPort, targetPort);
                    Parent.RemoveConnectionVisual();
                    return;
                }

                Parent.HandleNodePortsMenu(hitNode, FromPort);
            }
            else
            {
                // The parent records the origin port and its node so that a node picked in the
                // search can be wired to them; FromPort must not be null at this point.
                Parent.ConnectNode = true;
                Parent.FromPort = FromPort;
                Parent.FromNode = FromPort.ParentNode;
                Parent.ShowNodeSearch("", SearchType.DraggedConnection);
            }
        }

        /// <summary>
        /// Returns early when the hovered connection has not changed, so the hover flag only flips
        /// on entering or leaving a wire.
        /// </summary>
        private void UpdateConnectionHover(Point position)
        {
            var hit = Parent.HitPoint(position);
            var newConnection = hit as ConnectionElement;

            if (_hoveredConnection == newConnection)
            {
                return;
            }

            if (_hoveredConnection != null)
            {
                _hoveredConnection.IsSnappingHover = false;
            }

            _hoveredConnection = newConnection;

            if (_hoveredConnection != null)
            {
                _hoveredConnection.IsSnappingHover = true;
            }
        }

        /// <summary>
        /// For a port flagged In, it calls HandleConnection(FromPort, Pairing.ToPort). For a port
        /// flagged Out, it calls HandleConnection(Pairing.FromPort, FromPort), so the dragged port
        /// becomes the second argument. In is tested first, so a port with both flags takes the
        /// first branch. A port with neither flag, or a null pairing end, connects nothing.
        /// </summary>
        private void HandleDroppedConnection(ConnectionElement connection)
        {
            if (FromPort.Port.Type.HasFlag(PortType.In))
            {
                var remoteOutputPort = connection.Pairing.ToPort;
                if (remoteOutputPort != null)
                {
                    Parent.HandleConnection(FromPort, remoteOutputPort);
                }
            }
            else if (FromPort.Port.Type.HasFlag(PortType.Out))
            {
                var remoteInputPort = connection.Pairing.FromPort;
                if (remoteInputPort != null)
                {
                    Parent.HandleConnection(remoteInputPort, FromPort);
                }
            }
        }
    }
}
