/*
 * Dialog for choosing which output port to connect to which input port between the graph's
 * FromNode and ToNode. The caller must set graph before the window loads, since Loaded reads its
 * nodes and FromPort. On load, each port becomes a list item carrying the Port in its Tag. On
 * Create, the two selections are resolved again through graph.Source by parent UID and port name,
 * then written to graph.FromPort and graph.ToPort. DialogResult is true only on that path.
 */
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Graph.Dialog
{
    /// <summary>
    /// Interaction logic for CreateConnectionWindow.xaml
    /// </summary>
    public partial class CreateConnectionWindow : Window
    {
        public GraphControl graph;
        public bool IsReverse = false;

        public Port[] InPorts = [];
        public Port[] OutPorts = [];

        public CreateConnectionWindow()
        {
            InitializeComponent();
            Loaded += CreateConnectionWindow_Loaded;
        }

        private void CreateConnectionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // If the drag started on an output, inputs come from ToNode and outputs from FromNode;
            // otherwise the roles swap and IsReverse records it.
            switch (graph.FromPort.IsOut())
            {
                case true:
                    InPorts = graph.ToNode.Node.GetInPorts();
                    OutPorts = graph.FromNode.Node.GetOutPorts();
                    break;
                case false:
                    InPorts = graph.FromNode.Node.GetInPorts();
                    OutPorts = graph.ToNode.Node.GetOutPorts();
                    IsReverse = true;
                    break;
            }

            // lstToPorts always lists inputs and lstFromPorts always lists outputs, whatever the
            // direction.
            foreach (Port p in InPorts)
                lstToPorts.Items.Add(BuildItem(p));

            foreach (Port p in OutPorts)
                lstFromPorts.Items.Add(BuildItem(p));

            if (IsReverse)
            {
                FromLabel.Text = $"To {graph.ToNode.DisplayName}:";
                ToLabel.Text = $"Connect from {graph.FromNode.DisplayName}:";
            }
            else
            {
                FromLabel.Text = $"To {graph.FromNode.DisplayName}:";
                ToLabel.Text = $"Connect from {graph.ToNode.DisplayName}:";
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnCreate_OnClick(object sender, RoutedEventArgs e)
        {
            // Without a selection in both lists, the dialog stays open and the graph is left
            // unchanged.
            if (lstFromPorts.SelectedItem == null || lstToPorts.SelectedItem == null)
                return;

            switch (IsReverse)
            {
                case true:
                {
                    var toPort = (lstFromPorts.SelectedItem as ListBoxItem)?.Tag as Port;
                    // The port assigned is the one looked up through Source by parent UID and
                    // name, not the instance stored in the Tag.
                    graph.ToPort = graph.Source.GetAssociatedNode(toPort.Parent.UID).GetPort(toPort.Name);

                    var fromPort = (lstToPorts.SelectedItem as ListBoxItem)?.Tag as Port;
                    graph.FromPort = graph.Source.GetAssociatedNode(fromPort.Parent.UID).GetPort(fromPort.Name);
                    break;
                }
                case false:
                {
                    // When not reversed, the selected output becomes FromPort and the selected
                    // input becomes ToPort; the reverse case swaps these two targets.
                    var toPort = (lstFromPorts.SelectedItem as ListBoxItem)?.Tag as Port;
                    graph.FromPort = graph.Source.GetAssociatedNode(toPort.Parent.UID).GetPort(toPort.Name);

                    var fromPort = (lstToPorts.SelectedItem as ListBoxItem)?.Tag as Port;
                    graph.ToPort = graph.Source.GetAssociatedNode(fromPort.Parent.UID).GetPort(fromPort.Name);
                    break;
                }
            }

            DialogResult = true;
            Close();
        }

        internal static ListBoxItem BuildItem(Port p)
        {
            ListBoxItem lbi = new();
            lbi.Content = p.Name;
            lbi.Tag = p;
            // Only required ports get a tooltip.
            lbi.ToolTip = p.IsRequired() ? "Required" : null;

            return lbi;
        }
    }
}
