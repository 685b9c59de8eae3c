/*
 * Moves and scales the graph view and turns search results into graph edits. ZoomExtents and
 * ZoomSelection build a rectangle from element canvas positions and pass it to FitRect, which
 * picks a uniform scale and a center. The panning methods set ViewportLocation and then apply the
 * transform, either directly or through animations. Items picked in the search control arrive at
 * SearchX_ItemSelected, which routes a single item by search mode and several items by interject
 * state, and then creates, connects, interjects or replaces nodes. The shared flags ConnectNodes,
 * IsInterjectMode and IsReplaceMode, together with FromNode and FromPort, decide the path, and the
 * edit methods reset these flags when they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Toolbars;
using DalsaTec.Gaea.Controls;
using Action = DalsaTec.Gaea.Controls.Interactions.Action;
using Node = DalsaTec.Gaea.Engine.Fx.Node;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Color = System.Windows.Media.Color;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;

namespace DalsaTec.Gaea
{
	public sealed partial class GraphControl : Control
	{
		#region Public Methods

		/// <summary>
		/// A null area does nothing. The area is inflated by FitToScreenExtentMargin on every side,
		/// and the smaller of the two axis scales is used so the whole rectangle fits. For example,
		/// a 1000x500 viewport and a 2000x500 rectangle give scales of 0.5 and 1.0, so 0.5 is used.
		/// </summary>
		public void FitRect(Rect? area = null)
		{
			if (area != null)
			{
				
				var fit = (Rect)area;
				fit.Inflate(FitToScreenExtentMargin, FitToScreenExtentMargin);
				if (fit.Width > 0 && fit.Height > 0)
				{
					// Before the first layout the stored viewport size can be zero, which would
					// give a zero scale. In that case the canvas's actual size is used instead.
					if (this.ViewportSize.Width == 0 || this.ViewportSize.Height == 0)
					{
						ViewportSize = new Size(this.GraphCanvas.ActualWidth, this.GraphCanvas.ActualHeight);
					}
					var scaleX = this.ViewportSize.Width / fit.Width;
					var scaleY = this.ViewportSize.Height / fit.Height;
					var scale = Math.Min(scaleX, scaleY);
					// The rectangle's center in graph coordinates is passed to both calls, and the
					// transform is applied only after both have run.
					var newScreenCenterGPos = new Point(fit.X + (fit.Width / 2), fit.Y + (fit.Height / 2));
					this.ZoomAtPosition(scale, newScreenCenterGPos);
					this.BringIntoView(newScreenCenterGPos);
					this.ApplyTransform();
				}
			}
		}

		/// <summary>
		/// Saves the current zoom and location into the matching graph tab. It then switches every
		/// node's simplified form only when the zoom crosses 0.5. At exactly 0.5 neither branch
		/// runs, so the current state stays as it is.
		/// </summary>
		internal void SetGraphLocationAndZoom()
		{
			var currentGraph = ProjectSession.Terrain.GraphTabs.FirstOrDefault(x => x.Index == G.GraphTabIndex);
			if (currentGraph != null)
			{
				currentGraph.ZoomFactor = ViewportZoom;
				currentGraph.ViewportLocation = ViewportLocation.ToFloat2();
			}

			// Dispatcher processing is suspended while every node is toggled, and it resumes when
			// the using block ends.
			using (Dispatcher.DisableProcessing())
			{
				if (IsSimplified)
				{
					if (ViewportZoom > 0.5)
					{
						foreach (var node in Source.Values)
						{
							node.IsSimplified = false;
							node.Simplify(false);
						}

						IsSimplified = false;
					}
				}
				else if(ViewportZoom < 0.5)
				{
					foreach (var node in Source.Values)
					{
						node.IsSimplified = true;
						node.Simplify(true);
					}

					IsSimplified = true;
				}

			}
		}
		/// <summary>
		/// Scrolls the view when the given point, or the mouse, is within AutoPanEdgeDistance of an
		/// edge. The X and Y axes are checked separately, so near a corner the view moves
		/// diagonally.
		/// </summary>
		private void HandleAutoPanning(Point point = default)
		{
			Point currentMousePos;



			// A passed point of exactly (0,0) equals default, so it is replaced by the live mouse
			// position.
			if (point == default)
			{
				currentMousePos = Mouse.GetPosition(this);
			}
			else
			{
				currentMousePos = point;
			}
			

			var panningBorderDistance = this.AutoPanEdgeDistance;
			// The step is in graph units and shrinks as zoom grows. For example, speed 20, tick
			// rate 0.5 and zoom 2 give min(20, 10) / 4 = 2.5 units.
			var moveDistance = Math.Min(this.AutoPanSpeed, this.AutoPanSpeed * AutoPanningTickRate) / (this.ViewportZoom * 2);

			var tempViewport = this.ViewportLocation;

			if (currentMousePos.X <= panningBorderDistance)
			{
				// mouse is near left border
				tempViewport.X -= moveDistance;
			}
			else if (currentMousePos.X >= this.ActualWidth - panningBorderDistance)
			{
				// mouse is near right border
				tempViewport.X += moveDistance;
			}


			if (currentMousePos.Y <= panningBorderDistance)
			{
				// mouse is near top border
				tempViewport.Y -= moveDistance;
			}
			else if (currentMousePos.Y >= this.ActualHeight - panningBorderDistance)
			{
				// mouse is near bottom border
				tempViewport.Y += moveDistance;
			}

			// The location is clamped so it stays between 0 and CanvasExtents minus the control's
			// size. The upper clamps run last.
			if (tempViewport.X < 0)
			{
				tempViewport.X = 0;
			}

			if (tempViewport.Y < 0)
			{
				tempViewport.Y = 0;
			}

			if (tempViewport.X + this.ActualWidth > this.CanvasExtents)
			{
				tempViewport.X = this.CanvasExtents - this.ActualWidth;
			}

			if (tempViewport.Y + this.ActualHeight > this.CanvasExtents)
			{
				tempViewport.Y = this.CanvasExtents - this.ActualHeight;
			}

			// When clamping leaves the location unchanged, such as when the view is already pinned
			// against an edge, the transform is not re-applied.
			if (this.ViewportLocation.X == tempViewport.X && this.ViewportLocation.Y == tempViewport.Y)
				return;

			this.ViewportLocation = new Point(tempViewport.X, tempViewport.Y);

			
			this.ApplyTransform();
		}

		/// <summary>
		/// Centers the frustum on the location by subtracting half the frustum size. For example,
		/// an 800x600 frustum and location (1000, 500) give a viewport location of (600, 200).
		/// </summary>
		public void PanToLocation(Float2 location, bool ignoreCurrentLocation = false)
		{
			
			Rect viewFrustum = this.GetViewportFrustum();
			var screenBasedY = location.Y - (viewFrustum.Height / 2);
			var screenBasedX = location.X - (viewFrustum.Width / 2);

			Point loc = new Point(screenBasedX, screenBasedY);
			this.ViewportLocation = loc;
			this.ApplyTransform();
		}

		/// <summary>
		/// Switches to the element's graph tab before measuring the frustum, then centers on the
		/// middle of the element.
		/// </summary>
		public void PanToElementLocation(Element element)
		{
			O.GraphArea.SelectGraphTab(element.GraphIndex);

			Rect viewFrustum = this.GetViewportFrustum();
			var location = element.Position;
			var offSetX = location.X + (element.ActualWidth / 2) - (viewFrustum.Width / 2);
			var offSetY = location.Y + (element.ActualHeight / 2) - (viewFrustum.Height / 2);

			this.ViewportLocation = new Point(offSetX, offSetY);
			// The zoom is capped at 1. A zoomed-in view drops back to 1, while a zoomed-out view
			// keeps its zoom.
			this.ViewportZoom = Math.Min(this.ViewportZoom, 1f);

			// Translation targets are the negated location scaled by zoom. For example, location
			// (600, 200) at zoom 0.8 gives (-480, -160).
			this.dx.To = -(this.ViewportLocation.X * this.ViewportZoom);
			this.dy.To = -(this.ViewportLocation.Y * this.ViewportZoom);
			this.sx.To = this.ViewportZoom;
			this.sy.To = this.ViewportZoom;


			this.TranslateTransform.BeginAnimation(TranslateTransform.XProperty, this.dx);
			this.TranslateTransform.BeginAnimation(TranslateTransform.YProperty, this.dy);
			this.ScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, this.sx);
			this.ScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, this.sy);
		}

		/// <summary>
		/// Applies the transform when the completed event fires, so the stored transform matches
		/// where the animation ended.
		/// </summary>
		private void Sx_Completed(object sender, EventArgs e)
		{
			this.ApplyTransform();
		}

		/// <summary>
		/// Each Element that lies right of the viewport and left of the current w pulls w down to
		/// its X minus 100, and the same happens for Y and h. For example, on a 1200-wide canvas,
		/// elements at X 500 and then 420 leave w at 400, because 420 is not below 400.
		/// </summary>
		public void Zoom100()
		{
			var w = this.GraphCanvas.ActualWidth;
			var h = this.GraphCanvas.ActualHeight;

			foreach (var child in this.GraphCanvas.Children)
			{
				if (child is Element e)
				{
					if (e.Position.X > this.ViewportLocation.X)
					{
						if (e.Position.X < w)
						{
							w = e.Position.X - 100;
						}
					}

					if (e.Position.Y > this.ViewportLocation.Y)
					{
						if (e.Position.Y < h)
						{
							h = e.Position.Y - 100;
						}
					}
				}
			}

			// ZoomExtents runs first, then its zoom and location are overwritten with zoom 1 and
			// (w, h).
			this.ZoomExtents();
			this.ViewportZoom = 1;
			this.ViewportLocation = new Point(w, h);
			this.ApplyTransform();

		}
		/// <summary>
		/// Only Object-type selected elements count. An empty set returns without moving the view.
		/// </summary>
		public void ZoomSelection()
		{
			var nodeElements = this.Selection.All.Where(x => x.Type == ElementType.Object).ToArray();
			if (nodeElements.Length == 0)
			{
				return;
			}

			// get bounds by getting the extreme x and y values among
			// all node elements
			var left = nodeElements.Min(Canvas.GetLeft);
			// The bounds span the nodes' top-left corners only, without their widths. A single
			// node gives a zero-size rectangle, which the padding turns into 400x400 before
			// FitRect adds its own margin.
			var top = nodeElements.Min(Canvas.GetTop);
			var right = nodeElements.Max(Canvas.GetLeft);
			var bottom = nodeElements.Max(Canvas.GetTop);
			var nodeBounds = new Rect(new Point(left, top), new Point(right, bottom));

			const double extraPadding = 200; // horizontal and vertical canvas padding for each side
			nodeBounds.Inflate(extraPadding, extraPadding);
			this.FitRect(nodeBounds);
		}
		/// <summary>
		/// Records whether nodes are currently simplified. SetGraphLocationAndZoom reads it to
		/// decide whether a zoom change needs to toggle the nodes.
		/// </summary>
		public bool IsSimplified { get; set; }
		public void ZoomExtents()
		{
			if (this.Elements.Count <= 0)
			{
				return;
			}

			// Elements whose Canvas.Left or Canvas.Top is unset (NaN) are left out, because NaN
			// would corrupt Min and Max.
			var validElements = this.Elements
				.Where(el => !double.IsNaN(Canvas.GetLeft(el)) && !double.IsNaN(Canvas.GetTop(el)))
				.ToList();

			if (validElements.Count == 0)
				return;

			var left = validElements.Min(Canvas.GetLeft);
			var top = validElements.Min(Canvas.GetTop);
			var right = validElements.Max(Canvas.GetLeft);
			var bottom = validElements.Max(Canvas.GetTop);

			var area = new Rect(new Point(left, top), new Point(right, bottom));
			// A rectangle built from two points is never Empty, so even a single element is
			// fitted, with 200 units of padding on each side.
			if (!area.IsEmpty)
			{
				// inflate for some padding around
				area.Inflate(200, 200);
				this.FitRect(area);
			}
		}

		/// <summary>
		/// Does not open the search while a TextBox holds keyboard focus. The mouse position on
		/// GraphCanvas is stored here and later used by CreateSearchedNode as the placement point.
		/// </summary>
		internal void ShowNodeSearch(string text = "", SearchType type = SearchType.NodeSearch)
		{
			if (Keyboard.FocusedElement is TextBox)
			{
				O.UpdateStatus();
				return;
			}

			this.SearchX.SearchTextBox.Text = text;
			this.MousePos = Mouse.GetPosition(this.GraphCanvas);
			this.ConnectNodes = false;
			ConnectedNodeCount = 0;
			this.SearchX.SearchNodes(this.MousePos, type);
		}
		/// <summary>
		/// Opens the portal search at InitialMousePos rather than at the current mouse position.
		/// </summary>
		internal void ShowPortalSearch(string text = "")
		{
			SearchX.SearchTextBox.Text = text;
			SearchX.SearchPortals(InitialMousePos);
			ConnectedNodeCount = 0;
		}


		#endregion

		/// <summary>
		/// Exactly one item takes the single-item path. A zero-length array goes to
		/// HandleMultipleItems, which returns immediately.
		/// </summary>
		private void SearchX_ItemSelected(FoundItem[] items)
		{
			if (items.Length == 1)
			{
				HandleSingleItem(items[0]);
				return;
			}

			HandleMultipleItems(items);
		}

		private void HandleMultipleItems(FoundItem[] items)
		{
			// A reentrancy guard. The finally block clears the flag even if creation throws, so
			// later selections are not blocked.
			if (this._isHandlingMultipleItems)
			{
				return;
			}

			if (items == null || items.Length == 0)
			{
				return;
			}

			this._isHandlingMultipleItems = true;

			try
			{
				// Interjection needs both the mode flag and a target connection; otherwise the
				// items are chained as connected nodes.
				if (IsInterjectMode && InterjectConnection != null)
				{
					this.HandleMultipleInterjectedItems(items);
				}
				else
				{
					this.HandleMultipleConnectedItems(items);
				}
			}
			finally
			{
				this._isHandlingMultipleItems = false;
			}
		}

		private void HandleMultipleInterjectedItems(FoundItem[] items)
		{
			// Only node items are kept. If none remain, nothing is recorded and no flags change.
			var nodeItems = items
				.Where(x => x is { Type: SearchItemType.Nodes })
				.ToArray();

			if (nodeItems.Length == 0)
			{
				return;
			}

			// The finally block turns IsRecording back on and clears the interject and connect
			// flags even if insertion fails.
			try
			{
				U.Add(U.GraphModified("Multiple nodes inserted in connection."));
				U.IsRecording = false;

				this.CreateInterjectedNodes(nodeItems, true);
				
				foreach (var item in nodeItems)
				{
					if (item.Type == SearchItemType.Presets)
					{
						var node = GetNodeFromFoundItem(item);
						if (node != null)
						{
							PresetService.ApplyPreset(node, item.Preset);
						}
					}
				}
			}
			finally
			{
				U.IsRecording = true;
				this.IsInterjectMode = false;
				this.ConnectNodes = false;
			}
		}

		/// <summary>
		/// Null items and items that resolve to no node are skipped. ConnectNodes is set before
		/// every creation.
		/// </summary>
		private void HandleMultipleConnectedItems(FoundItem[] items)
		{

			U.Add(U.GraphModified($"Multiple nodes added."));
			U.IsRecording = false;

			// Track the last created node for panning
			NodeElement lastCreatedNode = null;

			try
			{
				for (var i = 0; i < items.Length; i++)
				{
					var item = items[i];
					if (item == null) continue;

					var node = GetNodeFromFoundItem(item);
					if (node == null) continue;

					this.ConnectNodes = true;
					var nodeElement = CreateConnectedNode(node, true, item, true);

					// Keep track of the last successfully created node
					if (nodeElement != null)
					{
						lastCreatedNode = nodeElement;
					}

					if (item.Type == SearchItemType.Presets)
					{
						PresetService.ApplyPreset(node, item.Preset);
					}
				}

				// After all nodes are created, handle panning if needed
				this.Dispatcher.Invoke(DispatcherPriority.Render, new System.Action(() =>
				{
					// Runs through the dispatcher at Render priority after the whole batch exists,
					// so only the last created node is considered for panning.
					if (lastCreatedNode != null && this.IsNodePanningRequired(lastCreatedNode))
					{
						this.PanToElementLocation(lastCreatedNode);
					}
				}));
			}
			finally
			{
				// In the finally block, events are re-enabled and the last created node is
				// selected, whether or not the loop completed.
				O.EnableEvents();

				if (lastCreatedNode != null)
				{
					lastCreatedNode.Select();
				}

				U.IsRecording = true;
				this.ConnectNodes = false;
			}
		}
		/// <summary>
		/// Branches on the search manager's mode, not on the item's own Type. In Nodes mode there
		/// are three paths: a plain add (neither replace nor interject), an interjection, and a
		/// replacement.
		/// </summary>
		private void HandleSingleItem(FoundItem item)
		{
			switch (SearchX.Manager.Mode)
			{
				case SearchItemType.Nodes:
					if (this.IsReplaceMode == false && this.IsInterjectMode == false)
					{
						var node = GetNodeFromFoundItem(item);
						// The new node is connected when a NodeElement is selected or a FromPort
						// is pending. Otherwise it is placed at the stored mouse position.
						if (Selection.Current is NodeElement)
						{
							this.ConnectNodes = true;
						}

						// Check for connected nodes as well
						if (this.FromPort != null)
						{
							this.ConnectNodes = true;
						}

						if (this.ConnectNodes)
						{
							var nodeElement = CreateConnectedNode(node, true, item);
							O.EnableEvents();
							nodeElement?.Select();
							PanToNodeIfRequired(nodeElement);
						}
						else
						{
							CreateSearchedNode(node, item);
						}

						if (item.Type == SearchItemType.Presets)
						{
							// Presets are applied to PGraph.SelectedNode after creation.
							PresetService.ApplyPreset(PGraph.SelectedNode, item.Preset);
						}

						break;
					}

					if (this.IsReplaceMode == false && this.IsInterjectMode == true)
					{
						// Interjection takes the node instance straight from the item's metadata.
						CreateInterjectedNode(item.Metadata.Instance, item, true);
						this.IsInterjectMode = false;
						break;
					}
					else
					{
						// Reached when IsReplaceMode is set. For a preset, the preset's
						// ApplicableType is passed to ReplaceNode as the node type; otherwise
						// ReplaceNode uses the item name.
						var node = GetNodeFromFoundItem(item);
						string type = null;
						if (item.Type == SearchItemType.Presets)
						{
							type = item.Preset.ApplicableType;
						}

						if (node != null)
						{
							this.ReplaceNode(item.Name, type);
						}

						this.IsReplaceMode = false;
						if (item.Type == SearchItemType.Presets)
						{
							PresetService.ApplyPreset(PGraph.SelectedNode, item.Preset);
						}

						break;
					}

				case SearchItemType.Presets:
					var searchedNode = GetNodeFromFoundItem(item);
					CreateOrConnectNode(searchedNode, item);
					PresetService.ApplyPreset(PGraph.SelectedNode, item.Preset);
					break;

				case SearchItemType.Portals:
					var port = item as FoundItemPortal;
					this.ConnectToPortal(port);
					break;

				// Existing nodes are selected only when the search type is Navigate; otherwise
				// this item does nothing.
				case SearchItemType.ExistingNodes:
					if (SearchX.SearchType == SearchType.Navigate)
					{
						this.Source[item.NodeId].Select();
					}

					break;

				case SearchItemType.Macro:
					MacroAsset macroProperties;
					try
					{
						// The macro file path is Paths.Macros, a backslash, the item's ExtraData
						// and ".macro". A load failure notifies the user and leaves the switch
						// without creating a node.
						macroProperties = M.LoadMacro(Paths.Macros + "\\" + item.ExtraData + ".macro");
					}
					catch (Exception ex)
					{
						Logging.RaiseNotifyUser(ex.Message);
						break;
					}

					// The node is created from the "Macro" plugin entry, and it is set up from the
					// loaded asset only if it is a Macro.
					var _node = PluginRegistry.Metadata["Macro"].Create();

					if (_node is Macro macro)
					{
						macro.MacroId = macroProperties.Id;
						macro.LoadMacro(ref macroProperties);
						macro.SetupMacro();
					}

					if (Selection.Current is NodeElement)
					{
						this.ConnectNodes = true;
					}

					if (this.ConnectNode)
					{
						this.CreateConnectedNode(_node, true, item);
					}
					else
					{
						this.CreateSearchedNode(_node, item);
					}

					if (item.Type == SearchItemType.Presets)
					{
						PresetService.ApplyPreset(PGraph.SelectedNode, item.Preset);
					}

					break;

				default:
					return;
			}
		}



		/// <summary>
		/// Returns null for a null item and for any type other than Nodes or Presets, such as
		/// Portals, Macro or ExistingNodes. Presets resolve to the instance registered for their
		/// ApplicableType.
		/// </summary>
		internal Node GetNodeFromFoundItem(FoundItem item)
		{
			if (item == null)
				return null;

			return item.Type switch
			{
				SearchItemType.Nodes => item.Metadata.Instance,
				SearchItemType.Presets => PluginRegistry.Metadata[item.Preset.ApplicableType].Instance,
				_ => null,
			};
		}
		internal void PanToNodeIfRequired(NodeElement nodeElement)
		{
			if (IsNodePanningRequired(nodeElement))
			{
				PanToElementLocation(nodeElement);
			}
		}
		/// <summary>
		/// Returns true when the node is not fully inside the frustum. Otherwise it defers to the
		/// right-edge check.
		/// </summary>
		internal bool IsNodePanningRequired(NodeElement nodeElement, bool reverse = false)
		{
			var frustum = this.GetViewportFrustum();

			var nodeRect = new Rect(
				nodeElement.Position.X,
				nodeElement.Position.Y,
				nodeElement.ActualWidth,
				nodeElement.ActualHeight);


			// Check if node rect is outside of frustum - meaning that a node is out of view
			if (frustum.Contains(nodeRect) == false)
			{
				return true;
			}
			else
			{
				return WithinRightThreshold(frustum, nodeElement);
			}
		}
		/// <summary>
		/// Returns true when the node's right edge lies within the rightmost 15% of the rectangle
		/// and the node also fits vertically. For example, with a frustum from 0 to 1000 on X, a
		/// right edge at 850 or beyond counts.
		/// </summary>
		private static bool WithinRightThreshold(Rect rect, NodeElement nodeElement, double threshold = 0.15)
		{
			bool rightWithinThreshold = nodeElement.Position.X + nodeElement.ActualWidth >= rect.Right - (rect.Width * threshold);
			// We need both left and right checks to make sure there's room enough to display the full node
			bool verticallyWithinBounds = nodeElement.Position.Y >= rect.Top && (nodeElement.Position.Y + nodeElement.ActualHeight) <= rect.Bottom;

			return rightWithinThreshold && verticallyWithinBounds;
		}
		private void CreateOrConnectNode(Node node, FoundItem item)
		{
			if (node == null)
				return;

			// Connection happens when either connect flag is set or when both FromNode and
			// FromPort are set. In multi-select the new node is not selected.
			var hasPorts = this.FromNode != null && this.FromPort != null;

			if (this.ConnectNodes || this.ConnectNode || hasPorts)
			{
				var nodeElement = CreateConnectedNode(node, true, item, false);
				if (!SearchX.IsMultiSelect)
				{
					nodeElement?.Select();
				}
			}
			else
			{
				CreateSearchedNode(node, item);
			}
		}
		internal void ConnectToPortal(FoundItemPortal searchItem)
		{
			// ToPort is captured first, because FromNode, FromPort and the connection are changed
			// before its portal state is set.
			var port = searchItem.Port;
			var node = port.Parent;


			var elementPort = this.ToPort;



			// Finds the element whose node has the same Id as the portal port's parent, then
			// connects from the port with the same name.
			this.FromNode = this.Source.FirstOrDefault(x => x.Value.Node.Id == node.Id).Value;
			this.FromPort = this.FromNode.GetPort(port.Name);
			this.CreateConnection(true);
			elementPort.SetPortalState(PortalState.Inputs);

			// Both portal menus are regenerated: the one here from the selected node, and the
			// toolbar's with null.
			this.portalGenerator.GeneratePortalsMenu(SelectedItem as NodeElement);
			O.GraphArea.NodeToolbar.portalGenerator.GeneratePortalsMenu(null);
		}





		/// <summary>
		/// A name containing '.' is treated as a macro name. Events stay disabled until the end,
		/// and every exit re-enables them and clears the connection references.
		/// </summary>
		internal void ReplaceNode(string name, string type = null)
		{
			var macro = name.Contains(".");

			var el = this.Selection.Current as NodeElement;

			O.DisableEvents();

			if (el != null)
			{
				var node = el.Node;

				U.Add(U.GraphModified($"Node {node.Name} replaced with {name}."));
				Node newNode = null;
				if (!macro)
				{
					newNode = PluginRegistry.Metadata[type ?? name].Create();
				}
				else
				{
					var metadata = PluginRegistry.Macros[name];
					newNode = new Macro
					{
						Name = metadata.Name,
						MacroId = metadata.Id,
					};

					try
					{
						// If the macro cannot be added to the project, the replacement stops
						// before the new node is added and the old node stays untouched.
						M.AddToProject(name);
					}
					catch (Exception e)
					{
						Logging.RaiseNotifyUser(e.Message);
						// Events are turned back on and the references cleared before returning,
						// as at the end of the method.
						this.ClearConnectionReferences();
						O.EnableEvents();
						return;
					}
				}

				newNode.AddNode();
				// need to transfer the mask visual state and the mask port state
				// delete and create a new port
				if (node.IsMaskable && node.IsMasked)
				{
					var port = new Port("Mask", PortType.Mask)
					{
						Parent = newNode,
						Order = 66
					};

					newNode.Ports.Add(port);
				}

				node.CopyPortsTo(newNode);
				newNode.RenderIntentOverride = node.RenderIntentOverride;
				// Outgoing connection elements and modifiers are captured while the old node still
				// exists, because RemoveNode comes later.
				var outCons = this.GetOutCons(node);
				var modifiers = node.CopyModifiersTo(newNode);

				// The locked node and the underlay node are moved to the new Id when they pointed
				// at the old node.
				if (PGraph.CurrentNodeId == node.Id)
				{
					PGraph.CurrentNodeId = newNode.Id;
					Terrain.CurrentTerrain.State.LockedNode = newNode.Id;
				}

				if (modifiers == null)
				{
					modifiers = new List<Modifier>();
				}

				// Copied modifiers are re-parented to the new node. A null copy becomes an empty
				// list so the assignment below always has a list.
				foreach (var modifier in modifiers)
				{
					modifier.Parent = newNode;
				}

				// handle save nodes
				if (node.SaveDefinition != null)
				{
					newNode.SaveDefinition = node.SaveDefinition;

					foreach (var port in node.Outs)
					{
						var p = newNode.Outs.FirstOrDefault(x => x.Name == port.Name);
						// p can be null if embedded file is missing from project file.
						if (p != null)
						{
							p.IsExporting = port.IsExporting;
						}
					}
				}

				if (PGraph.UnderlayNodeId == node.Id)
				{
					PGraph.UnderlayNodeId = newNode.Id;
					Terrain.CurrentTerrain.State.UnderlayNode = newNode.Id;
				}

				if (IsPartOfAnyGroup(node)) GetElementGroup(el)?.Group.Children.Remove(node.Id);
				node.RemoveNode();

				var pos = el.Position;
				// Adding without selecting.
				var newElement = this.AddNode(newNode, pos);

				newNode.CopyModifiersTo(newNode);

				newNode.Modifiers = modifiers;
				// Connection elements are rebuilt before the old element is deleted, and the new
				// element is then selected.
				this.RecreateConnectionsElements(node: newNode, outCons: outCons);
				this.DeleteNodeElement(el, true);
				newElement.Select();

				if (newElement.Group != 0)
				{
					var group = this.GetElementGroup(newElement);
					group?.RefreshNodeStack();
				}

				// A masked replacement shows its mask port, and ToPort is pointed at that port.
				if (newElement.Node.IsMaskable && newElement.Node.IsMasked)
				{
					newElement.SetMaskPort();
					newElement.SetMaskPortVisibility();
					this.ToPort = newElement.mask;
				}
				
			}

			this.ClearConnectionReferences();
			O.EnableEvents();
			ProjectSession.RequestRefresh();
		}
		/// <summary>
		/// Input connections are rebuilt from the model connections on the new node's input ports.
		/// Output connections are rebuilt from the saved elements whose Target port name matches
		/// one of the new node's output ports.
		/// </summary>
		private void RecreateConnectionsElements(Node node, List<ConnectionElement> outCons)
		{
			foreach (var port in node.Ins)
			{
				if (port.Connection != null)
				{
					var cons = port.Connection;
					var fromNode = this.Source[cons.Parent.Parent.Id];
					var toNode = this.Source[cons.Target.Parent.Id];
					var fromPort = fromNode.GetPort(cons.Parent.Name);
					var toPort = toNode.GetPort(cons.Target.Name);
					this.CreateConnection(toNode, toPort, fromNode, fromPort);
				}
			}

			var nodeElement = this.GetNodeElement(node.Id);
			foreach (var port in node.Outs)
			{
				foreach (var connectionElement in outCons)
				{
					var con = connectionElement.Connection;
					if (con.Target.Name != port.Name)
						continue;

					var fromNode = this.Source[con.Parent.Parent.Id];
					var fromPort = fromNode.GetPort(con.Parent.Name);
					var toPort = nodeElement.GetPort(port.Name);
					this.CreateConnection(nodeElement, toPort, fromNode, fromPort);
				}
			}
		}
		/// <summary>
		/// Collects the connection elements whose Target is a connected output port of this node,
		/// matched by port name and parent. All connections are scanned once for each connected
		/// output port.
		/// </summary>
		internal List<ConnectionElement> GetOutCons(Node node)
		{
			var ret = new List<ConnectionElement>();
			foreach (var port in node.Outs)
			{
				if (port.IsConnected)
				{
					foreach (var el in this.Connections)
					{
						if (el.Connection.Target.Name == port.Name && el.Connection.Target.Parent == node)
						{
							ret.Add(el);
						}
					}
				}
			}

			return ret;
		}
		/// <summary>
		/// Returns quietly if no instance can be created. Otherwise it places the node at the mouse
		/// position stored by ShowNodeSearch, pans if the node is near or past the view edge, and
		/// clears any dragged connection visuals.
		/// </summary>
		private void CreateSearchedNode(object tag, FoundItem item = null)
		{
			var node = CreateNodeInstance(tag, item);
			if (node == null)
			{
				return;
			}

			var nodeElement = this.AddNode(node.AddNode(), new Float2((float)this.MousePos.X, (float)this.MousePos.Y));
			this.PanToNodeIfRequired(nodeElement);
			RemoveDraggedConnection();
			RemoveConnectionVisual();
		}
	}
}
