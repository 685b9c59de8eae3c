using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ControlzEx.Theming;
using Gaea.Core;
using Gaea.Engine.Core.Export;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Presets;
using Gaea.UI.Graph.Helpers;
using Gaea.UI.Graph.Internal;
using Gaea.UI.UserControls;
using Microsoft.Win32;
using NLog;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Diagrams.Core;
using Timer = System.Timers.Timer;

namespace Gaea.UI.Graph
{
	/// <summary>
	/// Gaea Base RadDiagram.
	/// </summary>
	[Serializable]
	public partial class GraphBase : RadDiagram
	{
		#region Events

		/// <summary>
		/// Gets fired when a new node gets added
		/// </summary>
		public event EventHandler<NodeAdded> OnNodeAdded;

		/// <summary>
		/// Gets fired when a node gets deleted
		/// </summary>
		public event EventHandler<NodeDeleted> OnNodeDeleted;

		/// <summary>
		/// Gets fired when a node gets updated
		/// </summary>
		public event EventHandler<NodeUpdated> OnNodeUpdated;

		/// <summary>
		/// Expose/Select Node Event Handler
		/// </summary>
		public event EventHandler<ExposeNodeEventArgs> OnExposeEvent;

		/// <summary>
		/// Make depend layers editable event handler.
		/// </summary>
		public event EventHandler<SetEditabledEventArgs> OnDependEditable;

		/// <summary>
		/// Clear Node Select data from Properties
		/// </summary>
		public event EventHandler<NullificationEventArgs> OnResetLayout;

		/// <summary>
		/// closes a document
		/// </summary>
		public event EventHandler OnCloseDocument;
		#endregion Events


		/// <summary>
		/// Edges of the area used to place the port menu.
		/// </summary>
		private Point _right, _left, _top, _bottom;
		private ContextMenu _ctx;
		private RadDiagramConnection _adjCon;
		private NodeVisual _adjNv;
		private OceanLayer _oceanLayer;

		/// <summary>
		/// Overridden Constructor
		/// </summary>
		public GraphBase()
		{
			// Node collections are created before Initialization, which may rely on them.
			InitializeNodesCollections();
			Initialization();

			CanBeDragged = true;
			IsConnectionsHitTestEnabled = true;
			IsSplitToConnectionExtensionEnabled = true;
			AllowRerouting = true;
			WatermarkContent = this.GetTextBlock();
            // Two right-button handlers are attached; the disconnect handler is added first and so
            // runs first.
            MouseRightButtonUp += MouseDisconnectClick;
			MouseRightButtonUp += RadDiagramMouseRightClick;
			MouseLeftButtonUp += RadDiagramMouseLeftUp;
			OnLogicalExport += ExportLayerInformation;
		}

		#region Graph Operations 
		/// <summary>
		/// Create new graph
		/// </summary>
		public void Create()
		{
			ResetGraph();
			RenderGraphFromFile(Resources.StartingProject);
			StartHandler();
		}

