/*
 * Shows one port of a graph node as a WPF control, copying the state of its model Port into
 * dependency properties that the control's template can style. OnApplyTemplate fills name, display
 * name, direction, the required flag and connection state from Port, then wires the hover
 * handlers. Mouse handlers raise the started and completed events with the port's position in its
 * parent NodeElement. They also read the GraphControl's connecting state to decide whether
 * hovering shows a connect highlight. The portal methods keep IsPortal and FriendlyName in step
 * with the port's portal state.
 */
namespace DalsaTec.Gaea {
    using Engine.Fx;
    using Humanizer;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Shapes;

    public class PortElement : Control {
        /// <summary>
        /// Owning node; when set, OnApplyTemplate copies its IsInStack, and GetGlobalPosition
        /// returns the origin while it is null.
        /// </summary>
        public NodeElement ParentNode;
        /// <summary>
        /// Model port. OnApplyTemplate skips all copying while it is null, but SetPortalState,
        /// SetFriendlyName, the hover handler and the IsPrimary/IsOut/IsIn helpers require it to be
        /// set.
        /// </summary>
        public Port Port;
        /// <summary>
        /// Graph whose GraphState and FromPort drive hover highlighting, whose Source map resolves
        /// portal names and whose GraphCanvas is the frame for GetGlobalPosition; the mouse
        /// handlers require it.
        /// </summary>
        public GraphControl Graph;

        #region Dependency Properties



        /// <summary>
        /// Copied from ParentNode.IsInStack when the template applies; this class does not refresh
        /// it afterwards.
        /// </summary>
        public static readonly DependencyProperty IsInStackProperty =
            DependencyProperty.Register(nameof(IsInStack), typeof(bool), typeof(PortElement),
                new PropertyMetadata(false));
        public bool IsInStack {
            get { return (bool)GetValue(IsInStackProperty); }
            set { this.SetValue(
                    IsInStackProperty
                    , value); }
        }

        /// <summary>
        /// Defaults to Normal; nothing in this class assigns it.
        /// </summary>
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(
            nameof(Type), typeof(PortElementType), typeof(PortElement),
            new PropertyMetadata(PortElementType.Normal));

   public PortElementType Type {
            get {
                return (PortElementType)GetValue(TypeProperty);
            }
            set {
                SetValue(TypeProperty, value);
            }
        }

        /// <summary>
        /// Set from the In flag alone, so a port whose type carries In reports In and every other
        /// port reports Out.
        /// </summary>
        public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register(
            nameof(Direction), typeof(PortDirection), typeof(PortElement), new PropertyMetadata(PortDirection.In));

        public PortDirection Direction {
            get {
                return (PortDirection)GetValue(DirectionProperty);
            }
            set {
                SetValue(DirectionProperty, value);
            }
        }

        public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(
            nameof(DisplayName), typeof(string), typeof(PortElement), new PropertyMetadata(null));
        public string DisplayName {
            get {
                return (string)GetValue(DisplayNameProperty);
            }
            set {
                SetValue(DisplayNameProperty, value);
            }
        }

        public static readonly DependencyProperty IsPortalProperty = DependencyProperty.Register(
            nameof(IsPortal), typeof(bool), typeof(PortElement), new PropertyMetadata(false));

        public bool IsPortal {
            get {
                return (bool)GetValue(IsPortalProperty);
            }
            set {
                SetValue(IsPortalProperty, value);
            }
        }


        /// <summary>
        /// A snapshot of Port.IsConnected taken in OnApplyTemplate.
        /// </summary>
        public static readonly DependencyProperty IsConnectedProperty = DependencyProperty.Register(
            nameof(IsConnected), typeof(bool), typeof(PortElement), new PropertyMetadata(false));

        public bool IsConnected {
            get {
                return (bool)GetValue(IsConnectedProperty);
            }
            set {
                SetValue(IsConnectedProperty, value);
            }
        }


        /// <summary>
        /// True while the pointer is over this port during a connection drag and the pairing is
        /// allowed; cleared on mouse leave.
        /// </summary>
        public static readonly DependencyProperty IsConnectingHoverProperty = DependencyProperty.Register(
            nameof(IsConnectingHover), typeof(bool), typeof(PortElement), new PropertyMetadata(false));

        public bool IsConnectingHover {
            get {
                return (bool)GetValue(IsConnectingHoverProperty);
            }
            set {
                SetValue(IsConnectingHoverProperty, value);
            }
        }


        /// <summary>
        /// This class only ever clears it, on mouse leave.
        /// </summary>
        public static readonly DependencyProperty IsSnappingHoverProperty = DependencyProperty.Register(
            nameof(IsSnappingHover), typeof(bool), typeof(PortElement), new PropertyMetadata(false));

        public bool IsSnappingHover {
            get {
                return (bool)GetValue(IsSnappingHoverProperty);
            }
            set {
                SetValue(IsSnappingHoverProperty, value);
            }
        }

