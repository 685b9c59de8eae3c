/*
 * Rebuilds the connection port view for a node whenever the tool window manager reports that node
 * changed, queuing the rebuild on this area's UI dispatcher.
 */
using DalsaTec.Gaea.Controls.Connection;
using DalsaTec.Gaea.Controls.Tools;
using DalsaTec.Gaea.Engine.Constants;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Editor.Views;
using System;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Areas
{
  public partial class ConnectionsArea : Area
  {
    public ConnectionsArea()
    {
      InitializeComponent();
      Controls.ToolWindowManager.Current.AfterNodeChanged += G_AfterNodeChanged;
    }

    private void G_AfterNodeChanged(Node sender)
    {
      // BeginInvoke queues the rebuild at render priority instead of running it inside the event
      // call, so portStack is touched only on its own dispatcher thread.
      Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
      {
        ConnectionView.Generate(sender, portStack, false);
      }));
    }
  }
}
