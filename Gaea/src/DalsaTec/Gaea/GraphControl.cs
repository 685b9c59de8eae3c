/*
 * The code is the graph editor's logic for building and laying out nodes. It creates node and note
 * elements from a type, a metadata key, a macro key or a search result. Each new element is
 * registered in Source or Notes, positioned on the canvas, and adopted by a group when its
 * position falls inside one. When an element finishes a move, group membership is updated again,
 * adding or removing the element. Layout walks downstream connections from a node, recursively,
 * and writes each new position to both the element and its model node. Connection creation first
 * normalizes the two ends into the shared FromNode/FromPort/ToNode/ToPort fields, and every later
 * step (cycle check, validity check, binding) reads those fields, so the normalization must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Toolbars;

namespace DalsaTec.Gaea;

public sealed partial class GraphControl : Control
{
    /// <summary>
    /// Spacing used by LayoutNode and LayoutAllNodes, both between a node and its child to the
    /// right and between siblings stacked downward.
    /// </summary>
    private const float nodeGap = 70f;

    /// <summary>
    /// Lowest Y reached by layout so far. LayoutAllNodes resets it to 0, and LayoutNode raises it
    /// whenever it places a child or pushes a consumer lower.
    /// </summary>
    private float verticalHeight;

    /// <summary>
    /// Stacked children met during a single-node LayoutNode pass. LayoutGraph uses them to
    /// re-anchor and refresh their stacks and then clears the list.
    /// </summary>
    private List<NodeElement> StackedNodes;

    /// <summary>
    /// Model of connection ends below: ReverseConnection rewrites all four so that the pair is in a
    /// fixed order, and CreateConnectionElement reads them.
    /// </summary>
    internal bool ConnectNodes;

    public double SnapRadius = 16.0;

    public double MagnetRadiusX = 700.0;

    public double MagnetRadiusY = 500.0;

    internal ConnectionElement ConnectionLine;

    internal System.Windows.Shapes.Rectangle SelectionRect;

    internal System.Windows.Shapes.Rectangle VerticalDragRect;

    internal System.Windows.Shapes.Line SnapLine1;

    internal System.Windows.Shapes.Line SnapLine2;

    internal TransformGroup Transform;

    /// <summary>
    /// These four are also written outside connection creation: OnNodeAdded sets ToNode and ToPort
    /// before calling CreateConnection, and ReverseConnection then overwrites all of them.
    /// </summary>
    public PortElement FromPort;

    public PortElement ToPort;

    public NodeElement FromNode;

    public NodeElement ToNode;

    internal SearchBase SearchX;

    internal SearchBase ReusableSearchX;

    internal bool IsManipulating;

    internal System.Windows.Point ManipulationStartPosition;

    /// <summary>
    /// When set, the next new node that finishes loading is wired to FromPort in OnNodeAdded, and
    /// the flag is then cleared.
    /// </summary>
    internal bool ConnectNode;

    internal System.Windows.Point MousePos;

    internal bool IsAddingNode;

    internal MouseButton PanButton;

    internal System.Windows.Controls.ContextMenu ctxCreateNode;

    internal MenuItem miMakePortal;

    internal Separator miSeparator;

    internal MenuItem miAddNote;

    internal MenuItem miStartSearch;

    internal Cursor CursorPush;

    internal System.Windows.Point InitialMousePos;

    /// <summary>
    /// GridUnit is registered without a change callback, while CanvasExtents redraws the control
    /// through GridUnitPropertyChanged.
    /// </summary>
    public static readonly DependencyProperty GridUnitProperty = DependencyProperty.Register("GridUnit", typeof(double), typeof(GraphControl), new PropertyMetadata(13.0));

    public static readonly DependencyProperty CanvasExtentsProperty = DependencyProperty.Register("CanvasExtents", typeof(double), typeof(GraphControl), new FrameworkPropertyMetadata(1000.0, GridUnitPropertyChanged));

    /// <summary>The canvas size changed: the control draws itself again.</summary>
    private static void GridUnitPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((GraphControl)d).InvalidateVisual();

    public static readonly DependencyProperty ShowGridProperty = DependencyProperty.Register("ShowGrid", typeof(bool), typeof(GraphControl), new PropertyMetadata(true));

    public static readonly DependencyProperty SnapToGridProperty = DependencyProperty.Register("SnapToGrid", typeof(bool), typeof(GraphControl), new PropertyMetadata(false));

    public static readonly DependencyProperty SnapToItemsProperty = DependencyProperty.Register("SnapToItems", typeof(bool), typeof(GraphControl), new PropertyMetadata(false));

    private PortalMenuGenerator portalGenerator;

    internal System.Windows.Shapes.Line Visual;

    internal Border dragRect;

    private const double draggedObjectOffset = 8;

    internal ConnectionElement InterjectConnection;

    internal PortElement PickedPort;

    internal System.Windows.Point DragArrangePoint;

    internal List<Element> DragArrangeList;

    internal System.Windows.Point mouseDownPoint;

    public float GroupMinWidth = 500f;

    public float GroupMinHeight = 300f;

    internal int AffectedGroupID;

    internal Dictionary<int, int> Ids = new Dictionary<int, int>();

    internal List<Node> CopiedNodes;

    internal Dictionary<int, NodeElement> SourceNodes;

    /// <summary>
    /// Starts as Copy, so pasting copies unless another mode is chosen.
    /// </summary>
    internal CopyMode NodeCopyMode = CopyMode.Copy;

    internal bool IsPasteActive;

    internal bool PreserveInputConnectionsOnDuplicate;

    internal Action<NodeElement> NodePicked;

    internal System.Windows.Controls.ContextMenu _ctxConnection;

    internal System.Windows.Controls.ContextMenu _ctxNodeMenu;

    internal System.Windows.Controls.ContextMenu _ctxPorts;

    internal System.Windows.Controls.ContextMenu _ctxOutPorts;

    private SolidColorBrush DirectionalBrush;

    private MenuItem _miRefresh;

    private MenuItem _miRename;

    private MenuItem _miReset;

    private MenuItem _miDuplicate;

    private MenuItem _miBypass;

    private MenuItem _miBookmark;

    private MenuItem _miExport;

    private MenuItem _miReplace;

    private MenuItem _miDelete;

    private MenuItem _miShowViewport;

    private MenuItem _miPortal;

    private MenuItem _miCopy;

    private MenuItem _miPaste;

    private MenuItem _miMix;

    private MenuItem _miMixLayers;

    private MenuItem _miMixCombine;

    private MenuItem _miMixMixer;

    private Separator _separator1CopyPaste;

    private Separator _separator2CopyPaste;

    private MenuItem _miChokePoint;

    private MenuItem _miPin;

    private MenuItem _miPinUnderlay;

    private MenuItem _miIgnoreUnderlay;

    private MenuItem _miArrange;

    public EditablePopup editablePopup;

    /// <summary>
    /// Held separately so zoom and pan can be changed without rebuilding Transform. Scale is the
    /// first child, so it applies before translation.
    /// </summary>
    private readonly TranslateTransform TranslateTransform;
    private readonly ScaleTransform     ScaleTransform;

    /// <summary>
    /// Builds what the rest of the control reads before its template applies: the element lists,
    /// the selection, the view transform (scale, then translate, at zoom 1), the grid options, the
    /// snap guides, the node search, the rename popup and the select action that takes the mouse.
    /// </summary>
    public GraphControl()
    {
        // The capacities only size the collections up front; they do not limit the counts.
        Source = new(500);
        Groups = new(50);
        Connections = new(500);
        Notes = new(4);
        Elements = new(500);
        AffectedConnections = [];
        CopiedNodes = [];
        SourceNodes = [];
        RelativePos = [];
        StackedNodes = [];
        // The selection is created before any element exists, so adding and selecting nodes later
        // always has a handler attached.
        Selection = new Controls.Interactions.Selection();
        Selection.SelectionChanged += Selection_SelectionChanged;

        ScaleTransform = new ScaleTransform();
        TranslateTransform = new TranslateTransform();
        // Points are scaled first and then shifted, so the translation is in screen units, not
        // graph units.
        Transform = new TransformGroup { Children = { ScaleTransform, TranslateTransform } };
        ViewportZoom = 1;
        // Of the four animations, only the scale-X one gets a completion handler here.
        sx.Completed += Sx_Completed;

        // The grid and snap options start from the user's saved graph settings, not the property
        // defaults.
        GridUnit = User.Options.Graph.GridSize;
        ShowGrid = User.Options.Graph.ShowGrid;
        SnapToGrid = User.Options.Graph.SnapToGrid;
        SnapToItems = User.Options.Graph.SnapToItems;
        CursorPush = Cursors.ScrollWE;
        SnapLine1 = new System.Windows.Shapes.Line();
        SnapLine2 = new System.Windows.Shapes.Line();

        SearchX = new SearchBase(this);
        SearchX.Closed += SearchX_Closed;
        // The stacks' own node search, so their handler does not share the graph's.
        ReusableSearchX = new SearchBase(this);
        editablePopup = new EditablePopup();
        editablePopup.EditSuccess += EditablePopup_EditSuccess;
        // The separators around the node menu's copy and paste entries (PrepareNodeMenu).
        _separator1CopyPaste = new Separator();
        _separator2CopyPaste = new Separator();
        // The control starts in the select interaction, so the first mouse actions select or
        // box-select.
        ChangeAction(Controls.Interactions.Actions.Select);

        // A button released outside the graph still ends a box selection.
        Loaded += (_, _) =>
        {
            // A control that is not hosted in a window gets no global mouse-up hook.
            if (Window.GetWindow(this) is not { } window) return;
            // Loaded can fire more than once when the control is re-parented. Removing the handler
            // before adding it keeps exactly one subscription.
            window.PreviewMouseUp -= GlobalMouseUp;
            window.PreviewMouseUp += GlobalMouseUp;
        };
    }

    public static readonly DependencyProperty IsZoomedOutProperty =
        DependencyProperty.Register(
            nameof(IsZoomedOut),
            typeof(bool),
            typeof(GraphControl),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty ViewportSizeProperty =
        DependencyProperty.Register(
            nameof(ViewportSize),
            typeof(Size),
            typeof(GraphControl),
            new FrameworkPropertyMetadata(new Size()));

    /// <summary>
    /// The key stays private so only this class can set the matrix. AffectsArrange makes each
    /// change trigger a new arrange pass.
    /// </summary>
    private static readonly DependencyPropertyKey ViewportTransformPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(ViewportTransform),
            typeof(Matrix),
            typeof(GraphControl),
            new FrameworkPropertyMetadata(
                Matrix.Identity,
                FrameworkPropertyMetadataOptions.AffectsArrange));
    public static readonly DependencyProperty ViewportTransformProperty =
        ViewportTransformPropertyKey.DependencyProperty;

    public static readonly DependencyProperty AutoPanSpeedProperty =
        DependencyProperty.Register(
            nameof(AutoPanSpeed),
            typeof(double),
            typeof(GraphControl),
            new PropertyMetadata(800.0));

    public static readonly DependencyProperty AutoPanEdgeDistanceProperty =
        DependencyProperty.Register(
            nameof(AutoPanEdgeDistance),
            typeof(double),
            typeof(GraphControl),
            new PropertyMetadata(120.0));

    /// <summary>
    /// Ease-out with exponent 5: the motion covers most of its distance early and then settles
    /// slowly. All four animations share this one instance.
    /// </summary>
    private static ExponentialEase EasingFunction = new ExponentialEase
    {
        Exponent = 5,
        EasingMode = EasingMode.EaseOut
    };

    public static readonly RoutedEvent ViewportUpdatedEvent = EventManager.RegisterRoutedEvent(
        "ViewportUpdated",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(GraphControl)
    );

    /// <summary>
    /// 80 ms, short enough that view moves feel nearly immediate.
    /// </summary>
    private static Duration duration = new Duration(TimeSpan.FromSeconds(0.08));

    /// <summary>
    /// The four animations differ only in the property they drive elsewhere; all share
    /// EasingFunction.
    /// </summary>
    private DoubleAnimation dx = new DoubleAnimation()
    {
        EasingFunction = EasingFunction
    };

    private DoubleAnimation dy = new DoubleAnimation()
    {
        EasingFunction = EasingFunction
    };

    private DoubleAnimation sx = new DoubleAnimation()
    {
        EasingFunction = EasingFunction
    };

    private DoubleAnimation sy = new DoubleAnimation()
    {
        EasingFunction = EasingFunction
    };

    public bool IsReplaceMode;

    public bool IsInterjectMode;

    public NodeElement CurrentNodeToReplace;

    public System.Windows.Point ReplacePos;

    private bool _isHandlingMultipleItems;

    /// <summary>
    /// Static, so the count is shared by every GraphControl instance.
    /// </summary>
    private static int ConnectedNodeCount = 0;

    internal Dictionary<int, Float2> RelativePos;

    private System.Windows.Point _dragStart;

    private System.Windows.Point _dragCurrent;

    private bool IsDragSelecting;

    internal SnapDirection snapDirection;

    private bool IsSnapShapesSetup = false;

    private NodeElement[] snapElements;

    private GroupElement _hoveredStack;

    private int _hoveredInsertIndex;

    public NodeElement AddNode(Type nodeType, Float2 position = default, bool select = true)
    {
        // The type needs a public parameterless constructor. Any type that does not yield a Node
        // returns null and adds nothing.
        if (!(Activator.CreateInstance(nodeType) is Node node))
        {
            return null;
        }
        // The model node registers itself with its event skipped, and the Node overload then
        // builds the element around the returned node.
        return AddNode(node.AddNode(skipEvent: true), position, select);
    }

    public NodeElement AddNode(string metadata, Float2 position = default, bool select = true)
    {
        return AddNode(PluginRegistry.Metadata[metadata].Create().AddNode(skipEvent: true), position, select);
    }

    public NodeElement AddNode(NodeMetadata metadata, Float2 position = default, bool select = true)
    {
        return AddNode(metadata.Create().AddNode(skipEvent: true), position, select);
    }

    public NodeElement AddNode(Node node, Float2 position = default, bool select = true)
    {
        // The display name comes from the plugin metadata looked up by the node's class name, not
        // from the node's own Name.
        NodeElement nodeElement = new NodeElement
        {
            Id = node.Id,
            Position = position,
            DisplayName = PluginRegistry.Metadata[node.GetType().Name].Name,
            Graph = this,
            Node = node,
            DataContext = node
        };
        // The model and the element keep the same position, so saved graphs and layout read
        // identical coordinates.
        node.Position = position;
        Canvas.SetLeft(nodeElement, nodeElement.Position.X);
        Canvas.SetTop(nodeElement, nodeElement.Position.Y);
        // Removing the handler before adding it keeps a single subscription, even if the same
        // element passes through here again.
        nodeElement.MoveCompleted -= NodeElement_MoveCompleted;
        nodeElement.MoveCompleted += NodeElement_MoveCompleted;
        Source.Add(node.Id, nodeElement);
        nodeElement.SetGraphIndex(G.GraphTabIndex);
        AddToGraph(nodeElement);
        // Only the top-left Position point is tested, and only the first matching group in Groups
        // order adopts the node. A node that overlaps a group without its corner inside stays
        // ungrouped.
        Groups.FirstOrDefault(delegate (GroupElement x)
        {
            System.Windows.Rect boundingBox = x.GetBoundingBox(0.0, 0.0);
            return boundingBox.Contains(nodeElement.Position.X, nodeElement.Position.Y);
        })?.AddChildren(nodeElement);
        OnSourceUpdated();
        O.Explorer.lastId = node.Id;
        // The template is applied now so its parts exist before Reconstruct and Select touch the
        // element.
        nodeElement.ApplyTemplate();
        IsAddingNode = true;
        // Loaded fires later, once the element is in the visual tree, and calls OnNodeAdded. That
        // call finishes a pending ConnectNode connection and raises NodeAdded.
        nodeElement.Loaded += NodeElement_Loaded;
        IsAddingNode = false;
        // Reconstruct runs after the element is in the graph and registered in Source.
        node.Reconstruct();
        if (select)
        {
            nodeElement.Select();
        }
        // In simplified view, new nodes are simplified at once to match the nodes already in the
        // graph.
        if (IsSimplified)
        {
            nodeElement.IsSimplified = true;
            nodeElement.Simplify(true);
        }
        return nodeElement;
    }

    internal NodeElement CreateNodeElementFromKey(string key, Float2 position)
    {
        // A key without a dot is a plain node metadata key. A key with a dot is treated as a macro
        // key.
        if (!key.Contains("."))
        {
            NodeMetadata nodeMetadata = PluginRegistry.Metadata[key];
            return AddNode(nodeMetadata, position);
        }
        MacroMetadata macroMetadata = PluginRegistry.Macros[key];
        Macro node = new Macro
        {
            Name = macroMetadata.Name,
            MacroId = macroMetadata.Id
        };
        // The macro is added to the project before its node exists. On failure the user is
        // notified and null is returned, with no node or element created.
        try
        {
            M.AddToProject(key);
        }
        catch (Exception ex)
        {
            Logging.RaiseNotifyUser(ex.Message);
            return null;
        }
        // The macro node registers itself here because the Node overload of AddNode does not call
        // node.AddNode.
        node.AddNode(skipEvent: true);
        return AddNode(node, position);
    }

    internal Node CreateNodeInstance(object tag, FoundItem item)
    {
        if (item == null)
        {
            return null;
        }
        // The node type is the tag's runtime type, so a null tag returns null just like a null
        // item.
        if (!(tag?.GetType() is Type type))
        {
            return null;
        }
        if (item.Type == SearchItemType.Presets)
        {
            // Presets build a fresh instance of the tag's type and apply the preset's values to
            // it.
            Node presetNode = Activator.CreateInstance(type) as Node;
            PresetService.ApplyPreset(presetNode, item.Preset, true);
            return presetNode;
        }
        if (item.Metadata.Toolbox != NodeCategory.Macro)
        {
            return Activator.CreateInstance(type) as Node;
        }
        // For macros the tag's type is not used; the macro is looked up by the item's name. Unlike
        // CreateNodeElementFromKey, the returned Macro gets no node.AddNode call here.
        MacroMetadata macroMetadata = PluginRegistry.Macros[item.Name];
        Macro node = new Macro
        {
            Name = macroMetadata.Name,
            MacroId = macroMetadata.Id
        };
        try
        {
            M.AddToProject(item.Name);
        }
        catch (Exception ex)
        {
            Logging.RaiseNotifyUser(ex.Message);
            return null;
        }
        return node;
    }

    private void NodeElement_MoveCompleted(NodeElement sender)
    {
        // A grouped node only checks whether it left its group. It leaves when its top-left point
        // falls outside the group box, and it never joins another group in the same move.
        if (sender.Group != 0)
        {
            GroupElement groupElement = Groups.FirstOrDefault((GroupElement x) => x.Id == sender.Group);
            if (groupElement != null && !groupElement.GetBoundingBox(0.0, 0.0).Contains(sender.Position.X, sender.Position.Y))
            {
                groupElement.RemoveChildren(sender);
            }
            return;
        }
        System.Windows.Rect nodeBounds = sender.GetBoundingBox(0.0, 0.0);
        double nodeArea = nodeBounds.Width * nodeBounds.Height;
        Groups.FirstOrDefault(delegate (GroupElement x)
        {
            // Ordinary groups test only the node's top-left point, against a box computed with
            // -1.0 as the first argument.
            if (!x.IsStackMode)
            {
                System.Windows.Rect boundingBox = x.GetBoundingBox(-1.0, 0.0);
                return boundingBox.Contains(sender.Position.X, sender.Position.Y);
            }
            // Stacks join by overlap instead: at least 10% of the node's area must lie inside the
            // stack. A 200×100 node (area 20000) needs an overlap of at least 2000, for example
            // 40×50. A zero-area node never joins a stack.
            System.Windows.Rect rect = System.Windows.Rect.Intersect(x.GetBoundingBox(0.0, 0.0), nodeBounds);
            return !rect.IsEmpty && nodeArea > 0.0 && rect.Width * rect.Height >= nodeArea * 0.1;
        })?.AddChildren(sender);
    }

    private void NodeElement_Loaded(object sender, RoutedEventArgs e)
    {
        OnNodeAdded(sender as NodeElement);
    }

    internal void OnNodeAdded(NodeElement nodeElement)
    {
        if (ConnectNode)
        {
            ToNode = nodeElement;
            // When the drag started from an In port, the new node is joined by its first Out
            // port, otherwise by its first In port. CreateConnection then reorders the ends by
            // port type.
            if (FromPort != null && !FromPort.Port.Type.HasFlag(PortType.Out))
            {
                ToPort = nodeElement.OutPort(0);
            }
            else
            {
                ToPort = nodeElement.InPort(0);
            }
            CreateConnection(false);
            // The flag is cleared after connecting, so only the first node loaded after a
            // connect-drag is wired.
            ConnectNode = false;
        }
        // NodeAdded fires for every loaded node, whether or not a connection was made.
        this.NodeAdded?.Invoke(nodeElement, nodeElement.Position);
    }

    internal void AddNoteElement(System.Windows.Point point = default)
    {
        // The undo step is recorded before the note is created, so undo covers the whole addition.
        U.Add(U.GraphModified("New Note added"));
        // The default point is (0,0), so an explicit origin is also treated as "no point given".
        // For a viewport at (1000,400) the note goes to (1200,450).
        if (point == default)
        {
            point = new System.Windows.Point(ViewportLocation.X + 200.0, ViewportLocation.Y + 50.0);
        }
        // The start point then moves past any elements it lands on (see ElementAddLocation).
        point = ElementAddLocation(point);
        Note note = new Note();
        AddNote(note.AddNote(), new Float2((float)point.X, (float)point.Y));
        GraphState = GraphStateType.Normal;
    }

    /// <summary>
    /// Unlike AddNode, a new note is not checked against groups when created; it only joins one
    /// after its first completed move.
    /// </summary>
    public NoteElement AddNote(Note Note, Float2 position = default)
    {
        NoteElement noteElement = new NoteElement
        {
            Id = Note.Id,
            Position = position,
            NoteText = Note.Markdown,
            Note = Note,
            Graph = this
        };
        Note.Position = position;
        Canvas.SetLeft(noteElement, noteElement.Position.X);
        Canvas.SetTop(noteElement, noteElement.Position.Y);
        noteElement.MoveCompleted -= NoteElement_MoveCompleted;
        noteElement.MoveCompleted += NoteElement_MoveCompleted;
        Notes.Add(noteElement);
        noteElement.SetGraphIndex(G.GraphTabIndex);
        AddToGraph(noteElement);
        OnSourceUpdated();
        noteElement.Select();
        return noteElement;
    }

    private void NoteElement_MoveCompleted(NoteElement sender)
    {
        // Same rule as for nodes: a grouped note only leaves when its top-left point exits the
        // group box.
        if (sender.Group != 0)
        {
            GroupElement groupElement = Groups.FirstOrDefault((GroupElement x) => x.Id == sender.Group);
            if (groupElement != null && !groupElement.GetBoundingBox(0.0, 0.0).Contains(sender.Position.X, sender.Position.Y))
            {
                groupElement.RemoveChildren(sender);
            }
        }
        else
        {
            // Ungrouped notes join the first group whose box contains their top-left point. Stack
            // groups get no overlap test for notes.
            Groups.FirstOrDefault(delegate (GroupElement x)
            {
                System.Windows.Rect boundingBox = x.GetBoundingBox(0.0, 0.0);
                return boundingBox.Contains(sender.Position.X, sender.Position.Y);
            })?.AddChildren(sender);
        }
    }

    internal System.Windows.Point ElementAddLocation(System.Windows.Point point, bool vertical = false)
    {
        int attempts = 0;
        // The point keeps moving while it lands on an element, for at most 101 moves. If every try
        // is occupied, the last point is returned even though it is not free.
        for (bool empty = IsLocationEmpty(point); !empty && attempts <= 100; empty = IsLocationEmpty(point), attempts++)
        {
            // The hit is found again here because IsLocationEmpty just returned false for this
            // point, so the hit and its parent Element exist.
            HitTestResult hitTestResult = System.Windows.Media.VisualTreeHelper.HitTest(GraphCanvas, point);
            Element element = FindParentElement(hitTestResult.VisualHit as FrameworkElement);
            if (vertical)
            {
                // The next try sits 40 units past the hit element's bottom or right edge.
                // Horizontally, an element at (300,200) with width 180 leads to (520,200).
                point = new System.Windows.Point(element.Position.X, element.Position.Y + element.ActualHeight + 40.0);
            }
            else
            {
                point = new System.Windows.Point(element.Position.X + element.ActualWidth + 40.0, element.Position.Y);
            }
        }
        return point;
    }

    internal bool IsLocationEmpty(System.Windows.Point point)
    {
        Element element = null;
        // No hit at all, or a hit on a visual with no Element ancestor (such as the bare canvas),
        // counts as empty.
        HitTestResult hitTestResult = System.Windows.Media.VisualTreeHelper.HitTest(GraphCanvas, point);
        if (hitTestResult != null)
        {
            element = FindParentElement(hitTestResult.VisualHit as FrameworkElement);
        }
        return element == null;
    }

    internal Element FindParentElement(FrameworkElement element)
    {
        int depth = 0;
        // The walk goes up the visual tree for at most 101 levels. It also stops at any parent
        // that is not a FrameworkElement, because the cast then yields null.
        while (element != null && depth <= 100)
        {
            if (element is Element result)
            {
                return result;
            }
            element = System.Windows.Media.VisualTreeHelper.GetParent(element) as FrameworkElement;
            depth++;
        }
        return null;
    }

    internal void LayoutGraph()
    {
        int count = Selection.All.Count;
        // The selection count picks the path: 0 or 2 selected lay out the whole graph, exactly 1
        // lays out from that node, and more than 2 lay out from each selected node.
        if (count <= 2)
        {
            if (count != 1)
            {
                if (User.Options.Graph.NewAutolayout)
                {
                    // The newer layout starts from the node with the smallest X.
                    new MetaGrid().StartLayout(O.Nodes.Values.MinBy((Node x) => x.Position.X));
                }
                else
                {
                    LayoutAllNodes();
                }
            }
            else if (Selection.All[0] is NodeElement nodeElement)
            {
                U.Add(U.GraphModified("Layout node applied on " + nodeElement.Node.Name));
                if (User.Options.Graph.NewAutolayout)
                {
                    new MetaGrid().StartLayout(nodeElement.Node);
                }
                else
                {
                    LayoutNode(nodeElement);
                    // After a single-node layout, each stack touched is moved to its first ordered
                    // node's new position and then rebuilt, so the stack frame follows its
                    // members.
                    if (StackedNodes.Count > 1)
                    {
                        int[] groupIds = (from x in StackedNodes
                                       where x.Group > 0
                                       select x.Group).Distinct().ToArray();
                        for (int i = 0; i < groupIds.Length; i++)
                        {
                            int groupId = groupIds[i];
                            GroupElement groupElement = Groups.FirstOrDefault((GroupElement x) => x.Id == groupId);
                            if (groupElement != null && groupElement.IsStackMode)
                            {
                                NodeElement firstNode = groupElement.GetOrderedStackNodes().FirstOrDefault();
                                if (firstNode != null)
                                {
                                    groupElement.Position = firstNode.Position;
                                    groupElement.UpdatePosition(firstNode.Position, true);
                                }
                                groupElement.RefreshNodeStack();
                            }
                        }
                        StackedNodes.Clear();
                    }
                }
            }
        }
        else
        {
            U.Add(U.GraphModified("Layout node applied on multiple selected nodes"));
            foreach (NodeElement item in Selection.All.Where((Element x) => x is NodeElement))
            {
                LayoutNode(item, selectedOnly: true);
            }
        }
        // A full refresh runs after every layout path, so all positions written during layout are
        // redrawn together.
        RefreshAll();
    }

    internal void LayoutNode(NodeElement ne, bool selectedOnly = false)
    {
        // Children are the nodes that have an input whose connection Target belongs to ne, meaning
        // the nodes fed by ne. Each call scans every node in Source.
        List<NodeElement> children = (from x in Source.Values
                                  where x.Node.Ins.Any((Port y) => y.Connection?.Target.Parent.Id == ne.Id)
                                  select x).ToList();
        int childNumber = 1;
        foreach (NodeElement child in children)
        {
            if (child.IsInStack)
            {
                StackedNodes.Add(child);
            }
            // Each child goes nodeGap right of ne, or right of its primary-input source when that
            // source lies further right.
            float childX = (float)(ne.Position.X + ne.ActualWidth + nodeGap);
            // For a child at ne.X=100 with ne's width 200, X starts at 370. If its primary input's
            // source sits at X=500 with width 150, X becomes 720.
            Connection connection = child.Node.Ins.FirstOrDefault((Port x) => x.Type.HasFlag(PortType.PrimaryIn))?.Connection;
            if (connection != null)
            {
                NodeElement sourceElement = Source[connection.Target.Parent.Id];
                Float2 position = connection.Target.Parent.Position;
                if (childX <= position.X)
                {
                    childX = (float)(position.X + sourceElement.ActualWidth + nodeGap);
                }
            }
            // The first child shares ne's Y. A later child with index n is placed at ne.Y +
            // ne.ActualHeight + nodeGap*n; for example the second child lands at ne.Y + height + 140.
            float childY = (float)(ne.Position.Y + ((childNumber != 1) ? ne.ActualHeight : 0.0) + ((childNumber == 1) ? 0f : (nodeGap * childNumber)));
            if (verticalHeight < childY)
            {
                verticalHeight = childY;
            }
            // The child's outgoing connection is looked up as a connection whose Target is the
            // child.
            ConnectionElement connectionElement = Connections.FirstOrDefault((ConnectionElement x) => x.Connection.Target.Parent.Id == child.Id);
            if (connectionElement != null)
            {
                // When that connection's consuming side is marked IsConsuming, the child is
                // skipped entirely: it is not moved, not recursed into, and childNumber does not
                // advance.
                if (connectionElement.Connection.Parent.IsConsuming)
                {
                    continue;
                }
                NodeElement consumerElement = Source[connectionElement.Connection.Parent.Parent.Id];
                // The consumer is pushed just right of the child's old position, since the child
                // has not moved yet at this point.
                if (consumerElement.Position.X < child.Position.X)
                {
                    consumerElement.Position = new Float2(child.Position.X + consumerElement.ActualWidth + nodeGap, consumerElement.Position.Y);
                    consumerElement.Node.Position = consumerElement.Position;
                    consumerElement.SetCanvasPosition(consumerElement.Position);
                    if (verticalHeight < consumerElement.Position.Y)
                    {
                        verticalHeight = consumerElement.Position.Y;
                    }
                }
            }
            child.Position = new Float2(childX, childY);
            child.Node.Position = child.Position;
            child.SetCanvasPosition(child.Position);
            // With selectedOnly, recursion goes only into selected children. The recursive call
            // drops the flag, so deeper levels are laid out in full.
            if (!selectedOnly || Selection.All.Contains(child))
            {
                LayoutNode(child);
            }
            childNumber++;
        }
    }

    internal void LayoutAllNodes()
    {
        // An empty graph returns before roots.First(), which would throw on an empty list.
        if (Source.Count == 0)
        {
            return;
        }
        U.Add(U.GraphModified("Layout node applied on all nodes"));
        verticalHeight = 0f;
        List<NodeElement> roots = new List<NodeElement>();
        // Roots are nodes with no connected input at all; each root starts its own downstream
        // layout.
        foreach (NodeElement nodeElement in Source.Values)
        {
            bool isRoot = true;
            foreach (Port input in nodeElement.Node.Ins)
            {
                if (input.IsConnected)
                {
                    isRoot = false;
                    break;
                }
            }
            if (isRoot)
            {
                roots.Add(nodeElement);
            }
        }
        // Every root after the first is aligned to the first root's X.
        float rootX = roots.First().Position.X;
        foreach (NodeElement root in roots)
        {
            // Roots after the first are stacked below the lowest Y reached so far, plus the node's
            // height and nodeGap; the first root keeps its place.
            if (verticalHeight != 0f)
            {
                // For example, with verticalHeight at 600 and a root height of 80, the root moves
                // to Y=750. verticalHeight stays 0 if no child reached a Y above 0, and then a
                // later root also keeps its place.
                root.Position = new Float2(rootX, (float)(verticalHeight + root.ActualHeight + nodeGap));
            }
            root.Node.Position = root.Position;
            root.SetCanvasPosition(root.Position);
            // The second call recomputes from the positions written by the first, so the source
            // and consumer checks see the updated places.
            LayoutNode(root);
            LayoutNode(root);
        }
    }

    public void CreateConnection(NodeElement fromNode, NodeElement toNode, bool userInitiated = false)
    {
        // The first Out and first In ports are used. If either is missing, the overload below
        // returns without connecting.
        CreateConnection(fromNode, fromNode.OutPort(0), toNode, toNode.InPort(0), userInitiated);
    }

    public void CreateConnection(NodeElement fromNode, PortElement fromPort, NodeElement toNode, PortElement toPort, bool userInitiated = false)
    {
        if (toPort == null || fromPort == null)
        {
            return;
        }
        // The ends must be normalized before the checks below, because those checks read the
        // shared fields rather than the parameters.
        ReverseConnection(fromNode, fromPort, toNode, toPort);
        // The connection is refused when ToNode's id is already in FromNode's branch.
        // Features.SkipTraversal turns this check off.
        if (!Features.SkipTraversal && FromNode.Node.GetBranch().Contains(ToNode.Id))
        {
            return;
        }
        if (!IsConnectionValid())
        {
            return;
        }
        // Joining two Out ports combines them instead of binding. The pair is passed with To
        // first.
        if (FromPort.IsOut() && ToPort.IsOut())
        {
            CombineOutPorts(ToNode, ToPort, FromNode, FromPort, userInitiated);
        }
        else
        {
            CreateConnectionElement(userInitiated);
        }
    }

    private void ReverseConnection(NodeElement fromNode, PortElement fromPort, NodeElement toNode, PortElement toPort)
    {
        // The ends are swapped when toPort lacks the Out flag. For a drag from A's Out port to B's
        // In port: FromNode=B, FromPort=B's In, ToNode=A, ToPort=A's Out. The In side therefore
        // binds to the Out side.
        if (!toPort.Port.Type.HasFlag(PortType.Out))
        {
            FromNode = toNode;
            ToNode = fromNode;
            FromPort = toPort;
            ToPort = fromPort;
        }
        else
        {
            FromNode = fromNode;
            ToNode = toNode;
            FromPort = fromPort;
            ToPort = toPort;
        }
    }

    private void CreateConnectionElement(bool userInitiated)
    {
        // Only user-made connections create an undo step; programmatic ones do not.
        if (userInitiated)
        {
            U.Add(U.GraphModified($"Connection: {FromNode.Node.Name}-{FromPort.Name} ⇢ {ToNode.Node.Name}-{ToPort.Name}"));
        }
        ConnectionElement connectionElement = new ConnectionElement
        {
            Graph = this
        };
        connectionElement.SetGraphIndex(G.GraphTabIndex);
        // The model connection is created first, and RemoveExistingConnections then receives it
        // before the new element joins Connections.
        Connection connection = FromNode.Node.BindTo(ToNode.Node, FromPort.Port, ToPort.Port);
        RemoveExistingConnections(connection);
        Pairing pairing = new Pairing(in FromPort, in FromNode, in ToNode, in ToPort);
        // Both ports are marked connected and their connect-hover highlight is cleared in one
        // chained assignment.
        ToPort.IsConnected = (FromPort.IsConnected = true);
        ToPort.IsConnectingHover = (FromPort.IsConnectingHover = false);
        connectionElement.Pairing = pairing;
        connectionElement.Connection = connection;
        Connections.Add(connectionElement);
        AddToGraph(connectionElement);
        // The new element is recorded in AffectedConnections before ConveyRenderIntent runs.
        AffectedConnections.Add(connectionElement);
        ConveyRenderIntent();
        OnSourceUpdated();
        UsageStatistics.RecordConnection(FromNode.Node.Name, FromPort.Port.Name, ToNode.Node.Name);
        // The link is announced to the graph hub (G.AfterNodeConnected) only while events are
        // enabled; the visual connection and the undo step are recorded either way.
        if (!O.AreEventsDisabled)
        {
            NodeGraphHub.RaiseConnectionLinked(FromNode.Node, FromPort.Port, ToNode.Node, ToPort.Port);
        }
        if (userInitiated)
        {
            // ToNode here is the side holding the Out port in the Out-to-In example above, so the
            // upstream node becomes selected.
            ToNode.Select();
        }
    }
}