		/// <summary>
		/// async void: exceptions thrown after the await are not returned to Open. Open reports
		/// true before loading has finished.
		/// </summary>
		private async void OpenGaea(string filepath)
		{
		    if (!String.IsNullOrEmpty(filepath))
		    {
                try
                {
                var projectData = await GaeaProject.OpenProjectAsync(filepath);
                // The prompt is shown only when the version strings differ, and
                // SagaVersionMismatch asks only for files from an earlier version.
                if (projectData.Graph.SagaVersion != GaeaVersion.GetVersionStringShort())
                {
                    if (SagaVersionMismatch(projectData.Graph.SagaVersion))
					{
                        return;
                    }
                }
                ResetGraph();
                Graph = projectData.Graph;
				ResetGraphName();
                LayoutGraphNodes();
                LoadDockingContext();
                _controller.LockNodes();
                // Data templates are set after the graph assignment, so they are not overwritten
                // by it.
                _graphProperties.DataTemplates = projectData.LoadedDataTemplates;
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
				
		    }
        }

		/// <summary>
		/// Checks if current Graph has changed since last save
		/// </summary>
		/// <returns></returns>
		public bool HasChanged()
		{
			return _hasChanged;
		}

		/// <summary>
		/// Update graph properties.
		/// </summary>
		public void UpdateGraphProperties()
		{
			GraphProperties.LayerData = _iNodeItems.ToList();
		}

		#region Context Menu

        /// <summary>
        /// reset=true clears the menu and detaches it from the adjusted connection and node. Only
        /// the first statement after the else belongs to it, so ContextMenu = _ctx also runs on the
        /// reset path, where _ctx is already null.
        /// </summary>
        private void ResetGraphContextMenu(bool reset = true)
        {
            if (reset)
            {
                _ctx = null;
                ContextMenuSuppressed = true; // Gets lazy popup menu out of the way, this enables the creation of our own topmost contextmenu (the if)
                ContextMenu = _ctx;

                if (_adjCon != null)
                {
                    _adjCon.ContextMenu = null;
                }

                if (_adjNv != null)
                {
                    _adjNv.ContextMenu = null;
                }
            }
            else
                ContextMenuSuppressed = false;
                ContextMenu = _ctx;
        }

        private Timer _cmTimer;

		/// <summary>
		/// A one-millisecond System.Timers timer builds the menu once on a pool thread. StopMenu or
		/// the next StartMenu disposes it.
		/// </summary>
		private void StartMenu()
		{
            StopMenu();

            _cmTimer = new Timer();
			_cmTimer.Elapsed += MakeGraphContextMenu;
			_cmTimer.Interval = 1;
			_cmTimer.AutoReset = false;
			_cmTimer.Enabled = true;
			
		}

        private void StopMenu()
        {
            if (_cmTimer == null) return;
            _cmTimer.Enabled = false;
            _cmTimer.Dispose();
        }
		// Make a new port menu item, selects port if clicked
		private MenuItem MakePortMenuItem(Port p)
		{
			MenuItem mi = new MenuItem() { Header = p.Name };

			mi.Click += (o, args) =>
			{
				// _adjCon is cleared after each pick, so a second click on a stale menu only
				// resets the menu.
				if (_adjCon == null) // saftey
				{
					ResetGraphContextMenu();
					return;
				}

                var portType = ((NodeVisual) _adjCon.Target).GetLayer()?.Ports.O(_adjCon.TargetConnectorPosition)
                    .PortType;

                if (portType == PortType.Output || portType == PortType.Consuming)
                {
                    _adjCon.SourceConnectorPosition = p.Name;
                }
                else
                {
                    _adjCon.TargetConnectorPosition = p.Name;
                }
				
				// Cleared before ResetConnect so a re-entrant click hits the null check above.
				_adjCon = null;
				ResetGraphContextMenu();
				ResetConnect(_adjNv);
			};
			return mi;
		}

		// This makes a new Gaea context menu (majority of the code)
		private void MakeGraphContextMenu(object sender, System.Timers.ElapsedEventArgs e)
		{
			LayerBase layer = null;
			List<Port> ports = null;
			// The timer fires off the UI thread, so all visual work is marshalled to the
			// dispatcher.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
			{
				try
				{
					layer = (_toShape as NodeVisual).GetLayer();

					ContextMenu ctx = new ContextMenu { IsOpen = true };

					ports = GetPorts(layer);

					// Reversing changes only the initial order; OrderBy below sorts by PortType
					// and keeps that order among ports of the same type.
					if ((_fromShape as NodeVisual).GetLayer().Ports.O(_fromPort).PortType == PortType.Output)
					{
						ports.Reverse();
					}

					// For each Port make a port menu item to add as a child of the context menu
					foreach (Port p in ports.OrderBy(pt => pt.PortType))
					{
					    MenuItem portItem = MakePortMenuItem(p);
                        switch (p.PortType)
                        {
                            case PortType.Input:
                            case PortType.Consuming:
                                portItem.Icon = p.N() ? "→" : "";
                                break;
                        }
                        ctx.Items.Add(portItem);
                        // Reassigned for every port so the menu is live from the first item
                        // onward.
                        _ctx = ctx;
                        ContextMenu = _ctx;
					}
				}
				catch (Exception ex)
				{
				    log.Error(ex);
				}
				finally
				{
					// Runs on both success and failure, leaving the menu enabled.
					ResetGraphContextMenu(false);
				}
			}));
		}

		// Checks if the PortType is the same
		public bool IsSameType(Port a, Port b)
		{
			return a.PortType == b.PortType;
		}

