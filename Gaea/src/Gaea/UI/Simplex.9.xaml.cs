/*
 * Holds small, stateless helper members for the Simplex graph editor: predicates, selectors and a
 * few actions over ports, node visuals, layers, connections, graph definitions and presets. Most
 * take one argument and return a bool or a projected value, so they fit single-argument Func
 * delegates. The class has no fields; the only shared state any member reads is GlobalUI's
 * ActiveInstance, SourceLayer, TargetLayer and its GetInstanceType lookup. Type tests come in two
 * forms, exact GetType comparison and the is operator, and the selectors that cast with as and
 * then read Layer assume the argument already passed a NodeVisual filter.
 */
#region

using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using Enterwell.Clients.Wpf.Notifications;
using Gaea.Core.World;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Layers.Logic;
using Gaea.Services.Preset;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Graph.Internal;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;

#endregion

namespace Gaea.UI
{
    /// <summary>
    ///     Interaction logic for Simplex.xaml
    /// </summary>
    public partial class Simplex
    {
        /// <summary>
        /// Marked serializable although it holds no fields, so a serialized instance carries no
        /// data and any instance behaves like any other.
        /// </summary>
        [System.Serializable]
        internal sealed class Lambdas
        {
            /// <summary>
            /// A port counts as linked when its group's Link is any Guid other than Guid.Empty; the
            /// value is not checked against existing groups, and a null Group throws
            /// NullReferenceException.
            /// </summary>
            internal bool PortHasLink1(Port N)
            {
                return N.Group.Link != Guid.Empty;
            }

            internal bool PortIsConnected(Port N)
            {
                return N.IsConnected;
            }

            internal bool PortIsCode1(Port N)
            {
                return N.IsCode;
            }

            /// <summary>
            /// Same test as PortHasLink1; it is a separate member, so editing one body leaves the
            /// other unchanged.
            /// </summary>
            internal bool PortHasLink2(Port N)
            {
                return N.Group.Link != Guid.Empty;
            }

