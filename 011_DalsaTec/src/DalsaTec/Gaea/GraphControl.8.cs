using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Functions;
using Ookii.CommandLine;
using Serilog;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using static DalsaTec.Gaea.WPF;

namespace DalsaTec.Gaea;
public sealed partial class GraphControl : Control
{    
    public delegate void Report(string s);
    public delegate void CreateGraphTabs();
    public delegate void ConvertGroupToTabHandler(GroupElement groupElement);

    public delegate void NodeMutateHandler();
    public delegate void NodeResetHandler();


    public delegate void SelectionChangedHandler(object sender);
    public delegate void SourceUpdatedHandler(object sender);
    public delegate void ZoomChangedHandler(double valZoom);
    public delegate void ZoomedOut();
    public delegate void NodeAddedHandler(NodeElement nodeElement);
    public delegate void ConnectionDraggedOutHandler(Point draggedPoint);

    /// <summary>
    /// Drop target regions: Left, Right or Middle, with None meaning no zone.
    /// </summary>
    public enum DropZoneOptions { None, Left, Right, Middle }
    public enum CopyMode { Copy, Cut }
    /// <summary>
    /// The canvas is in exactly one of these interaction states at a time.
    /// </summary>
    public enum GraphStateType { Normal, ElementDragging, Selecting, Zooming, Panning, Connecting, DragArrange, DrawGroup }
    /// <summary>
    /// Explicit values keep the numbers fixed if they are stored or cast.
    /// </summary>
    public enum SelectionMode { Partial = 0, Full = 1 }
    public enum SelectionKeyType { None, Control, Shift }
    public enum SelectionStateType { Single, Multiple }
    internal enum SnapDirection { Horizontal, Vertical }
}