		// Checks if the PortDataType is the same
		public bool IsSameDataType(Port a, Port b)
		{
			return a.DataType == b.DataType;
		}

		// Returns a list of all the ports that are possible connections
		private List<Port> GetPorts(LayerBase lb)
		{
			List<Port> ports = lb.Ports.ToList();
			LayerBase fromLayer = (_fromShape as NodeVisual).GetLayer();
			LayerBase toLayer = (_toShape as NodeVisual).GetLayer();
			Port fp = fromLayer.Ports.First(p => p.Name == _fromPort);
			Port tp = toLayer.Ports.First(p => p.Name == _toPort);
			if (!IsSameType(fp, tp))
			{
				LayerBase currLayer;
				Port currPort;
				Port portToRemove;
				if (fp.PortType == PortType.Input)
				{
					currLayer = fromLayer;
					currPort = fp;
					portToRemove = tp;
				}
				else
				{
					currLayer = toLayer;
					currPort = tp;
					portToRemove = fp;
				}
				if (lb.Id != currLayer.Id)
				{
					if (lb.Ports.Any(p => IsSameType(currPort, p)))
					{
						ports = ports.Where(p => IsSameType(currPort, p)).ToList();
					}
					return ports;
				}
				else
				{
					ports = ports.Where(p => p != fp && p != tp).ToList();
				}
				var loc = GetLocationFromType(portToRemove);
				if (ports.Any(p => GetLocationFromType(p) == loc))
				{
					ports = ports.Where(p => GetLocationFromType(p) == loc).ToList();
				}
			}
			return ports;
		}

		#endregion

		/// <summary>
		/// closes the relative document.
		/// </summary>
		public void CloseOthers()
		{
			OnCloseDocument?.Invoke(this, new System.EventArgs());
		}

		// This stops a node from moving its position.
		private new void TryMove(NodeVisual nv, Point point)
		{
			return;
		}

		// Catches a selected node action
		private new void TrySelect()
		{
			int ct = default(int);
			// Count - 1 gives the index of the last item, for example 2 for three selected items.
			int t = SelectedItems.Count - 1; // Count - 1 in order to use as indexer (0th)
			Core.Utility.SafeWaitUntil(() => ct != t || t == 0);
			try
			{
				NodeVisual s = SelectedItems[0] as NodeVisual;
				if (s == null) { return; }
				s.IsEnabled = true;
				s.IsSelected = true;
				s.Focus();
				return;
			}
			catch (Exception)
			{
				// When indexing the first item throws, the last item is used instead; an empty
				// selection throws again here.
				NodeVisual s = SelectedItems[SelectedItems.Count - 1] as NodeVisual;
				if (s == null) { return; }
				s.IsEnabled = true;
				s.IsSelected = true;
				s.Focus();
			}
		}

		/// <summary>
		/// Caches the selection about to happen
		/// </summary>
		/// <param name="nv">The NodeVisual</param>
		public void SetSelectedCache(NodeVisual nv)
		{
			_targetVisual = nv;
		}

		private void UpdateProperties(Task<Images> t)
		{
			_controller?.UpdateImageCaches(t.Result);
		}

		/// <summary>
		/// Move/Add node to middle of current view.
		/// </summary>
		/// <param name="nv">the RadDiagram NodeVisual to move</param>
		internal void MoveNodeToCurrentView(NodeVisual nv)
		{
			// GetCurrentView doesn't center position
			double nvX = nv.Position.X; // orgin top left
			double nvXHalf = nv.DesiredSize.Width / 2;
			double nvxCenter = nvX + nvXHalf;

			double nvY = nv.Position.Y;
			double nvYHalf = nv.DesiredSize.Height / 2;
			double nvyCenter = nvY + nvYHalf;

			double svHalfX = ScrollViewer.ActualWidth / 2;
			double svHalfY = ScrollViewer.ActualHeight / 2;

			// Find our first location to set.
			double posX = ZoomLevel * (-nvxCenter) + svHalfX;
			double posY = ZoomLevel * (-nvyCenter) + svHalfY;

            // don't do updates if it would change the position
            if (nv.Position.X != posX || nv.Position.Y != posY)
            {
                nv.Position = new Point(posX, posY);
                nv.InvalidateArrange();
                nv.BringIntoView();
                _controller.PushNodeBounds(nv);
                nv.IsEnabled = true;
                nv.Focus();
            }
		}

