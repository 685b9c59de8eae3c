/*
 * Turns a search-popup choice into a new node on the diagram and converts the diagram to and from
 * GraphData, a set of pipe-delimited strings. CreateSearchItem builds the layer and its visual,
 * then places it in one of three ways: interjected after the selected node, connected by
 * CreateSearchNodeConnection, or dropped at the end of a dragged connection. Stringify and
 * StringifySelected write nodes as "guid|x|y|graphIndex" and connections as
 * "source|target|sourcePort|targetPort|note|graphIndex". GraphifyFast parses these strings back
 * and matches each node to an existing layer by id. Every connection path first sets the shared
 * fields _fromShape, _toShape, _fromPort and _toPort, which CreateConnection then reads.
 */
using Gaea.Core;
using Gaea.Core.World;
using Gaea.Engine.Core.Layer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;
using Gaea.UI.Graph.Internal;
using NLog;
using Telerik.Windows.Controls.Diagrams;
using System.Windows.Threading;
using Gaea.UI.Graph.Layers;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Serialization;
using Gaea.Engine.Core.Layer.Values;
using Gaea.Engine.Core.Debug;
using static Gaea.Core.Constants;

namespace Gaea.UI.Graph
{
	public partial class GraphBase : RadDiagram
	{
		/// <summary>
		/// SelectedItemTag must be a SearchResult, or the cast throws and the outer catch logs and
		/// rethrows. Node and Preset results create a new layer. Any other result type connects the
		/// current source to a port on a node that already exists.
		/// </summary>
		internal void CreateSearchItem(object SelectedItemTag)
		{
			try
			{
				if (Constants.AllowExperimentalFeatures)
				{
					RemoveDraggedConnection();
				}

				var searchResult = (SearchResult)SelectedItemTag;

				if ((searchResult.Type == SearchResultType.Node) || (searchResult.Type == SearchResultType.Preset))
				{
					// CreateType must derive from LayerBase and have a parameterless constructor;
					// otherwise layer is null.
					LayerBase layer = Activator.CreateInstance(searchResult.CreateType) as LayerBase;

					var node = CreateNewNode(layer, true, false) as NodeVisual;

					if (searchResult.Type == SearchResultType.Preset)
					{
						// Preset parameters are copied onto the freshly built layer before the
						// visual is reinitialized, so the node shows the preset values.
						GlobalUI.LoadPropertiesToLayer(searchResult.Preset.Paramaters, layer);
					}

					AttachedProperties.SetGraphIndex(node, GlobalUI.GraphIndex);

					node.Reinitialize(true);

					// This flag is cleared after the node is added on the plain path and inside
					// CreateSearchNodeConnection.
					RuntimeContext.IsSettingPosition = true;

					// The interject path wires the selected node's "Output" to the new node's
					// first Input port. It places the new node at CalcuateNodeDropLocation, then
					// sets the selected node as the source again before calling InterjectNode.
					if (interjectNode)
					{
						this.AddShape(node, null, false);

						_fromShape = SelectedItem as NodeVisual;
						_fromPort = "Output";
						_toShape = node;
						// First throws when the new layer has no Input port; the outer catch logs
						// the error and rethrows it.
						_toPort = node.GetLayer().Ports.First(x => x.PortType == PortType.Input).Name;
						node.Position = CalcuateNodeDropLocation(_fromShape as NodeVisual);
						CreateConnection();

						_fromShape = SelectedItem as NodeVisual;
						_fromPort = "Output";

						InterjectNode(_fromShape as NodeVisual, node);

						interjectNode = false;
					}
					else if (ConnectSearchedItem)
					{
						SelectedItem = this.AddShape(node, null, false);

						CreateSearchNodeConnection();

						ConnectSearchedItem = false;
					}
					else
					{
						SelectedItem = this.AddShape(node, null, false);

						// A connection was dragged from a port into empty space. The new node goes
						// to the popup position and becomes the other end of that drag.
						if (isConnectionDragged && _fromShape != null)
						{
							var pPos = searchPopupPos;
							// The stored popup position is reset to the origin so a later search
							// does not reuse it.
							searchPopupPos = new Point(0, 0);

							_toShape = node;

							// If the drag began at an input or bidirectional port, the new node's
							// "Output" is the far end. If it began at an output port, the new
							// node's first port is the far end.
							switch ((_fromShape as NodeVisual).GetLayer().Ports[_fromPort].PortType)
							{
								case PortType.Input:
								case PortType.Bidirectional:
									_toPort = "Output";
									node.Position = pPos;
									break;

								case PortType.Output:
									var firstTarget = node.GetLayer().Ports.FirstOrDefault();

									if (firstTarget == null)
									{
										// A new layer without any ports cannot take the dragged
										// connection, so the pending references are released.
										ReleaseConnectionReferences();
									}
									else
									{
										_toPort = firstTarget.Name;
									}

									node.Position = pPos;
									break;
							}

							// A failed connection is ignored so the node still stays on the
							// diagram and OnNodeAdded still runs.
							try
							{
								CreateConnection(false, true);
							}
							catch (Exception)
							{
							}
						}

						RuntimeContext.IsSettingPosition = false;
						OnNodeAdded((SelectedItem as NodeVisual).GetLayer());
					}
				}
				else
				{
					// The target shape is found by the layer id of the result's node; _fromShape
					// and _fromPort keep whatever the drag or selection set.
					_toShape = GetShape(GraphHelper.GetId(searchResult.TargetNode));
					_toPort = searchResult.TargetPort;
					CreateConnection(false, false, true, -1, true);
				}
			}
			catch (Exception e)
			{
				LogHook.Error(e);
				throw;
			}
		}