        public static readonly DependencyProperty IsProximityOnProperty = DependencyProperty.Register(
            nameof(IsProximityOn), typeof(bool), typeof(PortElement), new PropertyMetadata(false));

        public bool IsProximityOn {
            get {
                return (bool)GetValue(IsProximityOnProperty);
            }
            set {
                SetValue(IsProximityOnProperty, value);
            }
        }



        public static readonly DependencyProperty IsSimplifiedProperty = DependencyProperty.Register(
            nameof(IsSimplified), typeof(bool), typeof(PortElement), new PropertyMetadata(false));

        public bool IsSimplified {
            get {
                return (bool)GetValue(IsSimplifiedProperty);
            }
            set {
                SetValue(IsSimplifiedProperty, value);
            }
        }

        public static readonly DependencyProperty HideLabelProperty = DependencyProperty.Register(
            nameof(HideLabel), typeof(bool), typeof(PortElement), new PropertyMetadata(false));

        public bool HideLabel {
            get {
                return (bool)GetValue(HideLabelProperty);
            }
            set {
                SetValue(HideLabelProperty, value);
            }
        }



        /// <summary>
        /// Label for portal ports, written by SetFriendlyName.
        /// </summary>
        public static readonly DependencyProperty FriendlyNameProperty = DependencyProperty.Register(
           nameof(FriendlyName), typeof(string), typeof(PortElement), new PropertyMetadata(null));

        public string FriendlyName {
            get {
                return (string)GetValue(FriendlyNameProperty);
            }
            set {
                SetValue(FriendlyNameProperty, value);
            }
        }



        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register(
            nameof(IsRequired), typeof(bool), typeof(PortElement), new PropertyMetadata(false));

        public bool IsRequired {
            get {
                return (bool)GetValue(IsRequiredProperty);
            }
            set {
                SetValue(IsRequiredProperty, value);
            }
        }
        #endregion

        #region Public Events

        /// <summary>
        /// Both events report the port's top-left corner in the coordinates of the enclosing
        /// NodeElement.
        /// </summary>
        public delegate void ConnectionManipulationStarted(PortElement port, Point p);
        public event ConnectionManipulationStarted OnConnectionManipulationStarted;

        public delegate void ConnectionManipulationCompleted(PortElement port, Point p);
        public event ConnectionManipulationCompleted OnConnectionManipulationCompleted;




        #endregion

        #region Constructors 

