/*
 * Handles user interaction on the graph canvas. When a connection is dragged from a port and
 * dropped on empty space, it switches to the create menu, sets the drag flag, builds port and
 * suggestion entries from the source node's layer, and opens the menu. Timer callbacks post
 * connectedness refreshes to the UI dispatcher. Small predicates compare connections with eCon, or
 * port names with _fromPort and _toPort. Every method passes any exception, with its context, to
 * A.VQ and then rethrows it.
 */
using System;
using System.Linq;
using Enterwell.Clients.Wpf.Notifications;
using Gaea.Core.World;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;

namespace Gaea.UI.Graph
{
	/// <summary>
	/// Graph UI user interaction event handling
	/// </summary>
	public partial class GraphBase : RadDiagram
	{
		private void ShowWarning()
		{
			try
			{
				// Builds a notification in the main window's message manager with the "ui-orange"
				// accent, a "#333" background, dismissal after 5000 ms and a Dismiss button whose
				// handler does nothing, then queues it for display.
				NotificationMessageBuilderLinq.WithButton(NotificationMessageBuilderLinq.Dismiss(NotificationMessageBuilderLinq.WithDelay(NotificationMessageBuilderLinq.Dismiss(NotificationMessageBuilderLinq.Background(NotificationMessageBuilderLinq.Accent(NotificationMessageBuilderLinq.HasMessage(NotificationMessageBuilderLinq.CreateMessage((System.Windows.Window.GetWindow(this) as MainWindow).MsgManager), "You cannot connect a COLOR port to a HEIGHT port."), (System.Windows.Media.Brush)FindResource("ui-orange")), "#333")), 5000)), "Dismiss", (bt) => { }).Queue();
			}
			catch (Exception ex)
			{
				A.VQ.C(ex, this);
				throw;
			}
		}

