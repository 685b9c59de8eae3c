/*
 * Declares the types nested in GraphControl: a tab-creation callback, drop-zone positions, copy or
 * cut mode, partial or full selection, and the snapping axes.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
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
    public delegate void CreateGraphTabs();

    public enum DropZoneOptions { None, Left, Right, Middle }
    public enum CopyMode { Copy, Cut }
    public enum SelectionMode { Partial = 0, Full = 1 }
    internal enum SnapDirection { Horizontal, Vertical }
}