            /// <summary>
            /// Exact type comparison: an instance of a subclass of NodeVisual yields false, and a
            /// null argument throws NullReferenceException because GetType is called on it.
            /// </summary>
            internal bool IsNodeVisual1(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal bool IsNodeVisual2(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            /// <summary>
            /// Short-circuits on IsCode: a non-code port with a non-empty group Link still returns
            /// false, and Group is read only for code ports.
            /// </summary>
            internal bool CodePortHasLink(Port N)
            {
                if (N.IsCode)
                {
                    return N.Group.Link != Guid.Empty;
                }
                return false;
            }

            internal bool IsNodeVisual3(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            /// <summary>
            /// Returns null instead of throwing when the object is not a NodeVisual, so callers
            /// must handle null or filter first.
            /// </summary>
            internal NodeVisual AsNodeVisual1(object N)
            {
                return N as NodeVisual;
            }

            internal bool IsNodeVisual4(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal NodeVisual AsNodeVisual2(object N)
            {
                return N as NodeVisual;
            }

            /// <summary>
            /// Any stops at the first element, so this is true exactly when IncomingLinks yields
            /// nothing, including for a node that has never been linked.
            /// </summary>
            internal bool HasNoIncomingLinks(NodeVisual N)
            {
                return !N.IncomingLinks.Any();
            }

            internal bool IsNodeVisual5(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            /// <summary>
            /// Reads the connection's Target first; a connection with no target throws
            /// NullReferenceException rather than returning false.
            /// </summary>
            internal bool TargetIsNodeVisual(IConnection N)
            {
                return N.Target.GetType() == typeof(NodeVisual);
            }

            /// <summary>
            /// Yields null for a target that is not a NodeVisual, including a null target.
            /// </summary>
            internal NodeVisual TargetAsNodeVisual(IConnection N)
            {
                return N.Target as NodeVisual;
            }

            /// <summary>
            /// True only for PortType.NaN: an Input port returns false in the else branch, an
            /// Output port fails the NaN comparison and also returns false.
            /// </summary>
            internal bool IsUndefinedPort(Port N)
            {
                if (N.Type != PortType.Input)
                {
                    return N.Type == PortType.NaN;
                }
                return false;
            }

            internal bool IsOutputPort(Port N)
            {
                return N.Type == PortType.Output;
            }

            /// <summary>
            /// ZLevel is returned as a double, so it suits ordering keys that compare layers by
            /// depth.
            /// </summary>
            internal double GetZLevel(LayerBase N)
            {
                return N.ZLevel;
            }

            /// <summary>
            /// Uses the is operator, unlike the GetType checks: it accepts subclasses of NodeVisual
            /// and returns false for null instead of throwing.
            /// </summary>
            internal bool IsNodeVisual6(object N)
            {
                return N is NodeVisual;
            }

            internal bool IsNodeVisual7(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            /// <summary>
            /// The sender N is ignored; only the clicked Href string is handed to Process.Start,
            /// which opens it through the operating system's default handler.
            /// </summary>
            internal void OpenHyperlink(object N, HyperlinkClickedEventArgs J)
            {
                Process.Start(J.Href);
            }

            internal int GetInstanceType1(GraphDefinition N)
            {
                return N.InstanceType;
            }

            internal bool IsNodeVisual8(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal bool IsNodeVisual9(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal NodeVisual AsNodeVisual3(object N)
            {
                return N as NodeVisual;
            }

            internal LayerBase GetLayer1(NodeVisual N)
            {
                return N.Layer;
            }

            internal bool CanConnect1(LayerBase N)
            {
                return N.CanConnect;
            }

            internal bool CanConnect2(LayerBase N)
            {
                return N.CanConnect;
            }

            /// <summary>
            /// True only for a connectable layer whose FindMeta("output") returns null; a layer
            /// with CanConnect false returns false without the lookup being made.
            /// </summary>
            internal bool CanConnectWithoutOutput(LayerBase N)
            {
                if (N.CanConnect)
                {
                    return N.FindMeta("output") == null;
                }
                return false;
            }

            /// <summary>
            /// Clears the busy flag and sets the cache level to FromHere; unlike the predicates,
            /// this changes the layer, so each call mutates state.
            /// </summary>
            internal void ResetLayer(LayerBase N)
            {
                N.Busy = false;
                N.CacheLevel = CacheLevel.FromHere;
            }

            internal void NotificationButton1(INotificationMessageButton N)
            {
            }

            internal void NotificationButton2(INotificationMessageButton N)
            {
            }

            internal void NotificationButton3(INotificationMessageButton N)
            {
            }

            /// <summary>
            /// Non-RadDiagramItem arguments reach GetInstanceType as null through the as cast; the
            /// result is the negation of the instance-type equality test.
            /// </summary>
            internal bool IsOutsideActiveInstance1(object N)
            {
                return !(GlobalUI.GetInstanceType(N as RadDiagramItem) == GlobalUI.ActiveInstance);
            }

            internal bool CanConnect3(LayerBase N)
            {
                return N.CanConnect;
            }

            internal bool IsNodeVisual10(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal NodeVisual AsNodeVisual4(object N)
            {
                return N as NodeVisual;
            }

            internal LayerBase GetLayer2(NodeVisual N)
            {
                return N.Layer;
            }

            internal bool CanConnect4(LayerBase N)
            {
                return N.CanConnect;
            }

            /// <summary>
            /// Compares the definition's stored InstanceType with the active instance directly,
            /// without going through GetInstanceType.
            /// </summary>
            internal bool IsActiveGraph1(GraphDefinition N)
            {
                return N.InstanceType == GlobalUI.ActiveInstance;
            }

            internal bool IsOutsideActiveInstance2(object N)
            {
                return !(GlobalUI.GetInstanceType(N as RadDiagramItem) == GlobalUI.ActiveInstance);
            }

            internal bool IsDiagramItem(object N)
            {
                return N is RadDiagramItem;
            }

            /// <summary>
            /// Casts with as and then reads IsVisible, so a non-RadDiagramItem throws
            /// NullReferenceException; pair it after IsDiagramItem.
            /// </summary>
            internal bool IsDiagramItemVisible(object N)
            {
                return (N as RadDiagramItem).IsVisible;
            }

            /// <summary>
            /// Exact complement of IsOutsideActiveInstance1 and IsOutsideActiveInstance2 for the
            /// same argument.
            /// </summary>
            internal bool IsInActiveInstance(object N)
            {
                return GlobalUI.GetInstanceType(N as RadDiagramItem) == GlobalUI.ActiveInstance;
            }

            internal bool IsActiveGraph2(GraphDefinition N)
            {
                return N.InstanceType == GlobalUI.ActiveInstance;
            }

            internal int GetInstanceType2(GraphDefinition N)
            {
                return N.InstanceType;
            }

            internal void NotificationButton4(INotificationMessageButton N)
            {
            }

            internal void NotificationButton5(INotificationMessageButton N)
            {
            }

            internal void NotificationButton6(INotificationMessageButton N)
            {
            }

            internal bool IsActiveGraph3(GraphDefinition N)
            {
                return N.InstanceType == GlobalUI.ActiveInstance;
            }

            /// <summary>
            /// Uses string inequality with the empty string literal, so a null Name also returns
            /// true.
            /// </summary>
            internal bool HasPresetName(Preset N)
            {
                return N.Name != "";
            }

            internal bool IsNodeVisual11(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal bool IsNodeVisual12(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            /// <summary>
            /// Casting with as then reading Layer throws NullReferenceException when N is not a
            /// NodeVisual; it relies on an earlier NodeVisual filter, as do GetNodeLayer2 to
            /// GetNodeLayer6.
            /// </summary>
            internal LayerBase GetNodeLayer1(object N)
            {
                return (N as NodeVisual).Layer;
            }

            /// <summary>
            /// HasRoi and HasNoRoi split layers on SetRoi; for any layer exactly one of them is
            /// true.
            /// </summary>
            internal bool HasRoi(LayerBase N)
            {
                return N.SetRoi;
            }

            internal bool IsNodeVisual13(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal bool IsNodeVisual14(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal LayerBase GetNodeLayer2(object N)
            {
                return (N as NodeVisual).Layer;
            }

            internal bool HasNoRoi(LayerBase N)
            {
                return !N.SetRoi;
            }

            internal bool IsNodeVisual15(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal LayerBase GetNodeLayer3(object N)
            {
                return (N as NodeVisual).Layer;
            }

            internal bool IsNodeVisual16(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal bool IsNodeVisual17(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal LayerBase GetNodeLayer4(object N)
            {
                return (N as NodeVisual).Layer;
            }

            /// <summary>
            /// ShowsFrame and HidesFrame are complements over ShowFrame, in the same way as the ROI
            /// pair.
            /// </summary>
            internal bool ShowsFrame(LayerBase N)
            {
                return N.ShowFrame;
            }

            internal bool IsNodeVisual18(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal bool IsNodeVisual19(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal LayerBase GetNodeLayer5(object N)
            {
                return (N as NodeVisual).Layer;
            }

            internal bool HidesFrame(LayerBase N)
            {
                return !N.ShowFrame;
            }

            internal bool IsNodeVisual20(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal LayerBase GetNodeLayer6(object N)
            {
                return (N as NodeVisual).Layer;
            }

            /// <summary>
            /// Exact Input match; together with IsOutputPort and IsUndefinedPort it covers Input,
            /// Output and NaN as separate tests.
            /// </summary>
            internal bool IsInputPort(Port N)
            {
                return N.Type == PortType.Input;
            }

            internal bool PortIsCode2(Port N)
            {
                return N.IsCode;
            }

            /// <summary>
            /// Case-sensitive ordinal equality, so a port named "Output" or "output " returns
            /// false; IsOutputMeta2 to IsOutputMeta4 behave the same.
            /// </summary>
            internal bool IsOutputMeta1(Port N)
            {
                return N.Name == "output";
            }

            internal bool IsOutputMeta2(Port N)
            {
                return N.Name == "output";
            }

            internal bool IsOutputMeta3(Port N)
            {
                return N.Name == "output";
            }

            internal bool IsOutputMeta4(Port N)
            {
                return N.Name == "output";
            }

            internal bool PortIsCode3(Port N)
            {
                return N.IsCode;
            }

            internal bool PortIsCode4(Port N)
            {
                return N.IsCode;
            }

            /// <summary>
            /// The is test matches LooperA and any type derived from it, and false for null.
            /// </summary>
            internal bool IsLooper(LayerBase N)
            {
                return (object)N is LooperA;
            }

            /// <summary>
            /// Matches by Id rather than by reference, so a different LayerBase object with the
            /// same Id counts as the source; a null GlobalUI.SourceLayer throws
            /// NullReferenceException, and IsTargetLayer behaves the same with TargetLayer.
            /// </summary>
            internal bool IsSourceLayer(LayerBase N)
            {
                return N.Id == GlobalUI.SourceLayer.Id;
            }

            internal bool IsTargetLayer(LayerBase N)
            {
                return N.Id == GlobalUI.TargetLayer.Id;
            }

            /// <summary>
            /// Unlike the other predicates this calls BuildCache(false) and returns its result, so
            /// a deferred query that uses it as a filter runs the build again each time it is
            /// enumerated.
            /// </summary>
            internal bool BuildCache(LayerBase N)
            {
                return N.BuildCache(false);
            }

            /// <summary>
            /// HaveCache and IsCached are separate layer properties; HasCache1/HasCache2 and
            /// IsCached1/IsCached2 read different flags and are not interchangeable.
            /// </summary>
            internal bool HasCache1(LayerBase N)
            {
                return N.HaveCache;
            }

            internal bool HasCache2(LayerBase N)
            {
                return N.HaveCache;
            }

            internal bool IsCached1(LayerBase N)
            {
                return N.IsCached;
            }

            internal bool IsCached2(LayerBase N)
            {
                return N.IsCached;
            }

            internal bool IsNodeVisual21(object N)
            {
                return N.GetType() == typeof(NodeVisual);
            }

            internal NodeVisual AsNodeVisual5(object N)
            {
                return N as NodeVisual;
            }

            internal LayerBase GetLayer3(NodeVisual N)
            {
                return N.Layer;
            }

            /// <summary>
            /// Negation of CanConnect, the complement of CanConnect1 to CanConnect4.
            /// </summary>
            internal bool CannotConnect(LayerBase N)
            {
                return !N.CanConnect;
            }

            /// <summary>
            /// Uses is, so subclasses match and null gives false, as in IsNodeVisual6.
            /// </summary>
            internal bool IsNodeVisual22(object N)
            {
                return N is NodeVisual;
            }

            internal LayerBase GetLayer4(NodeVisual N)
            {
                return N.Layer;
            }

            /// <summary>
            /// BlendMode is returned as its stored int, with no mapping to names.
            /// </summary>
            internal int GetBlendMode1(LayerBase N)
            {
                return N.BlendMode;
            }

            internal bool CanCopy1(LayerBase N)
            {
                return N.CanCopy;
            }

            internal bool CanCopy2(LayerBase N)
            {
                return N.CanCopy;
            }

            internal int GetBlendMode2(LayerBase N)
            {
                return N.BlendMode;
            }

            /// <summary>
            /// Header shows the layer's Name while Tag holds a reference to the layer object
            /// itself, so whatever reads the item's Tag gets the same LayerBase instance.
            /// </summary>
            internal MenuItem CreateMenuItem(LayerBase N)
            {
                return new MenuItem
                {
                    Header = N.Name,
                    Tag = N
                };
            }

            internal bool CanCopy3(LayerBase N)
            {
                return N.CanCopy;
            }

            internal bool CanCopy4(LayerBase N)
            {
                return N.CanCopy;
            }

            /// <summary>
            /// Keeps each connection with its target cast to NodeVisual; Node is null when the
            /// target is not a NodeVisual, but Connection is kept either way.
            /// </summary>
            internal (IConnection Connection, NodeVisual Node) PairWithTarget(IConnection N)
            {
                return (N, N.Target as NodeVisual);
            }

            /// <summary>
            /// Tests the paired node's instance type against ActiveInstance, so a filter on the
            /// pairs can drop connections by target while GetConnection recovers the original
            /// IConnection.
            /// </summary>
            internal bool IsOutsideActiveInstance3((IConnection Connection, NodeVisual Node) N)
            {
                return !(GlobalUI.GetInstanceType(N.Node) == GlobalUI.ActiveInstance);
            }

            internal IConnection GetConnection((IConnection Connection, NodeVisual Node) N)
            {
                return N.Connection;
            }

            /// <summary>
            /// Complement of IsOutput for the same layer.
            /// </summary>
            internal bool IsNotOutputCategory(LayerBase N)
            {
                return !(N.Category == LayerCategory.Output);
            }

            internal bool PortIsCode5(Port N)
            {
                return N.IsCode;
            }

            /// <summary>
            /// The explicit cast to IDiagramItem throws InvalidCastException for a connection that
            /// does not implement that interface.
            /// </summary>
            internal bool IsConnectionSelected(IConnection N)
            {
                return ((IDiagramItem)N).IsSelected;
            }

            internal string GetInternalName(LayerBase N)
            {
                return N.InternalName;
            }

            /// <summary>
            /// A floater always yields false; a non-floater yields true only when MutationCapable
            /// is false, e.g. IsFloater false and MutationCapable false gives true.
            /// </summary>
            internal bool CanMutate(LayerBase N)
            {
                if (!N.IsFloater)
                {
                    return !N.MutationCapable;
                }
                return false;
            }

            /// <summary>
            /// IsPrimitive through IsData each compare Category with one LayerCategory value, so a
            /// layer satisfies at most one of these ten tests, and a category outside them
            /// satisfies none.
            /// </summary>
            internal bool IsPrimitive(LayerBase N)
            {
                return N.Category == LayerCategory.Primitive;
            }

            internal bool IsTerrain(LayerBase N)
            {
                return N.Category == LayerCategory.Terrain;
            }

            internal bool IsModify(LayerBase N)
            {
                return N.Category == LayerCategory.Modify;
            }

            internal bool IsSurface(LayerBase N)
            {
                return N.Category == LayerCategory.Surface;
            }

            internal bool IsSimulate(LayerBase N)
            {
                return N.Category == LayerCategory.Simulate;
            }

            internal bool IsDerive(LayerBase N)
            {
                return N.Category == LayerCategory.Derive;
            }

            internal bool IsColorize(LayerBase N)
            {
                return N.Category == LayerCategory.Colorize;
            }

            internal bool IsOutput(LayerBase N)
            {
                return N.Category == LayerCategory.Output;
            }

            internal bool IsUtility(LayerBase N)
            {
                return N.Category == LayerCategory.Utility;
            }

            internal bool IsData(LayerBase N)
            {
                return N.Category == LayerCategory.Data;
            }
        }
    }
}
