/*
 * Shows and edits one node's save settings as a small row: a file name box, a color swatch, a
 * format list and a menu of output ports. The constructor only stores the node and its
 * SaveDefinition. Loaded wires the name box and calls Refresh, which rebuilds the name, the port
 * menu and the format list, then applies the enabled state. Menu and list handlers write straight
 * into the SaveDefinition or into each Port's IsExporting flag, and the Enabled toggle also dims
 * or restores the port entries. Nodes whose definition is marked exportable get a reduced form: a
 * read-only name, no format list, and a menu with only the go-to-node entry.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Controls
{
    public partial class Savable : UserControl
    {
        internal Node node;
        /// <summary>
        /// Text of the file name box when it gained focus, so Escape can restore it; after Tab or
        /// Enter it holds the committed text.
        /// </summary>
        internal string fileNameTemp;

        /// <summary>
        /// PopulatePorts builds these. For exportable nodes they stay null, except exportingToggle,
        /// which is created but never added to the menu; that is why the code that uses them checks
        /// for null.
        /// </summary>
        internal MenuItem exportingToggle, mnuAll, mnuNone, mnuPrimary, mnuIgnoreColorSpace;
        internal SaveDefinition def;
        /// <summary>
        /// Toolbox swatch brush that PopulatePorts looks up in resources; it also borders the
        /// Enabled toggle.
        /// </summary>
        private Brush brush;

        /// <summary>
        /// Only references are stored here; everything that touches the template's elements waits
        /// for Loaded.
        /// </summary>
        public Savable(Node _node)
        {
            InitializeComponent();
            node = _node;
            def = node.SaveDefinition;
            Loaded += Savable_Loaded;
        }

        /// <summary>
        /// Loaded can fire again when the control is re-added to the visual tree, so each handler
        /// is removed before it is added, which keeps a single subscription.
        /// </summary>
        private void Savable_Loaded(object sender, RoutedEventArgs e)
        {
            if (!def.IsExportableNode)
            {
                displayLabel.GotFocus -= DisplayLabel_GotFocus;
                displayLabel.GotFocus += DisplayLabel_GotFocus;
                displayLabel.KeyUp -= DisplayLabel_KeyUp;
                displayLabel.KeyUp += DisplayLabel_KeyUp;
                TextBoxFocusHelper.RegisterFocus(displayLabel);
            }
            else
            {
                // An exportable node shows its own name, and the name cannot be edited here.
                displayLabel.IsHitTestVisible = false;
            }
            Refresh();
        }

        /// <summary>
        /// Rebuilds the whole control from the node's save settings; safe to call again because the
        /// port menu and the format list are cleared first.
        /// </summary>
        internal void Refresh()
        {
            // Order matters: PopulatePorts sets rect.Fill and creates the menu items that
            // UpdateControlStatus and UpdatePortsMenuEnabledState read afterwards.
            UpdateFilename();
            PopulatePorts();
            PopulateFormats();
            UpdateControlStatus(node.SaveDefinition.IsEnabled);
            UpdatePortsMenuEnabledState();
            // For an exportable node mnuIgnoreColorSpace is still null, because PopulatePorts
            // returns before creating it. The option is offered only for PNG, Bmp, JPEG, TGA, Gif
            // and Qoi.
            if (mnuIgnoreColorSpace != null)
                mnuIgnoreColorSpace.IsEnabled = node.SaveDefinition.Format is FileFormats.PNG or FileFormats.Bmp
                    or FileFormats.JPEG or FileFormats.TGA or FileFormats.Gif or FileFormats.Qoi;
        }

        private void DisplayLabel_GotFocus(object sender, RoutedEventArgs e)
        {
            fileNameTemp = displayLabel.Text;
        }

        /// <summary>
        /// The file name is written only on Tab or Enter, not while the user types.
        /// </summary>
        private void DisplayLabel_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                case Key.Enter:
                    fileNameTemp = displayLabel.Text;
                    // An empty box falls back to the node name as the file name while the box
                    // stays blank; for example, clearing the box on a node named Mountain and
                    // pressing Enter saves Mountain.
                    if (string.IsNullOrEmpty(fileNameTemp))
                    {
                        displayLabel.Text = "";
                        node.SaveDefinition.Filename = node.Name;
                    }
                    else
                        node.SaveDefinition.Filename = fileNameTemp;
                    break;
                case Key.Escape:
                    // Escape restores the text from focus time, or the committed text after a
                    // commit.
                    displayLabel.Text = fileNameTemp;
                    break;
            }
        }

        /// <summary>
        /// Exportable nodes show their name; other nodes show the stored file name.
        /// </summary>
        internal void UpdateFilename()
        {
            if (def.IsExportableNode)
            {
                displayLabel.Text = node.Name;
            }
            else
            {
                displayLabel.Text = node.SaveDefinition.Filename;
            }
        }
        internal void PopulatePorts()
        {
            // FindResource throws if no resource matches the toolbox key. The cast yields null
            // when the resource is not a SolidColorBrush, and UpdateControlStatus then falls back
            // to the default label brush.
            brush = FindResource($"Swatch-Toolbox-{node.Metadata.Toolbox}") as SolidColorBrush;
            rect.Fill = brush;
            miPortMenu.Items.Clear();

            // In a WPF header a single underscore marks the access key, so "_N" makes N the
            // shortcut, and each underscore in the node name is doubled so that it shows
            // literally.
            MenuItem miToNode = new MenuItem() { Header = "_Node: " + node.Name.Replace("_", "__") };
            miToNode.Click += MiToNode_Click;
            miPortMenu.Items.Add(miToNode);

            exportingToggle = new MenuItem()
            {
                Header = "Enabled",
                IsChecked = node.SaveDefinition.IsEnabled,
                IsCheckable = true,
                BorderBrush = brush,
                StaysOpenOnClick = true
            };

            // Exportable nodes get only the go-to-node entry.
            if (def.IsExportableNode)
            {
                return;
            }

            exportingToggle.Checked -= ExportingToggle_Checked;
            exportingToggle.Unchecked -= ExportingToggle_Unchecked;
            exportingToggle.Checked += ExportingToggle_Checked;
            exportingToggle.Unchecked += ExportingToggle_Unchecked;
            miPortMenu.Items.Add(exportingToggle);

            miPortMenu.Items.Add(new Separator());

            // Each output port gets one checkable entry that carries the Port as its DataContext;
            // the check handlers and the quick options find ports through that DataContext.
            foreach (Port port in node.Outs)
            {
                MenuItem mi = new MenuItem()
                {
                    Header = port.Name,
                    IsCheckable = true,
                    DataContext = port,
                    IsChecked = port.IsExporting,
                    StaysOpenOnClick = true,
                };
                mi.Checked -= PortMenu_Checked;
                mi.Checked += PortMenu_Checked;
                mi.Unchecked -= PortMenu_Unchecked;
                mi.Unchecked += PortMenu_Unchecked;
                miPortMenu.Items.Add(mi);
            }
            mnuAll = new MenuItem() { Header = "Mark all", StaysOpenOnClick = true, };
            mnuNone = new MenuItem() { Header = "Mark none", StaysOpenOnClick = true, };
            mnuPrimary = new MenuItem() { Header = "Primary Only", StaysOpenOnClick = true };
            mnuAll.Click += MnuAll_Click;
            mnuNone.Click += MnuNone_Click;
            mnuPrimary.Click += MnuPrimary_Click;

            miPortMenu.Items.Add(new Separator());
            miPortMenu.Items.Add(mnuPrimary);
            miPortMenu.Items.Add(mnuAll);
            miPortMenu.Items.Add(mnuNone);
            miPortMenu.Items.Add(new Separator());

            mnuIgnoreColorSpace = new MenuItem()
            {
                Header = "Ignore ColorSpace",
                ToolTip = "Ignore ColorSpace in Build Settings. Useful for Normals and other technical maps.",
                StaysOpenOnClick = true,
                IsCheckable = true,
                IsChecked = node.SaveDefinition.IgnoreColorSpace
            };
            mnuIgnoreColorSpace.Click += MnuIgnoreColorSpace_Click;
            miPortMenu.Items.Add(mnuIgnoreColorSpace);
        }

        private void MnuIgnoreColorSpace_Click(object sender, RoutedEventArgs e)
        {
            node.SaveDefinition.IgnoreColorSpace = mnuIgnoreColorSpace.IsChecked;
        }

        /// <summary>
        /// Only entries whose DataContext is a Port, plus the three quick options, are dimmed. The
        /// go-to-node entry, the Enabled toggle and Ignore ColorSpace stay active, so exporting can
        /// be switched back on.
        /// </summary>
        private void UpdatePortsMenuEnabledState()
        {
            bool isEnabled = node.SaveDefinition.IsEnabled;

            foreach (var item in miPortMenu.Items)
            {
                if (item is MenuItem mi && mi.DataContext is Port)
                {
                    mi.IsEnabled = isEnabled;
                    mi.Opacity = isEnabled ? 1.0 : 0.45; // visual dim
                }
            }

            // Dim quick options too
            if (mnuAll != null)
            {
                mnuAll.IsEnabled = isEnabled;
                mnuAll.Opacity = isEnabled ? 1.0 : 0.45;
            }
            if (mnuNone != null)
            {
                mnuNone.IsEnabled = isEnabled;
                mnuNone.Opacity = isEnabled ? 1.0 : 0.45;
            }
            if (mnuPrimary != null)
            {
                mnuPrimary.IsEnabled = isEnabled;
                mnuPrimary.Opacity = isEnabled ? 1.0 : 0.45;
            }
        }

        private void MiToNode_Click(object sender, RoutedEventArgs e)
        {
            // Looks the node up by Id in O.Graph.Source, selects it, then zooms the view to the
            // selection.
            O.Graph.Source[node.Id].Select();
            O.Graph.ZoomSelection();
        }

        /// <summary>
        /// Checking a port entry that was unchecked also raises Checked, so PortMenu_Checked runs
        /// and sets the same IsExporting value again.
        /// </summary>
        private void MnuAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (Port port in node.Outs)
            {
                port.IsExporting = true;
                foreach (MenuItem item in miPortMenu.Items.OfType<MenuItem>())
                {
                    if (item.DataContext != null && item.DataContext == port)
                    {
                        item.IsChecked = true;
                    }
                }
            }
            UpdatePortLabel();
        }

        private void MnuNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (Port port in node.Outs)
            {
                port.IsExporting = false;
                foreach (MenuItem item in miPortMenu.Items.OfType<MenuItem>())
                {
                    if (item.DataContext != null && item.DataContext == port)
                    {
                        item.IsChecked = false;
                    }
                }
            }
            UpdatePortLabel();
        }

        /// <summary>
        /// Clears every port, marks only the first output that matches the flag test below, then
        /// syncs the check marks to that single port.
        /// </summary>
        private void MnuPrimary_Click(object sender, RoutedEventArgs e)
        {
            foreach (Port port in node.Outs)
            {
                port.IsExporting = false;
                foreach (MenuItem item in miPortMenu.Items.OfType<MenuItem>())
                {
                    if (item.DataContext != null && item.DataContext == port)
                    {
                        item.IsChecked = false;
                    }
                }
            }
            // HasFlag with a combined value is true only when Normals, Color and Flow are all set
            // on the port's Type; if no port matches, portOut is null and every port stays off.
            Port portOut = node.Outs.FirstOrDefault(x => x.Type.HasFlag(PortType.Normals | PortType.Color | PortType.Flow));
            if (portOut != null)
            {
                portOut.IsExporting = true;
            }

            // Port entries end up checked only for portOut; when portOut is null, every entry with
            // a DataContext is unchecked.
            foreach (MenuItem item in miPortMenu.Items.OfType<MenuItem>())
            {
                if (item.DataContext != null)
                {
                    item.IsChecked = item.DataContext == portOut;
                }
            }
            UpdatePortLabel();
        }

        /// <summary>
        /// These handlers run both for user clicks and when the quick options set IsChecked in
        /// code.
        /// </summary>
        private void PortMenu_Checked(object sender, RoutedEventArgs e)
        {
            var port = ((MenuItem)sender).DataContext as Port;
            if (port != null) port.IsExporting = true;
            UpdatePortLabel();
        }
        private void PortMenu_Unchecked(object sender, RoutedEventArgs e)
        {
            Port port = ((MenuItem)sender).DataContext as Port;
            port.IsExporting = false;
            UpdatePortLabel();
        }

        internal void UpdatePortLabel()
        {
        }

        /// <summary>
        /// Both toggle handlers write IsEnabled to the definition first, then restyle the label,
        /// the format list and the port entries to match.
        /// </summary>
        private void ExportingToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            node.SaveDefinition.IsEnabled = false;
            UpdateControlStatus(false);
            UpdatePortsMenuEnabledState();
        }

        private void ExportingToggle_Checked(object sender, RoutedEventArgs e)
        {
            node.SaveDefinition.IsEnabled = true;
            UpdateControlStatus(true);
            UpdatePortsMenuEnabledState();
        }
        /// <summary>
        /// Applies one enabled state to the name box, its color and the format list; the ID stripes
        /// depend only on the node's custom color.
        /// </summary>
        internal void UpdateControlStatus(bool status)
        {
            displayLabel.IsEnabled = status;
            if (!status)
            {
                displayLabel.Foreground =
                    (Brush)FindResource("Accent-Muted-Red");
            }
            else
            {
                // rect.Fill is the toolbox swatch from PopulatePorts, so an enabled label takes
                // the toolbox color; Label-Default is used only when that swatch is null.
                displayLabel.Foreground = rect.Fill ??
                    (Brush)FindResource("Label-Default");
            }

            // A positive CustomColor n draws the stripes with the brush named "Hilite-n", so 3
            // gives "Hilite-3"; zero or less hides them.
            if (node.CustomColor > 0)
            {
                idStripes.Stroke = WPF.GetSolidColorBrush($"Hilite-{node.CustomColor}");
                WPF.Visible(idStripes);
            }
            else
                WPF.Collapse(idStripes);

            cboFormat.IsEnabled = status;
        }
        internal void PopulateFormats()
        {
            // Exportable nodes have no format choice, so the list is collapsed.
            if (def.IsExportableNode)
            {
                WPF.Collapse(cboFormat);
                return;
            }

            // Cleared first, so a second Refresh or Loaded does not list every format again.
            cboFormat.Items.Clear();

            // Content holds the boxed FileFormats value, so CboFormat_SelectionChanged can read it
            // back with a type pattern.
            foreach (object format in Enum.GetValues(typeof(FileFormats)))
            {
                ComboBoxItem cbi = new ComboBoxItem() { Content = format };
                cboFormat.Items.Add(cbi);
                if ((FileFormats)format == node.SaveDefinition.Format)
                {
                    cbi.IsSelected = true;
                }
            }
            // On the first call the handler is attached only after the initial item is selected,
            // so that selection does not write the format back to the definition.
            this.cboFormat.SelectionChanged -= CboFormat_SelectionChanged;
            this.cboFormat.SelectionChanged += CboFormat_SelectionChanged;
        }
        private void CboFormat_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A cleared selection leaves SelectedItem null; the format is then kept and only the
            // Ignore ColorSpace availability is recomputed.
            if (cboFormat.SelectedItem is ComboBoxItem cbi)
            {
                object content = cbi.Content;
                if (content is FileFormats format)
                {
                    node.SaveDefinition.Format = format;
                }
            }

            mnuIgnoreColorSpace.IsEnabled = node.SaveDefinition.Format is FileFormats.PNG or FileFormats.Bmp
                or FileFormats.JPEG or FileFormats.TGA or FileFormats.Gif or FileFormats.Qoi;
        }
    }
}
