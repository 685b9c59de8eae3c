/*
 * A WPF control that draws one port of a graph node. It copies a Port model into dependency
 * properties that its template binds to, and turns mouse gestures into linking actions on the
 * owning GraphControl. The fields ParentNode, Port and Graph are set from outside; the mouse
 * handlers and SetFriendlyName dereference Graph and Port with no null checks. A mouse-down on the
 * hit rectangle raises OnConnectionManipulationStarted, and a release over a port while the graph
 * is Linking raises OnConnectionManipulationCompleted. A Ctrl+double-click instead starts a
 * click-click link, which the next left-button release on a port completes through
 * Graph.CreateConnection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Windows.Shapes;
using Humanizer;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Graph.Elements
{
    public class PortElement : Control
    {
        /// <summary>
        /// The node this port belongs to. It is written into Graph.FromNode or Graph.ToNode when
        /// this port becomes an end of a link.
        /// </summary>
        public NodeElement ParentNode;
        /// <summary>
        /// The model port. OnApplyTemplate tolerates null here, but SetFriendlyName, the flag
        /// helpers and the mouse handlers all dereference it.
        /// </summary>
        public Port Port;
        /// <summary>
        /// The owning graph. Its linking state is read and written by the mouse handlers, so it
        /// must be set before any mouse event reaches this element.
        /// </summary>
        public GraphControl Graph;
        
        public static readonly DependencyProperty TypeProperty =
            DependencyProperty.Register(nameof(Type), typeof(PortElementType), typeof(PortElement),
                new UIPropertyMetadata(PortElementType.Normal));

        public PortElementType Type
        {
            get { return (PortElementType)GetValue(TypeProperty); }
            set { SetValue(TypeProperty, value); }
        }

        /// <summary>
        /// Set in OnApplyTemplate from the IN flag alone. Any port without IN, including a pure OUT
        /// port, becomes Output.
        /// </summary>
        public static readonly DependencyProperty DirectionProperty =
            DependencyProperty.Register(nameof(Direction), typeof(PortDirection), typeof(PortElement),
                new UIPropertyMetadata(PortDirection.Input));

        public PortDirection Direction
        {
            get { return (PortDirection)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }

        public static readonly DependencyProperty DisplayNameProperty =
            DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(PortElement),
                new UIPropertyMetadata(null));

        public string DisplayName
        {
            get { return (string)GetValue(DisplayNameProperty); }
            set { SetValue(DisplayNameProperty, value); }
        }

        #region IsPortal

        /// <summary>
        /// SetPortalState sets this to true for Headless and Secondary states. When it is true at
        /// template time, OnApplyTemplate calls SetFriendlyName.
        /// </summary>
        public static readonly DependencyProperty IsPortalProperty =
            DependencyProperty.Register(nameof(IsPortal), typeof(bool), typeof(PortElement),
                new UIPropertyMetadata(false));

        public bool IsPortal
        {
            get { return (bool)GetValue(IsPortalProperty); }
            set { SetValue(IsPortalProperty, value); }
        }

        #endregion

        #region IsConnected

        /// <summary>
        /// Copied once from Port.IsConnected in OnApplyTemplate; nothing in this class refreshes it
        /// afterwards.
        /// </summary>
        public static readonly DependencyProperty IsConnectedProperty =
            DependencyProperty.Register(nameof(IsConnected), typeof(bool), typeof(PortElement),
                new UIPropertyMetadata(false));
        public bool IsConnected
        {
            get { return (bool)GetValue(IsConnectedProperty); }
            set { SetValue(IsConnectedProperty, value); }
        }

        #endregion
        #region IsConnectingHover

        /// <summary>
        /// True while the pointer is over this port during Linking, unless both this port and the
        /// source port are input-side. It is cleared on mouse leave.
        /// </summary>
        public static readonly DependencyProperty IsConnectingHoverProperty =
            DependencyProperty.Register(nameof(IsConnectingHover), typeof(bool), typeof(PortElement),
                new UIPropertyMetadata(false));
        public bool IsConnectingHover
        {
            get { return (bool)GetValue(IsConnectingHoverProperty); }
            set { SetValue(IsConnectingHoverProperty, value); }
        }

        #endregion
        #region IsSnappingHover

        /// <summary>
        /// This class only clears it, on mouse leave.
        /// </summary>
        public static readonly DependencyProperty IsSnappingHoverProperty =
            DependencyProperty.Register(nameof(IsSnappingHover), typeof(bool), typeof(PortElement),
                new UIPropertyMetadata(false));
        public bool IsSnappingHover
        {
            get { return (bool)GetValue(IsSnappingHoverProperty); }
            set { SetValue(IsSnappingHoverProperty, value); }
        }

        #endregion

        #region IsProximityOn

        public static readonly DependencyProperty IsProximityOnProperty =
            DependencyProperty.Register(nameof(IsProximityOn), typeof(bool), typeof(PortElement),
                new UIPropertyMetadata(false));
        public bool IsProximityOn
        {
            get { return (bool)GetValue(IsProximityOnProperty); }
            set { SetValue(IsProximityOnProperty, value); }
        }

        #endregion

        #region IsSimplified

        public static readonly DependencyProperty IsSimplifiedProperty =
            DependencyProperty.Register(nameof(IsSimplified), typeof(bool), typeof(PortElement),
                new UIPropertyMetadata(false));
        public bool IsSimplified
        {
            get { return (bool)GetValue(IsSimplifiedProperty); }
            set { SetValue(IsSimplifiedProperty, value); }
        }

        #endregion

        public static readonly DependencyProperty HideLabelProperty =
            DependencyProperty.Register(nameof(HideLabel), typeof(bool), typeof(PortElement),
                new UIPropertyMetadata(false));

        public bool HideLabel
        {
            get { return (bool)GetValue(HideLabelProperty); }
            set { SetValue(HideLabelProperty, value); }
        }

        /// <summary>
        /// Assigned only by SetFriendlyName, so it stays null for ports that are not portals.
        /// </summary>
        public static readonly DependencyProperty FriendlyNameProperty =
            DependencyProperty.Register(nameof(FriendlyName), typeof(string), typeof(PortElement),
                new UIPropertyMetadata(null));
        public string FriendlyName
        {
            get { return (string)GetValue(FriendlyNameProperty); }
            set { SetValue(FriendlyNameProperty, value); }
        }

        #region IsRequired

        /// <summary>
        /// Taken from the IN_REQUIRED flag; when true, " (Required)" is appended to the tooltip.
        /// </summary>
        public static readonly DependencyProperty IsRequiredProperty =
            DependencyProperty.Register(nameof(IsRequired), typeof(bool), typeof(PortElement),
                new UIPropertyMetadata(false));
        public bool IsRequired
        {
            get { return (bool)GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }

        #endregion

        static PortElement()
        {
            // Makes the PortElement theme style apply, which supplies the template containing
            // PortHitGrid.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PortElement), new FrameworkPropertyMetadata(typeof(PortElement)));
        }

        /// <summary>
        /// In both events, the point is the port-local point (4,4) transformed into the enclosing
        /// NodeElement's coordinates.
        /// </summary>
        public delegate void ConnectionManipulationStarted(PortElement port, Point p);

        public event ConnectionManipulationStarted OnConnectionManipulationStarted;

        public delegate void ConnectionManipulationCompleted(PortElement port, Point p);

        public event ConnectionManipulationCompleted OnConnectionManipulationCompleted;

        /// <summary>
        /// The template part that receives the mouse-down. If the template has no part with this
        /// name, it is null and no drag can start from this port.
        /// </summary>
        public Rectangle PortHitGrid;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // FindName returns null when the part is missing. Because the cast is direct, a part
            // with this name that is not a Rectangle throws.
            PortHitGrid = (Rectangle)Template.FindName(nameof(PortHitGrid), this);

            if (Port != null)
            {
                // An empty port name is replaced with a new GUID-based name and written back to the Port, so
                // the element name and the model name always match and are never empty.
                Name = Port.Name = string.IsNullOrEmpty(Port.Name) ? "_" + Guid.NewGuid().ToString("N") : Port.Name;
                // Uses the port's FriendlyName if one is set. Otherwise it humanizes the name in
                // title case, so "HeightMap" becomes "Height Map".
                DisplayName = Port.FriendlyName ?? Port.Name.Humanize(LetterCasing.Title);
                if (Port.FriendlyName != null && Port.FriendlyName.ToInt() == 1) DisplayName = Port.FriendlyName;
                IsConnected = Port.IsConnected;

                // A port that carries both IN and OUT flags counts as Input here.
                Direction = Port.m_porttype.HasFlag(PortType.IN) ? PortDirection.Input : PortDirection.Output;
                IsRequired = Port.m_porttype.HasFlag(PortType.IN_REQUIRED);

                // The tooltip starts as DisplayName; for example "Height Map" becomes "Height Map
                // (Required)" on a required port.
                ToolTipService.SetToolTip(this, DisplayName);
                if (IsRequired) ToolTipService.SetToolTip(this, ToolTipService.GetToolTip(this) + " (Required)");
            }

            // Removing the handlers before adding them keeps them from being attached twice when
            // the template is applied again.
            MouseEnter -= PortElement_MouseEnter;
            MouseLeave -= PortElement_MouseLeave;
            MouseEnter += PortElement_MouseEnter;
            MouseLeave += PortElement_MouseLeave;
            if (PortHitGrid != null)
            {
                PortHitGrid.MouseLeftButtonDown -= PortHitGrid_MouseLeftButtonDown;
                PortHitGrid.MouseLeftButtonDown += PortHitGrid_MouseLeftButtonDown;
            }
            // This runs after the port fields above are set; SetFriendlyName dereferences Graph,
            // so Graph must already be assigned.
            if (IsPortal) SetFriendlyName();
        }

        private void PortHitGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
            // Ignores the second press of a double-click, so that OnMouseDoubleClick can handle it
            // without a drag also starting.
            if (e.ClickCount > 1) return;

            NodeElement node = GraphControl.GetVisualParent<NodeElement>(this);

            Point p = TransformToVisual(node).Transform(new Point(4, 4));
            var handler = OnConnectionManipulationStarted;
            if (handler != null) handler(this, p);
            // Marking the event handled stops it from bubbling to ancestors such as the node.
            e.Handled = true;
        }

        /// <summary>
        /// Set by a Ctrl+double-click so that the release of that same click does not complete the
        /// click-click link on the starting port.
        /// </summary>
        private bool _skipMouseUp = false;

        private void PortElement_MouseLeave(object sender, MouseEventArgs e)
        {
            IsConnectingHover = false;
            IsSnappingHover = false;
        }
        private void PortElement_MouseEnter(object sender, MouseEventArgs e)
        {
            // Outside Linking there is no highlight. If both ends are input or secondary ports,
            // the method returns without setting the flag, so the port is not highlighted as a
            // valid target.
            if (Graph.GraphState == GraphControl.GraphStateType.Linking)
            {
                if (Graph.FromPort != null)
                {
                    if ((Graph.FromPort.Port.m_porttype.HasFlag(PortType.IN) ||
                         Graph.FromPort.Port.m_porttype.HasFlag(PortType.SECONDARY)) &&
                         (Port.m_porttype.HasFlag(PortType.IN) ||
                         Port.m_porttype.HasFlag(PortType.SECONDARY))) return;
                }
                IsConnectingHover = true;
            }
            else
            {
                IsConnectingHover = false;
            }
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // Only a double-click with LeftCtrl held starts a click-click link; a plain
            // double-click is left unhandled.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl)) return;
            Graph.IsClickClick = true;
            _skipMouseUp = true;
            Graph.GraphState = GraphControl.GraphStateType.Linking;

            // An output port becomes the source and IsClickClickReverse is false. Any other port
            // becomes the target with IsClickClickReverse true, so the later release fills in the
            // opposite end.
            if (Port.m_porttype.HasFlag(PortType.OUT))
            {
                Graph.FromPort = this;
                Graph.FromNode = ParentNode;
                Graph.IsClickClickReverse = false;
            }
            else
            {
                Graph.ToPort = this;
                Graph.ToNode = ParentNode;
                Graph.IsClickClickReverse = true;
            }
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Example: Ctrl+double-click on output A sets FromPort to A, and the release on A is
            // skipped. A later release on input B removes the dragged line, sets ToPort to B, and
            // creates A to B.
            if (!_skipMouseUp && Graph.IsClickClick)
            {
                Graph.RemoveDraggedConnection();
                if (!Graph.IsClickClickReverse)
                {
                    Graph.ToPort = this;
                    Graph.ToNode = ParentNode;
                }
                else
                {
                    Graph.FromPort = this;
                    Graph.FromNode = ParentNode;
                }
                Graph.CreateConnection(true);
                Graph.IsClickClick = false;
                _skipMouseUp = false;
                return;
            }
            // After a skipped or normal release the flag is reset, so only one release is ever
            // skipped.
            _skipMouseUp = false;
            // Drag completion only applies while the graph is Linking; in any other state the
            // release is left unhandled.
            if (Graph.GraphState != GraphControl.GraphStateType.Linking) return;
            var node = GraphControl.GetVisualParent<NodeElement>(this);
            Point p = TransformToVisual(node).Transform(new Point(4, 4));
            var handler = OnConnectionManipulationCompleted;
            if (handler != null) handler(this, p);
            e.Handled = true;
        }

        /// <summary>
        /// Pushes the state into the model first, because SetFriendlyName reads it back through
        /// Port.GetPortalState. IsPortal becomes true for Headless or Secondary, false for Unknown,
        /// and keeps its value for any other state.
        /// </summary>
        public void SetPortalState(PortalState portalState)
        {
            Port.SetPortalState(portalState);
            IsPortal = portalState switch
            {
                PortalState.Headless => true,
                PortalState.Secondary => true,
                PortalState.Unknown => false,
                _ => IsPortal,
            };
            SetFriendlyName();
        }

        /// <summary>
        /// A Secondary portal shows its own port name. A Headless portal is named only when the
        /// source reports at least one portal read failure and the linked node's element is found
        /// by id. Every early return leaves FriendlyName unchanged.
        /// </summary>
        public void SetFriendlyName()
        {
            var portalState = Port.GetPortalState();
            if (portalState == PortalState.Secondary) { FriendlyName = Port.Name; return; }
            if (portalState != PortalState.Headless) return;
            if (Graph.Source.NumberOfPortalsFailToRead < 1) return;
            if (Port.Link == null) return;
            if (Port.Link.Node == null) return;
            var nodeId = IDUtil.GetIntFromId(Port.Link.Node.Id);
            var nodeName = Port.Link.Node.Name;
            NodeElement linkNode = null;
            if (Graph.Source.GetNodeElementById(nodeId, out var tempNode)) linkNode = tempNode;
            if (linkNode == null) return;
            // If the linked node is secondary-typed, only its element's DisplayName is used, or ""
            // when that is null. Otherwise the result is, for example, "Erosion - Out", built from
            // DisplayName "Erosion" and node name "Out".
            FriendlyName = Port.Link.Node.m_porttype.HasFlag(PortType.SECONDARY) ? linkNode.DisplayName ?? "" : linkNode.DisplayName + " - " + nodeName;
        }

        public override string ToString()
        {
            // Returns null when no Port is attached.
            return Port?.ToString();
        }

        /// <summary>
        /// Each helper tests one flag, so a single port can satisfy more than one of them; all
        /// three need Port to be set.
        /// </summary>
        public bool IsPrimary()
        {
            return Port.m_porttype.HasFlag(PortType.PRIMARY);
        }

        public bool IsOut()
        {
            return Port.m_porttype.HasFlag(PortType.OUT);
        }

        public bool IsIn()
        {
            return Port.m_porttype.HasFlag(PortType.IN);
        }
    }
}
