/*
 * Turns a Telerik RadDiagram into the node-graph editor: the constructor wires context menus,
 * mouse, drag-and-drop, zoom and shape serialization handlers, and the rest handles drawing a
 * connection between node ports. When a drag starts, the origin shape and port go into the shared
 * fields _fromShape and _fromPort. When the drag ends, the target is found either as the port
 * under the pointer or by splicing into an existing connection found by hit test, and then
 * CreateConnection runs. CreateConnection reads those fields, validates and styles the new
 * connection, and clears them in its finally block. With experimental features on, an
 * accent-coloured copy of the dragged connection is shown and later removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using Gaea.UI.Graph.Internal;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Core.Resources;
using Gaea.Core.World;
using MenuItem = System.Windows.Controls.MenuItem;
using Separator = System.Windows.Controls.Separator;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace Gaea.UI.Graph
{
	[Serializable]
	public partial class GraphBase : RadDiagram
	{
		/// <summary>
		/// Set on drag start, cleared when the drag ends; tells the two manipulation handlers that
		/// a port-to-port drag is in progress.
		/// </summary>
		private bool isConnectionDragged;
		internal MenuItem mnuDelete;
		internal MenuItem mnuPortal;
		internal MenuItem mnuPortalConnections;
		private MenuItem mnuSuggestions;
		private NodeVisual current;
		private MenuItem mnuRename;
		private MenuItem mnuBypass;
		private MenuItem mnuPin;
		private MenuItem mnuSave;
		private MenuItem mnuNote;
		private MenuItem mnuFave;
		private MenuItem mnuPinColor;
		private MenuItem mnuCollapse;
		private MenuItem mnuDuplicate;
		private MenuItem mnuRefresh;
		private MenuItem mnuBake;
		private MenuItem mnuReplaceNode;
		public LayerBase currentLayer;
		private MenuItem mnuPreset;
		private MenuItem mnuInterject;
		private MenuItem mnuCopySettings;
		private MenuItem mnuPasteSettings;
		private MenuItem mnuGetName;
		private MenuItem mnuDisplayD;
		private MenuItem mnuDisplayT;
		private MenuItem mnuDisplayM;
		private MenuItem mnuDisplay;
		private Separator sepDisplay;
		private Separator sepSave;
		private Separator sepDelete;
		private Separator sepCopyNodeSettings;
		private MenuItem mnuPortalConnectTo;
		private MenuItem mnuDisconnectPortal;
		private bool interjectNode;
		private bool isSearchDialogOpen;
		internal Point searchPopupPos;
		private int _cycles;
		private int _index;
		private SolidColorBrush clrColor;
		private SolidColorBrush clrEroder;
		private SolidColorBrush clrFilter;
		private SolidColorBrush clrUtility;
		private SolidColorBrush clrLogic;
		private SolidColorBrush clrSnow;
		private SolidColorBrush clrWater;
		private SolidColorBrush clrOutput;
		private SolidColorBrush clrPrimitive;
		private SolidColorBrush clrDark;
		private SolidColorBrush clrSelector;
		private bool ConnectSearchedItem;
		private object CurrentObject;
		internal HitTestService ht;
		internal bool isManipulating;
		private NodeVisual nvDisconnect;
		/// <summary>
		/// Origin and target of the connection being built; filled by the manipulation handlers and
		/// read and released by CreateConnection.
		/// </summary>
		internal IShape _fromShape;
		internal Point _mousePos;
		internal Point _mousePos2;
		internal IShape _toShape;
		/// <summary>
		/// When click-click connecting is active, both manipulation handlers mark the event handled
		/// and do nothing else, so the two modes never overlap.
		/// </summary>
		internal bool _isClickClick;
		internal bool _isDragDrag;
		private bool skipInvalidation;
		private (List<LayerBase>, GraphData, List<IResource>) clipboard;
		/// <summary>
		/// The temporary highlighted copy of a dragged connection; each AddDraggingConnection call
		/// replaces it, and RemoveDraggedConnection takes it out of Items.
		/// </summary>
		private IConnection eCon = new QConnection();
		internal ContextMenu _ctx = new ContextMenu();
		internal ContextMenu _ctxCreate = new ContextMenu();
		internal ContextMenu ctxPreset = new ContextMenu();
		internal ContextMenu ctxProperties = new ContextMenu();
		internal MenuItem mnuR1 = new MenuItem();
		internal MenuItem mnuR2 = new MenuItem();
		internal MenuItem mnuR3 = new MenuItem();
		internal MenuItem mnuR4 = new MenuItem();
		internal MenuItem mnuR5 = new MenuItem();
		internal MenuItem mnuR6 = new MenuItem();
		internal MenuItem mnuR7 = new MenuItem();
		internal MenuItem mnuR8 = new MenuItem();
		private MenuItem mnuFavorites = new MenuItem { Header = "Favorites" };
		private MenuItem mnuMaker = new MenuItem { Header = "Primitives" };
		private MenuItem mnuMaker2 = new MenuItem { Header = "Geo Primitives" };
		private MenuItem mnuFilters = new MenuItem { Header = "Filters" };
		private MenuItem mnuFilters2 = new MenuItem { Header = "Profile" };
		private MenuItem mnuAdjustors = new MenuItem { Header = "Adjustments" };
		private MenuItem mnuAdjustors2 = new MenuItem { Header = "Warps" };
		private MenuItem mnuErosion = new MenuItem { Header = "Erosion" };
		private MenuItem mnuLookDev = new MenuItem { Header = "LookDev" };
		private MenuItem mnuSnow = new MenuItem { Header = "Snow" };
		private MenuItem mnuWater = new MenuItem { Header = "Water" };
		private MenuItem mnuDataMap = new MenuItem { Header = "Data" };
		private MenuItem mnuSelectors = new MenuItem { Header = "Selectors" };
		private MenuItem mnuColors = new MenuItem { Header = "Color" };
		private MenuItem mnuRender = new MenuItem { Header = "Render" };
		private MenuItem mnuOutput = new MenuItem { Header = "Output" };
		private MenuItem mnuLogic = new MenuItem { Header = "Utilities" };
		private Separator sepCreate = new Separator();
		private List<IShape> _remaining = new List<IShape>();
		internal List<string> Build = new List<string>();
		internal Dictionary<string, IEnumerable<string>> Indict = new Dictionary<string, IEnumerable<string>>();
		public List<NodeVisual> Lineage = new List<NodeVisual>();
		internal Cursor DragCursor = new Cursor(Paths.CommonData + "Resources\\Cursors\\Drag.cur");
		internal Cursor DragOverNodeCursor = new Cursor(Paths.CommonData + "Resources\\Cursors\\DragOverNode.cur");
		internal Cursor DragOverConnectionCursor = new Cursor(Paths.CommonData + "Resources\\Cursors\\DragOverConnection.cur");
		internal int NodeDistance = 150;
		internal Separator sep = new Separator();
		/// <summary>
		/// Port names are looked up with Ports.ByName on each end's layer; an empty or stale name
		/// makes CreateConnection return without connecting.
		/// </summary>
		internal string _fromPort = "";
		internal string _toPort = "";
		/// <summary>
		/// Non-blank text here becomes the new connection's Content.
		/// </summary>
		internal string _conNote = "";

		public GraphBase()
		{
			this.RequestContextMenu += GraphUI_RequestContextMenu;
			this.RequestAutoContextMenu += GraphUI_RequestAutoContextMenu;
			// The context menus are generated here, before ResetGraphContextMenu runs on them.
			GenerateContextMenus();
			ResetGraphContextMenu(false);
			this.Loaded += GraphBase_Loaded;
			this.ContextMenuOpening += GraphBase_ContextMenuOpening;
			base.SelectionChanged += Graph_SelectionChanged;
			base.ConnectionManipulationCompleted += GraphBase_ConnectionManipulationCompleted;
			base.ConnectionManipulationStarted += GraphBase_ConnectionManipulationStarted;
			this.MouseMove += GraphBase_MouseMove;
			this.MouseRightButtonUp += GraphBase_MouseRightButtonUp;
			this.MouseRightButtonDown += GraphBase_MouseRightButtonDown;
			this.MouseLeftButtonUp += GraphBase_MouseLeftButtonUp;
			this.PreviewMouseLeftButtonUp += GraphBase_PreviewMouseLeftButtonUp;
			base.ZoomChanged += GraphBase_ZoomChanged;
			base.AllowDrop = true;
			Telerik.Windows.DragDrop.DragDropManager.DefaultDragDropEffects = DragDropEffects.Copy;
			this.DragEnter += GraphBase_DragEnter;
			this.GiveFeedback += GraphBase_GiveFeedback;
			this.Drop += GraphBase_Drop;
			base.Drag += GraphBase_Drag;
			this.PreviewDrop += GraphBase_PreviewDrop;
			this.KeyUp += GraphBase_KeyUp;
			base.PreviewDrag += GraphBase_PreviewDrag;
			base.ShapeSerialized += GraphBase_ShapeSerialized;
			base.ShapeDeserialized += GraphBase_ShapeDeserialized;
			// Maps Escape to ApplicationCommands.NotACommand for every GraphBase instance, so the
			// gesture resolves to a command that performs no action.
			CommandManager.RegisterClassInputBinding(typeof(GraphBase), new InputBinding(ApplicationCommands.NotACommand, new KeyGesture(Key.Escape)));
		}

		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		private void GraphBase_ConnectionManipulationStarted(object sender, ManipulationRoutedEventArgs e)
		{
			try
			{
				// In click-click mode the drag is swallowed so that mode keeps sole control of the
				// pending connection.
				if (_isClickClick)
				{
					e.Handled = true;
					return;
				}

				try
				{
					_isDragDrag = true;
					isManipulating = true;
					// Dragging the end of a single selected connection is a reshape, not a new
					// link, so it is ignored.
					if (this.SelectedItems.Count() == 1)
					{
						if (this.SelectedItem?.GetType() == typeof(RadDiagramConnection))
						{
							isManipulating = false;
							e.Handled = true;
							return;
						}
					}

					if (e.Shape == null)
					{
						isManipulating = false;
						e.Handled = true;

						return;
					}

					// Connections may only start from NodeVisual shapes; any other shape has the
					// connection removed straight away.
					if (e.Shape.GetType() != typeof(NodeVisual))
					{
						RemoveConnection(e.Connection, false);
						isManipulating = false;
						e.Handled = true;

						return;
					}

					// Records the origin and clears any earlier target, so the completion handler
					// starts with no destination chosen.
					_fromPort = e.Connector.Name;
					_fromShape = e.Shape;
					_toPort = "";
					_toShape = null;
				}
				catch (Exception ex)
				{
					// On failure the drag flags are reset so later mouse events are not treated as
					// part of a broken drag.
					log.Error(ex);

					isManipulating = false;
					_isDragDrag = false;
					e.Handled = true;
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		private void GraphBase_ConnectionManipulationCompleted(object sender, ManipulationRoutedEventArgs e)
		{
			try
			{
				// The highlight copy is added before the flags are reset; CreateConnection and its
				// early exits remove it again.
				if (Constants.AllowExperimentalFeatures)
				{
					AddDraggingConnection(e);
				}

				isManipulating = false;
				Mouse.OverrideCursor = null;

				if (_isClickClick)
				{
					e.Handled = true;
					return;
				}

				_isDragDrag = false;

				if (this.SelectedItems.Count() == 1)
				{
					if (this.SelectedItem?.GetType() == typeof(RadDiagramConnection))
					{
						e.Handled = true;
						return;
					}
				}

				var ep = e.ManipulationPoint;
				var set = false;

				if (e.Shape != null)
				{
					// A named connector counts as a hit at once. "Auto" counts only if the drop
					// point lies strictly inside the shape's bounds: with a shape at (100,100),
					// 150 wide and 80 high, the point (180,130) qualifies but (260,130) does not.
					if (e.Connector.Name != "Auto")
					{
						set = true;
					}
					else if (ep.Position.X > e.Shape.Position.X && ep.Position.X < e.Shape.Position.X + e.Shape.Bounds.Width && ep.Position.Y > e.Shape.Position.Y && ep.Position.Y < e.Shape.Position.Y + e.Shape.Bounds.Height)
					{
						set = true;
					}
				}

				if (e.Shape != null && set)
				{
					_toShape = e.Shape;
					_toPort = e.Connector.Name;

					// A target node on another graph index is dropped, so CreateConnection finds
					// no target layer and returns at its null check.
					if (AttachedProperties.GetGraphIndex(_toShape as NodeVisual) != GlobalUI.ActiveIndex)
					{
						_toShape = null;
						_toPort = null;
					}
				}
				else
				{
					_mousePos = this.GetTransformedPoint(Mouse.GetPosition(this));
					// Probes a 20×20 square centred on the pointer (±10 units) for an existing
					// connection to splice into.
					var shapes = ht?.GetConnectionsUnderRect(new Rect(_mousePos.X - 10, _mousePos.Y - 10, 20, 20));

					// Splicing is skipped when the connection found already starts at the dragged
					// node.
					if (shapes.Any() && shapes.First().Source != _fromShape)
					{
						var connection = shapes.First() as RadDiagramConnection;
						var fromPort = _fromPort;
						_fromPort = connection.SourceConnectorPosition;
						_toPort = connection.TargetConnectorPosition;
						IShape shape = _fromShape;
						// The origin is assumed to be a NodeVisual; an origin of NodeClass.Unknown
						// cancels the splice.
						var layer = ((NodeVisual)shape).GetLayer();
						if (layer.NodeType == NodeClass.Unknown)
						{
							e.Handled = true;

							if (Constants.AllowExperimentalFeatures)
							{
								RemoveDraggedConnection();
							}

							return;
						}

						Port sourcePort = null;
						Port port = null;
						// p2 is the port the drag began from. If it is an output, the dragged node
						// feeds the existing connection's target; otherwise the existing
						// connection's source feeds the dragged node.
						var p2 = layer.Ports.ByName(fromPort);

						if (p2.PortType == PortType.Output)
						{
							sourcePort = layer.Ports.ByName(fromPort);
							port = ((NodeVisual)connection.Target).GetLayer().Ports.ByName(_toPort);
						}
						else
						{
							sourcePort = ((NodeVisual)connection.Source).GetLayer().Ports.ByName(_fromPort);
							port = p2;
						}

						// When both ports already have a source layer (non-empty Guid), the splice
						// is refused.
						if (sourcePort.SourceLayer != Guid.Empty && port.SourceLayer != Guid.Empty)
						{
							e.Handled = true;
							return;
						}

						if (p2.PortType == PortType.Output)
						{
							_fromShape = shape;
							_toShape = connection.Target;
							_fromPort = p2.Name;
							_toPort = port.Name;
						}
						else
						{
							_fromShape = connection.Source;
							_toShape = shape;
							_fromPort = sourcePort.Name;
							_toPort = p2.Name;
						}
					}
					else
					{
						// With no usable connection under the pointer, orphans and the dropped
						// connection are removed. Control still reaches CreateConnection below,
						// which ends no later than its null-target check.
						e.Handled = true;

						RemoveOrphanConnections();

						RemoveConnection(e.Connection, false);
					}
				}

				e.Handled = true;
				// Called as a user-initiated change with an undo entry and without selecting the
				// result.
				CreateConnection(false, true, true);
				RemoveOrphanConnections();
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		private void AddDraggingConnection(ManipulationRoutedEventArgs e)
		{
			try
			{
				eCon = new QConnection();

				try
				{
					eCon.Source = e.Connection.Source;
					eCon.Target = e.Connection.Target;
					eCon.BezierTension = e.Connection.BezierTension;
					eCon.SourceConnectorPosition = e.Connection.SourceConnectorPosition;
					eCon.TargetConnectorPosition = e.Connection.TargetConnectorPosition;
					eCon.StartPoint = e.Connection.StartPoint;
					eCon.EndPoint = e.Connection.EndPoint;

					var x = eCon as RadDiagramConnection;
					x.Stroke = (SolidColorBrush)this.FindResource("Accent");

					if (x.Stroke.CanFreeze) x.Stroke.Freeze();

					AddShape(eCon);
				}
				catch (Exception ex)
				{
					log.Error(ex);
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		internal void RemoveDraggedConnection()
		{
			try
			{
				// Looks for the exact eCon instance in Items and removes it by reference.
				if (eCon != null)
				{
					object target = null;

					foreach (var item in this.Items)
					{
						if (item == eCon)
						{
							target = item;
						}
					}

					this.Items.Remove(target);
				}
			}
			catch (Exception ex)
			{
				log.Error(() => ex.ToString());
			}
		}

		// #6364: The connections need to persist through the serializer using index based attached properties.
		// This can also aid in spawning portal based connections without touching distant guids.
		protected internal void CreateConnection(bool select = false, bool undo = false, bool wasUserInitiated = false, int graphIndex = -1, bool makePortalConnection = false, bool skipBubble = false, bool skipConnectedness = false, bool skipValidation = false)
		{
			// With skipValidation set, this method skips CheckConnectionValidity,
			// ConnectionSelfCheck, RemoveExistingConnections, the Walk check and MakeConnection2D,
			// and trusts the stored shapes and ports. When CheckConnectionValidity returns true,
			// nothing is created.
			if (!skipValidation)
			{
				if(CheckConnectionValidity()) { return; }
			}

			var fromLayer = ((NodeVisual)_fromShape)?.GetLayer();
			var toLayer = ((NodeVisual)_toShape)?.GetLayer();
			var fromPort = fromLayer?.Ports.ByName(_fromPort);
			var toPort = toLayer?.Ports.ByName(_toPort);

			// Any missing shape, layer or port ends the call here. This return comes before the
			// try, so the stored references are not released by the finally.
			if (fromPort == null || toPort == null || fromLayer == null || toLayer == null) return;

			if(!skipValidation)
			{
				// When ConnectionSelfCheck returns true, the attempt is discarded and the stored
				// references are cleared.
				if (ConnectionSelfCheck(fromPort, toPort))
				{
					if(Constants.AllowExperimentalFeatures)
					{
						RemoveDraggedConnection();
					}

					ReleaseConnectionReferences();
					return;
				}
			}

			// Two output ports are not linked; CombineOutPorts is called instead.
			if(fromPort.PortType == PortType.Output && toPort.PortType == PortType.Output)
			{
				if(Constants.AllowExperimentalFeatures)
				{
					RemoveDraggedConnection();
				}

				CombineOutPorts();

				ReleaseConnectionReferences();
				return;
			}

			try
			{
				if (undo)
				{
					// The undo entry is recorded before any change, naming both layers, e.g.
					// "Mountain and Erosion connected".
					OnRequestUndoEntry(fromLayer.DisplayName + " and " + toLayer.DisplayName + " connected");
				}
				
				var isIndirect = false;
				// GetNewConnection also returns, in fromLayer2 and fromPort2, the layer and port
				// whose link is undone on failure and reported upward. It sets isIndirect when the
				// roles of the two ports are swapped.
				var newConnection = GetNewConnection(fromPort, toPort, fromLayer, toLayer, out var fromLayer2, out var fromPort2, ref isIndirect);
				
				if(!skipValidation)
				{
					// Any earlier connection that clashes with the new one is removed first, so a
					// port keeps one incoming link.
					RemoveExistingConnections(newConnection);
				}

				// A graphIndex of -1 means the currently active graph.
				AttachedProperties.SetGraphIndex(newConnection, (graphIndex == -1) ? GlobalUI.ActiveIndex : graphIndex);
				SetConnectionStyle(newConnection as RadDiagramConnection, isIndirect, toPort);
				SetAsMaskConnection(newConnection as RadDiagramConnection);

				var chkFail = false;

				if (!skipValidation)
				{
					// The connection fails only when Walk returns false and IsColorConflict also
					// returns false.
					chkFail = !Walk() && !IsColorConflict(toPort, fromPort);
				}

				if(chkFail)
				{
					RemoveConnection(newConnection, false);

					// On failure the back-reference on fromPort2 is cleared, so the port data does
					// not keep a link the diagram no longer shows.
					fromPort2.SourceLayer = Guid.Empty;
					fromPort2.SourcePort = null;
					ReleaseConnectionReferences();
					OnConnectionFailed();
				}
				else
				{
					newConnection.IsSelected = select;
					
					if (!skipValidation)
					{
						MakeConnection2D(isIndirect, toLayer, fromLayer, toPort, fromPort);
					}

					// A port Order from 4 to 98 on either end gives a thin dotted line; orders 3
					// and 99 keep the normal stroke.
					if((fromPort.Order > 3  && fromPort.Order  < 99) || (toPort.Order > 3 && toPort.Order < 99))
					{
						newConnection.StrokeThickness = 1f;
						newConnection.StrokeDashArray = new DoubleCollection(new double[] { 1, 2 });
					}

					if (!string.IsNullOrEmpty(_conNote.Trim()))
					{
						newConnection.Content = _conNote;
					}

					// Under isIndirect, fromPort is the receiving side and toPort the publisher;
					// otherwise the roles are the other way round.
					if (isIndirect)
					{
						// A portal link is kept only as the receiving port's PortalState.Input,
						// and the drawn connection is removed.
						if (makePortalConnection && toPort.IsPublishing)
						{
							fromPort.PortalState = PortalState.Input;
							fromPort.UpdateConnectedness();
							RemoveConnection(newConnection, false);
						}
						else
						{
							fromPort.PortalState = PortalState.None;
						}
					}
					else
					{
						if (makePortalConnection && fromPort.IsPublishing)
						{
							toPort.PortalState = PortalState.Input;
							toPort.UpdateConnectedness();
							RemoveConnection(newConnection, false);
						}
						else
						{
							toPort.PortalState = PortalState.None;
						}
					}

					// Only user-initiated connections call GC on both layers.
					if (wasUserInitiated)
					{
						fromLayer.GC();
						toLayer.GC();
					}

					// User-initiated changes notify through OnNodeConnected; other changes run
					// SetConnectedness unless skipConnectedness is set. When it is set,
					// connections whose graphIndex differs from GlobalUI.ActiveIndex are hidden
					// and cannot be hit.
					if (!skipBubble)
					{
						if (wasUserInitiated)
						{
							OnNodeConnected(fromLayer2, true, skipInvalidation);
						}
						else if(!skipConnectedness)
						{
							SetConnectedness();
						}
						else
						{
							if (graphIndex != GlobalUI.ActiveIndex)
							{
								newConnection.Visibility = Visibility.Hidden;
								newConnection.IsHitTestVisible = false;
							}
						}
					}

					if (wasUserInitiated)
					{
						// Telemetry records only connections the user made.
						Telemetry.RecordConnection(fromLayer.Name, toLayer.Name, fromPort.Name);
					}
				}

				if (Constants.AllowExperimentalFeatures)
				{
					RemoveDraggedConnection();
				}
			}
			catch(Exception ex)
			{
				log.Error(ex);
			}
			finally
			{
				// Runs on success, on failure and after an exception, so the next connection never
				// reuses this call's shapes or port names.
				ReleaseConnectionReferences();
			}
		}
	}
}