		/// <summary>
		/// The target is the last layer in World.Terrain.Layers, taken to be the one just created.
		/// With no source shape the method returns early and skips the placement and OnNodeAdded.
		/// </summary>
		private void CreateSearchNodeConnection()
		{
			try
			{
				_toShape = GetNodeVisual(World.Terrain.Layers[World.Terrain.Layers.Count - 1]);
				_toPort = "Input";


				var np = GlobalUI.Settings.nodePlacement;

				if (_fromShape == null)
				{
					return;
				}

				double nw;

				// A collapsed source node's width is scaled by 1.4. For example, width 200 with
				// horizontalFactor 1.5 gives an offset of 300, or 420 when collapsed.
				if ((_fromShape as NodeVisual).GetLayer().Collapsed == false)
				{
					nw = _fromShape.ActualBounds.Width;
				}
				else
				{
					nw = _fromShape.ActualBounds.Width * 1.4;
				}

				var horPos = new Point(_fromShape.Position.X + np.horizontalFactor * nw, _fromShape.Position.Y);

				// If any node on the diagram is collapsed, the new node also moves down by
				// verticalFactor × (layers sharing the source's Machine) × nodeHeight. For
				// example, 3 layers × 1 × 40 gives 120.
				if (this.Items.Any(x => (x as NodeVisual)?.GetLayer().Collapsed == true))
				{
					var lowestInStack = World.Terrain.Layers.Count(x => x.Node.Machine == ((NodeVisual) _fromShape).Machine);
					horPos = new Point(_fromShape.Position.X + np.horizontalFactor * nw, _fromShape.Position.Y + np.verticalFactor * lowestInStack * np.nodeHeight);
				}

				_toShape.Position = horPos;

				try
				{
					CreateConnection(false, true, true);
				}
				catch (Exception)
				{
				}

				RuntimeContext.IsSettingPosition = false;
				OnNodeAdded((SelectedItem as NodeVisual).GetLayer());
			}
			catch (Exception e)
			{
				LogHook.Error(e);
				throw;
			}
		}

		/// <summary>
		/// Serializes every shape and connection on the diagram, plus the view position and zoom,
		/// through the overload below.
		/// </summary>
		internal GraphData Stringify()
		{
			try
			{
				GraphData value = Stringify(this.Shapes, this.Connections);

				return value;
			}
			catch (Exception e)
			{
				LogHook.Error(e);
				throw;
			}
		}