		#region RadDiagram Events

		// Catches a mouse disconnect click.
		private void MouseDisconnectClick(object o, MouseButtonEventArgs __)
		{
			if (IsNodeClick()) { return; }
			RadDiagramConnection rc = ConnectorClicked();
			if (rc == null) { return; }
			LayerBase src = (rc.Source as NodeVisual)?.GetLayer();
			LayerBase tgt = (rc.Target as NodeVisual)?.GetLayer();
			if (src == null) { log.OE("source layer is null ", this); return; }
			if (tgt == null) { log.OE("Target layer is null ", this); return; }
			DisconnectPrompt dp = new DisconnectPrompt(src, tgt, rc.SourceConnectorPosition, rc.TargetConnectorPosition);
			SplashWindow sw = new SplashWindow(dp);
			sw.Show();
		}

        /// <summary>
        /// Handles the logic to AutoConnect disconnected nodes. The logic in this can be improved upon.
        /// </summary>
        /// <param name="nd">Our <see cref="LayerBase" /> node array.</param>
        /// <param name="pd">The port direction (targetPort string).</param>
        /// <param name="layer">Our LayerBase</param>
        public void Autoconnect(LayerBase[] nd, string pd, LayerBase layer)
		{
			Port[] p = layer.Ports.Where(po => po.PortType == PortType.Input).ToArray();

			if (!p.IsNullOrEmpty())
			{
				// Get the port matching direction 
				Port port = p.First(po => po.Name == pd);

				// Get the new layer's source port
				LayerBase lb = nd.FirstOrDefault(n => n.Id == port.SourceLayer);
				if (lb != null)
				{
					var sourcePorts = lb.Ports.Where(po => po.PortType == PortType.Output).ToArray();

					if (!sourcePorts.IsNullOrEmpty())
					{
						var sp = sourcePorts.First(po => po.Name == port.SourcePort);

						// Set our source location(new layer), target location
						_fromShape = GetShape(lb);
						_toShape = GetShape(layer);

						// Source port name, target port name
						_fromPort = sp.Name;
						_toPort = port.Name;

						CreateConnection(false);

						return;
					}
				}
			}
		}

		/// <summary>
		/// Integration with reroute.
		/// </summary>
		/// <param name="layer"></param>
		public void CreateConnectionFromReroute(LayerBase layer)
		{
			Port[] p = (from po in layer.Ports where po.PortType == PortType.Output select po).ToArray();
			// p[0] throws when the layer has no output port.
			var node = (from nv in _graphProperties.LayerData where nv.Id == p[0].SourceLayer select nv).ToArray();
			if (node.Length != 0)
			{
				Autoconnect(node, _toPort, layer);
			}
			else
			{
				RerouteConnect(layer, this, new Point(0, 0));
				_fromPort = "";
				_toPort = "";
			}
			ForceUpdateLayout();
		}

		// Store Event Data for use
		private void RadDiagramConnectionLoaded(object o, ConnectionRoutedEventArgs e)
		{
			// While disconnecting, handlers are only re-attached; the -= first keeps each
			// connection from getting the handler twice.
			if (_disconnect)
			{
				foreach (IConnection connection in Links)
				{
					connection.BecameDisconnected -= ConGotDisconnected;
					connection.BecameDisconnected += ConGotDisconnected;
				}
				return;
			}
			_connection = e.Connection;
			AttachedProperties.SetGraphIndex((RadDiagramConnection)_connection, ComputeConnectionSeed);

			// A link from an ocean node keeps its ocean layer in _oceanLayer, and the next loaded
			// connection is then counted against that ocean layer's ports.
			if ((_connection.Source as NodeVisual).GetLayer().NodeType == NodeClass.Ocean)
			{
				var viewModel = (OceanLayer)((_connection.Source as NodeVisual).GetLayer());
				viewModel.ConnectCount++;
				_oceanLayer = viewModel;
			}
			else if (_oceanLayer != null)
			{
				var viewModel = _oceanLayer;
				if (_connection.TargetConnectorPosition == viewModel.OceanHeightPort)
				{
					if (viewModel.UseOceanHeightPort) viewModel.ConnectCount++;
				}
				else if (_connection.TargetConnectorPosition == viewModel.OceanMaskPort)
				{
					viewModel.ConnectCount++;
				}

				_oceanLayer = null;
			}
			_connection.BecameDisconnected += ConGotDisconnected;
		}

