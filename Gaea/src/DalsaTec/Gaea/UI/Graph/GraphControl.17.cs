using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.VFX;
using DalsaTec.Gaea.Serialization;
using DalsaTec.Gaea.UI.Graph.Helpers;
using DalsaTec.Gaea.Engine.Analysis;
using DalsaTec.Gaea.Engine.Interfaces;
using DalsaTec.Gaea.Nodes.Primitives;
using DalsaTec.Gaea.Serialization.Compressed;

// ReSharper disable All
#pragma warning disable CS0108 // 'ConnectionElement.GroupEnter' hides inherited member 'Element.GroupEnter'. Use the new keyword if hiding was intended.
#pragma warning disable CS0109 // Member 'TabGraph.Graph' does not hide an inherited member; the new keyword is not required

using GongSolutions.Wpf.DragDrop;
using Microsoft.Win32;
using DalsaTec.Gaea.Engine.Fx;
using ActiproSoftware.Windows.Media;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.Data;
using ActiproSoftware.Windows.Input;
using ActiproSoftware.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors.Media;
using DalsaTec.Gaea.Application.Document;
using DalsaTec.Gaea.Application.Extensions;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.Serialization.Helpers;
using DalsaTec.Gaea.UI.Helpers;
using DalsaTec.Gaea.UI.HW;
using DalsaTec.Gaea.UI.Store;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Threading;

namespace DalsaTec.Gaea.UI.Graph
{
    /// <summary>
    /// GraphControl contains the editor surface that contains nodes and where every connection takes place. It acts like a canvas, but does not inherit Canvas.
    /// </summary>
    public sealed partial class GraphControl : Control
    {
        public delegate void Show2DViewerHandler(object sender);
        public delegate void SelectionChangedHandler(object sender);
        public delegate void SourceUpdatedHandler(object sender);
        /// <summary>
        /// Takes no arguments, unlike ZoomChangedHandler, which receives the zoom value as a
        /// double.
        /// </summary>
        public delegate void ZoomedOut();
        public delegate void ZoomChangedHandler(double valZoom);
        /// <summary>
        /// Receives the point where a dragged connection was released.
        /// </summary>
        public delegate void ConnectionDraggedOutHandler(Point draggedPoint);
        public delegate void NodeAddedHandler(NodeElement nodeElement);
        public delegate void NodeResetHandler();
        public delegate void NodeMutateHandler();
        public delegate void Report(string s);
        public delegate void ConvertGroupToTabHandler(GroupElement groupElement);
        public delegate void CreateGraphTabs();

        /// <summary>
        /// None is the first member, so it is the default value of this enum.
        /// </summary>
        public enum DropZoneOptions
        {
            None,
            Left,
            Right,
            Middle
        }

        /// <summary>
        /// A single GraphStateType value holds exactly one of these states at a time, and Normal is
        /// its default.
        /// </summary>
        public enum GraphStateType
        {
            Normal,
            ElementDragging,
            Selecting,
            Zooming,
            Panning,
            Connecting,
            DragArrange,
            DrawGroup
        }

        /// <summary>
        /// None is the default, meaning no modifier key.
        /// </summary>
        public enum SelectionKeyType
        {
            None,
            Control,
            Shift
        }

        public enum SelectionStateType
        {
            Single,
            Multiple
        }

        /// <summary>
        /// Internal, so it can only be used inside this assembly.
        /// </summary>
        internal enum SnapDirection
        {
            Horizontal,
            Vertical
        }
    }
}
