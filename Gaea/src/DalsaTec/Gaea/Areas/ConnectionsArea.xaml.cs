/*
 * Rebuilds the panel's connection list for each node that a node-changed event reports, so the
 * constructor's subscription drives every update.
 */
#pragma warning disable CS1591
using DalsaTec.Gaea.Controls.Connection;
using DalsaTec.Gaea.Engine.Fx;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Areas
{
    public partial class ConnectionsArea : Area
    {
        public ConnectionsArea()
        {
            InitializeComponent();

            G.AfterNodeChanged += G_AfterNodeChanged;
        }

        void G_AfterNodeChanged(Node sender)
        {
            // BeginInvoke returns at once, so the code raising the event is never blocked by the
            // rebuild.
            base.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                // The result goes into portStack, the StackPanel declared in the XAML.
                DalsaTec.Gaea.Controls.Connection.ConnectionView.Generate(sender, portStack, false);
            });
        }
    }
}