		/// <summary>
		/// Attempting to update Node shape after we change the layout.
		/// </summary>
		/// <param name="rds"></param>
		/// <returns></returns>
		private bool UpdateLayout(RadDiagramShape rds)
		{
			double w = 150;
			double h = 125;
			if ((NodeClass)rds.Content.GetType().GetField("NodeClass").GetValue(rds.Content) == NodeClass.Portal)
			{
				w = 75;
				h = 75;
			}
			lock (_guiLocker)
			{
				_iNodeItems.Add((LayerBase)rds.Content);
			}

			rds.Height = h;
			rds.Width = w;
			return true;
		}

		// Get all the nodes on BringIntoView
		private void ShowOnBiv(object o, ViewChangedEventArgs e)
		{
			// Runs once per request: _showLayoutNodes is cleared at the end.
			if (!_showLayoutNodes)
			{
				return;
			}

			if (Items == null)
			{
				return;
			}

			var sr = e.Bounds;
			var nvs = Items.Where(x => MarshalRadDiagram.Intersect(x, sr) > 0 && !x.IsVisible).ToList();
			List<RadDiagramShape> nds = new List<RadDiagramShape>();
			foreach (NodeVisual node in nvs)
			{
				if (Rect.Intersect(e.Bounds, node.Bounds).IsEmpty) { continue; }
				nds.Add(node);
			}

			me = nds;

			foreach (NodeVisual n in me)
			{
				n.BringIntoView();
			}

			e.Handled = false;
			_showLayoutNodes = false;
		}

		/// <summary>
		/// Creates a new node when we add node to the radiagram.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="diagramItem">The raddiagram item we are creating</param>
		private void ItemsCreated(object? sender, DiagramItemsChangeEventArgs diagramItem)
		{
			if (_disconnect) { return; }

			var sDi = sender as RadDiagram;
			if (sDi == null || sDi != this) { return; }

			switch (diagramItem.Items.Count)
			{
				// An empty change is ignored, as is a single item that is not a shape. Otherwise
				// only the first item is handled.
				case < 1:
					return;
				case 1 when diagramItem.Items[0] is not RadDiagramShape:
					return;
				default:
				{
					_graphSaved = false;

					LayerBase lb = (diagramItem.Items[0] as RadDiagramShape)?.Content as LayerBase; // The layer

					if (lb == null)
					{
						log.Error("Null Layer on Create.");
						return;
					}

					UpdateLayout(diagramItem.Items[0] as RadDiagramShape);
					AttachedProperties.SetGraphIndex(diagramItem.Items[0], lb.Seed);

					// The fullscreen setting is read from the graph properties once and kept
					// afterwards.
					inFullScreen = inFullScreen == null ? _graphProperties.WindowFullscreen : inFullScreen;

					// We will let Properties deal with this when we lock the graph
					if (inFullScreen == true)
					{
						lb.Expose = true;
						_offsets = new Point(0, 0);
					}
					

					// Update Pin if the node is Pinned.
					if (lb.Expose && _activeContext == PinSetting.Pin)
					{
						_pin = lb.Id;
					}
					

					// Fire OnNodeAdded
					if (_loadOk)
					{
						Core.Utility.LogMessage($"Paste | New Node added from a paste action.  Should be red.");
						OnNodeAdded?.Invoke(this, new NodeAdded(lb, lb.Expose, lb.CanBeDeleted, lb.FilePromptDialog));
					}

					break;
				}
			}
		}

		/// <summary>
		/// Only target-side disconnects remove link data. Single throws if no entry or more than
		/// one entry has the connection's index.
		/// </summary>
		private void ConGotDisconnected(object? sender, IConnectionEventArgs e)
		{
			if (sender is not ConnectionBase sC) { return; }

			if (_disconnect) { return; }
			if (e.ConnectionPosition != IConnectionPosition.Target) { return; }

			(e.Settle as NodeVisual).IsSelected = false;
			NodeVisual nv = (sC.Source as NodeVisual);
			NodeVisual nt = (sC.Target as NodeVisual);

			if (nv.GetLayer() == null) { return; }
			if (nt.GetLayer() == null) { return; }


			if (!AttachedProperties.GetIsReroutePoint(nv.Content as ConnectorBase))
			{
				_graphProperties.LinkData.Remove(
					_graphProperties.LinkData.Single(o => o.ConnectionIndex == AttachedProperties.GetGraphIndex(sC)));
			}
		}