		/// <summary>
		/// The connection eCon is left out. Pipes in a connection note become "--" so that
		/// splitting on '|' still yields six fields. Only shapes whose exact type is
		/// RadDiagramContainerShape count as containers.
		/// </summary>
		internal GraphData Stringify(ShapeCollection shapes, ConnectionCollection connections)
		{
			try
			{
				GraphData data = new GraphData()
				{
					Connections = connections.Where(c => c != eCon)
											.Select(c => $"{(c.Source as NodeVisual).NGuid}"
											+ $"|{(c.Target as NodeVisual).NGuid}" + $"|{c.SourceConnectorPosition}"
											+ $"|{c.TargetConnectorPosition}"
											+ $"|{(c.Content ?? String.Empty).ToString().Replace("|", "--")}"
											+ $"|{AttachedProperties.GetGraphIndex(c as Telerik.Windows.Controls.RadDiagramConnection)}").ToList(),

					Containers = shapes.Where(s => s.GetType() == typeof(RadDiagramContainerShape))
										.Select(container => container as RadDiagramContainerShape)
										.Select(n => $"{n.Id}" + $"|{n.Position.X}" + $"|{n.Position.Y}"
													 + $"|{n.Width}" + $"|{n.Height}" + $"|{GraphHelper.GetItemsAsString(n.Items)}")
										.ToList()
				};

				// GraphifyFast restores the view position and zoom only when it replaces the
				// diagram.
				data.PosX = this.Position.X;
				data.PosY = this.Position.Y;
				data.Zoom = this.Zoom;

				foreach (var shape in shapes)
				{
					var node = shape as NodeVisual;

					if (node != null)
					{
						string shapedata = $"{node.NGuid}" + $"|{node.Position.X}" + $"|{node.Position.Y}" + $"|{AttachedProperties.GetGraphIndex(node)}";
						data.LayerIDs.Add(node.NGuid);
						data.Shapes.Add(shapedata);
					}
				}

				return data;
			}
			catch (Exception e)
			{
				LogHook.Error(e);
				throw;
			}
		}

		/// <summary>
		/// Captures the current selection only, without view position, zoom or LayerIDs. A
		/// connection is kept only when both its endpoints are selected, so pasted data never
		/// refers to a missing node.
		/// </summary>
		internal GraphData StringifySelected()
		{
			try
			{
				var data = new GraphData()
				{
					Shapes = SelectedItems.Where(s => s.GetType() == typeof(NodeVisual))
										.Select(shape => shape as NodeVisual)
										.Select(n => $"{n.NGuid}" + $"|{n.Position.X}"
																	+ $"|{n.Position.Y}" + $"|{AttachedProperties.GetGraphIndex(n)}")
										.ToList(),

					Connections = SelectedItems.Where(s => s.GetType() == typeof(Telerik.Windows.Controls.RadDiagramConnection))
												.Select(c => c as Telerik.Windows.Controls.RadDiagramConnection)
												.Where(c => SelectedItems.Contains(c.Target) && SelectedItems.Contains(c.Source))
												.Select(c => $"{(c.Source as NodeVisual).NGuid}" + $"|{(c.Target as NodeVisual).NGuid}"
												+ $"|{c.SourceConnectorPosition}" + $"|{c.TargetConnectorPosition}"
														+ $"|{(c.Content ?? String.Empty).ToString().Replace("|", "--")}"
												+ $"|{AttachedProperties.GetGraphIndex(c)}").ToList(),

					Containers = SelectedItems.Where(s => s.GetType() == typeof(RadDiagramContainerShape))
												.Select(container => container as RadDiagramContainerShape)
												.Select(n => $"{n.Id}" + $"|{n.Position.X}" + $"|{n.Position.Y}" + $"|{n.Width}"
															 + $"|{n.Height}" + $"|{GraphHelper.GetItemsAsString(n.Items)}")
												.ToList()
				};

				return data;
			}
			catch (Exception e)
			{
				LogHook.Error(e);
				throw;
			}
		}

