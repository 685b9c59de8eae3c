/*
 * Shows one engine graph node as a WPF control. It copies the engine node's name, color, state,
 * size, build time and error into dependency properties, and builds a PortElement for each output
 * and for each input other than "Mask" inside two template grids. OnApplyTemplate is the entry
 * point: it looks up the template parts, sets up the mask port, creates the ports, applies the
 * stored or default size, and subscribes to engine, build and graph events that later update the
 * control on the dispatcher. Port layout runs in a fixed order: InitializePorts creates missing
 * elements, ProcessNodePorts rebuilds rows and collapses ports at Compact or Small size, and
 * ReorganizePorts assigns the final rows. All three share _ports, keyed by port full name. The
 * Interject methods rewire connections by filling the GraphControl's From/To fields before each
 * CreateConnection call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using WPF = DalsaTec.Gaea.UI.Graph.Elements.WPF;

#pragma warning disable WPF0041

namespace DalsaTec.Gaea.UI.Graph.Elements;

public partial class NodeElement : Element
{
   /// <summary>
   /// The properties below hold display state for the control. Several are written only from
   /// OnApplyTemplate, Construct or the event handlers in this class.
   /// </summary>
   public static readonly DependencyProperty CacheStatusProperty = DependencyProperty.Register(nameof(CacheStatus), typeof(NodeCacheStatus), typeof(NodeElement), new PropertyMetadata(NodeCacheStatus.None));
   public static readonly DependencyProperty IsSavingProperty = DependencyProperty.Register(nameof(IsSaving), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(NodeElement), new PropertyMetadata(null));
   public static readonly DependencyProperty NodeColorProperty = DependencyProperty.Register(nameof(NodeColor), typeof(NodeElementColor), typeof(NodeElement), new PropertyMetadata(NodeElementColor.Filters));
   public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register(nameof(Error), typeof(string), typeof(NodeElement), new PropertyMetadata(null));
   /// <summary>
   /// OnApplyTemplate sets this to true when the node has more than two inputs or more than two
   /// outputs. It decides which sizes CycleNodeSizes steps through and whether SetScale keeps
   /// Small.
   /// </summary>
   public static readonly DependencyProperty IsBigNodeProperty = DependencyProperty.Register(nameof(IsBigNode), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   public static readonly DependencyProperty IsInPortMultiProperty = DependencyProperty.Register(nameof(IsInPortMulti), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   public static readonly DependencyProperty IsOutPortMultiProperty = DependencyProperty.Register(nameof(IsOutPortMulti), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   public static readonly DependencyProperty IsSimplifiedProperty = DependencyProperty.Register(nameof(IsSimplified), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   public static readonly DependencyProperty GraphProperty = DependencyProperty.Register(nameof(Graph), typeof(GraphControl), typeof(NodeElement), new PropertyMetadata(null));
   public static readonly DependencyProperty IsLockedProperty = DependencyProperty.Register(nameof(IsLocked), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   public static readonly DependencyProperty IsLockedInGroupProperty = DependencyProperty.Register(nameof(IsLockedInGroup), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   public static readonly DependencyProperty IsUnderlayProperty = DependencyProperty.Register(nameof(IsUnderlay), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   /// <summary>
   /// OnApplyTemplate and most methods below dereference this without a null check, so it has to be
   /// set before the template is applied.
   /// </summary>
   public static readonly DependencyProperty NodeProperty = DependencyProperty.Register(nameof(Node), typeof(DalsaTec.Gaea.Engine.Fx.Node), typeof(NodeElement), new PropertyMetadata(null));
   public static readonly DependencyProperty NodeStateProperty = DependencyProperty.Register(nameof(NodeState), typeof(DalsaTec.Gaea.Engine.Fx.NodeState), typeof(NodeElement), new PropertyMetadata(DalsaTec.Gaea.Engine.Fx.NodeState.None));
   public static readonly DependencyProperty NodeSizeProperty = DependencyProperty.Register(nameof(NodeSize), typeof(DalsaTec.Gaea.Engine.Fx.NodeSize), typeof(NodeElement), new PropertyMetadata(DalsaTec.Gaea.Engine.Fx.NodeSize.Medium));
   public static readonly DependencyProperty BuildTimeProperty = DependencyProperty.Register(nameof(BuildTime), typeof(float), typeof(NodeElement), new PropertyMetadata(0f));
   public static readonly DependencyProperty ShowBuildTimeProperty = DependencyProperty.Register(nameof(ShowBuildTime), typeof(bool), typeof(NodeElement), new PropertyMetadata(false));
   public static readonly DependencyProperty EffectiveSelectionBorderBrushProperty = DependencyProperty.Register(nameof(EffectiveSelectionBorderBrush), typeof(Brush), typeof(NodeElement), new PropertyMetadata(null));
   public static readonly DependencyProperty EffectiveSelectedBackgroundProperty = DependencyProperty.Register(nameof(EffectiveSelectedBackground), typeof(Brush), typeof(NodeElement), new PropertyMetadata(null));
   public static readonly DependencyProperty EffectiveBorderBrushProperty = DependencyProperty.Register(nameof(EffectiveBorderBrush), typeof(Brush), typeof(NodeElement), new PropertyMetadata(null));
   /// <summary>
   /// Its change callback derives the three Effective brushes from the new value, so those brushes
   /// should not be set on their own.
   /// </summary>
   public static readonly DependencyProperty UseModernTemplateProperty = DependencyProperty.Register(nameof(UseModernTemplate), typeof(bool), typeof(NodeElement), new PropertyMetadata(true, OnUseModernTemplateChanged));

   /// <summary>
   /// Both grids are template parts resolved in OnApplyTemplate and stay null until then. The port
   /// creation and layout methods below index into them directly.
   /// </summary>
   public Grid InPortsGrid, OutPortsGrid;
   public ProgressBar Progress;
   /// <summary>
   /// The PART_Mask template element. SetMaskPort registers it in _ports under "Mask", but it is
   /// never added to InPortsGrid.
   /// </summary>
   public PortElement mask;
   /// <summary>
   /// Maps Port.FullName to its element. CreatePortElement adds every port that is not Mask-typed,
   /// and SetMaskPort adds the mask. InitializePorts checks this map so that repeated calls only
   /// create elements for new ports. Collapsed placeholders are never stored here.
   /// </summary>
   private readonly Dictionary<string, PortElement> _ports = new();
   private IconX _icon;
   private Rectangle _dropZone;
   private Rectangle ShineRect;
   private Style shineStyle;
   /// <summary>
   /// Set by InterjectMiddle and cleared by ShowInterjectMenu, so the deferred ports menu is shown
   /// at most once per drop.
   /// </summary>
   private NodeElement interjectNode = null;
   public bool PortWithLabel;
   /// <summary>
   /// At Compact or Small size, a grid with more than this many ports hides every port after the
   /// first and shows a collapsed placeholder instead. For example, three inputs leave only the
   /// first one visible.
   /// </summary>
   private const int portHidingThreshold = 2;
   /// <summary>
   /// Collapsed placeholders for each side, or null when none is shown.
   /// ConfigurePortsBasedOnNodeSize replaces them on every layout pass, and IsMultiPortConnected
   /// updates their connected flag.
   /// </summary>
   private PortElement collapsedInElement = null;
   private PortElement collapsedOutElement = null;

   public DalsaTec.Gaea.Engine.Fx.NodeCacheStatus CacheStatus
   {
      get { return (DalsaTec.Gaea.Engine.Fx.NodeCacheStatus)GetValue(CacheStatusProperty); }
      set { SetValue(CacheStatusProperty, value); }
   }

   public bool IsSaving
   {
      get { return (bool)GetValue(IsSavingProperty); }
      set { SetValue(IsSavingProperty, value); }
   }

   public string DisplayName
   {
      get { return (string)GetValue(DisplayNameProperty); }
      set { SetValue(DisplayNameProperty, value); }
   }

   public NodeElementColor NodeColor
   {
      get { return (NodeElementColor)GetValue(NodeColorProperty); }
      set { SetValue(NodeColorProperty, value); }
   }

   public string Error
   {
      get { return (string)GetValue(ErrorProperty); }
      set { SetValue(ErrorProperty, value); }
   }

   public bool IsBigNode
   {
      get { return (bool)GetValue(IsBigNodeProperty); }
      set { SetValue(IsBigNodeProperty, value); }
   }

   public bool IsInPortMulti
   {
      get { return (bool)GetValue(IsInPortMultiProperty); }
      set { SetValue(IsInPortMultiProperty, value); }
   }

   public bool IsOutPortMulti
   {
      get { return (bool)GetValue(IsOutPortMultiProperty); }
      set { SetValue(IsOutPortMultiProperty, value); }
   }

   public bool IsSimplified
   {
      get { return (bool)GetValue(IsSimplifiedProperty); }
      set { SetValue(IsSimplifiedProperty, value); }
   }

   public GraphControl Graph
   {
      get { return (GraphControl)GetValue(GraphProperty); }
      set { SetValue(GraphProperty, value); }
   }

   public bool IsLocked
   {
      get { return (bool)GetValue(IsLockedProperty); }
      set { SetValue(IsLockedProperty, value); }
   }

   public bool IsLockedInGroup
   {
      get { return (bool)GetValue(IsLockedInGroupProperty); }
      set { SetValue(IsLockedInGroupProperty, value); }
   }

   public bool IsUnderlay
   {
      get { return (bool)GetValue(IsUnderlayProperty); }
      set { SetValue(IsUnderlayProperty, value); }
   }

   public DalsaTec.Gaea.Engine.Fx.Node Node
   {
      get { return (DalsaTec.Gaea.Engine.Fx.Node)GetValue(NodeProperty); }
      set { SetValue(NodeProperty, value); }
   }

   public DalsaTec.Gaea.Engine.Fx.NodeState NodeState
   {
      get { return (DalsaTec.Gaea.Engine.Fx.NodeState)GetValue(NodeStateProperty); }
      set { SetValue(NodeStateProperty, value); }
   }

   public DalsaTec.Gaea.Engine.Fx.NodeSize NodeSize
   {
      get { return (DalsaTec.Gaea.Engine.Fx.NodeSize)GetValue(NodeSizeProperty); }
      set { SetValue(NodeSizeProperty, value); }
   }

   public float BuildTime
   {
      get { return (float)GetValue(BuildTimeProperty); }
      set { SetValue(BuildTimeProperty, value); }
   }

   public bool ShowBuildTime
   {
      get { return (bool)GetValue(ShowBuildTimeProperty); }
      set { SetValue(ShowBuildTimeProperty, value); }
   }

   public Brush EffectiveSelectionBorderBrush
   {
      get { return (Brush)GetValue(EffectiveSelectionBorderBrushProperty); }
      set { SetValue(EffectiveSelectionBorderBrushProperty, value); }
   }

   public Brush EffectiveSelectedBackground
   {
      get { return (Brush)GetValue(EffectiveSelectedBackgroundProperty); }
      set { SetValue(EffectiveSelectedBackgroundProperty, value); }
   }

   public Brush EffectiveBorderBrush
   {
      get { return (Brush)GetValue(EffectiveBorderBrushProperty); }
      set { SetValue(EffectiveBorderBrushProperty, value); }
   }

   public bool UseModernTemplate
   {
      get { return (bool)GetValue(UseModernTemplateProperty); }
      set { SetValue(UseModernTemplateProperty, value); }
   }

   /// <summary>
   /// FindResource throws when a key is missing, so every resource named here must exist in the
   /// application resources. In classic style the category Foreground moves from the normal border
   /// to the selection border.
   /// </summary>
   private static void OnUseModernTemplateChanged(
       DependencyObject d,
       DependencyPropertyChangedEventArgs e)
   {
      if (d is NodeElement node)
      {
         bool useModern = (bool)e.NewValue;

         // 1) “Not selected” border:
         node.EffectiveBorderBrush = useModern
             ? node.Foreground
             : (Brush)Application.Current
                 .FindResource("SolidColorBrush.StrongStroke");

         // 2) “Selection” border:
         node.EffectiveSelectionBorderBrush = useModern
             ? (Brush)Application.Current
                 .FindResource("ActiproGaea.SelectionBrush")
             : node.Foreground;

         // 3) Hover/selected background:
         node.EffectiveSelectedBackground = useModern
             ? (Brush)Application.Current
                 .FindResource("SolidColorBrush.Layer.03.Hover")
             : (Brush)Application.Current
                 .FindResource("SolidColorBrush.Border.Stroke");
      }
   }

   /// <summary>
   /// Points the default style key at this type, so WPF applies the implicit style whose key is
   /// NodeElement.
   /// </summary>
   static NodeElement()
   {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(NodeElement), new FrameworkPropertyMetadata(typeof(NodeElement)));
   }

   public override ElementType Type => ElementType.Node;

   /// <summary>
   /// The shadow is drawn first so the base content renders on top of it.
   /// </summary>
   protected override void OnRender(DrawingContext drawingContext)
   {
      DrawShadow(drawingContext);
      base.OnRender(drawingContext);
   }

   /// <summary>
   /// Only elements in _ports are updated, so collapsed placeholders keep their current
   /// IsSimplified value.
   /// </summary>
   internal void Simplify(bool simplify)
   {
      foreach (var port in this._ports.Values)
         port.IsSimplified = simplify;
   }

   public override void OnApplyTemplate()
   {
      // Syncs NodeState from the engine node before any state events are wired up. The state
      // argument is ignored by the handler.
      Node_StateChanged(null, DalsaTec.Gaea.Engine.Fx.NodeState.None);
      // The mask element needs Graph and ParentNode before any drag from it can be forwarded with
      // this node attached.
      mask = (PortElement)Template.FindName("PART_Mask", this);
      mask.Graph = this.Graph;
      mask.ParentNode = this;
      // Terrain nodes bind the mask element directly to their own "Mask" port.
      if (Node.IsTerrainNode())
      {
         mask.Port = Node.Ports["Mask"];
         // SetMaskPort registers the mask under "Mask" through the indexer, which replaces any
         // existing entry, so this path may run again when the template is reapplied.
         SetMaskPort();
      }
      else if (User.Options.AlwaysShowMaskPort)
      {
         if (Node.HasMaskPort())
         {
            List<Port> ports = Node.Ports.ToList();

            var maskPort = new Port("Mask", PortType.Mask);
            maskPort.Parent = Node;
            maskPort.YOffSet = 177;
            ports.Add(maskPort);
            _ports.Add("Mask", mask);
            SetMaskPort();
         }
      }

      // User options are read once here; changing them later has no effect until the template is
      // applied again.
      ShowBuildTime = User.Options.ShowBuildTime;
      SetMaskPortVisibility();
      // Removing the state handler here, together with ConnectEvents below, leaves exactly one
      // subscription after repeated template applications.
      DisconnectEvents();
      InPortsGrid = (Grid)Template.FindName("InPortsGrid", this);
      OutPortsGrid = (Grid)Template.FindName("OutPortsGrid", this);
      Progress = (ProgressBar)Template.FindName("PART_Progress", this);
      ShineRect = (Rectangle)Template.FindName("ShineRect", this);
      _icon = (IconX)Template.FindName("NodeIcon", this);
      _dropZone = (Rectangle)Template.FindName("PART_DropZone", this);

      // With 3 inputs and 1 output this is true; with 2 inputs and 2 outputs it is false.
      IsBigNode = this.Node.Inputs.Length > 2 || this.Node.Outputs.Length > 2;
      IsUnderlay = User.Selection.UnderlayId == Id;
      // True for two or more inputs. The count includes a Mask input if the node lists one.
      IsInPortMulti = (this.Node.Inputs.Length < 2) == false;
      IsOutPortMulti = (this.Node.Outputs.Length < 2) == false;
      SetNodeColor();
      // Ports have to exist before DetermineScale, because its path through ApplyScale and
      // Construct lays out the elements created here.
      InitializePorts();
      MultiLine(this, true);
      // Removing the handler before adding it keeps a single handler when the template is
      // reapplied.
      _dropZone.MouseUp -= _dropZone_MouseUp;
      _dropZone.MouseUp += _dropZone_MouseUp;
      ConnectEvents();
      DetermineScale();
      // Connection changes anywhere in the graph reach this element; the handlers filter by node
      // Id to refresh the collapsed placeholders.
      G.AfterNodeConnected += G_AfterNodeConnected;
      G.AfterNodeDisconnected += G_AfterNodeDisconnected;
      // Removing the handler first keeps a single port-count subscription on the engine node.
      Node.PortCountChanged -= Node_PortCountChanged;
      Node.PortCountChanged += Node_PortCountChanged;
      // These build events are global. The build handlers below ignore events for other nodes by
      // comparing Ids.
      Build.BuildStarted += Build_BuildStarted;
      Build.BuildFinished += Build_BuildFinished;
      Build.BuildCancelled += Build_BuildFinished;
      Node.BuildTimeUpdated += Node_BuildTimeUpdated;
      // The user option is stored inverted: ClassicNodeStyle true means the modern template is
      // off.
      UseModernTemplate = !User.Options.ClassicNodeStyle;
      // The property callback only runs when the value actually changes, so it is invoked by hand
      // here to set the three effective brushes even when the value matches the default of true.
      OnUseModernTemplateChanged(
   this,
   new DependencyPropertyChangedEventArgs(UseModernTemplateProperty, null, UseModernTemplate));
   }

   /// <summary>
   /// Dispatcher.Invoke is synchronous, so the thread that raises the event waits until BuildTime
   /// has been set on the UI thread.
   /// </summary>
   private void Node_BuildTimeUpdated(object sender)
   {
      Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
      {
         BuildTime = this.Node.BuildTime;
      }));
   }

   protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
   {
      // While the graph is in IsClickClick mode, double-clicks do not resize the node.
      if (this.Graph.IsClickClick)
         return;
      CycleNodeSizes();
   }

   /// <summary>
   /// Used for both BuildFinished and BuildCancelled. It stops and hides the progress bar and
   /// copies the engine's current error text, replacing whatever was shown before.
   /// </summary>
   private void Build_BuildFinished(DalsaTec.Gaea.Engine.Fx.Node node, DalsaTec.Gaea.Engine.BuildResult result, DalsaTec.Gaea.Engine.Fx.BuildContext buildContext)
   {
      Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
      {
         if (node.Id != Id)
            return;
         // Progress is an optional template part and can be null.
         if (Progress is not null)
         {
            Progress.IsIndeterminate = false;
            Progress.Collapse();
         }
         Error = node.Error;
      }));
   }

   private void Build_BuildStarted(DalsaTec.Gaea.Engine.Fx.Node node)
   {
      Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
      {
         if (node.Id != Id)
            return;
         if (Progress is not null)
         {
            Progress.IsIndeterminate = true;
            Progress.Visible();
         }
      }));
   }

   private void Node_PortCountChanged(object sender)
   {
      // Order matters here: new elements are created first, Construct then rebuilds rows and
      // visibility, and ReorganizePorts finally assigns rows and offsets.
      WPF.InvokeIfNecessary(() =>
      {
         InitializePorts();
         Construct();
         ReorganizePorts();
      });
   }

   /// <summary>
   /// Gives each registered input other than Mask the rows 1, 2, 3 and so on, and gives each
   /// registered output other than PortType.Any the same sequence, writing the row into
   /// Port.YOffSet as well. Inputs are sorted by name only when SortPortsByName is set and
   /// KeepInputOrder is not. For example, inputs B, A and Mask sorted by name put A in row 1 and B
   /// in row 2. Construct calls this after ProcessNodePorts, so these rows replace the ones
   /// ConfigurePorts set, while visibility and labels remain.
   /// </summary>
   public void ReorganizePorts()
   {
      var maskPortExists = this._ports.ContainsKey("Mask");
      // The mask row is derived from the total input count, which includes any Mask input.
      var visibleInCount = this.Node.Inputs.Length - 1;
      var inCounter = 1;
      var visibleInPorts = this.Node.Inputs.Where(x => x.FullName != "Mask");
      if (this.Node.MetaData.SortPortsByName && this.Node.MetaData.KeepInputOrder == false)
         visibleInPorts = visibleInPorts.OrderBy(x => x.FullName);
      foreach (var port in visibleInPorts)
      {
         // Ports without a registered element are skipped and do not advance the counter.
         if (this._ports.ContainsKey(port.FullName))
         {
            var pe = this._ports[port.FullName];
            pe.Port.YOffSet = inCounter;
            Grid.SetRow(pe, inCounter);
            inCounter++;
         }
      }
      if (maskPortExists)
      {
         var mpe = this._ports["Mask"];
         mpe.Port.YOffSet = visibleInCount;
         Grid.SetRow(mpe, visibleInCount);
      }
      inCounter = 1;
      var outVisible = this.Node.Outputs.Where(x => x.PortType != PortType.Any);
      // KeepInputOrder does not apply to outputs; SortPortsByName alone controls their order.
      if (this.Node.MetaData.SortPortsByName)
         outVisible = outVisible.OrderBy(x => x.FullName);
      foreach (var port in outVisible)
      {
         if (this._ports.ContainsKey(port.FullName))
         {
            var pe = this._ports[port.FullName];
            pe.Port.YOffSet = inCounter;
            Grid.SetRow(pe, inCounter);
            inCounter++;
         }
      }
   }

   /// <summary>
   /// Creates elements only for ports missing from _ports. Each new element gets a new 65-pixel
   /// row, and its row index is its position among inputs other than Mask, or among all outputs.
   /// Later layout passes rebuild the rows, so these values only hold until Construct runs.
   /// </summary>
   public void InitializePorts()
   {
      var visibleIns = this.Node.Inputs.Where(x => x.FullName != "Mask")
          .ToArray();

      for (int i = 0; i < visibleIns.Length; i++)
      {
         var port = visibleIns[i];

         if (this._ports.ContainsKey(port.FullName) == false)
         {
            this.InPortsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(65) });
            var pe = CreatePortElement(port);
            Grid.SetRow(pe, i);
            this.InPortsGrid.Children.Add(pe);
         }
      }

      for (int i = 0; i < this.Node.Outputs.Length; i++)
      {
         var port = this.Node.Outputs[i];

         if (this._ports.ContainsKey(port.FullName) == false)
         {
            this.OutPortsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(65) });
            var pe = CreatePortElement(port);
            Grid.SetRow(pe, i);
            this.OutPortsGrid.Children.Add(pe);
         }
      }
   }

   private void G_AfterNodeDisconnected(DalsaTec.Gaea.Engine.Fx.Node sender, DalsaTec.Gaea.Engine.Fx.Port port)
   {
      // Sizes that compare below Small in the enum order skip the update.
      if (this.NodeSize < DalsaTec.Gaea.Engine.Fx.NodeSize.Small)
         return;
      if (sender is null || this.Node is null)
         return;
      if (sender.Id != this.Node.Id)
         return;
      IsMultiPortConnected();
   }

   /// <summary>
   /// Sets each collapsed placeholder's connected flag: it is true when any port on that side,
   /// other than Execution ports, is connected. For example, one connected input out of four marks
   /// the input placeholder as connected.
   /// </summary>
   private void IsMultiPortConnected()
   {
      if (this.collapsedInElement != null) this.collapsedInElement.IsConnected = this.Node.Inputs.Any(x => x.IsConnected == true && x.PortType != PortType.Execution);
      if (this.collapsedOutElement != null) this.collapsedOutElement.IsConnected = this.Node.Outputs.Any(x => x.IsConnected == true && x.PortType != PortType.Execution);
   }

   private void G_AfterNodeConnected(DalsaTec.Gaea.Engine.Fx.Node fromNode, DalsaTec.Gaea.Engine.Fx.Port fromPort, DalsaTec.Gaea.Engine.Fx.Node toNode, DalsaTec.Gaea.Engine.Fx.Port toPort)
   {
      // Runs when this node is at either end of the new connection, whatever its size.
      if (fromNode.Id == this.Node.Id || toNode.Id == this.Node.Id)
         IsMultiPortConnected();
   }

   /// <summary>
   /// If the node has no size, a per-name entry in User.Options.NodeDisplay is saved to the node
   /// and applied through SetScale, which may bump Small. Otherwise the default size is applied to
   /// this element only, without being saved on the node. A size already set on the node is applied
   /// as it is.
   /// </summary>
   private void DetermineScale()
   {
      if (this.Node.NodeSize == DalsaTec.Gaea.Engine.Fx.NodeSize.Unset)
      {
         if (User.Options.NodeDisplay.ContainsKey(this.Node.Name) == false)
         {
            this.ApplyScale(User.Options.DefaultNodeSize);
         }
         else
         {
            this.Node.NodeSize = User.Options.NodeDisplay[this.Node.Name];
            SetScale();
         }
      }
      else
      {
         this.ApplyScale(this.Node.NodeSize);
      }
   }

   /// <summary>
   /// The state argument is ignored and the state is recomputed from the node. NodeOff gives Off.
   /// KeepPortal gives PortalSource when the node is Deconstructed and PortalDestination otherwise.
   /// Any other override uses GetDisplayState.
   /// </summary>
   private void Node_StateChanged(object sender, DalsaTec.Gaea.Engine.Fx.NodeState state)
   {
      Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
      {
         var stateToSet = DalsaTec.Gaea.Engine.Fx.NodeState.None;
         var overrideState = Node.StateOverride;
         if (overrideState == DalsaTec.Gaea.Engine.Fx.StateOverride.NodeOff)
            stateToSet = DalsaTec.Gaea.Engine.Fx.NodeState.Off;
         else if (overrideState == DalsaTec.Gaea.Engine.Fx.StateOverride.KeepPortal)
         {
            if (Node.State == DalsaTec.Gaea.Engine.Fx.NodeState.Deconstructed)
               stateToSet = DalsaTec.Gaea.Engine.Fx.NodeState.PortalSource;
            else
               stateToSet = DalsaTec.Gaea.Engine.Fx.NodeState.PortalDestination;
         }
         else
         {
            stateToSet = this.Node.GetDisplayState();
         }

         NodeState = stateToSet;
      }));
   }

   internal void Shine()
   {
      // No effect unless O.IsPro is true and O.IsShineDisabled is false.
      if (!O.IsPro || O.IsShineDisabled)
         return;
      // When AdaptiveAnimations.Default is set, the shine animation is skipped.
      if (AdaptiveAnimations.Default)
         return;
      // The ShineRect style is cached on the first call and used from then on.
      if (shineStyle == null)
      {
         shineStyle = ShineRect.Style;
      }
      if (shineStyle?.Resources["Animation"] is not Storyboard animation)
         return;

      // Stopping before starting restarts the storyboard from its beginning if it is already
      // playing.
      animation.Stop(ShineRect);
      animation.Begin(ShineRect);
   }

   private void _dropZone_MouseUp(object sender, MouseButtonEventArgs e)
   {
      // The drop height is taken as a fraction of the node's height. For example, a drop at Y 100
      // on a node 200 high gives 0.5, which is inside the 0.33 to 0.8 band, while a drop at Y 40
      // gives 0.2 and does nothing.
      var location = e.GetPosition(_dropZone);
      var heightPercentage = location.Y / this.ActualHeight;
      this.Graph.ToNode = this;
      if (heightPercentage >= 0.33 && heightPercentage <= 0.8 && this.Graph.ToNode != null)
      {
         if (this.Graph.FromNode != null)
         {
            this.Graph.ToNode.InterjectMiddle(this.Graph.FromNode, this.Graph.FromPort);
         }
      }
      // The graph state returns to None whether or not anything was interjected.
      this.Graph.GraphState = GraphControl.GraphStateType.None;
   }

   public override void SetGraphIndex(int graphIndex)
   {
      // The engine node gets the index before this element records it.
      Node.SetGraphIndex(graphIndex);
      GraphIndex = graphIndex;
   }

   public override void UpdatePosition()
   {
      // The element's position is written back to the engine node. If the node belongs to a group,
      // that group's bounds are recalculated to include the new position.
      this.Node.Location = this.Position;
      if (Node.GroupId != 0)
      {
         var g = this.Graph.Groups.FirstOrDefault(x => x.Id == Node.GroupId);
         if (g is not null)
            g.GetGroupBounds();
      }
   }

   public event ConnectionManipulationStarted OnConnectionManipulationStarted;

   public event ConnectionManipulationCompleted OnConnectionManipulationCompleted;

   public event MoveCompletedHandler MoveCompleted;

   internal virtual void RaiseMoveCompleted()
   {
      // The handler is copied to a local so it cannot become null between the check and the call.
      var handler = MoveCompleted;
      if (handler == null)
         return;
      handler(this);
   }

   public delegate void ConnectionManipulationStarted(PortElement p, Point startPoint, NodeElement nodeElement);
   public delegate void ConnectionManipulationCompleted(PortElement p, Point endPoint, NodeElement nodeElement);
   public delegate void ExpandToggled();
   public delegate void MoveCompletedHandler(NodeElement sender);

   public void DisconnectEvents()
   {
      this.Node.StateChanged -= Node_StateChanged;
   }

   public void ConnectEvents()
   {
      // Removing before adding makes repeated calls leave one subscription.
      this.Node.StateChanged -= Node_StateChanged;
      this.Node.StateChanged += Node_StateChanged;
   }

   public override string ToString()
   {
      var g = this.Node;
      if (g is null)
         return null;
      return g.Name;
   }

   /// <summary>
   /// Locking follows IsLockedInGroup only; IsLocked does not affect it.
   /// </summary>
   public override bool Locked => this.IsLockedInGroup;

   private void RefreshNodeIcon()
   {
      // An icon that is already set is kept, and "IconKitchen" is the fallback when the metadata
      // has no icon.
      if (string.IsNullOrEmpty(_icon.Icon))
      {
         _icon.Icon = this.Node.MetaData.Icon ?? "IconKitchen";
      }
   }

   private void SetNodeColor()
   {
      // The resource key comes from the node's category. The cast with "as" yields null when the
      // resource is not a SolidColorBrush.
      Foreground = TryGetResource($"ActiproGaea.NodeColor.{Node.MetaData.Category}") as SolidColorBrush;
   }

   internal void Select(bool dontSelectNode = false)
   {
      // Other selections are cleared first. PreviousElement records the old SelectedItem before it
      // is overwritten below.
      this.Graph.ClearAllSelection();
      this.IsSelected = true;
      this.Graph.SelectedItems.Clear();
      this.Graph.PreviousElement = this.Graph.SelectedItem;
      this.Bring();
      this.Focus();
      this.Graph.SelectedItem = this;
      this.Graph.SelectedItems.Add(this);
      // When dontSelectNode is true, only the UI selection changes and the engine node is not
      // selected.
      if (!dontSelectNode)
         this.Node.Select();
   }

   internal void GoToLocation()
   {
      this.Graph.PanToElementLocation(this);
   }

   internal void UnSelect()
   {
      // Unlike Select, this raises the graph's OnSelectionChanged.
      this.IsSelected = false;
      if (this.Graph.SelectedItems.Contains(this))
         this.Graph.SelectedItems.Remove(this);
      this.Graph.OnSelectionChanged();
   }

   internal void Reset()
   {
      this.Node.Reset();
      this.Node.ClearCancel();
   }

   /// <summary>
   /// Refreshes all derived display state. ProcessNodePorts must run before ReorganizePorts, which
   /// overrides the rows it sets.
   /// </summary>
   internal void Construct()
   {
      SetNodeColor();
      DisplayName = Node.Name;
      IsSaving = Node.PendingSave != null;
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
      // Deconstructed nodes accept no interjection, and the dragged connection is left as it is.
      if (this.Node.State == DalsaTec.Gaea.Engine.Fx.NodeState.Deconstructed)
         return;
      // For Execution ports no rewiring happens, but the dragged connection is still removed
      // below.
      if (portElement.Port.PortType != DalsaTec.Gaea.Engine.Fx.PortType.Execution)
      {
         // This takes the first connection whose target is this node, reroutes its source into the
         // inserted node's first input, and then connects the inserted node's first output to this
         // node's first input.
         var connection = this.Graph.Connections.FirstOrDefault(x => x.Pairing.ToNode == this);
         if (connection is not null)
         {
            this.Graph.FromNode = connection.Pairing.FromNode;
            this.Graph.ToNode = nodeElement;
            this.Graph.FromPort = connection.Pairing.FromPort;
            this.Graph.ToPort = nodeElement.InPort(0);
            this.Graph.CreateConnection();
         }
         this.Graph.FromNode = nodeElement;
         this.Graph.FromPort = nodeElement.OutPort(0);

         this.Graph.ToNode = this;
         this.Graph.ToPort = this.InPort(0);
         this.Graph.CreateConnection();
      }
      // Clears the drag preview and the From/To fields filled in above.
      this.Graph.RemoveDraggedConnection();
      this.Graph.ClearConnectionReferences();
   }

   /// <summary>
   /// Saves the dragged source as the graph's pending From node and port, then runs
   /// ShowInterjectMenu through the dispatcher at ContextIdle priority, after work of higher
   /// priority that is already queued.
   /// </summary>
   public void InterjectMiddle(NodeElement nodeElement, PortElement portElement)
   {
      if (this.Node.State == DalsaTec.Gaea.Engine.Fx.NodeState.Deconstructed)
         return;
      this.Graph.FromNode = nodeElement;
      this.Graph.FromPort = portElement;
      interjectNode = this;
      this.Dispatcher.Invoke(DispatcherPriority.ContextIdle, new Action(ShowInterjectMenu));
   }

   private void ShowInterjectMenu()
   {
      // The null check together with the reset below ensures the menu is shown once per
      // InterjectMiddle call.
      if (interjectNode != null)
      {
         this.Graph.ShowPortsMenu(interjectNode, false);
         interjectNode = null;
         this.Graph.RemoveDraggedConnection();
      }
   }

   /// <summary>
   /// Inserts nodeElement after this node. With no outgoing connections, the first child of
   /// OutPortsGrid is connected to the inserted node's first input. Otherwise the port of the first
   /// outgoing connection feeds the inserted node, and the inserted node's first output is
   /// connected to each former target. For example, with A→B and A→C, inserting X gives A→X, X→B
   /// and X→C.
   /// </summary>
   public void InterjectRight(NodeElement nodeElement, PortElement portElement)
   {
      if (this.Node.State == DalsaTec.Gaea.Engine.Fx.NodeState.Deconstructed)
         return;
      if (portElement.Port.PortType != DalsaTec.Gaea.Engine.Fx.PortType.Execution)
      {
         var connectionsFrom = this.Graph.Connections.Where(x => x.Connection.FromNode.Node.Id == this.Node.Id).ToList();
         if (connectionsFrom.Any() == false)
         {
            this.Graph.FromNode = this;
            this.Graph.FromPort = OutPortsGrid.Children[0] as PortElement;
            this.Graph.ToNode = nodeElement;
            this.Graph.ToPort = nodeElement.InPort(0);
            this.Graph.CreateConnection();
            return;
         }

         this.Graph.FromNode = this;
         this.Graph.FromPort = connectionsFrom[0].Pairing.FromPort;
         this.Graph.ToNode = nodeElement;
         this.Graph.ToPort = nodeElement.InPort(0);
         this.Graph.CreateConnection();

         for (int x = 0; x < connectionsFrom.Count; x++)
         {
            this.Graph.FromNode = nodeElement;
            this.Graph.FromPort = nodeElement.OutPort(0);
            this.Graph.ToNode = connectionsFrom[x].Pairing.ToNode;
            this.Graph.ToPort = connectionsFrom[x].Pairing.ToPort;
            this.Graph.CreateConnection();
         }
      }
      this.Graph.RemoveDraggedConnection();
      this.Graph.ClearConnectionReferences();
   }

   public void CycleNodeSizes()
   {
      // Unset sizes start from the user's default size.
      var currentSize = this.Node.NodeSize;
      if (currentSize == DalsaTec.Gaea.Engine.Fx.NodeSize.Unset)
         currentSize = User.Options.DefaultNodeSize;
      // Big nodes cycle Medium→Compact→Small→Medium. Other nodes toggle Medium↔Compact. Any other
      // size stays unchanged.
      if (this.IsBigNode)
      {
         currentSize = currentSize switch
         {
            DalsaTec.Gaea.Engine.Fx.NodeSize.Medium => DalsaTec.Gaea.Engine.Fx.NodeSize.Compact,
            DalsaTec.Gaea.Engine.Fx.NodeSize.Small => DalsaTec.Gaea.Engine.Fx.NodeSize.Medium,
            DalsaTec.Gaea.Engine.Fx.NodeSize.Compact => DalsaTec.Gaea.Engine.Fx.NodeSize.Small,
            _ => currentSize
         };
      }
      else
      {
         currentSize = currentSize switch
         {
            DalsaTec.Gaea.Engine.Fx.NodeSize.Medium => DalsaTec.Gaea.Engine.Fx.NodeSize.Compact,
            DalsaTec.Gaea.Engine.Fx.NodeSize.Compact => DalsaTec.Gaea.Engine.Fx.NodeSize.Medium,
            _ => currentSize,
         };
      }
      // The new size is saved on the engine node before SetScale applies it.
      this.Node.NodeSize = currentSize;
      SetScale();
      this.Graph.Refresh();
   }

   internal void SetScale()
   {
      // Small is kept only for big nodes. For other nodes the size moves to the next enum value.
      if (this.Node.NodeSize == DalsaTec.Gaea.Engine.Fx.NodeSize.Small)
         if (this.IsBigNode == false)
            this.Node.NodeSize += 1;
      ApplyScale(this.Node.NodeSize);
   }

   /// <summary>
   /// Sets this element's NodeSize, not the engine node's, and then rebuilds the display through
   /// Construct.
   /// </summary>
   internal void ApplyScale(DalsaTec.Gaea.Engine.Fx.NodeSize value)
   {
      this.NodeSize = value;
      Construct();
   }

   public void ProcessNodePorts()
   {
      Grid grid = InPortsGrid;
      // The input count leaves out Mask ports, but the output count below uses every output.
      int inPortCount = this.Node.Inputs.Count(x => x.FullName != "Mask");

      // The input placeholder uses PortType.Mask and the output placeholder uses PortType.Any.
      ConfigurePortsBasedOnNodeSize(grid, inPortCount, ref collapsedInElement, DalsaTec.Gaea.Engine.Fx.PortType.Mask);

      ConfigurePortsBasedOnNodeSize(OutPortsGrid, this.Node.Outputs.Length, ref collapsedOutElement, DalsaTec.Gaea.Engine.Fx.PortType.Any);

      // Placeholder connected flags are refreshed through the dispatcher at Render priority.
      Dispatcher.Invoke(DispatcherPriority.Render, new Action(IsMultiPortConnected));
   }


   private void ConfigurePortsBasedOnNodeSize(Grid portsGrid, int portCount, ref PortElement collapsedPortElement, DalsaTec.Gaea.Engine.Fx.PortType portType)
   {
      // The old placeholder is removed before layout, so repeated calls never stack placeholders.
      portsGrid.RowDefinitions.Clear();
      portsGrid.Children.Remove(collapsedPortElement);

      DalsaTec.Gaea.Engine.Fx.NodeSize nodeSize = this.NodeSize;
      bool isCompactOrSmall = nodeSize == DalsaTec.Gaea.Engine.Fx.NodeSize.Compact || nodeSize == DalsaTec.Gaea.Engine.Fx.NodeSize.Small;
      // Compact and Small use two rows: the first port and a shared second row. Other sizes use
      // one row per port.
      if (isCompactOrSmall)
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


   /// <summary>
   /// Each row is a fixed 65 pixels high.
   /// </summary>
   private static void AddRowDefinitions(Grid portsGrid, int count)
   {
      for (int i = 0; i < count; i++)
      {
         portsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(65) });
      }
   }

   private void ConfigurePorts(Grid portsGrid, bool isCompactOrSmall, ref PortElement collapsedPortElement, DalsaTec.Gaea.Engine.Fx.PortType portType, int portCount)
   {
      foreach (UIElement child in portsGrid.Children)
      {
         if (child is PortElement pe)
         {
            // The row comes from the child's position in Children, which is insertion order. At
            // Compact or Small size every child after the first shares row 1. For example, four
            // ports give child 0 row 0 and children 1 to 3 row 1, all hidden, with the placeholder
            // added on top. With two ports both stay visible and no placeholder is added.
            int rowIndex = (isCompactOrSmall && portsGrid.Children.IndexOf(child) > 0)
               ? 1
               : portsGrid.Children.IndexOf(child);

            Grid.SetRow(pe, rowIndex);

            // Hidden, unlike Collapsed, still takes up layout space in the shared row.
            pe.Visibility = (isCompactOrSmall && rowIndex > 0 && portCount > portHidingThreshold)
               ? Visibility.Hidden
               : Visibility.Visible;

            pe.HideLabel = isCompactOrSmall;
            // The "Tiny" tag is set only for Compact; Small gets an empty tag.
            pe.Tag = this.NodeSize == DalsaTec.Gaea.Engine.Fx.NodeSize.Compact ? "Tiny" : "";
         }
      }

      if (isCompactOrSmall && portCount > portHidingThreshold)
      {
         // The placeholder is added after the loop, so the loop above never touches it.
         collapsedPortElement = CreateCollapsedPortElement(portType);
         portsGrid.Children.Add(collapsedPortElement);
         Grid.SetRow(collapsedPortElement, 1);
      }
   }

   /// <summary>
   /// Builds a label-less Out element for a synthetic "Hidden" port owned by the node. Its brushes
   /// are copied once rather than bound, and it is not registered in _ports.
   /// </summary>
   private PortElement CreateCollapsedPortElement(DalsaTec.Gaea.Engine.Fx.PortType portType)
   {
      var pe = new PortElement
      {
         Background = Background,
         BorderBrush = BorderBrush,
         Type = PortElementType.Out,
         Graph = this.Graph,
         Port = new Port("Hidden", portType) { Parent = this.Node },
         HideLabel = true
      };

      pe.OnConnectionManipulationStarted -= Pe_OnConnectionManipulationStarted;
      pe.OnConnectionManipulationStarted += Pe_OnConnectionManipulationStarted;
      pe.OnConnectionManipulationCompleted -= Pe_OnConnectionManipulationCompleted;
      pe.OnConnectionManipulationCompleted += Pe_OnConnectionManipulationCompleted;

      return pe;
   }


   /// <summary>
   /// Ports of Mask type are neither registered in _ports nor reparented. A port that is both a
   /// portal and a child portal reference ends up as Destination, because that branch runs last.
   /// </summary>
   private PortElement CreatePortElement(DalsaTec.Gaea.Engine.Fx.Port port)
   {
      var pe = new PortElement
      {
         Content = port.Name,
         Port = port,
         Background = Background,
         BorderBrush = BorderBrush,
         Graph = this.Graph,
         ParentNode = this,
         IsConnected = port.IsConnected
      };
      if (port.PortType != DalsaTec.Gaea.Engine.Fx.PortType.Mask)
      {
         this._ports.Add(port.FullName, pe);
         port.Parent = this.Node;
      }
      if (port.State == DalsaTec.Gaea.Engine.Fx.PortState.Portal)
      {
         pe.SetPortalState(DalsaTec.Gaea.Engine.Fx.PortalState.Source);
         pe.IsPortal = true;
      }
      if (port.ChildPortalReference)
      {
         pe.SetPortalState(DalsaTec.Gaea.Engine.Fx.PortalState.Destination);
         pe.IsPortal = true;
      }
      // These bindings keep the port's brushes following the node's, replacing the initial values
      // copied above.
      pe.SetBinding(PortElement.BackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("Background") });
      pe.SetBinding(PortElement.BorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("BorderBrush") });
      pe.OnConnectionManipulationStarted -= Pe_OnConnectionManipulationStarted;
      pe.OnConnectionManipulationCompleted -= Pe_OnConnectionManipulationCompleted;
      pe.OnConnectionManipulationStarted += Pe_OnConnectionManipulationStarted;
      pe.OnConnectionManipulationCompleted += Pe_OnConnectionManipulationCompleted;
      return pe;
   }

   /// <summary>
   /// Forwards a port's drag start with this node attached.
   /// </summary>
   private void Pe_OnConnectionManipulationStarted(PortElement port, Point p)
   {
      if (OnConnectionManipulationStarted != null)
         OnConnectionManipulationStarted(port, p, this);
   }
   private void Pe_OnConnectionManipulationCompleted(PortElement port, Point p)
   {
      if (OnConnectionManipulationCompleted != null)
         OnConnectionManipulationCompleted(port, p, this);
   }

   public PortElement GetPort(string name)
   {
      // The Dictionary indexer throws KeyNotFoundException for an unregistered name.
      return this._ports[name];
   }

   /// <summary>
   /// Indexes Children in insertion order, not row order, so after sorting, index 0 may not be the
   /// top port. Returns null for an empty grid.
   /// </summary>
   public PortElement InPort(int port)
   {
      if (InPortsGrid.Children.Count > 0)
      {
         var child = InPortsGrid.Children[port] as PortElement;
         if (child is not null)
            return child;
      }
      return null;
   }
   /// <summary>
   /// Matches the displayed Content, which is the port's Name. If nothing matches, it falls back to
   /// _ports keyed by FullName, which is how the mask element is found.
   /// </summary>
   public PortElement InPortByName(string name)
   {
      if (InPortsGrid.Children.Count > 0)
      {
         foreach (var child in InPortsGrid.Children)
         {
            var pe = child as PortElement;
            if (pe is not null && pe.Content is not null && pe.Content.ToString().Equals(name))
               return pe;
         }
      }
      if (this._ports.TryGetValue(name, out var port))
         return port;
      return null;
   }

   public PortElement OutPort(int port)
   {
      if (OutPortsGrid.Children.Count > 0)
      {
         var child = OutPortsGrid.Children[port] as PortElement;
         if (child is not null)
            return child;
      }
      return null;
   }
   /// <summary>
   /// Matches only on Content among the grid children and has no _ports fallback.
   /// </summary>
   public PortElement OutPortByName(string name)
   {
      if (OutPortsGrid.Children.Count > 0)
      {
         foreach (var child in OutPortsGrid.Children)
         {
            var pe = child as PortElement;
            if (pe is not null && pe.Content.ToString().Equals(name))
               return pe;
         }
      }
      return null;
   }

   /// <summary>
   /// Reads the node's "Mask" port, so the node must have one. The indexer assignment adds or
   /// replaces the entry, and the handlers are removed before being added again so that they are
   /// attached only once.
   /// </summary>
   public void SetMaskPort()
   {
      mask.Port = Node.Ports["Mask"];
      mask.SetPortalState(mask.Port.State);
      this._ports["Mask"] = mask;
      mask.OnConnectionManipulationStarted -= Pe_OnConnectionManipulationStarted;
      mask.OnConnectionManipulationCompleted -= Pe_OnConnectionManipulationCompleted;
      mask.OnConnectionManipulationStarted += Pe_OnConnectionManipulationStarted;
      mask.OnConnectionManipulationCompleted += Pe_OnConnectionManipulationCompleted;
   }
}
