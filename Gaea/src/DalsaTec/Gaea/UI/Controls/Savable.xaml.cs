/*
 * A WPF panel for one node's export settings: an on/off switch for exporting, a menu that picks
 * which output ports are saved, a file-format list and an editable file name. When the control
 * loads, it hooks the name box's handlers and calls Refresh. Refresh rebuilds the port menu and
 * the format list from the node, then turns the editors on or off from node.SaveEnabled. The menu
 * items that PopulatePorts creates are kept in fields, and the enable pass and the
 * All/None/Primary handlers reach them there. Every edit is written straight to the node or its
 * ports.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.UI.Utilities;

namespace DalsaTec.Gaea.UI.Controls
{
    public partial class Savable : UserControl
    {
        #region Private Fields

        /// <summary>
        /// The model that every control here reads from and writes to; it is set once, in the
        /// constructor.
        /// </summary>
        internal Node node;
        /// <summary>
        /// Holds the name-box text from the last focus or commit, which Escape puts back.
        /// </summary>
        internal string fileNameTemp;
        internal MenuItem exportingToggle, mnuAll, mnuNone, mnuPrimary;
        private Brush brush;

        #endregion Private Fields

        #region Constructors

        public Savable(Node _node)
        {
            InitializeComponent();

            Loaded += Savable_Loaded;

            node = _node;
        }

        #endregion Constructors

        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, so each handler is
        /// removed before it is added, which keeps it from running twice.
        /// </summary>
        private void Savable_Loaded(object sender, RoutedEventArgs e)
        {
            displayLabel.GotFocus -= DisplayLabel_GotFocus;
            displayLabel.GotFocus += DisplayLabel_GotFocus;

            displayLabel.KeyUp -= DisplayLabel_KeyUp;
            displayLabel.KeyUp += DisplayLabel_KeyUp;
            TextBoxFocusHelper.RegisterFocus(displayLabel);

            Refresh();
        }

        #region Internal Methods

        /// <summary>
        /// PopulatePorts must run before UpdateControlStatus, because the status pass takes its
        /// background from rect.Fill, which PopulatePorts sets.
        /// </summary>
        internal void Refresh()
        {
            UpdateFilename();
            PopulatePorts();
            PopulateFormats();

            UpdateControlStatus(node.SaveEnabled);
            UpdatePortsMenuEnabledState();
        }

        internal void UpdateFilename()
        {
            displayLabel.Text = node.FileName;
        }

        /// <summary>
        /// Rebuilds the whole port menu each call. The order is the jump-to-node item, the Export
        /// toggle, one checkable item per output, then Primary, All and None.
        /// </summary>
        internal void PopulatePorts()
        {
            // The brush comes from a resource named after the node's category; if there is none,
            // brush and rect.Fill are null.
            brush = TryFindResource($"Color{node.Category}") as SolidColorBrush;
            rect.Fill = brush;

            miPortMenu.Items.Clear();

            var toNode = new MenuItem { Header = $"To Node: {node.DisplayName} {node.Name}" };
            toNode.Click += MiToNode_Click;
            miPortMenu.Items.Add(toNode);

            exportingToggle = new MenuItem
            {
                Header = "Export",
                IsChecked = node.SaveEnabled,
                IsCheckable = true,
                Foreground = brush,
                StaysOpenOnClick = true
            };
            // The handlers are attached after the initializer sets IsChecked, so the starting
            // state does not write back to the node.
            exportingToggle.Checked += ExportingToggle_Checked;
            exportingToggle.Unchecked += ExportingToggle_Unchecked;

            miPortMenu.Items.Add(exportingToggle);

            miPortMenu.Items.Add(new Separator());

            var ports = node.Outputs().ToArray();
            for (int i = 0; i < ports.Length; i++)
            {
                var port = ports[i];
                // Tag holds the Port itself; the enable pass and the bulk handlers find port items
                // by this Tag.
                var miPortItem = new MenuItem
                {
                    Header = port.DisplayName,
                    IsCheckable = true,
                    Tag = port,
                    IsChecked = port.Save,
                    StaysOpenOnClick = true
                };

                miPortItem.Checked += PortMenu_Checked;
                miPortItem.Unchecked += PortMenu_Unchecked;
                miPortMenu.Items.Add(miPortItem);
            }

            mnuAll = new MenuItem
            {
                Header = "All",
                StaysOpenOnClick = true
            };
            mnuNone = new MenuItem
            {
                Header = "None",
                StaysOpenOnClick = true
            };
            mnuPrimary = new MenuItem
            {
                Header = "Primary",
                StaysOpenOnClick = true
            };

            mnuAll.Click += MnuAll_Click;
            mnuNone.Click += MnuNone_Click;
            mnuPrimary.Click += MnuPrimary_Click;

            miPortMenu.Items.Add(new Separator());
            miPortMenu.Items.Add(mnuPrimary);
            miPortMenu.Items.Add(mnuAll);
            miPortMenu.Items.Add(mnuNone);
        }

        /// <summary>
        /// Only items tagged with a Port, plus the three bulk items, are greyed out to 0.33
        /// opacity; the jump-to-node and Export items stay usable, so export can be turned back on.
        /// </summary>
        private void UpdatePortsMenuEnabledState()
        {
            bool enabled = node.SaveEnabled;

            foreach (var item in miPortMenu.Items)
            {
                var menuItem = item as MenuItem;
                if (menuItem != null && menuItem.Tag is Port)
                {
                    menuItem.IsEnabled = enabled;
                    menuItem.Opacity = enabled ? 1 : 0.33;
                }
            }

            if (mnuAll != null)
            {
                mnuAll.IsEnabled = enabled;
                mnuAll.Opacity = enabled ? 1 : 0.33;
            }
            if (mnuNone != null)
            {
                mnuNone.IsEnabled = enabled;
                mnuNone.Opacity = enabled ? 1 : 0.33;
            }
            if (mnuPrimary != null)
            {
                mnuPrimary.IsEnabled = enabled;
                mnuPrimary.Opacity = enabled ? 1 : 0.33;
            }
        }

        private void MiToNode_Click(object sender, RoutedEventArgs e)
        {
            // Looks up the entry in O.Graph.Source whose Model is this node; if there is none,
            // nothing happens.
            var nodeView = (O.Graph.Source).FirstOrDefault(x => x.Model == node);
            if (nodeView == null)
                return;

            nodeView.Select(false);
            O.Graph.ZoomSelection();
        }

        private void MnuAll_Click(object sender, RoutedEventArgs e)
        {
            var ports = node.Outputs();
            foreach (var port in ports)
            {
                port.Save = true;
                // Tag is typed object, so == here compares references and only matches the menu
                // item built for this port. Checking the item also raises PortMenu_Checked, which
                // writes the same value again.
                foreach (var item in miPortMenu.Items.OfType<MenuItem>())
                {
                    if (item.Tag != null && item.Tag == port)
                        item.IsChecked = true;
                }
            }
            UpdatePortLabel();
        }

        private void MnuNone_Click(object sender, RoutedEventArgs e)
        {
            var ports = node.Outputs();
            foreach (var port in ports)
            {
                port.Save = false;
                foreach (var item in miPortMenu.Items.OfType<MenuItem>())
                {
                    if (item.Tag != null && item.Tag == port)
                        item.IsChecked = false;
                }
            }
            UpdatePortLabel();
        }

        /// <summary>
        /// First clears every port, then saves only the first output whose Type is PortType.Output.
        /// For example, with outputs A (Output), B and C, only A ends up saved and checked.
        /// </summary>
        private void MnuPrimary_Click(object sender, RoutedEventArgs e)
        {
            var ports = node.Outputs();
            foreach (var port in ports)
            {
                port.Save = false;
                foreach (var item in miPortMenu.Items.OfType<MenuItem>())
                {
                    if (item.Tag != null && item.Tag == port)
                        item.IsChecked = false;
                }
            }

            var port2 = node.Outputs().FirstOrDefault(x => x.Type == PortType.Output);
            if (port2 != null)
            {
                port2.Save = true;
            }

            // If no port qualifies, port2 is null and every tagged item is unchecked, so nothing
            // is saved.
            foreach (var item in miPortMenu.Items.OfType<MenuItem>())
            {
                if (item.Tag != null)
                    item.IsChecked = item.Tag == port2;
            }
            UpdatePortLabel();
        }

        private void PortMenu_Checked(object sender, RoutedEventArgs e)
        {
            if (((MenuItem)sender).Tag is Port port)
                port.Save = true;
            UpdatePortLabel();
        }

        private void PortMenu_Unchecked(object sender, RoutedEventArgs e)
        {
            if (((MenuItem)sender).Tag is Port port)
                port.Save = false;
            UpdatePortLabel();
        }

        internal void UpdatePortLabel()
        {
        }

        /// <summary>
        /// Handlers attached by an earlier call are still live during Clear and the re-adds. Clear
        /// leaves SelectedItem null, which the handler skips, and re-selecting node.Format writes
        /// back the same value.
        /// </summary>
        internal void PopulateFormats()
        {
            cboFormat.Items.Clear();

            foreach (var item in Enum.GetValues(typeof(FileFormats)))
            {
                var typeItem = new ComboBoxItem();
                typeItem.Content = item;

                cboFormat.Items.Add(typeItem);
                // Each item's Content holds the boxed enum value, which lets the selection handler
                // cast it back.
                if ((FileFormats)item == node.Format)
                    typeItem.IsSelected = true;
            }

            cboFormat.SelectionChanged -= CboFormat_SelectionChanged;
            cboFormat.SelectionChanged += CboFormat_SelectionChanged;
        }

        private void CboFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBoxItem = cboFormat.SelectedItem as ComboBoxItem;
            if (comboBoxItem != null)
            {
                object temp = comboBoxItem.Content;
                if (temp is FileFormats)
                {
                    FileFormats choice = (FileFormats)temp;
                    node.Format = choice;
                }
            }
        }

        private void ExportingToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            node.SaveEnabled = false;
            UpdateControlStatus(false);
            UpdatePortsMenuEnabledState();
        }

        private void ExportingToggle_Checked(object sender, RoutedEventArgs e)
        {
            node.SaveEnabled = true;
            UpdateControlStatus(true);
            UpdatePortsMenuEnabledState();
        }

        /// <summary>
        /// When enabled, the name box takes the category brush, or the ColorTransform resource if
        /// no category brush was found.
        /// </summary>
        internal void UpdateControlStatus(bool status)
        {
            displayLabel.IsEnabled = status;
            if (status)
                displayLabel.Background = rect.Fill ?? (Brush)TryFindResource("ColorTransform");
            else
                displayLabel.Background = (Brush)TryFindResource("ColorFileBoxDark");

            cboFormat.IsEnabled = status;
        }

        private void DisplayLabel_GotFocus(object sender, RoutedEventArgs e)
        {
            fileNameTemp = displayLabel.Text;
        }

        /// <summary>
        /// Return and Enter commit the text to node.FileName; Escape only puts back the stashed
        /// text and leaves the node unchanged.
        /// </summary>
        private void DisplayLabel_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var k = e.Key;
            if (k == System.Windows.Input.Key.Return || k == System.Windows.Input.Key.Enter)
            {
                fileNameTemp = displayLabel.Text;

                // An empty entry resets node.FileName to node.Name but leaves the box blank. The
                // stash is also left empty, so a following Escape restores an empty box.
                if (string.IsNullOrEmpty(fileNameTemp))
                {
                    displayLabel.Text = "";
                    node.FileName = node.Name;
                    return;
                }

                node.FileName = fileNameTemp;
                // After a commit the stash holds the committed name, so a later Escape with no new
                // focus restores it.
                fileNameTemp = node.FileName;
            }
            else if (k == System.Windows.Input.Key.Escape)
            {
                displayLabel.Text = fileNameTemp;
            }
        }

        #endregion Internal Methods
    }
}