		/// <summary>
		/// Connection dragged from port and released at a blank point on the graph
		/// Needed for new connection popup menu
		/// </summary>
		private void OnGraphConnectionDragCompleted(object sender, System.Timers.ElapsedEventArgs o)
		{
			try
			{
				// A timer's Elapsed event runs off the UI thread, so menu work is posted to the
				// Dispatcher. BeginInvoke returns at once, so the outer catch only sees failures
				// in posting; errors inside the lambda go to the inner catch.
				this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
				 {
					 Internal.NodeVisual nv = null;
					 LayerBase layer = null;
					 try
					 {
						 ContextMenu = _ctxCreate; // This must only be done after a connection is dragged
						 isConnectionDragged = true;
						 ShowHideCreateNodes();
						 // If the drag source is missing or is not a NodeVisual, the port-specific
						 // entries are skipped, but the suggestion menu is still built and opened.
						 if (_fromShape != null)
						 {
							 nv = _fromShape as Internal.NodeVisual;
							 if (nv != null)
							 {
								 layer = nv.GetLayer();
								 // Stores the source node's layer so that later menu choices can
								 // refer to it.
								 currentLayer = layer;
								 CreatePortalConnectionsMenu(layer.Ports.O(_fromPort), layer);
							 }
						 }
						 CreateSuggestionMenu();
						 ContextMenu.IsOpen = true;
						 ResetGraphContextMenu(false);
					 }
					 catch (Exception ex)
					 {
						 A.VQ.S(ex, this, nv, layer);
						 throw;
					 }
				 }));
			}
			catch (Exception ex)
			{
				A.VQ.S(ex, this, sender, o);
				throw;
			}
		}

		/// <summary>
		/// Runs the same sequence synchronously. Because it sets ContextMenu directly, the caller
		/// must already be on the UI thread.
		/// </summary>
		private void OnConnectionDragCompleted()
		{
			Internal.NodeVisual nv = null;
			LayerBase layer = null;
			try
			{
				ContextMenu = _ctxCreate; // This must only be done after a connection is dragged
				isConnectionDragged = true;
				ShowHideCreateNodes();
				if (_fromShape != null)
				{
					nv = _fromShape as Internal.NodeVisual;
					if (nv != null)
					{
						layer = nv.GetLayer();
						currentLayer = layer;
						CreatePortalConnectionsMenu(layer.Ports.O(_fromPort), layer);
					}
				}
				CreateSuggestionMenu();
				ContextMenu.IsOpen = true;
				ResetGraphContextMenu(false);
			}
			catch (Exception ex)
			{
				A.VQ.S(ex, this, nv, layer);
				throw;
			}
		}

		private void OnCopySettings(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				OnRequestCopyNodeSettings();
			}
			catch (Exception ex)
			{
				A.VQ.S(ex, this, sender, e);
				throw;
			}
		}

		private void OnPasteSettings(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				OnRequestPasteNodeSettings();
			}
			catch (Exception ex)
			{
				A.VQ.S(ex, this, sender, e);
				throw;
			}
		}

		private System.Windows.Controls.MenuItem CreateMenuItemGraph(GraphDefinition graphDefinition)
		{
			try
			{
				// The Tag holds the graph's index so a click handler can tell which graph was
				// chosen. FindResource throws if the "StackMenuItem" style cannot be found.
				return new System.Windows.Controls.MenuItem { Header = graphDefinition.Name, Tag = graphDefinition.Index, Style = (System.Windows.Style)FindResource("StackMenuItem") };
			}
			catch (Exception ex)
			{
				A.VQ.I(ex, this, graphDefinition);
				throw;
			}
		}

		private bool FilterOut(IConnection c)
		{
			try
			{
				// True for every connection except eCon, so it can drop that one connection from a
				// sequence.
				return c != eCon;
			}
			catch (Exception ex)
			{
				A.VQ.I(ex, this, c);
				throw;
			}
		}

		private bool RaycastOracleFilter(RadDiagramConnection c)
		{
			try
			{
				// True only when both endpoints are selected. The target is checked first and
				// short-circuits the source check.
				if (!SelectedItems.Contains(c.Target))
					return false;
				return SelectedItems.Contains(c.Source);
			}
			catch (Exception ex)
			{
				A.VQ.I(ex, this, c);
				throw;
			}
		}
		private void HandleConnectionUpdate(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				// Posts SetConnectedness at Render priority so the connection states are refreshed
				// on the UI thread.
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(SetConnectedness));
			}
			catch (Exception ex)
			{
				A.VQ.S(ex, this, sender, e);
				throw;
			}
		}

		private bool FindOutPort(Port pt)
		{
			try
			{
				// String equality here is ordinal and case-sensitive, so "Out" does not match
				// "out".
				return pt.Name == _fromPort;
			}
			catch (Exception ex)
			{
				A.VQ.I(ex, this, pt);
				throw;
			}
		}

		private bool FindInPort(Port pt)
		{
			try
			{
				return pt.Name == _toPort;
			}
			catch (Exception ex)
			{
				A.VQ.I(ex, this, pt);
				throw;
			}
		}

		/// <summary>
		/// Does the same as HandleConnectionUpdate, but also reports exceptions thrown inside the
		/// posted action.
		/// </summary>
		private void OnUpdateConnectionStates(object sender, System.Timers.ElapsedEventArgs o)
		{
			try
			{
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
				 {
					 try
					 {
						 SetConnectedness();
					 }
					 catch (Exception ex)
					 {
						 A.VQ.C(ex, this);
						 throw;
					 }
				 }));
			}
			catch (Exception ex)
			{
				A.VQ.S(ex, this, sender, o);
				throw;
			}
		}

		/// <summary>
		/// A synchronous overload for callers that are already on the UI thread.
		/// </summary>
		private void OnUpdateConnectionStates()
		{
			try
			{
				SetConnectedness();
			}
			catch (Exception ex)
			{
				A.VQ.C(ex, this);
				throw;
			}
		}

		private bool IsNotEconNode(IConnection n)
		{
			try
			{
				return n != eCon;
			}
			catch (Exception ex)
			{
				A.VQ.I(ex, this, n);
				throw;
			}
		}
	}
}