		private void NodeContainerConnectionCreating(object? sender, ConnectionEventArgs e)
		{
			if (_disconnect) { return; }
			if (e.Complete) { _graphSaved = false; } // This only fires once on connection
		}

		private void OnClone(object? sender, EventArgs e)
		{
		}

		// The main detector.  Checks for all sorts of things.
		private void ConnectionCreated(object o, ConnectionEventArgs e)
		{
			var ConnectionTarget = e.Connection.Target as NodeVisual;

			if (AttachedProperties.GetIsReroutePoint(e.Connection.Source as ConnectorBase) && ConnectionTarget != null)
			{
				_graphProperties.LinkData.Add(new LinkData(Guid.Empty, ConnectionTarget.NGuid, "Reroute",
														e.Connection.TargetConnectorPosition));
				var tlb = ConnectionTarget.GetLayer();
				if (tlb == null) {   return;    }
				if (tlb.Ports.O(e.Connection.TargetConnectorPosition) == null) { return; }
				GraphHelper.ConvertConStyle(tlb, tlb.Ports.O(e.Connection.TargetConnectorPosition).Name, ((ConnectorBase)e.Connection).Style);
			}

			// A clone or a dangling end resets _cloned and adds no link data. A reroute link is
			// recorded above before this check.
			if (_cloned || e.Connection.Source == null || e.Connection.Target == null)
			{
				_cloned = false;
				return;
			}

			// We don't want connections to ourslef.
			if (e.Connection.Source == e.Connection.Target)
			{
				Core.Utility.Debug("this.removelink(e.Connection)");
				RemoveLink(e.Connection);
				return;
			}


			// We don't want two connections on the same port
            if (e.Connection.Target != null)
            {
                var newcon = e.Connection;
                // A second link into the same target port is removed, so each input port keeps at
                // most one connection.
                if (Links.Any(c => c.Target == newcon.Target && c.TargetConnectorPosition == newcon.TargetConnectorPosition && !object.Equals(c,newcon)))
                {
                    Core.Utility.Debug("this.removelink(e.Connection1)");
                    RemoveLink(newcon);
                    return;
                }
            }



			// -1 marks a connection without an index; one is assigned here before any link data is
			// keyed on it.
			if (AttachedProperties.GetGraphIndex((RadDiagramConnection)e.Connection) == -1)
			{
				AttachedProperties.SetGraphIndex(e.Connection, ComputeConnectionSeed);
				if (_bivin.IsTrue())
				{
					OnLinkAdded?.Invoke(this, new LinkAdded(e.Connection));
				}
			}
			_graphSaved = false;

			// Possibly Check for published nodes.
			NodeVisual nv = (NodeVisual)e.Connection.Source;
			LayerBase lb = nv.GetLayer();
			// First throws if the source position names no port. Names of one character or fewer
			// skip the publishing path.
			if (lb?.Ports != null && lb.Ports.Count != 0 && lb.Ports.First(l => l.Name == e.Connection.SourceConnectorPosition).IsPublishing &&
				lb.Name.Length > 1)
			{
				if (!_graphProperties.LinkData.Any(
					o => o.ConnectionIndex == AttachedProperties.GetGraphIndex(e.Connection as RadDiagramConnection)))
				{
					// Published links store the node name with whitespace removed plus the port
					// name as the source name; the node name itself is then stripped of
					// whitespace.
					_graphProperties.LinkData.Add(new LinkData(nv.NGuid, ConnectionTarget.NGuid,
														   string.Concat(
															   lb.Name.Where(x => !char.IsWhiteSpace(x))
																 .ToList()) +
														   e.Connection.SourceConnectorPosition,
														   e.Connection.TargetConnectorPosition,
														   AttachedProperties.GetGraphIndex(
															   (RadDiagramConnection)e.Connection)));
				}
				lb.Name = lb.Name.Where(x => !char.IsWhiteSpace(x)).Aggregate("", (current, item) => current + item);
			}
			else
			{
				var tgtLayer = ConnectionTarget.GetLayer();
				if (!_graphProperties.LinkData.Any(
					o => o.ConnectionIndex == AttachedProperties.GetGraphIndex(e.Connection as RadDiagramConnection)))
				{
					_graphProperties.LinkData.Add(new LinkData(nv.NGuid, ConnectionTarget.NGuid,
															e.Connection.SourceConnectorPosition,
															e.Connection.TargetConnectorPosition,
															AttachedProperties.GetGraphIndex(
																(RadDiagramConnection)e.Connection)));

					if (tgtLayer.Ports.O(e.Connection.TargetConnectorPosition) == null) { return; }
					GraphHelper.ConvertConStyle(tgtLayer, tgtLayer.Ports.O(e.Connection.TargetConnectorPosition).Name, ((ConnectorBase)e.Connection).Style);
				}
			}
		}