		/// <summary>
		/// Returns true if any shape or connection string failed; each failure is logged and
		/// skipped. Dispatcher processing stays disabled while shapes are added and is re-enabled
		/// in finally.
		/// </summary>
		internal bool GraphifyFast(GraphData data, bool replace = true, bool select = false, bool setGraphIndex = false)
		{
			var retVal = false;
			var processingDisabled = default(DispatcherProcessingDisabled);

			try
			{
				processingDisabled = Dispatcher.CurrentDispatcher.DisableProcessing();

				if (replace)
				{

					this.Position = new Point(data.PosX, data.PosY);
					this.Zoom = data.Zoom;
					this.Clear();
				}

				this.SelectedIndex = -1;

				var nodeVisuals = new Dictionary<Guid, Tuple<NodeVisual, LayerBase>>();

				// Layers

				foreach (string s in data.Shapes)
				{
					try
					{
						var shapedata = s.Split('|');
						// Nodes are matched to layers that already exist in World.Terrain. First
						// throws when no layer has the id, and that one shape is then skipped.
						var layer = World.Terrain.Layers.First(l => l.Id.Equals(Guid.Parse(shapedata[0])));

						var node = new NodeVisual
						{
							NGuid = layer.Id,
							NodeClass = layer.NodeType,
							DataContext = layer,
							Tag = layer.GetType(),
							IsSelected = true,
							Visibility = Visibility.Collapsed,
							IsHitTestVisible = true
						};

						// Set individual properties of the node from string
						if (shapedata.Length <= 3)
						{
							// Strings with three fields carry no graph index, so they get 0 unless
							// setGraphIndex forces the current GlobalUI.GraphIndex.
							AttachedProperties.SetGraphIndex(node, setGraphIndex ? GlobalUI.GraphIndex : 0);
						}
						else
						{
							AttachedProperties.SetGraphIndex(node, setGraphIndex ? GlobalUI.GraphIndex : Convert.ToInt32(shapedata[3]));
						}

						nodeVisuals.Add(layer.Id, new Tuple<NodeVisual, LayerBase>(node, layer));

						node.ContextMenuOpening += Node_ContextMenuOpening;
						node.Reinitialize(true);

						OnRequestContextMenu(node);

						// When appending, as for a paste, nodes shift by 100 on both axes; a saved
						// position of (40, 60) lands at (140, 160).
						var delta = replace ? 0 : 100;
						this.AddShape(node, new Point(Double.Parse(shapedata[1]) + delta, Double.Parse(shapedata[2]) + delta), false);
					}
					catch (Exception e)
					{
						log.Error(e);
						retVal = true;
					}
				}

				//Add connections to shapes
				foreach (string s in data.Connections)
				{
					try
					{
						var items = s.Split('|');
						// The dictionary indexer throws when an endpoint is not among the shapes
						// just added, for example when that node failed to load. The error is
						// caught and only this connection is skipped.
						_fromShape = nodeVisuals[Guid.Parse(items[0])].Item1;
						_toShape = nodeVisuals[Guid.Parse(items[1])].Item1;
						_fromPort = items[2];
						_toPort = items[3];
						_conNote = items[4];

						if ((_fromShape == null) || (_toShape == null))
						{
							continue;
						}


						if (items.Length <= 5)
						{
							CreateConnection(select, false, false, setGraphIndex ? GlobalUI.GraphIndex : 0, false, false, true, true);
						}
						else
						{
							// The graph index is taken from the last field.
							CreateConnection(select, false, false, setGraphIndex ? GlobalUI.GraphIndex : Convert.ToInt32(items.Last()), false, false, true, true);
						}
					}
					catch (Exception e)
					{
						log.Error(e);
						retVal = true;
					}
				}
			}
			catch (Exception e)
			{
				LogHook.Error(e);
				throw;
			}
			finally
			{
				processingDisabled.Dispose();
			}

			// SetConnectedness runs once, about 500 ms later. Elapsed fires off the UI thread, so
			// the call goes through the diagram's Dispatcher at Render priority.
			System.Timers.Timer timer = new System.Timers.Timer(500);
			timer.AutoReset = false;

			timer.Elapsed += delegate
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(SetConnectedness));
			};

			timer.Start();

			return retVal;
		}
	}
}
