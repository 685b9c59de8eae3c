/*
 * Lets the user choose what feeds one port of a node. A node dropdown lists a "(None)" entry, the
 * graph's portals and the nodes viable for this node, and a port dropdown lists the chosen node's
 * outputs. BindData fills both lists from the port's current connection. The selection handlers
 * turn user choices into graph calls: None disconnects, a portal goes through ConnectPortal, and a
 * node refills the port list and reassigns the connection. The _bindingData flag marks fills done
 * in code, so the handlers ignore them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls.Elements;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using ApplicationHelper = DalsaTec.Gaea;

namespace DalsaTec.Gaea.Controls.Connection
{
    public partial class ConnectionControl : UserControl
    {
        /// <summary>
        /// Raised while the lists are filled in code, so the SelectionChanged handlers return
        /// before creating or deleting any connection.
        /// </summary>
        private bool _bindingData;

        public ConnectionControl()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty StackPositionProperty =
            DependencyProperty.Register(nameof(StackPosition), typeof(StackPosition), typeof(ConnectionControl),
                new PropertyMetadata(StackPosition.Middle));

        public StackPosition StackPosition
        {
            get => (StackPosition)GetValue(StackPositionProperty);
            set => SetValue(StackPositionProperty, value);
        }

        public Node Node { get; set; }

        public Port Port { get; set; }

        /// <summary>
        /// During loading this stops right after InitializeComponent, leaving Node and Port null,
        /// both lists empty and the label blank.
        /// </summary>
        public ConnectionControl(Node node, Port port, StackPosition pos = StackPosition.Middle) : this()
        {
            //Don't attempt to update during loading.
            if (ApplicationHelper.O.IsLoading)
            {
                return;
            }

            Node = node;
            Port = port;

            BindData();

            txbPort.Text = Port?.DisplayName;

            txbPort.ToolTip = Port?.DisplayName;

            StackPosition = pos;

            // Top rounds only the upper corners and Bottom only the lower ones, so rows stacked
            // Top, Middle, Bottom read as one rounded block; any other value stays square.
            border.CornerRadius = StackPosition switch
            {
                StackPosition.Top => new CornerRadius(4, 4, 0, 0),
                StackPosition.Middle => new CornerRadius(0),
                StackPosition.Bottom => new CornerRadius(0, 0, 4, 4),
                _ => new CornerRadius(0),
            };
        }

        /// <summary>
        /// Looks up both node elements by node Id and their port elements by name, and stops
        /// without change if any of them is missing. This node and port go into the graph's To
        /// fields and the portal's into its From fields before CreateConnection runs; then the
        /// lists are rebound and this port element is marked Linked.
        /// </summary>
        private void ConnectPortal(Port port)
        {
            NodeElement from =
                ApplicationHelper.O.Graph.Source.Values.FirstOrDefault(x => x.Node.Id == Node.Id);
            NodeElement to =
                ApplicationHelper.O.Graph.Source.Values.FirstOrDefault(x => x.Node.Id == port.Parent.Id);

            if (from == null || to == null)
            {
                return;
            }

            PortElement el1 = from.GetPort(Port.Name);
            PortElement el2 = to.GetPort(port.Name);

            if (el1 == null || el2 == null)
            {
                return;
            }

            ApplicationHelper.O.Graph.ToNode = from;
            ApplicationHelper.O.Graph.ToPort = el1;

            ApplicationHelper.O.Graph.FromNode = to;
            ApplicationHelper.O.Graph.FromPort = el2;

            ApplicationHelper.O.Graph.CreateConnection(false);

            BindData();

            el1.SetPortalState(PortalState.Linked);
        }

        /// <summary>
        /// The port list is usable only when a Node-type entry is selected and the list has items;
        /// the delete button is enabled only while the port has a connection.
        /// </summary>
        private void UpdateControlStates()
        {
            bool canChangePort = NodeDropdown.SelectedItem is ConnectionReference
            {
                Type: ConnectionReferenceType.Node
            };

            PortDropdown.IsEnabled = canChangePort && PortDropdown.HasItems;
            DeleteConnection.IsEnabled = Port?.Connection != null;
        }

        private void DeleteConnection_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
        }

        /// <summary>
        /// Without a graph element for this port's connection, nothing changes. If the connection's
        /// Parent is a portal, it is removed before the connection is deleted, and the lists are
        /// then rebound so they show no connection.
        /// </summary>
        private void Disconnect()
        {
            ConnectionElement element =
                ApplicationHelper.O.Graph.Connections.FirstOrDefault(x => x.Connection == Port?.Connection);

            if (element == null)
            {
                return;
            }

            // Unbookmarks the node at the connection's far side before it is cut.
            ProjectSession.CurrentTerrainState.NodeBookmarks.Remove(element.Connection.Parent.Parent.Id);

            if (element.Connection.Parent.IsPortal)
            {
                ApplicationHelper.O.Graph.RemovePortal(element.Connection.Parent);
            }

            ApplicationHelper.O.Graph.DeleteConnection(element, true);
            ApplicationHelper.O.Graph.RefreshAll();

            BindData();
        }

        private void Picker_Click(object sender, RoutedEventArgs e)
        {
            ApplicationHelper.O.Graph.StartNodePicker(NodePicked);
        }

        /// <summary>
        /// Only selects the dropdown entry whose Reference is the picked node; the SelectionChanged
        /// this raises does the connecting. A null pick, an unbound list or a node missing from the
        /// list changes nothing.
        /// </summary>
        private void NodePicked(NodeElement node)
        {
            if (node == null)
            {
                return;
            }

            if (NodeDropdown.ItemsSource is not List<ConnectionReference> list)
            {
                return;
            }

            ConnectionReference cr = list.FirstOrDefault(x => x.Reference == node.Node);

            if (cr == null)
            {
                return;
            }

            NodeDropdown.SelectedItem = cr;
        }

        private void NodeDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_bindingData || Node == null || Port == null)
            {
                return;
            }

            if (NodeDropdown.SelectedItem is not ConnectionReference cr)
            {
                return;
            }

            // A null Reference disconnects. A Port connects only when its type is Portal, and
            // otherwise nothing happens. A Node refills the port list, and ReassignConnection then
            // uses that list's preselected first output.
            switch (cr.Reference)
            {
                case null:
                    Disconnect();
                    break;
                case global::DalsaTec.Gaea.Engine.Fx.Port when cr.Type == ConnectionReferenceType.Portal:
                    ConnectPortal(cr.Reference as Port);
                    break;
                case global::DalsaTec.Gaea.Engine.Fx.Node:
                    PopulatePorts();
                    ReassignConnection();
                    break;
            }

            UpdateControlStates();
        }

        private void PortDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_bindingData)
            {
                return;
            }

            ReassignConnection();
            UpdateControlStates();
        }

        /// <summary>
        /// The source is the selected node with the chosen output port, and the destination is this
        /// Node and Port. Both elements are resolved through ElementHelper and GetPort by name, and
        /// any missing piece stops the call without change.
        /// </summary>
        private void ReassignConnection()
        {
            if (NodeDropdown.SelectedItem is not ConnectionReference { Type: ConnectionReferenceType.Node } cr)
            {
                return;
            }

            if (PortDropdown.SelectedItem is not Port outboundPort)
            {
                return;
            }

            NodeElement fromNode = ElementHelper.NodeElement(cr.Reference as Node);
            NodeElement toNode = ElementHelper.NodeElement(Node);

            if (fromNode == null || toNode == null)
            {
                return;
            }

            PortElement fromPort = fromNode.GetPort(outboundPort.Name);
            PortElement toPort = toNode.GetPort(Port.Name);

            if (fromPort == null || toPort == null)
            {
                return;
            }

            ApplicationHelper.O.Graph.CreateConnection(fromNode, fromPort, toNode, toPort, true);
            ApplicationHelper.O.Graph.RefreshAll();
        }

        /// <summary>
        /// The first output is preselected under the binding flag, so preselecting alone connects
        /// nothing. The finally block restores the flag's earlier value on every exit, including
        /// the early returns.
        /// </summary>
        private void PopulatePorts()
        {
            bool saveBindingData = _bindingData;
            _bindingData = true;

            try
            {
                PortDropdown.ItemsSource = null;

                if (NodeDropdown.SelectedItem is not ConnectionReference cr)
                {
                    return;
                }

                if (cr.Reference is not Node selectedNode)
                {
                    return;
                }

                PortDropdown.ItemsSource = selectedNode.Outs;

                if (selectedNode.Outs.Length > 0)
                {
                    PortDropdown.SelectedItem = selectedNode.Outs[0];
                }
            }
            finally
            {
                _bindingData = false;
                _bindingData = saveBindingData;
            }
        }

        /// <summary>
        /// Builds the list as None, then portals, then nodes viable for Node, and selects the
        /// entries that match the current connection. With no connection, targetNode is null, so
        /// the selection falls on an entry with a null Reference and the port list stays empty. The
        /// finally block leaves _bindingData false and recomputes control enablement on every exit.
        /// </summary>
        private void BindData()
        {
            List<ConnectionReference> connectionDropdownSource = new()
            {
                new ConnectionReference
                {
                    Name = "(None)",
                    Type = ConnectionReferenceType.Node
                }
            };

            connectionDropdownSource.AddRange(
                ApplicationHelper.O.Graph.GetPortals().Select(x => new ConnectionReference(x)));

            connectionDropdownSource.AddRange(
                ApplicationHelper.O.Graph.GetViableConnections(Node).Select(x => new ConnectionReference(x)));

            List<ConnectionReference> source = connectionDropdownSource;

            bool wasBindingData = _bindingData;
            _bindingData = true;

            try
            {
                NodeDropdown.ItemsSource = null;
                PortDropdown.ItemsSource = null;

                if (Node == null || Port == null)
                {
                    return;
                }

                NodeDropdown.ItemsSource = source;

                Node targetNode = Port.Connection?.Target?.Parent;

                NodeDropdown.SelectedItem =
                    source.FirstOrDefault(x => x.Reference == targetNode);

                PortDropdown.ItemsSource = targetNode?.Outs;

                PortDropdown.SelectedItem =
                    targetNode?.Outs.FirstOrDefault(x => x.Name == Port.Connection?.Target?.Name);
            }
            finally
            {
                _bindingData = wasBindingData;
                _bindingData = false;

                UpdateControlStates();
            }
        }
    }
}