		/// <summary>
		/// Enables the adjustment of available ports when left clicking when context menu is already open.
		/// </summary>
		/// <param name="o"></param>
		/// <param name="e"></param>
		protected void RadDiagramMouseLeftUp(object? o, MouseButtonEventArgs e)
		{
			if (_ctx is not { IsOpen: true }) return;

			var obj = o as FrameworkElement;

			void RemoveContextMenu()
			{
				this.ResetGraphContextMenu(false);
				// The adjustment state is cleared only when the click came from a NodeVisual.
				if (!(obj is not NodeVisual)) return;
				_adjCon = null;
				_adjNv = null;
				AttachedProperties.SetIsReroutePoint(obj.DataContext as RadDiagramShape, false);
			}

			switch (obj)
			{
				case null:
					return;
				case MenuItem {IsHighlighted: true}:
					return;
				case RadDiagram when e.Source is not NodeVisual:
					RemoveContextMenu();
					return;
				case NodeVisual nv:
				{
					if (nv != _adjNv && AttachedProperties.GetIsReroutePoint(nv.Content as ConnectorBase))
					{
						AttachedProperties.SetIsReroutePoint(nv.Content as ConnectorBase, false);
					}

					_adjNv = nv;
					_adjCon = null;
					Point nodePoint = e.GetPosition(nv);
					if (!ValidateMenuNodePosition(nodePoint, nv.DesiredSize))
					{
						RemoveContextMenu();
						return;
					}

					StartMenu();
					break;
				}
				default:
				{
					if (obj.GetType() != typeof(RadDiagramConnection))
					{
						RemoveContextMenu();
						return;
					}

					_adjCon = obj as RadDiagramConnection;

					Point connectPoint = e.GetPosition(this);
					if (!ValidateMenuConnectPosition(connectPoint, (obj as RadDiagramConnection)?.DesiredSize))
					{
						RemoveContextMenu();
						return;
					}

					StartMenu();
					break;
				}
			}
		}

		/// <summary>
		/// Validates the mouse position during this.RadDiagramMouseLeftUp for Nodes.
		/// </summary>
		/// <param name="nodePoint"></param>
		/// <param name="s">The DesiredSize of the Node we are checking. This is mostly just to check Height.</param>
		/// <returns>True if the nodePoint provided to is within the Radius we created, it will also caclulate the best orientation for the menu.</returns>
		/// <remarks>Short Circuits</remarks>
		protected bool ValidateMenuNodePosition(Point nodePoint, Size s)
		{
			// This is the Radius of our circle.
			var nRadius = (s.Height / 2) + 45;

			// This is our Node's X position.

			var nX = (s.Width / 2);

			if (IsWithinRadius(nodePoint, new Point(nX, s.Height / 2), nRadius)) return MakePoint(nodePoint);

			return false;
		}

		/// <summary>
		/// Validates the mouse position during this.RadDiagramMouseLeftUp for Connectors.
		/// </summary>
		/// <param name="connectPoint"></param>
		/// <param name="s">The DesiredSize of the Connector we are checking. This is mostly just to check Height.</param>
		/// <returns>True if the nodePoint provided to is within the Radius we created, it will also caclulate the best orientation for the menu.</returns>
		/// <remarks>Short Circuits</remarks>
		protected bool ValidateMenuConnectPosition(Point connectPoint, Size? s)
		{
			// This is the radius of our circle
			// the bigger the number the easier it is to click within the Radius and get the Menu next to a link.
			var cRadius = (s.Value.Height / 2) + 45;

			double cY = s.Value.Height / 2;

			if (IsWithinRadius(connectPoint, new Point(20, cY), cRadius)) return MakePoint(connectPoint);

			return false;
		}

