/*
 * Displays one engine Node as a WPF control in the graph editor and keeps the two in step.
 * OnApplyTemplate pulls named parts out of the control template, copies node state into dependency
 * properties, builds a PortElement for each input and output except Mask (which uses a template
 * element) and subscribes to node, build and graph events. The handlers for those events queue
 * their work on the dispatcher at Render priority. Port layout runs through ApplyScale, Construct,
 * ProcessNodePorts and ReorganizePorts, which rebuild grid rows for the current NodeSize and fold
 * extra ports behind a placeholder in compact and medium sizes. The Interject methods rewire
 * connections by filling the Graph's From/To fields when another node is dropped onto this one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using Action = System.Action;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Element subclass bound to a single Node; OnApplyTemplate and most other members dereference
    /// Node without a null check, so Node must be set before the template is applied.
    /// </summary>
    public class NodeElement : Element
    {
        /// <summary>
        /// Raised through OnConnectionManipulationCompleted when a drag from one of this node's
        /// ports ends; Pe_OnConnectionManipulationCompleted adds this NodeElement as the third
        /// argument to the port's two-argument event.
        /// </summary>
        public delegate void ConnectionManipulationCompleted(
            PortElement p, Point endPoint, NodeElement nodeElement);

        /// <summary>
        /// Counterpart of ConnectionManipulationCompleted for the start of a port drag, forwarded
        /// from Pe_OnConnectionManipulationStarted.
        /// </summary>
        public delegate void ConnectionManipulationStarted(PortElement p, Point startPoint, NodeElement nodeElement);

        public delegate void ExpandToggled();

        /// <summary>
        /// Signature of MoveCompleted, raised by RaiseMoveCompleted with this element as sender.
        /// </summary>
        public delegate void MoveCompletedHandler(NodeElement sender);

        public static readonly DependencyProperty MetricsTextProperty = DependencyProperty.Register("MetricsText",
            typeof(string), typeof(NodeElement), new PropertyMetadata(null));

        public static readonly DependencyProperty ShowMetricsProperty = DependencyProperty.Register("ShowMetrics",
            typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        /// <summary>
        /// IsInStack is the only property here with a change callback: OnIsInStackChanged copies
        /// each new value onto the PortElements in Ports.
        /// </summary>
        public static readonly DependencyProperty IsInStackProperty = DependencyProperty.Register("IsInStack",
            typeof(bool), typeof(NodeElement),
            new PropertyMetadata(false, OnIsInStackChanged));

        /// <summary>
        /// Mirrors Node.CustomColor; set in OnApplyTemplate and refreshed by Node_CosmeticChange.
        /// </summary>
        public static readonly DependencyProperty CustomColorProperty = DependencyProperty.Register("CustomColor",
            typeof(int), typeof(NodeElement), new PropertyMetadata(0));

        public static readonly DependencyProperty CacheStatusProperty = DependencyProperty.Register("CacheStatus",
            typeof(NodeCacheStatus), typeof(NodeElement),
            new PropertyMetadata(NodeCacheStatus.None));

        public static readonly DependencyProperty IsSavingProperty = DependencyProperty.Register("IsSaving",
            typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register("DisplayName",
            typeof(string), typeof(NodeElement), new PropertyMetadata(null));

        public static readonly DependencyProperty NodeColorProperty = DependencyProperty.Register("NodeColor",
            typeof(NodeElementColor), typeof(NodeElement),
            new PropertyMetadata(NodeElementColor.Primitive));

        /// <summary>
        /// Holds Node.LastError, copied after each finished or cancelled build of this node; null
        /// until then.
        /// </summary>
        public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register("Error",
            typeof(string), typeof(NodeElement), new PropertyMetadata(null));

        /// <summary>
        /// Set once per template application from the node's port counts; it gates the Medium size
        /// in CycleNodeSizes and SetScale.
        /// </summary>
        public static readonly DependencyProperty IsBigNodeProperty = DependencyProperty.Register("IsBigNode",
            typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        /// <summary>
        /// True when the node has two or more inputs, Mask included; unlike IsBigNode, exactly two
        /// already counts.
        /// </summary>
        public static readonly DependencyProperty IsInPortMultiProperty = DependencyProperty.Register("IsInPortMulti",
            typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        public static readonly DependencyProperty IsOutPortMultiProperty = DependencyProperty.Register("IsOutPortMulti",
            typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        public static readonly DependencyProperty IsSimplifiedProperty = DependencyProperty.Register("IsSimplified",
            typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        public static readonly DependencyProperty GraphProperty = DependencyProperty.Register("Graph",
            typeof(GraphControl), typeof(NodeElement), new PropertyMetadata(null));

        public static readonly DependencyProperty IsPreviewLockedProperty = DependencyProperty.Register(
            "IsPreviewLocked", typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        public static readonly DependencyProperty IsLockedInGroupProperty = DependencyProperty.Register(
            "IsLockedInGroup", typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        public static readonly DependencyProperty IsUnderlayProperty = DependencyProperty.Register("IsUnderlay",
            typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        public static readonly DependencyProperty NodeProperty = DependencyProperty.Register("Node",
            typeof(Node), typeof(NodeElement), new PropertyMetadata(null));

        public static readonly DependencyProperty NodeStateProperty = DependencyProperty.Register("NodeState",
            typeof(NodeState), typeof(NodeElement), new PropertyMetadata(NodeState.Normal));

        /// <summary>
        /// The size currently rendered, which can differ from Node.NodeSize: when the node stores
        /// Default, DetermineScale applies the user's default size here without writing it back.
        /// </summary>
        public static readonly DependencyProperty NodeSizeProperty = DependencyProperty.Register("NodeSize",
            typeof(NodeSize), typeof(NodeElement), new PropertyMetadata(NodeSize.Full));

        public static readonly DependencyProperty BuildTimeProperty = DependencyProperty.Register("BuildTime",
            typeof(float), typeof(NodeElement), new PropertyMetadata(0f));

        public static readonly DependencyProperty ShowBuildTimeProperty = DependencyProperty.Register("ShowBuildTime",
            typeof(bool), typeof(NodeElement), new PropertyMetadata(false));

        public static readonly DependencyProperty EffectiveSelectionBorderBrushProperty =
            DependencyProperty.Register("EffectiveSelectionBorderBrush", typeof(Brush), typeof(NodeElement),
                new PropertyMetadata(null));

        public static readonly DependencyProperty EffectiveSelectedBackgroundProperty =
            DependencyProperty.Register("EffectiveSelectedBackground", typeof(Brush), typeof(NodeElement),
                new PropertyMetadata(null));

        /// <summary>
        ///     Effective border brush for node borders
        /// </summary>
        public static readonly DependencyProperty EffectiveBorderBrushProperty = DependencyProperty.Register(
            nameof(EffectiveBorderBrush), typeof(Brush), typeof(NodeElement), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty IsHQProperty = DependencyProperty.Register("IsHQ", typeof(bool),
            typeof(NodeElement), new PropertyMetadata(false));

        /// <summary>
        /// Text form of Node.OverrideResolution, or null when the node has no override; refreshed
        /// by GetOverrideResolution.
        /// </summary>
        public static readonly DependencyProperty ResolutionOverrideProperty = DependencyProperty.Register(
            nameof(ResolutionOverride), typeof(string), typeof(NodeElement), new PropertyMetadata(default(string)));

        public static readonly DependencyProperty DotModeProperty = DependencyProperty.Register("DotMode", typeof(bool),
            typeof(NodeElement), new PropertyMetadata(false));

        /// <summary>
        /// Registered under the name UseBrightSelection, matching the wrapper property;
        /// SetNodeColor sets it from the user's bright-selection option, and it defaults to true.
        /// </summary>
        public static readonly DependencyProperty UsePrimaryBorderColorProperty =
            DependencyProperty.Register(nameof(UseBrightSelection),
                typeof(bool),
                typeof(NodeElement),
                new PropertyMetadata(true));

        /// <summary>
        /// Template part PART_InPortsGrid; InitializePorts and ConfigurePortsBasedOnNodeSize add
        /// rows and PortElements to it, and InPort indexes its children in insertion order.
        /// </summary>
        public Grid InPortsGrid;

        public Grid OutPortsGrid;
        /// <summary>
        /// Template part PART_Progress, made indeterminate and shown while this node builds; the
        /// build handlers check it for null in case the template lacks it.
        /// </summary>
        public LightweightProgressBar _progress;


        /// <summary>
        /// The MaskPort element comes from the template, not from CreatePortElement, so it is never
        /// placed in Ports or a ports grid; it is keyed as Mask in _ports once the node is masked.
        /// </summary>
        public PortElement mask;
        public TextBlock TooltipText;
        private QIcon _icon;
        private Rectangle _dropZone;


        /// <summary>
        /// Every PortElement keyed by port name, including Mask but not the collapsed placeholders.
        /// InitializePorts uses it to skip ports that already have an element, so repeated calls
        /// only add new ones.
        /// </summary>
        private readonly Dictionary<string, PortElement> _ports = new Dictionary<string, PortElement>();

        /// <summary>
        /// PortElements made by CreatePortElement, in creation order; IsInStack changes propagate
        /// through this list.
        /// </summary>
        public List<PortElement> Ports = new List<PortElement>();

        /// <summary>
        /// Filled on the first GetIns call and not rebuilt afterwards.
        /// </summary>
        public PortElement[] Ins;

        public PortElement[] Outs;

        /// <summary>
        /// Set by InterjectMiddle and cleared by its deferred callback, so a callback that finds it
        /// null does nothing.
        /// </summary>
        private NodeElement interjectNode;

        public bool PortWithLabel;

        /// <summary>
        /// Translucent black pen colour for the outline drawn in OnRender.
        /// </summary>
        private readonly Brush Shadow1 = new SolidColorBrush(Color.FromArgb(78, 0, 0, 0));
        /// <summary>
        /// Placeholder port shown in the input grid when compact or medium size hides inputs;
        /// recreated by each ConfigurePortsBasedOnNodeSize call and null until a size first needs
        /// it.
        /// </summary>
        private PortElement collapsedInElement;
        private PortElement collapsedOutElement;
        private const int portHidingThreshold = 2;

        /// <summary>
        /// Points DefaultStyleKey at this type so WPF looks up the NodeElement style and template
        /// from theme resources.
        /// </summary>
        static NodeElement()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NodeElement),
                new FrameworkPropertyMetadata(typeof(NodeElement)));
        }

        public NodeElement()
        {
            // Height changes of a stacked node require the owning group to resize its stack.
            SizeChanged += NodeElement_SizeChanged;
        }
        private void NodeElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsInStack && e.HeightChanged && Graph != null && Node != null)
            {
                // Finds the group whose Id equals Node.Group; if none matches, nothing is
                // refreshed.
                var group = Graph.Groups
                    .FirstOrDefault(x => x.Id == Node.Group);
                group?.RefreshStackHeight();
            }
        }



        public bool IsInStack
        {
            get => (bool)GetValue(IsInStackProperty);
            set => SetValue(IsInStackProperty, value);
        }

        static void OnIsInStackChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not NodeElement nodeElement)
            {
                return;
            }

            // Mask and the collapsed placeholders are not in Ports, so they keep their previous
            // IsInStack value.
            foreach (var port in nodeElement.Ports)
            {
                port.IsInStack = (bool)e.NewValue;
            }
        }

        public int CustomColor
        {
            get => (int)GetValue(CustomColorProperty);
            set => SetValue(CustomColorProperty, value);
        }

        public NodeCacheStatus CacheStatus
        {
            get => (NodeCacheStatus)GetValue(CacheStatusProperty);
            set => SetValue(CacheStatusProperty, value);
        }

        public bool IsSaving
        {
            get => (bool)GetValue(IsSavingProperty);
            set => SetValue(IsSavingProperty, value);
        }

        public string DisplayName
        {
            get => (string)GetValue(DisplayNameProperty);
            set => SetValue(DisplayNameProperty, value);
        }

        public NodeElementColor NodeColor
        {
            get => (NodeElementColor)GetValue(NodeColorProperty);
            set => SetValue(NodeColorProperty, value);
        }

        public string Error
        {
            get => (string)GetValue(ErrorProperty);
            set => SetValue(ErrorProperty, value);
        }

        public bool IsBigNode
        {
            get => (bool)GetValue(IsBigNodeProperty);
            set => SetValue(IsBigNodeProperty, value);
        }

        public bool IsInPortMulti
        {
            get => (bool)GetValue(IsInPortMultiProperty);
            set => SetValue(IsInPortMultiProperty, value);
        }

        public bool IsOutPortMulti
        {
            get => (bool)GetValue(IsOutPortMultiProperty);
            set => SetValue(IsOutPortMultiProperty, value);
        }

        public bool IsSimplified
        {
            get => (bool)GetValue(IsSimplifiedProperty);
            set => SetValue(IsSimplifiedProperty, value);
        }

        public GraphControl Graph
        {
            get => (GraphControl)GetValue(GraphProperty);
            set => SetValue(GraphProperty, value);
        }

        public bool IsPreviewLocked
        {
            get => (bool)GetValue(IsPreviewLockedProperty);
            set => SetValue(IsPreviewLockedProperty, value);
        }

        public bool IsLockedInGroup
        {
            get => (bool)GetValue(IsLockedInGroupProperty);
            set => SetValue(IsLockedInGroupProperty, value);
        }

        public bool IsUnderlay
        {
            get => (bool)GetValue(IsUnderlayProperty);
            set => SetValue(IsUnderlayProperty, value);
        }

        public Node Node
        {
            get => (Node)GetValue(NodeProperty);
            set => SetValue(NodeProperty, value);
        }

        public NodeState NodeState
        {
            get => (NodeState)GetValue(NodeStateProperty);
            set => SetValue(NodeStateProperty, value);
        }

        public NodeSize NodeSize
        {
            get => (NodeSize)GetValue(NodeSizeProperty);
            set => SetValue(NodeSizeProperty, value);
        }

        public float BuildTime
        {
            get => (float)GetValue(BuildTimeProperty);
            set => SetValue(BuildTimeProperty, value);
        }

        public bool ShowBuildTime
        {
            get => (bool)GetValue(ShowBuildTimeProperty);
            set => SetValue(ShowBuildTimeProperty, value);
        }

        public System.Windows.Media.Brush EffectiveSelectionBorderBrush
        {
            get => (System.Windows.Media.Brush)GetValue(EffectiveSelectionBorderBrushProperty);
            set => SetValue(EffectiveSelectionBorderBrushProperty, value);
        }

        public System.Windows.Media.Brush EffectiveSelectedBackground
        {
            get => (System.Windows.Media.Brush)GetValue(EffectiveSelectedBackgroundProperty);
            set => SetValue(EffectiveSelectedBackgroundProperty, value);
        }

        public System.Windows.Media.Brush EffectiveBorderBrush
        {
            get => (System.Windows.Media.Brush)GetValue(EffectiveBorderBrushProperty);
            set => SetValue(EffectiveBorderBrushProperty, value);
        }

        public bool UseBrightSelection
        {
            get => (bool)GetValue(UsePrimaryBorderColorProperty);
            set => SetValue(UsePrimaryBorderColorProperty, value);
        }


        public bool DotMode
        {
            get => (bool)GetValue(DotModeProperty);
            set => SetValue(DotModeProperty, value);
        }

        public string ResolutionOverride
        {
            get => (string)GetValue(ResolutionOverrideProperty);
            set => SetValue(ResolutionOverrideProperty, value);
        }

        public bool IsHQ
        {
            get => (bool)GetValue(IsHQProperty);
            set => SetValue(IsHQProperty, value);
        }

        public bool ShowMetrics
        {
            get => (bool)GetValue(ShowMetricsProperty);
            set => SetValue(ShowMetricsProperty, value);
        }

        public string MetricsText
        {
            get => (string)GetValue(MetricsTextProperty);
            set => SetValue(MetricsTextProperty, value);
        }

        public override ElementType Type => ElementType.Object;

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Draws a one-pixel outline with corner radius 5 around MainBorder's size; the
            // half-pixel offset plus one extra pixel of width and height puts the 1-pixel pen on
            // whole-pixel boundaries so the line stays crisp. _dropZone is assigned in
            // OnApplyTemplate, so this relies on the template being applied before the first
            // render.
            drawingContext.DrawRoundedRectangle(
                Brushes.Transparent,
                new Pen(Shadow1, 1),
                new Rect(-0.5, -0.5, _dropZone.ActualWidth + 1,
                    _dropZone.ActualHeight + 1),
                5, 5);
            base.OnRender(drawingContext);
        }

        /// <summary>
        /// Sets IsSimplified on every entry of _ports, which includes Mask but not the collapsed
        /// placeholders.
        /// </summary>
        internal void Simplify(bool simplify)
        {
            foreach (var portElement in _ports.Values)
            {
                portElement.IsSimplified = simplify;
            }
        }

        public PortElement[] GetIns()
        {
            // Computed from Ports on the first call and cached in Ins; elements added to Ports
            // later do not appear until Ins is set back to null. GetOuts caches Outs the same way.
            return Ins ??= Ports.Where(x => x.Port.Type == PortType.In).ToArray();
        }

        public PortElement[] GetOuts()
        {
            return Outs ??= Ports.Where(x => x.Port.Type == PortType.Out).ToArray();
        }

        public PortElement GetPortUnderMouse()
        {
            // Returns the first element in _ports reporting IsMouseOver, or null; collapsed
            // placeholders are not considered.
            return _ports.Values.FirstOrDefault(x => x.IsMouseOver);
        }

        public override void OnApplyTemplate()
        {
            // Runs the state handler once so NodeState reflects the node before any StateChanged
            // event arrives; that handler ignores the state argument and recomputes from Node.
            Node_StateChanged(null, NodeState.Normal);
            mask = (PortElement)Template.FindName("MaskPort", this);
            mask.Graph = Graph;
            mask.ParentNode = this;
            // When masked, the template's mask element is bound to the engine port named Mask and
            // keyed under Mask before SetMaskPort wires its portal state and drag events;
            // SetMaskPort's TryAdd then leaves the existing key as it is.
            if (Node.IsMasked)
            {
                mask.Port = Node.FindInputPort("Mask");
                _ports.Add("Mask", mask);
                SetMaskPort();
            }

            IsPreviewLocked = Node.IsPreviewLocked;

            ShowBuildTime = User.Options.Nodes.ShowBuildTime;

            SetMaskPortVisibility();
            // Removing the node handlers here and re-adding them in ConnectEvents keeps exactly
            // one subscription each when the template is applied more than once.
            DisconnectEvents();

            InPortsGrid = (Grid)Template.FindName("PART_InPortsGrid", this);
            OutPortsGrid = (Grid)Template.FindName("PART_OutPortsGrid", this);
            _progress = (LightweightProgressBar)Template.FindName("PART_Progress", this);
            TooltipText = (TextBlock)Template.FindName("PART_TooltipText", this);
            _icon = (QIcon)Template.FindName("PART_Icon", this);
            _dropZone = (Rectangle)Template.FindName("MainBorder", this);

            // A node with three or more inputs or outputs counts as big: 3 inputs and 1 output
            // gives true, 2 and 2 gives false.
            IsBigNode = Node.Ins.Length > 2 || Node.Outs.Length > 2;

            IsUnderlay = ProjectSession.CurrentTerrainState.UnderlayNode == Id;
            IsInPortMulti = Node.Ins.Length >= 2;
            IsOutPortMulti = Node.Outs.Length >= 2;
            CustomColor = Node.CustomColor;
            // SetNodeColor must run before InitializePorts because CreatePortElement copies
            // Background and BorderBrush into each new PortElement.
            GetOverrideResolution();
            SetNodeColor();
            InitializePorts();

            AllowDrop = true;

            _dropZone.MouseUp -= _dropZone_MouseUp;
            _dropZone.MouseUp += _dropZone_MouseUp;

            ConnectEvents();

            // DetermineScale ends in ApplyScale and Construct, which lay out the port elements
            // InitializePorts has just created, so it must follow InitializePorts.
            DetermineScale();
            // Each -= before += leaves a single subscription per handler however often the
            // template is applied.
            G.AfterNodeConnected -= G_AfterNodeConnected;
            G.AfterNodeConnected += G_AfterNodeConnected;
            NodeGraphHub.PortDisconnecting -= G_AfterNodeDisconnected;
            NodeGraphHub.PortDisconnecting += G_AfterNodeDisconnected;
            Node.PortCountChanged -= Node_PortCountChanged;
            Node.PortCountChanged += Node_PortCountChanged;
            BuildContext.BuildStarted -= Build_BuildStarted;
            BuildContext.BuildStarted += Build_BuildStarted;
            BuildContext.BuildFinishedNode -= Build_BuildFinished;
            BuildContext.BuildFinishedNode += Build_BuildFinished;    
            BuildContext.BuildFinishedCancelled -= Build_BuildFinished;
            BuildContext.BuildFinishedCancelled += Build_BuildFinished;
            Node.BuildTimeUpdated += Node_BuildTimeUpdated;
            G.AfterNodePreviewLocked -= G_AfterNodePreviewLocked;
            G.AfterNodePreviewLocked += G_AfterNodePreviewLocked;
            base.OnApplyTemplate();
        }

        private void GetOverrideResolution()
        {
            var resolution = Node.OverrideResolution;
            // OverrideResolution is nullable; a missing value becomes null rather than an empty
            // string.
            ResolutionOverride = resolution.HasValue ? resolution.Value.ToString() : null;
        }

        private void G_AfterNodePreviewLocked(Node sender, bool state)
        {
            IsPreviewLocked = Node.IsPreviewLocked;
        }

        private void Node_BuildTimeUpdated(object sender)
        {
            // Dependency properties can only be set on the dispatcher's thread, so the update is
            // queued at Render priority instead of being made in the handler; the value is read
            // from Node when the queued action runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                BuildTime = Node.BuildTime;
            }));
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // make sure there's no action currently happening
            if (Graph.Action is PickPortAction) return;

            // Stacked nodes keep their size; elsewhere each double-click moves to the next size
            // chosen by CycleNodeSizes.
            if (!IsInStack)
            {
                CycleNodeSizes();
            }
        }

        internal void SetMaskPortVisibility()
        {
            // Visible only when the node both allows a mask and currently has one.
            mask.Visibility = (Node.IsMaskable && Node.IsMasked).ToVisibility();
        }

        /// Build finished event - NODE LEVEL - update display!
        private void Build_BuildFinished(Node node, BuildResult result, BuildContext buildContext)
        {
            // The build context raises this for every node, so the queued action filters by Id
            // before touching the progress bar, Error, the resolution text and the tooltip;
            // cancelled builds take the same path.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // only matters for this node
                if (node.Id != Id) return;
                if (_progress != null)
                {
                    _progress.IsIndeterminate = false;
                    _progress.Collapse();
                }

                Error = node.LastError;
                // The override resolution text is re-read after every finished build of this node.
                GetOverrideResolution();

                if (TooltipText != null)
                {
                    NodeTooltipBuilder.BuildTooltip(TooltipText, Node);
                }
            }));
        }

        private void Build_BuildStarted(Node node)
        {
            // Makes the progress bar indeterminate and shows it; Build_BuildFinished reverses
            // both.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // only matters for this node
                if (node.Id != Id) return;
                if (_progress != null)
                {
                    _progress.IsIndeterminate = true;
                    _progress.Visible();
                }
            }));
        }

        private void Node_PortCountChanged(object sender)
        {
            UpdatePorts();
        }

        internal void UpdatePorts()
        {
            // DisableProcessing suspends dispatcher processing until the returned handle is
            // disposed at the end of this method, so no queued work runs while ports are half
            // rebuilt; with no Dispatcher the using statement receives null and does nothing.
            using var _ = Dispatcher?.DisableProcessing();

            // InitializePorts adds elements only for new ports; Construct then rebuilds rows and
            // visibility for the current size, and ReorganizePorts reassigns rows by port order.
            InitializePorts();
            Construct();
            ReorganizePorts();
        }

        public void ReorganizePorts()
        {
            // Non-primary inputs get rows counting up from 1 and Mask goes to the last input
            // index; primary ports keep the rows they already have. Each assigned row is also
            // written into the engine port's Order.
            var hasMask = _ports.ContainsKey("Mask");
            var lastIndex = Node.Ins.Length - 1;
            var currentRow = 1;

            // we only want inputs that are not primary
            var inputs = Node.Ins
                .Where(x => !x.IsPrimary() && x.Name != "Mask");

            // also only if the node can create new ones
            if (Node.Metadata.CanCreatePorts && !Node.Metadata.OrderedPorts)
            {
                // Example: inputs Primary, C, A, B, Mask with CanCreatePorts and not OrderedPorts
                // give A row 1, B row 2, C row 3, and Mask row Ins.Length - 1 = 4.
                inputs = inputs.OrderBy(x => x.Name);
            }

            foreach (var port in inputs)
            {
                // Ports without an element yet are skipped and do not consume a row.
                if (_ports.ContainsKey(port.Name))
                {
                    var portElement = _ports[port.Name];
                    portElement.Port.Order = currentRow;
                    Grid.SetRow(portElement, currentRow);
                    currentRow++;
                }
            }

            if (hasMask)
            {
                var portElement = _ports["Mask"];

                portElement.Port.Order = lastIndex;
                Grid.SetRow(portElement, lastIndex);
            }

            currentRow = 1;
            // Outputs are sorted by name whenever the node can create ports; OrderedPorts is not
            // consulted here.
            var outputs = Node.Outs.Where(x => !x.IsPrimary());
            if (Node.Metadata.CanCreatePorts)
            {
                outputs = outputs.OrderBy(x => x.Name);
            }

            foreach (var port in outputs)
            {
                if (_ports.ContainsKey(port.Name))
                {
                    var portElement = _ports[port.Name];
                    portElement.Port.Order = currentRow;
                    Grid.SetRow(portElement, currentRow);
                    currentRow++;
                }
            }
        }

        /// <summary>
        /// Adds a 16-pixel row and a PortElement for each input except Mask and each output that
        /// has no element in _ports yet. A new element's row is its index in the filtered list, so
        /// the third non-Mask input goes to row 2; existing elements keep their rows.
        /// </summary>
        public void InitializePorts()
        {
            // Only Mask is filtered out, so primary inputs are included; Mask is served by the
            // template's mask element.
            var nonPrimaryInputs = Node.Ins.Where(x => x.Name != "Mask").ToArray();

            for (var i = 0; i < nonPrimaryInputs.Length; i++)
            {
                var port = nonPrimaryInputs[i];
                if (!_ports.ContainsKey(port.Name))
                {
                    // add to Grid
                    var gridRow = new RowDefinition
                    {
                        Height = new GridLength(16)
                    };
                    InPortsGrid.RowDefinitions.Add(gridRow);

                    // CreatePortElement registers the element in _ports, which is what makes a
                    // later InitializePorts call skip this port.
                    var portElement = CreatePortElement(port);
                    Grid.SetRow(portElement, i);
                    InPortsGrid.Children.Add(portElement);
                    Ports.Add(portElement);
                }
            }

            // initialize output Ports
            for (var i = 0; i < Node.Outs.Length; i++)
            {
                var port = Node.Outs[i];
                if (!_ports.ContainsKey(port.Name))
                {
                    // add to Grid
                    var gridRow = new RowDefinition
                    {
                        Height = new GridLength(16)
                    };
                    OutPortsGrid.RowDefinitions.Add(gridRow);

                    var portElement = CreatePortElement(port);
                    Grid.SetRow(portElement, i);
                    OutPortsGrid.Children.Add(portElement);
                    Ports.Add(portElement);
                }
            }
        }

        private void G_AfterNodeDisconnected(Node sender, Port port)
        {
            // Reacts to any port disconnection in the graph but refreshes only when the
            // disconnecting node is this one.
            if (sender == null || Node == null)
            {
                return;
            }

            if (sender.Id == Node.Id)
            {
                // port is gone --> refresh
                IsMultiPortConnected();
            }
        }

        /// <summary>
        /// Modulate transparency for dynamic ports
        /// If port displayed and is multi-port
        /// Make old multi make active bright again if to/from
        /// Make sure modifier/data dynamic is connected
        /// </summary>
        private void IsMultiPortConnected()
        {
            if (collapsedInElement != null)
            {
                // The input placeholder counts as connected when any input without the Fixed flag
                // is connected.
                collapsedInElement.IsConnected =
                    Node.Ins.Any(x => x.IsConnected && !x.Type.HasFlag(PortType.Fixed));
            }

            if (collapsedOutElement != null)
            {
                // HasFlag with the combined Primary | Fixed value is true only for outputs
                // carrying both flags, so only those are excluded; an output with Primary alone
                // still counts.
                collapsedOutElement.IsConnected =
                    Node.Outs.Any(x => x.IsConnected && !x.Type.HasFlag(PortType.Primary | PortType.Fixed));
            }
        }

        private void G_AfterNodeConnected(Node fromNode, Port fromPort, Node toNode, Port toPort)
        {
            // A new connection with this node at either end refreshes the placeholders' connected
            // state.
            if (fromNode.Id == Node.Id || toNode.Id == Node.Id)
            {
                IsMultiPortConnected();
            }
        }

        internal void DetermineScale()
        {
            // A node stored as Default takes a per-name size from the user's display options when
            // one exists, writing it into Node and going through SetScale; otherwise the user's
            // default size is applied for display only and Node.NodeSize stays Default.
            if (Node.NodeSize == NodeSize.Default)
            {
                // check for session based override
                if (User.Options.Nodes.Display.ContainsKey(Node.Name))
                {
                    Node.NodeSize = User.Options.Nodes.Display[Node.Name];
                    SetScale();
                    return;
                }
                // set default.
                ApplyScale(User.Options.Nodes.DefaultSize);
                return;
            }

            // set installed size
            ApplyScale(Node.NodeSize);
        }

        private void Node_StateChanged(object sender, NodeState state)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // A Running override wins, a Queued override becomes QueuedDirty when the node's
                // cache is dirty, and without an override Node.State is used.
                NodeState = Node.StateOverride switch
                {
                    StateOverride.Running => NodeState.Running,
                    StateOverride.Queued when Node.CacheStatus == NodeCacheStatus.Dirty => NodeState.QueuedDirty,
                    StateOverride.Queued => NodeState.Queued,
                    _ => Node.State
                };
            }));
        }

        private void _dropZone_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releases are ignored while SearchX is set or when no drag source is pending in
            // FromNode.
            if (Graph.SearchX != null) return;

            if (Graph.FromNode == null) return;

            var p = e.GetPosition(_dropZone);
            var wid = ActualWidth;

            // Release position as a fraction of the node's width: on a 200-wide node, X = 100
            // gives 0.5 and interjects in the middle, while X = 30 gives 0.15 and does not; values
            // from 0.2 to 0.8 inclusive count.
            var x = p.X / wid;

            // ToNode is set even when the release falls outside the middle band, and the graph
            // state returns to Normal either way.
            Graph.ToNode = this;
            if (!(x < 0.2) && !(x > 0.8) && Graph.ToNode != null && Graph.FromNode != null)
                Graph.ToNode.InterjectMiddle(Graph.FromNode, Graph.FromPort);
            Graph.GraphState = GraphControl.GraphStateType.Normal;
        }

        public override void SetGraphIndex(int graphIndex)
        {
            // Keeps the engine node's GraphIndex and the element's in step.
            Node.GraphIndex = graphIndex;
            GraphIndex = graphIndex;
        }

        public override void UpdatePosition()
        {
            // Writes the element position back into the node; a non-zero Group means the node sits
            // in a group whose bounds are then recomputed.
            Node.Position = Position;
            if (Node.Group != 0)
            {
                var group = Graph.Groups.FirstOrDefault(x => x.Id == Node.Group);
                group?.GetGroupBounds();
            }
        }

        public event ConnectionManipulationStarted OnConnectionManipulationStarted;

        public event ConnectionManipulationCompleted OnConnectionManipulationCompleted;

        public event MoveCompletedHandler MoveCompleted;

        internal virtual void RaiseMoveCompleted()
        {
            MoveCompleted?.Invoke(this);
        }

        public void DisconnectEvents()
        {
            // Paired with ConnectEvents so the node's handler lists never hold this element twice.
            Node.StateChanged -= Node_StateChanged;
            Node.CosmeticChange -= Node_CosmeticChange;
        }

        public void ConnectEvents()
        {
            Node.StateChanged -= Node_StateChanged;
            Node.StateChanged += Node_StateChanged;
            Node.CosmeticChange -= Node_CosmeticChange;
            Node.CosmeticChange += Node_CosmeticChange;
        }

        private void Node_CosmeticChange(object sender, string param)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // Only CustomColor and IsHQ are mirrored; any other cosmetic parameter name is
                // ignored.
                switch (param)
                {
                    case nameof(Node.CustomColor):
                        CustomColor = Node.CustomColor;
                        break;
                    case nameof(Node.IsHQ):
                        IsHQ = Node.IsHQ;
                        break;
                }
            }));
        }

        public override string ToString()
        {
            // Returns null rather than throwing when no Node is set.
            return Node?.ToString();
        }

        /// <summary>
        /// Locking inside a group is the only source of the Locked state here.
        /// </summary>
        public override bool Locked => IsLockedInGroup;

        #region Routing

        private PortElement GetMaskPortElement()
        {
            // Matches on the bound port's name, so it finds the mask element only after it has
            // been bound to a port named Mask and registered in _ports.
            return _ports.Values.FirstOrDefault(x => x.Port?.Name == "Mask");
        }

        public override bool HitTest(Point p)
        {
            // True when the point lies inside the element's bounding box or inside the mask port's
            // hit square.
            var bounds = GetBoundingBox(0, 0);
            if (bounds.Contains(p))
                return true;

            return IsMaskPortHit(p);
        }

        private bool IsMaskPortHit(Point p)
        {
            var maskPort = GetMaskPortElement();
            if (maskPort == null) return false;

            var portPos = maskPort.GetGlobalPosition();
            // A 16 by 16 square centred on the mask port: a port at (100, 50) accepts points from
            // (92, 42) to (108, 58).
            var portRect = new Rect(portPos.X - 8, portPos.Y - 8, 16, 16);

            return portRect.Contains(p);
        }

        #endregion

        private void RefreshNodeIcon()
        {
            // Keeps any icon already set; otherwise uses the family icon, falling back to
            // square-rounded when that is null.
            if (string.IsNullOrEmpty(_icon.Icon))
            {
                _icon.Icon = Node.Metadata.FamilyIcon ?? "square-rounded";
            }
        }

        private void SetNodeColor()
        {
            // The border brush comes from a resource named after the node's toolbox; FindResource
            // throws when the key is missing, and a resource that is not a SolidColorBrush yields
            // null.
            BorderBrush = FindResource($"Swatch-Toolbox-{Node.Metadata.Toolbox}") as SolidColorBrush;
            UseBrightSelection = User.Options.Nodes.BrightSelection;
        }

        internal void Select()
        {
            // Selects visually without raising the selection event, then marks the engine node
            // selected.
            SelectVisualOnly(false);
            Node.SetSelected();
        }

        internal void SelectVisualOnly(bool raiseEvent = false)
        {
            // The graph's previous selection is recorded before this element replaces it; the
            // clear and add run between setting O.AreEventsDisabled to true and back to false, and
            // NotifySelectionChanged is raised only when requested.
            Graph.ClearAllSelection();
            IsSelected = true;
            Graph.PreviousElement = Graph.Selection.Current;
            O.AreEventsDisabled = true;
            Graph.Selection.Clear(false);
            Graph.Selection.Add(this);
            O.AreEventsDisabled = false;
            Focus();
            Keyboard.Focus(this);
            if (raiseEvent)
            {
                Graph.Selection.NotifySelectionChanged();
            }
        }

        internal void GoToLocation()
        {
            Graph.PanToElementLocation(this);
        }

        internal void UnSelect()
        {
            IsSelected = false;
        }

        internal void Reset()
        {
            // The node's caches are cleared before the node is passed to B.SafelyBuildNodeAsync.
            ProjectSession.ClearNodeCaches(Node.Id);
            B.SafelyBuildNodeAsync(Node);
        }

        internal void Construct()
        {
            // Rebuilds everything derived from the node and its size. ProcessNodePorts must run
            // before ReorganizePorts, which overrides rows of non-primary ports; in compact and
            // medium sizes Grid places rows past its two definitions in the last row, and those
            // ports are already collapsed.
            SetNodeColor();
            DisplayName = Node.Name;
            // Shows the saving indicator whenever the node has a SaveDefinition.
            IsSaving = Node.SaveDefinition != null;

            ProcessNodePorts();
            ReorganizePorts();
            RefreshNodeIcon();
        }

        internal void UpdateNodeName()
        {
            DisplayName = Node.Name;
        }

        public void InterjectLeft(NodeElement nodeElement, PortElement portElement)
        {
            if (Visibility == Visibility.Collapsed)
            {
                return;
            }

            // For a dragged output port, the first connection whose Connection.Parent.Parent is
            // this node is re-created from its original source into nodeElement's first input,
            // then nodeElement's first output is connected into this node's first input. Collapsed
            // nodes ignore the drop.
            if (portElement.Port.Type.HasFlag(PortType.Out))
            {
                // look for existing
                var connection = Graph.Connections
                    .FirstOrDefault(x => x.Connection.Parent.Parent == Node);
                if (connection != null)
                {
                    // remove connection        
                    Graph.FromNode = connection.Pairing.FromNode;
                    Graph.FromPort = connection.Pairing.FromPort;
                    Graph.ToNode = nodeElement;
                    Graph.ToPort = nodeElement.InPort(0);
                    // move out previous connection
                    Graph.CreateConnection(false);
                }

                // add target 
                Graph.FromNode = nodeElement;
                Graph.FromPort = nodeElement.OutPort(0);
                Graph.ToNode = this;
                Graph.ToPort = InPort(0);
                Graph.CreateConnection(false);
            }

            // The dragged line and connection references are cleared for any visible node, also
            // when the port was an input and nothing was connected.
            Graph.RemoveDraggedConnection();
            Graph.ClearConnectionReferences();
        }

        public void InterjectMiddle(NodeElement nodeElement, PortElement portElement)
        {
            if (Visibility == Visibility.Collapsed)
            {
                return;
            }

            // Records the drag source and this node, then defers to ContextIdle; the deferred
            // action opens the ports menu for this node and clears interjectNode so it acts only
            // once.
            Graph.FromNode = nodeElement;
            Graph.FromPort = portElement;
            interjectNode = this;
            // on render, clean out the connecting line.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                // finalize
                if (interjectNode != null)
                {
                    Graph.ShowPortsMenu(interjectNode);
                    interjectNode = null;
                    Graph.RemoveDraggedConnection();
                }
            }));
        }

        public void InterjectRight(NodeElement nodeElement, PortElement portElement)
        {
            if (Visibility == Visibility.Collapsed)
            {
                return;
            }

            // For a dragged input port with no connections whose target belongs to this node, this
            // node's first output is connected to nodeElement's first input. Otherwise the first
            // such connection's source port feeds nodeElement's first input, and nodeElement's
            // first output is connected to the ToNode and ToPort of every such connection.
            if (portElement.Port.Type.HasFlag(PortType.In))
            {
                // connect downstream
                var connections = Graph.Connections.Where(x => x.Connection.Target.Parent.Id == Id).ToList();
                if (!connections.Any())
                {
                    // add target 
                    Graph.FromNode = this;
                    // Takes the first child of the output grid, the first output added by
                    // InitializePorts; null if that child is not a PortElement.
                    Graph.FromPort = OutPortsGrid.Children[0] as PortElement;
                    Graph.ToNode = nodeElement;
                    Graph.ToPort = nodeElement.InPort(0);
                    Graph.CreateConnection(false);
                    return;
                }
                else
                {
                    // remove connections
                    Graph.FromNode = this;
                    Graph.FromPort = connections[0].Pairing.FromPort;
                    Graph.ToNode = nodeElement;
                    Graph.ToPort = nodeElement.InPort(0);
                    Graph.CreateConnection(false);

                    for (var i = 0; i < connections.Count; i++)
                    {
                        // move out previous connection
                        Graph.FromNode = nodeElement;
                        Graph.FromPort = nodeElement.OutPort(0);
                        Graph.ToNode = connections[i].Pairing.ToNode;
                        Graph.ToPort = connections[i].Pairing.ToPort;
                        Graph.CreateConnection(false);
                    }
                }
            }

            Graph.RemoveDraggedConnection();
            Graph.ClearConnectionReferences();
        }

        /// <summary>
        /// Cycles through the available NodeSize enumerations, updating the Display and Scale of the node.
        /// </summary>
        public void CycleNodeSizes()
        {
            // Default is resolved to the user's default size first so it takes part in the cycle.
            // Big nodes go Medium to Full to Compact to Medium; other nodes toggle between Full
            // and Compact; any other value is kept. A small node at Full goes to Compact.
            var nodeSize = Node.NodeSize;

            if (nodeSize == NodeSize.Default)
            {
                nodeSize = User.Options.Nodes.DefaultSize;
            }

            nodeSize = IsBigNode switch
            {
                true => nodeSize switch
                {
                    NodeSize.Medium => NodeSize.Full,
                    NodeSize.Full => NodeSize.Compact,
                    NodeSize.Compact => NodeSize.Medium,
                    _ => nodeSize
                },
                false => nodeSize switch
                {
                    NodeSize.Full => NodeSize.Compact,
                    NodeSize.Compact => NodeSize.Full,
                    _ => nodeSize
                },
            };
            // The new size is stored on the engine node, so a node that was Default becomes
            // explicit after one double-click.
            Node.NodeSize = nodeSize;
            SetScale();

            Graph.Refresh();
        }

        /// <summary>
        /// Applies the node size, reverting medium for nodes that are not big.
        /// </summary>
        internal void SetScale()
        {
            // Medium on a small node is stepped to the next NodeSize value by ++, which depends on
            // the enum's declaration order.
            if (Node.NodeSize == NodeSize.Medium && !IsBigNode)
            {
                // medium is for big nodes only. revert.
                Node.NodeSize++;
            }

            ApplyScale(Node.NodeSize);
        }

        internal void ApplyScale(NodeSize value)
        {
            // Sets the displayed size, then rebuilds the whole layout through Construct.
            NodeSize = value;
            Construct();
        }

        public void ProcessNodePorts()
        {
            // Mask is excluded from the input count because its element lives outside InPortsGrid;
            // the placeholders' connected state is refreshed by an action queued at Render
            // priority.
            ConfigurePortsBasedOnNodeSize(InPortsGrid, Node.Ins.Count(x => x.Name != "Mask"), ref collapsedInElement, PortType.In);
            ConfigurePortsBasedOnNodeSize(OutPortsGrid, Node.Outs.Length, ref collapsedOutElement, PortType.Out);
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(IsMultiPortConnected));
        }

        private void ConfigurePortsBasedOnNodeSize(Grid portsGrid, int portCount,
            ref PortElement collapsedPortElement, PortType portType)
        {
            // Clearing rows and removing the previous placeholder first means each call starts
            // from the real PortElements only.
            portsGrid.RowDefinitions.Clear();
            portsGrid.Children.Remove(collapsedPortElement);

            // Compact and Medium use two rows; Full uses one row per port.
            if (NodeSize is NodeSize.Compact or NodeSize.Medium)
            {
                AddRowDefinitions(portsGrid, 2);
                ConfigurePorts(portsGrid, true, ref collapsedPortElement, portType, portCount);
            }
            else
            {
                AddRowDefinitions(portsGrid, portCount);
                ConfigurePorts(portsGrid, false, ref collapsedPortElement, portType, portCount);
            }
        }

        private static void AddRowDefinitions(Grid portsGrid, int count)
        {
            for (var i = 0; i < count; i++)
            {
                var gridRow = new RowDefinition
                {
                    Height = new GridLength(16)
                };
                portsGrid.RowDefinitions.Add(gridRow);
            }
        }

        private void ConfigurePorts(Grid portsGrid, bool isCompactOrSmall,
            ref PortElement collapsedPortElement, PortType portType, int portCount)
        {
            foreach (var child in portsGrid.Children)
            {
                if (child is PortElement portElement)
                {
                    // Rows follow each element's index in Children: in Full, child i sits in row
                    // i; in compact or medium, child 0 stays in row 0 and all others share row 1.
                    var rowIndex = isCompactOrSmall ? (portsGrid.Children.IndexOf(portElement) != 0 ? 1 : 0) : portsGrid.Children.IndexOf(portElement);
                    Grid.SetRow(portElement, rowIndex);

                    // In compact or medium with more than two ports only the first child stays
                    // visible and a placeholder takes row 1; four outputs leave output 0 visible
                    // and outputs 1 to 3 collapsed. With two or fewer ports all stay visible.
                    portElement.Visibility = isCompactOrSmall && rowIndex > 0 && portCount > 2 ? Visibility.Collapsed : Visibility.Visible;
                    portElement.HideLabel = isCompactOrSmall;
                    // Tag is small only for Compact; Medium hides labels but keeps an empty tag.
                    portElement.Tag = NodeSize == NodeSize.Compact ? "small" : "";
                }
            }

            if (isCompactOrSmall && portCount > 2)
            {
                // The placeholder is written back through the ref parameter so the matching
                // collapsedInElement or collapsedOutElement field tracks it.
                collapsedPortElement = CreateCollapsedPortElement(portType);
                portsGrid.Children.Add(collapsedPortElement);
                Grid.SetRow(collapsedPortElement, 1);
            }
        }

        private PortElement CreateCollapsedPortElement(PortType portType)
        {
            // The placeholder gets its own Port named CollapsedPort with the requested direction
            // and Node as parent; it is never added to _ports or Ports, so name lookups, Simplify
            // and IsInStack changes skip it.
            var collapsedElement = new PortElement
            {
                Background = Background,
                BorderBrush = BorderBrush,
                Type = PortElementType.Collapsed,
                Graph = Graph,
            };

            // v3: collapsed port is a visual placeholder, no real engine port needed.
            // The portType param tells us whether this is for inputs or outputs.
            collapsedElement.Port = new Port(DataContext as Node, "CollapsedPort")
            {
                Type = portType,
                Parent = Node
            };

            collapsedElement.HideLabel = true;

            // OnConnectionStart
            collapsedElement.OnConnectionManipulationStarted -= Pe_OnConnectionManipulationStarted;
            collapsedElement.OnConnectionManipulationStarted += Pe_OnConnectionManipulationStarted;

            // OnConnectionStop
            collapsedElement.OnConnectionManipulationCompleted -= Pe_OnConnectionManipulationCompleted;
            collapsedElement.OnConnectionManipulationCompleted += Pe_OnConnectionManipulationCompleted;

            return collapsedElement;
        }

        private PortElement CreatePortElement(Port port)
        {
            var portElement = new PortElement
            {
                Name = port.Name,
                Port = port,
                Background = Background,
                BorderBrush = BorderBrush,
                Graph = Graph,
                ParentNode = this,
                IsConnected = port.IsConnected
            };
            port.Parent = Node;
            // Dictionary.Add throws for a name already present; InitializePorts checks ContainsKey
            // before calling.
            _ports.Add(port.Name, portElement);

            if (portElement.Port.IsConsuming)
            {
                portElement.SetPortalState(PortalState.InActive);
                portElement.IsPortal = true;
            }

            // A port that both consumes and publishes ends in OutActive, since this branch runs
            // after the consuming one.
            if (portElement.Port.IsPublishing)
            {
                portElement.SetPortalState(PortalState.OutActive);
                portElement.IsPortal = true;
            }

            portElement.ApplyTemplate(); // Force the template to load.

            // OnConnectionStart
            portElement.OnConnectionManipulationStarted -= Pe_OnConnectionManipulationStarted;
            // Removing before adding keeps a single forwarding handler per event on each port
            // element.
            portElement.OnConnectionManipulationCompleted -= Pe_OnConnectionManipulationCompleted;

            portElement.OnConnectionManipulationStarted += Pe_OnConnectionManipulationStarted;

            // OnConnectionStop
            portElement.OnConnectionManipulationCompleted += Pe_OnConnectionManipulationCompleted;

            return portElement;
        }

        private void Pe_OnConnectionManipulationStarted(PortElement p, Point startPoint)
        {
            // Adds this node to the port's event so listeners on the node learn which node owns
            // the port.
            OnConnectionManipulationStarted?.Invoke(p, startPoint, this);
        }

        private void Pe_OnConnectionManipulationCompleted(PortElement p, Point endPoint)
        {
            OnConnectionManipulationCompleted?.Invoke(p, endPoint, this);
        }

        public bool TryGetPort(string name, out PortElement port)
        {
            port = null;
            // Null or empty names return false, avoiding the exception a null key would raise in
            // TryGetValue.
            if (string.IsNullOrEmpty(name)) return false;

            return _ports.TryGetValue(name, out port);
        }

        public PortElement GetPort(string name)
        {
            // Throws KeyNotFoundException when no element has that name; TryGetPort suits ports
            // that may be absent.
            return _ports[name];
        }

        public PortElement InPort(int port)
        {
            // Indexes InPortsGrid.Children in insertion order, not by row. Returns null when the
            // grid is empty or the child is not a PortElement; an index past the last child throws
            // ArgumentOutOfRangeException. After ConfigurePortsBasedOnNodeSize the collapsed
            // placeholder is the last child.
            if (InPortsGrid.Children.Count > 0)
            {
                if (InPortsGrid.Children[port] is PortElement p)
                {
                    return p;
                }
            }

            return null; // this should never happen
        }

        public PortElement InPortByName(string name)
        {
            // Searches the grid by element Name first, then falls back to _ports, which also
            // reaches the mask element kept outside the grid.
            if (InPortsGrid.Children.Count > 0)
            {
                foreach (var element in InPortsGrid.Children)
                {
                    if (element is PortElement p && p.Name == name)
                    {
                        return p;
                    }
                }
            }

            return _ports.GetValueOrDefault(name);
        }

        public PortElement OutPort(int port)
        {
            if (OutPortsGrid.Children.Count > 0)
            {
                if (OutPortsGrid.Children[port] is PortElement p)
                {
                    return p;
                }
            }

            return null; // this should never happen
        }

        public PortElement OutPortByName(string name)
        {
            // Unlike InPortByName there is no _ports fallback: the result is null when no output
            // grid child has that name.
            if (OutPortsGrid.Children.Count > 0)
            {
                foreach (var element in OutPortsGrid.Children)
                {
                    if (element is PortElement p && p.Name == name)
                    {
                        return p;
                    }
                }
            }

            return null; // this should never happen
        }

        public void SetMaskPort()
        {
            // Binds the template's mask element to the engine port named Mask, registers it under
            // Mask unless already there, copies that port's portal state and attaches the drag
            // forwarding handlers once each.
            mask.Port = Node.FindInputPort("Mask");
            _ports.TryAdd("Mask", mask);
            // mask.Port is dereferenced here, so the node must have an input port named Mask.
            mask.SetPortalState(mask.Port.PortalState);
            mask.OnConnectionManipulationStarted -= Pe_OnConnectionManipulationStarted;
            mask.OnConnectionManipulationCompleted -= Pe_OnConnectionManipulationCompleted;

            mask.OnConnectionManipulationStarted += Pe_OnConnectionManipulationStarted;
            mask.OnConnectionManipulationCompleted += Pe_OnConnectionManipulationCompleted;
        }
    }
}
