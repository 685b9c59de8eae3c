/*
 * A dialog that lists the output ports of one node and the input ports of the other, then writes
 * the chosen pair back into graph.FromPort and graph.ToPort when the user confirms. graph, along
 * with its FromPort, FromNode and ToNode, must be set before the window loads. When FromPort is
 * not an output, the nodes' roles are swapped and IsReverse records this so that the labels and
 * results are mapped back.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

public partial class CreateConnectionWindow
{
	public GraphControl graph;
	public bool IsReverse;
	public Port[] InPorts = [];
	public Port[] OutPorts = [];

	public CreateConnectionWindow()
	{
		InitializeComponent();
		Loaded += CreateConnectionWindow_Loaded;
	}

	void CreateConnectionWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
	{
		// The Tag marks ports that already have a connection, for the list's item style to read.
		var CreateItem = (Port p) =>
		{
			return new System.Windows.Controls.ListBoxItem()
			{
				Content = p.Name,
				DataContext = p,
				Tag = p.IsConnected ? "connected" : null
			};
		};

		if (graph.FromPort.IsOut())
		{
			InPorts = graph.ToNode.Node.Ins;
			OutPorts = graph.FromNode.Node.Outs;
		}
		else
		{
			InPorts = graph.FromNode.Node.Ins;
			OutPorts = graph.ToNode.Node.Outs;
			IsReverse = true;
		}

		foreach (var port in InPorts) lstToPorts.Items.Add(CreateItem(port));
		foreach (var port in OutPorts) lstFromPorts.Items.Add(CreateItem(port));

		if (IsReverse)
		{
			FromLabel.Text = $"From {graph.ToNode.DisplayName}:";
			ToLabel.Text = $"To {graph.FromNode.DisplayName}:";
		}
		else
		{
			FromLabel.Text = $"From {graph.FromNode.DisplayName}:";
			ToLabel.Text = $"To {graph.ToNode.DisplayName}:";
		}
	}

	void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}

	void BtnCreate_OnClick(object sender, System.Windows.RoutedEventArgs e)
	{
		// Both lists need a selection. Otherwise the click does nothing and the dialog stays open.
		if (lstFromPorts.SelectedItem is null || lstToPorts.SelectedItem is null) return;

		if (IsReverse)
		{
			// In reverse mode the chosen output goes into graph.ToPort and the chosen input into
			// graph.FromPort, keeping the graph's original orientation. Each port is looked up
			// again through graph.Source by its parent's id and its name.
			var fromPort = (lstFromPorts.SelectedItem as System.Windows.Controls.ListBoxItem).DataContext as Port;

			graph.ToPort = graph.Source[fromPort.Parent.Id].GetPort(fromPort.Name);


			var toPort = (lstToPorts.SelectedItem as System.Windows.Controls.ListBoxItem).DataContext as Port;

			graph.FromPort = graph.Source[toPort.Parent.Id].GetPort(toPort.Name);
		}
		else
		{
			var fromPort = (lstFromPorts.SelectedItem as System.Windows.Controls.ListBoxItem).DataContext as Port;

			graph.FromPort = graph.Source[fromPort.Parent.Id].GetPort(fromPort.Name);


			var toPort = (lstToPorts.SelectedItem as System.Windows.Controls.ListBoxItem).DataContext as Port;

			graph.ToPort = graph.Source[toPort.Parent.Id].GetPort(toPort.Name);
		}

		DialogResult = true;
		Close();
	}
}