		/// <summary>
		/// Returns false when no menu exists yet, so the first click on a node or link never
		/// validates.
		/// </summary>
		private bool MakePoint(Point point)
		{
			if (_ctx == null) return false;
			_ctx.VerticalOffset = point.Y;
			_cLeft = point.X;
			_ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
			return true;
		}

		private bool IsNodeClick()
		{
			// While disconnecting this is always false.
			return SelectedItems.Any() && !_disconnect;
		}

		private RadDiagramConnection ConnectorClicked()
		{
			var rds = (_connection as RadDiagramConnection)?.Content;
			if (rds == null) { return null; }
			if (rds.GetType() != typeof(ConnectorBase))
			{
				if (rds is ContentControl cc)
				{
					cc.Background = new SolidColorBrush(Color.FromArgb(255, 161, 41, 41));
					cc.FontSize = 11;
				}
				((RadDiagramConnection)_connection).FontSize = 11;
				UpdateLayout();
			}

			return _connection as RadDiagramConnection;
		}

		#endregion

		#endregion

		#region Logical Export

		/// <summary>
		/// Main entrance point for outputting logical data for this graph.
		/// </summary>
		private void ExportLayerInformation(object? sender, RoutedEventArgs? e)
		{
			// The output folder is passed in as the event's OriginalSource string.
			var currentData = (string)e.OriginalSource;

			// Create a directory for this graph's information.
			// Image dump.
			var path = currentData + @"\" + _controller.SafeName;
			var currentOutput = path + @"\" + "Debug" + ".txt";

			DirectoryInfo di = Directory.CreateDirectory(path);

			// Debug.txt is emptied first, then every node appends one line.
			File.WriteAllText(currentOutput, "");

			ExportImageInformation(path);

            // An elevation range of zero or less is replaced by 4096.
            var elevationRange = GraphProperties.Extents.ElevationRange > 0 ? GraphProperties.Extents.ElevationRange : 4096;
			Scene scene = new Scene(GraphProperties.Extents.HorizontalScale, elevationRange);

			foreach (var item in Items)
			{
				NodeVisual nv = item as NodeVisual;
				if (nv?.IsVisible != true || nv.GetLayer() == null)
				{
					continue;
				}

				// Used for debugging
				var nodeInformation = $"{nv.GetLayer().Name} : {nv.GetLayer().NodeType}:Ports[{nv.GetLayer().Ports?.Count}]";

				File.AppendAllText(currentOutput, $"{nodeInformation}{nv.GetLayer().GetPortInformation()}{Environment.NewLine}");

				if (nv.GetLayer().Ports == null) { File.AppendAllText(currentOutput, $"Empty Port List"); }

				nv.GetLayer().ExportDebug(path);
				

				// Check if our node is exposed
				if (!nv.GetLayer().Expose)
				{
					continue;
				}

				// This scene (instance of class) is used for most of the major Exports, such as Heightmap.
                scene.SceneId = nv.GetLayer().Id;

				scene.Write(GraphHelper.GetNodeResult(nv, _terrainBuffer), path);

				// Settings are reset after each exposed node's write, so the next node does not
				// inherit them.
				scene.Settings.Reset();

				GraphHelper.DoPartingExports(ResizeableTextConverter.GetString(nv), scene, path);

				GraphHelper.ExportImagesToPopup(GraphHelper.GetReportCaptureData(nv), path);
			}
		}

		private void ExportImageInformation(string path)
		{
			foreach (var item in BranchData)
			{
				var currentOutput = $@"{path}\{item.Key}.txt";

				File.WriteAllText(currentOutput, "");

				foreach (var image in item.Value)
				{
					// Images whose ReportCapture is "-1" are listed in the text file but not
					// exported.
					if (image.ReportCapture != "-1")
					{
						GraphHelper.ExportImagesToPopup(image, path);
					}

					File.AppendAllText(currentOutput, $"{image.GetInformation()}{Environment.NewLine}");
				}
			}
		}

		#endregion
	}
}
