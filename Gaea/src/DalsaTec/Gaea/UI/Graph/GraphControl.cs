/*
 * Adds nodes and notes to the graph canvas and keeps their group membership up to date as they are
 * placed and moved. AddNode builds a NodeElement from a Node, positions it on the Canvas,
 * registers it in Source, hooks its connection and move events, and puts it in the first group
 * whose bounding box contains its position. When the element later loads, OnNodeAdded can finish a
 * pending connection from FromPort before it raises nodeAdded. Notes take a similar path through
 * AddNote. ElementAddLocation, IsLocationEmpty and FindParentElement hit-test GraphCanvas to push
 * a proposed point past elements that already sit there.
 */
#define TRACE
#define AMIBETA
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Extensions;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Extensions;
using DalsaTec.Gaea.UI.Graph.Elements;
using Control = System.Windows.Controls.Control;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl : Control
{
    private const float nodeGap = 70f;
    private float verticalHeight;
    private Canvas elementCanvas;
    private Canvas overlayCanvas;
    private List<Element> elements;
    private Dictionary<int, NodeElement> source;
    private List<GroupElement> groups;
    private List<NoteElement> notes;
    private List<ConnectionElement> connections;
    private List<Element> selectedElements;
    private Element hoveredElement;
    private Element lastSelectedElement;
    private SelectionKeyType selectionKey;
    private SelectionStateType selectionState;
    private List<ConnectionElement> selectedConnections;
    private GroupElement hoveredGroup;
    private GroupElement activeGroup;

    internal ConnectionElement ConnectionLine;
    internal Rectangle SelectionRect;
    internal Rectangle VerticalDragRect;
    internal Line SnapLine1;
    internal Line SnapLine2;
    internal TransformGroup Transform;

    public PortElement FromPort;
    public PortElement ToPort;
    public NodeElement FromNode;
    public NodeElement ToNode;

    internal SearchBase SearchX;

    private GraphStateType graphState = GraphStateType.Normal;
    internal bool IsManipulating;
    internal Point ManipulationStartPosition;

    public bool IsClickClick = false;
    public bool IsClickClickReverse = false;
    internal bool ConnectNode = false;
    private bool isAddingConnection = false;

    internal Point MousePos;
    internal bool IsAddingNode;

    internal MouseButton PanButton;

    internal ContextMenu ctxCreateNode;
    internal MenuItem miMakePortal;
    internal Separator miSeparator;
    internal MenuItem miAddNote;
    internal MenuItem miStartSearch;
    internal Cursor CursorPush;
    internal Point InitialMousePos;

    /// <summary>
    /// Defaults to a 20 by 20 unit. OnGridUnitChanged runs after a change, and GridUnitChanging is
    /// the coerce callback, which runs before a new value is stored.
    /// </summary>
    public static readonly DependencyProperty GridUnitProperty = DependencyProperty.Register(
        nameof(GridUnit),
        typeof(Size),
        typeof(GraphControl),
        new PropertyMetadata(
            new Size(20, 20),
            OnGridUnitChanged,
            GridUnitChanging)
    );

    private double Remainder1;

    /// <summary>
    /// Defaults to an empty rectangle at the origin, with both a change callback and a coerce
    /// callback.
    /// </summary>
    public static readonly DependencyProperty CanvasExtentsProperty =
        DependencyProperty.Register(
            nameof(CanvasExtents), typeof(Rect),
            typeof(GraphControl),
            new PropertyMetadata(
                new Rect(0, 0, 0, 0),
                OnCanvasExtentsChanged,
                OnCanvasExtentsChanging));

    /// <summary>
    /// Defaults to true. In UIPropertyMetadata the change callback is null here and
    /// ShowGridCallBack sits in the coerce slot, so it runs on every value coercion rather than
    /// after a change.
    /// </summary>
    public static readonly DependencyProperty ShowGridProperty =
        DependencyProperty.Register("ShowGrid", typeof(bool),
            typeof(GraphControl), new UIPropertyMetadata(true, null, PropertiesCallBacks.ShowGridCallBack));

    public static readonly DependencyProperty SnapToGridProperty =
        DependencyProperty.Register("SnapToGrid", typeof(bool),
            typeof(GraphControl), new UIPropertyMetadata(false));

    public static readonly DependencyProperty SnapToItemsProperty =
        DependencyProperty.Register("SnapToItems", typeof(bool),
            typeof(GraphControl), new UIPropertyMetadata(false));

    internal Border dragRect;

    private const double draggedObjectOffset = 8;

    private SourceUpdatedHandler sourceUpdated;
    private SelectionChangedHandler selectionChanged;
    private ConnectionDraggedOutHandler connectionDraggedOut;
    private ZoomChangedHandler zoomChanged;
    private NodeAddedHandler nodeAdded;
    private NodeResetHandler nodeReset;
    private NodeMutateHandler nodeMutate;
    private Report openReport;

    internal ConnectionElement InterjectConnection = null;

    public float GroupMinWidth = 550;
    public float GroupMinHeight = 525;

    internal int AffectedGroupID = -1;

    private ConvertGroupToTabHandler convertGroupToTab;

    private bool mouseDoubleDownhandled = false;

    internal bool IsDraggingSelectionRect = false;
    internal bool IsLeftMouseButtonDownOnWindow = false;
    internal Point OrigMouseDownPoint;
    internal double DragThreshold = 4;

    internal Point DragArrangePoint;
    internal Element ElementBeingDragged;
    internal Dictionary<int, Float2> RelativePos;
    internal List<Element> DragArrangeList;
    private Point PreviousMousePosition;
    internal Float2 GroupPreviousPos;
    private Point CurrentMousePosition = new Point(0, 0);
    private bool dragConnecting = false;
    private Point dragConnectStartPoint = new Point();
    private Point rawMouseDownPoint = new Point();
    internal bool dragUndoRecorded = false;
    internal DropZoneOptions DropZone = new();

    internal Point mouseDownPoint;
    internal bool ConnectNodes;
    private readonly List<Node> _nodes;
    private Vector lastDelta = new Vector(0, 0);
    private const double deltaThreshold = 64;

    internal List<DependencyObject> HitResultsList = new();

    internal bool IsGroupOverlapping = false;

    private Point pos;
    private const double SnapThreshold = 36;
    private bool hadGroupActivity = false;

    internal double snapHitboxSize;
    internal Rect ViewportRect;
    private NodeElement snapNode;
    private PortElement snapPort;
    private PortElement sp;

    internal Dictionary<int, int> Ids;
    internal List<Node> CopiedNodes;
    internal Dictionary<int, NodeElement> SourceNodes;
    internal bool IsPasteActive;
    internal bool PreserveInputConnectionsOnDuplicate;

    internal ContextMenu _ctxConnection;
    internal ContextMenu _ctxNodeMenu;
    internal ContextMenu _ctxPorts;
    internal ContextMenu _ctxOutPorts;
    private ContextMenu ctxPortalMenu;

    private StackPanel MainStack;
    private StackPanel InStack;
    private StackPanel OutStack;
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
    private MenuItem _miNodeSize;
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

    public EditablePopup editablePopup;

    private Show2DViewerHandler show2DViewer;

    private static bool isOutOfMemory;
    private static uint totalMemory;
    private static double currentMemoryPercentage;

    private readonly TranslateTransform TranslateTransform;
    private readonly ScaleTransform ScaleTransform;

    private static double zoomIncrementScale;
    private double ZoomDefault;
    private double panX;
    private double panY;
    private Point gpPos;

    public static readonly DependencyProperty IsZoomedOutProperty = DependencyProperty.Register(nameof(IsZoomedOut),
        typeof(ZoomedOut), typeof(GraphControl), new PropertyMetadata(default(ZoomedOut)));

    private static ZoomedOut zoomedOut = ZoomedOut.In;
    private static double prevZoom;

    public static readonly DependencyProperty ViewportSizeProperty =
        DependencyProperty.Register(
            nameof(ViewportSize), typeof(Size),
            typeof(GraphControl),
            new PropertyMetadata(default(Size)));

    /// <summary>
    /// Read-only dependency property: only code holding this key can set ViewportTransform. The
    /// public field below exposes it for reading and binding.
    /// </summary>
    private static readonly DependencyPropertyKey ViewportTransformPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(ViewportTransform), typeof(GeneralTransform),
            typeof(GraphControl), new PropertyMetadata(default(GeneralTransform)));

    public static readonly DependencyProperty ViewportTransformProperty =
        ViewportTransformPropertyKey.DependencyProperty;

    /// <summary>
    /// Defaults to 0, and AutoPanSpeedChanged reacts to updates. The edge-distance property below
    /// defaults to 40.
    /// </summary>
    public static readonly DependencyProperty AutoPanSpeedProperty =
        DependencyProperty.Register(nameof(AutoPanSpeed), typeof(double),
            typeof(GraphControl), new PropertyMetadata(0D, AutoPanSpeedChanged));

    public static readonly DependencyProperty AutoPanEdgeDistanceProperty =
        DependencyProperty.Register(nameof(AutoPanEdgeDistance), typeof(double),
            typeof(GraphControl), new PropertyMetadata(40D));

    /// <summary>
    /// Static, so every GraphControl shares this ease-out curve with exponent 5 and the 0.33 second
    /// duration below.
    /// </summary>
    private static ExponentialEase EasingFunction =
        new() {EasingMode = EasingMode.EaseOut, Exponent = 5};

    public static readonly RoutedEvent ViewportUpdatedEvent;

    private static Duration
        duration = new(TimeSpan.FromSeconds(0.33f));

    private DoubleAnimation dx;
    private DoubleAnimation dy;
    private DoubleAnimation sx;
    private DoubleAnimation sy;

    private bool IsWiresChanging;

    public bool IsReplaceMode = false;
    public bool IsInterjectMode = false;
    public NodeElement CurrentNodeToReplace = null;
    public Point ReplacePos = new();

    private static int ConnectedNodeCount;

    internal SnapDirection snapDirection = SnapDirection.None;

    private bool IsSnapShapesSetup = false;
    private NodeElement[] snapElements;

    private CreateGraphTabs createGraphTabs;

    /// <summary>
    /// Resolves the metadata by this string and converts it to a Node. All three overloads end in
    /// AddNode(Node).
    /// </summary>
    public NodeElement AddNode(string metadata, Float2 position = new())
    {
        var meta = Metadata.Get(metadata);
        return AddNode(meta.ToNode(), position);
    }

    public NodeElement AddNode(NodeMetadata metadata, Float2 position = new())
    {
        return AddNode(metadata.ToNode(), position);
    }

    /// <summary>
    /// Main path for creating a node element. The same position is written to both the view element
    /// and the model node so that they start in agreement.
    /// </summary>
    public NodeElement AddNode(Node node, Float2 position = new())
    {
        // The display name comes from the metadata registered under the node's metadata id, not
        // from the node itself.
        var nodeElement = new NodeElement
        {
            Id = node.Id,
            Position = position,
            DisplayName = Metadata.Get(node.GetMetadata().Id).Name,
            Graph = this,
            Node = node
        };
        node.UpdateSeedVisibility(nodeElement);

        node.Position = position;
        Canvas.SetLeft(nodeElement, nodeElement.Position.X);
        Canvas.SetTop(nodeElement, nodeElement.Position.Y);

        // Each handler is removed before it is added, so a handler is never attached twice to the
        // same element.
        nodeElement.OnConnectionManipulationStarted -= NodeElement_OnConnectionManipulationStarted;
        nodeElement.OnConnectionManipulationCompleted -= NodeElement_OnConnectionManipulationCompleted;
        nodeElement.OnConnectionManipulationStarted += NodeElement_OnConnectionManipulationStarted;
        nodeElement.OnConnectionManipulationCompleted += NodeElement_OnConnectionManipulationCompleted;
        nodeElement.MoveCompleted -= NodeElement_MoveCompleted;
        nodeElement.MoveCompleted += NodeElement_MoveCompleted;

        // Source is keyed by node id, so each node id maps to one element.
        Source.Add(node.Id, nodeElement);

        nodeElement.SetGraphIndex(_tab);

        AddToGraph(nodeElement);

        // Only the element's Position point is tested against each group's GetBoundingBox(3, 3),
        // not its full size. If several groups contain the point, the first in Groups wins.
        var belongsTo = Groups.FirstOrDefault(x =>
        {
            var bounds = x.GetBoundingBox(3, 3);
            return bounds.Contains(nodeElement.Position.X, nodeElement.Position.Y);
        });

        if (belongsTo != null)
        {
            belongsTo.AddChildren([nodeElement]);
        }

        // Notifies listeners that the graph changed and records this node's id in
        // DataViewArea.lastId.
        OnSourceUpdated();
        DataViewArea.lastId = node.Id;

        nodeElement.UpdatePlaceholder();
        // OnNodeAdded does not run here. It runs from the Loaded handler once WPF loads the
        // element, so nodeAdded and any pending connection see a loaded element.
        IsAddingNode = true;
        nodeElement.Loaded += NodeElement_Loaded;
        IsAddingNode = false;
        node.NotifyRandomize();
        return nodeElement;
    }

    /// <summary>
    /// Keeps a moved node's group membership in step with where it ends up. A grouped node is
    /// removed only when its position leaves its own group's box. An ungrouped node joins the first
    /// group containing it. A node dragged straight from group A into group B is only removed from
    /// A on that move, because the else branch is not reached.
    /// </summary>
    private void NodeElement_MoveCompleted(NodeElement sender)
    {
        if (sender.Group != default)
        {
            var group = Groups.FirstOrDefault(x => x.Id == sender.Group);
            // If the group id no longer matches any group, the node is left as it is.
            if (group == null || group.GetBoundingBox(3, 3).Contains(sender.Position.X, sender.Position.Y))
                return;
            group.RemoveChildren([sender]);
        }
        else
        {
            var group = Groups.FirstOrDefault(x => x.GetBoundingBox(3, 3).Contains(sender.Position.X, sender.Position.Y));
            if (group == null)
                return;
            group.AddChildren([sender]);
        }
    }

    private void NodeElement_Loaded(object sender, RoutedEventArgs e)
    {
        var ne = sender as NodeElement;
        OnNodeAdded(ne);
    }

    /// <summary>
    /// Completes a connection that was requested before the node existed. The new node becomes
    /// ToNode. When the drag started from an input port, the new node's first output port is used.
    /// For any other port, or when there is no FromPort, its first input port is used.
    /// </summary>
    internal void OnNodeAdded(NodeElement nodeElement)
    {
        if (ConnectNode)
        {
            ToNode = nodeElement;
            if (FromPort != null)
                ToPort = FromPort.PortType == PortType.Input ? nodeElement.OutPort(0) : nodeElement.InPort(0);
            else
            {
                ToPort = nodeElement.InPort(0);
            }
            CreateConnection(false);
            // Cleared after one use, so later node loads do not connect as well.
            ConnectNode = false;
        }

        nodeAdded?.Invoke(nodeElement);
    }

    /// <summary>
    /// default(Point) is (0,0), so a caller passing the real origin gets the same fallback as
    /// passing nothing. The fallback is the viewport location offset by (25, 34). The point is then
    /// stepped right past any occupied spot.
    /// </summary>
    internal void AddNoteElement(Point point = default(Point))
    {
        var note = new Note();
        if (point == default(Point))
            point = new Point(ViewportLocation.X + 25, ViewportLocation.Y + 34);
        point = ElementAddLocation(point, false);
        AddNote(note, new Float2((float)point.X, (float)point.Y));
        GraphState = GraphStateType.Normal;
    }

    /// <summary>
    /// Unlike AddNode, this does not check group bounds when the note is created. Membership is
    /// only settled in NoteElement_MoveCompleted. The new note is selected before it is returned.
    /// </summary>
    public NoteElement AddNote(Note Note, Float2 position = new())
    {
        var note = new NoteElement {Id = Note.Id, Position = position, NoteText = Note.Text, Note = Note, Graph = this};

        Note.Position = position;
        Canvas.SetLeft(note, note.Position.X);
        Canvas.SetTop(note, note.Position.Y);

        note.MoveCompleted -= NoteElement_MoveCompleted;
        note.MoveCompleted += NoteElement_MoveCompleted;
        Notes.Add(note);
        note.SetGraphIndex(_tab);

        AddToGraph(note);

        OnSourceUpdated();

        note.Select();

        return note;
    }

    /// <summary>
    /// Same membership rule as for nodes. A note that is in a group and still inside that group's
    /// box stays put, and one that is outside it is removed.
    /// </summary>
    private void NoteElement_MoveCompleted(NoteElement sender)
    {
        if (sender.Group != default)
        {
            var group = Groups.FirstOrDefault(x => x.Id == sender.Group);
            if (group == null)
                return;
            if (!group.GetBoundingBox(3, 3).Contains(sender.Position.X, sender.Position.Y))
                group.RemoveChildren([sender]);
        }
        else
        {
            var group = Groups.FirstOrDefault(x => x.GetBoundingBox(3, 3).Contains(sender.Position.X, sender.Position.Y));
            if (group == null)
                return;
            group.AddChildren([sender]);
        }
    }

    /// <summary>
    /// Moves the point past occupying elements until a free location is found
    /// </summary>
    internal Point ElementAddLocation(Point point, bool vertical = false)
    {
        var isEmpty = IsLocationEmpty(point);

        const int limit = 10;
        var counter = 0;
        while (!isEmpty && counter <= limit)
        {
            var result = VisualTreeHelper.HitTest(GraphCanvas, point);
            // This returns non-null here, because IsLocationEmpty just found an Element at the
            // same point.
            var elem = FindParentElement(result?.VisualHit as FrameworkElement);
            if (vertical)
            {
                point = new Point(elem.Position.X, elem.Position.Y + elem.ElementHeight() + 18);
            }
            else
            {
                point = new Point(elem.Position.X + elem.ElementWidth() + 18, elem.Position.Y);
            }
            isEmpty = IsLocationEmpty(point);
            counter++;
        }

        return point;
    }

    /// <summary>
    /// A point counts as empty when the hit test finds nothing, or when the visual it hits has no
    /// Element ancestor within FindParentElement's depth. Bare canvas background therefore counts
    /// as empty.
    /// </summary>
    internal bool IsLocationEmpty(Point point)
    {
        Element element = null;
        var result = VisualTreeHelper.HitTest(GraphCanvas, point);
        if (result != null)
        {
            element = FindParentElement(result.VisualHit as FrameworkElement);
        }

        return element == null;
    }

    /// <summary>
    /// Walks up the visual tree from the hit visual and returns the first Element, which can be the
    /// starting element itself. The walk checks at most 11 levels (depth 0 to 10). It returns null
    /// on a null start, or when a parent is not a FrameworkElement, because the cast turns that
    /// parent into null and ends the loop.
    /// </summary>
    internal Element FindParentElement(FrameworkElement element)
    {
        var depth = 0;
        while (element != null && depth <= 10)
        {
            if (element is Element found)
                return found;

            element = VisualTreeHelper.GetParent(element) as FrameworkElement;
            depth++;
        }

        return null;
    }
}