        /// <summary>
        /// Points the default style key at this type, so WPF takes the control's template from a
        /// theme style keyed by PortElement.
        /// </summary>
        static PortElement() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PortElement),
                new FrameworkPropertyMetadata(typeof(PortElement)));
        }
        #endregion

        #region Properties

        /// <summary>
        /// Template part PART_PortHitGrid, cast directly to Rectangle; a template without that part
        /// leaves it null.
        /// </summary>
        public Rectangle PortHitGrid;
        #endregion

        #region Public Methods

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            PortHitGrid = (Rectangle)GetTemplateChild("PART_PortHitGrid");
            if (Port != null) {
                // A null or empty name becomes "port" and is written back to both the model and
                // the element's Name.
                Name = Port.Name = string.IsNullOrEmpty(Port.Name) ? "port" : Port.Name;
                // An explicit DisplayName wins; otherwise the name is humanized in title case
                // after swapping CollapsedPort for AllPorts, so "CollapsedPort" shows as "All
                // Ports".
                DisplayName = Port.DisplayName ?? Port.Name.Replace("CollapsedPort", "AllPorts").Humanize(LetterCasing.Title);
                if (Port.DisplayName?.Length == 1) {
                    DisplayName = Port.DisplayName;
                }
                IsConnected = Port.IsConnected;
                Direction = Port.Type.HasFlag(PortType.In) ? PortDirection.In : PortDirection.Out;
                IsRequired = Port.Type.HasFlag(PortType.Required);
                ToolTip = DisplayName;
                if (ParentNode != null) {
                    IsInStack = ParentNode.IsInStack;
                }

                // Appended after ToolTip is taken from DisplayName, so only the tooltip carries
                // the suffix.
                if (IsRequired) ToolTip = ToolTip + " (Required)";
            }

            // Removing before adding keeps a single subscription each, even when the template is
            // applied more than once.
            MouseEnter -= PortElement_MouseEnter;
            MouseLeave -= PortElement_MouseLeave;
            MouseEnter += PortElement_MouseEnter;
            MouseLeave += PortElement_MouseLeave;
            // Portal ports need their label computed once Port and Graph are in place.
            if (IsPortal) {
                SetFriendlyName();
            }
        }

        /// <summary>
        /// Hands the port to the graph's port picker only when the DoubleClickConnect feature is
        /// on, and marks the event handled so it stops here.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e) {
            if (Features.DoubleClickConnect == false)
                return;
            O.Graph.StartPortPicker(this);
            e.Handled = true;
        }

        private void PortHitGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ClickCount > 1) return;
            NodeElement parent = GraphControl.GetVisualParent<NodeElement>(this);
            Point startPoint = TransformToAncestor(parent).Transform(new Point(0, 0));
            OnConnectionManipulationStarted?.Invoke(this, startPoint);
            e.Handled = true;
        }


        private void PortElement_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            IsConnectingHover = false;
            IsSnappingHover = false;
        }

        private void PortElement_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            // Highlights only during a connection drag. When the drag started from an In or Pool
            // port and this port is also In or Pool, it returns without touching
            // IsConnectingHover, so input-to-input pairings are not highlighted; Out to In is.
            if (Graph.GraphState == GraphControl.GraphStateType.Connecting) {
                if (Graph.FromPort != null) {
                    if (Graph.FromPort.Port.Type.HasFlag(PortType.In) || Graph.FromPort.Port.Type.HasFlag(PortType.Pool))
                        if (Port.Type.HasFlag(PortType.In) || Port.Type.HasFlag(PortType.Pool))
                            return;
                }

                IsConnectingHover = true;
                return;
            }

            // Outside a connection drag the highlight is forced off.
            IsConnectingHover = false;
        }

        /// <summary>
        /// Completes a connection only while the graph is in the Connecting state; otherwise the
        /// event is left unhandled.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            _skipMouseUp = false;
            if (Graph.GraphState != GraphControl.GraphStateType.Connecting)
                return;
            // The port must sit inside a NodeElement in the visual tree for this transform.
            NodeElement parent = GraphControl.GetVisualParent<NodeElement>(this);
            Point startPoint = TransformToAncestor(parent).Transform(new Point(0, 0));
            OnConnectionManipulationCompleted?.Invoke(this, startPoint);
            e.Handled = true;
        }
        private bool _skipMouseUp = false;

        /// <summary>
        /// Updates the model first because SetFriendlyName reads Port.PortalState; Publishing and
        /// Consuming set IsPortal, None clears it, and any other value leaves it as it was.
        /// </summary>
        public void SetPortalState(PortalState portalState) {
            Port.SetPortalState(portalState);
            switch (portalState) {
                case PortalState.Publishing:
                    IsPortal = true;
                    break;
                case PortalState.Consuming:
                    IsPortal = true;
                    break;
                case PortalState.None:
                    IsPortal = false;
                    break;
                default:
                    IsPortal = IsPortal;
                    break;
            }

            SetFriendlyName();
        }

        /// <summary>
        /// A consuming portal looks up the NodeElement that owns the connection's target port in
        /// Graph.Source by that port's parent Id. A publishing portal uses the element's Name, and
        /// any other state leaves FriendlyName unchanged.
        /// </summary>
        public void SetFriendlyName() {
            NodeElement node = null;
            switch (Port.PortalState) {
                case PortalState.Consuming:
                    // An empty source map or a missing connection leaves FriendlyName as it was; a
                    // connection without a Target returns at once with the same effect.
                    if (Graph.Source.Count < 1 || Port.Connection == null) break;
                    if (Port.Connection.Target == null) return;
                    int key = Port.Connection.Target.Parent.Id;
                    string name = Port.Connection.Target.Name;
                    if (Graph.Source.TryGetValue(key, out NodeElement element)) {
                        node = element;
                    }

                    // A Transport target shows only the node's display name; any other target
                    // shows "Node | port", such as "Blur | Out". If the node is not found,
                    // FriendlyName is left unchanged.
                    if (node != null) FriendlyName = Port.Connection.Target.Type.HasFlag(PortType.Transport)
                        ? node.DisplayName ?? ""
                        : node.DisplayName + " | " + name;
                    break;

                case PortalState.Publishing:
                    FriendlyName = Name;
                    break;
            }
        }

        /// <summary>
        /// Returns the port's centre in GraphCanvas coordinates: a 12×12 port transforms local
        /// (6,6). Without ParentNode or Graph it returns (0,0).
        /// </summary>
        public Point GetGlobalPosition() {
            if (ParentNode == null || Graph == null)
                return new Point(0, 0);
            var position = new Point(ActualWidth / 2, ActualHeight / 2);
            return TransformToAncestor(Graph.GraphCanvas).Transform(position);
        }

        /// <summary>
        /// Delegates to the model and yields null when Port is unset.
        /// </summary>
        public override string ToString() {
            return Port?.ToString();
        }

        #endregion
        /// <summary>
        /// These helpers each test one flag on Port.Type, so a single port can satisfy more than
        /// one of them.
        /// </summary>
        public bool IsPrimary() {
            return Port.Type.HasFlag(PortType.Primary);
        }
        public bool IsOut() {
            return Port.Type.HasFlag(PortType.Out);
        }
        public bool IsIn() {
            return Port.Type.HasFlag(PortType.In);
        }
    }
}
