/*
 * Builds a per-layer header control that shows a node's editable name, a resolution picker and an
 * outputs menu, all wired to the given layer. The constructor only stores the layer, and all
 * wiring waits for the Loaded event. Loaded binds the name box, resolution combo and output menu
 * items two-way to the layer and its output ports. It then builds a custom right-click menu for
 * the name box. SetMenuText is the shared routine that turns the active state of the main outputs
 * into the outputs menu header, and each path that changes outputs calls it afterwards. Every
 * handler and helper except the constructor reports exceptions through
 * GaeaException.HandleException and then rethrows them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Gaea.Engine;
using Gaea.Engine.Core.DataTypes;
using Gaea.Engine.Core.Extraction;
using Gaea.Engine.Core.Layer;
using Gaea.Layers.Output;
using System.Windows.Input;
using System.Media;
using Gaea.Engine.Core.Node;
using System.Windows.Media;
using System.Linq;

namespace Gaea.UI.Controls
{
    /// <summary>
    ///     Interaction logic for SavableEx.xaml
    /// </summary>
    public partial class SavableEx : UserControl
    {
        /// <summary>
        /// Set once Loaded has finished wiring. WPF raises Loaded again whenever the control
        /// re-enters the visual tree, and without this guard menu items, bindings and handlers
        /// would be added a second time.
        /// </summary>
        private bool contextLoaded;
        /// <summary>
        /// The layer this control edits, fixed at construction. The name binding, resolution
        /// binding, output menu items and caption changes all read or write it.
        /// </summary>
        private LayerBase layer;
        /// <summary>
        /// Built once by BuildMyContextMenu at the end of Loaded and opened on right mouse release
        /// over the name box.
        /// </summary>
        private ContextMenu myContextMenu;
        /// <summary>
        /// Snapshot of the name box text taken on focus, restored on Escape and cleared after Enter
        /// or Escape.
        /// </summary>
        private string _editingText = "";

        public SavableEx(LayerBase _layer)
        {
            InitializeComponent();

            layer = _layer;

            // Wiring is deferred to Loaded so that the XAML-defined parts and resources are
            // available when it runs.
            Loaded += SavableEx_Loaded;
        }

        private void SavableEx_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (contextLoaded)
                {
                    return;
                }

                // Picks the label colour from the layer's node class; see ModifierCache.
                var mod = ModifierCache(layer);

                DisplayLabel.Foreground = mod;

                // The header is recomputed whenever the outputs submenu opens or closes, so it
                // reflects any toggles made through the bound check items.
                MnuOutputs.SubmenuOpened += (sndr, evtargs) =>
                {
                    try
                    {
                        SetMenuText();
                    }

                    catch (Exception ex)
                    {
                        GaeaException.HandleException(ex);
                        throw;
                    }
                };
                
                MnuOutputs.SubmenuClosed += (sndr, evtargs) =>
                {
                    try
                    {
                        SetMenuText();
                    }

                    catch (Exception ex)
                    {
                        GaeaException.HandleException(ex);
                        throw;
                    }
                };

                // First menu entry is a check item bound two-way to the layer property named by
                // Constants.ShowSpacingText, using the layer as its DataContext.
                var mnuSpacing = new MenuItem {Header = Constants.SpacingText, IsCheckable = Constants.True, DataContext = layer};
                mnuSpacing.SetBinding(MenuItem.IsCheckedProperty,
                    new Binding(Constants.ShowSpacingText) {Mode = BindingMode.TwoWay});
                MnuOutputs.Items.Add(mnuSpacing);
                MnuOutputs.Items.Add(new Separator());

                ComboResolution.Text = Constants.Empty;

                // Blend layers call GetAvailableResolutions with no argument, and every other
                // resolution type passes true. The resulting values fill the combo in order, so an
                // item's position is the index stored in layer.Resolution.
                var r = layer.ResolutionType != ResolutionType.BlendLayers
                    ? HelperFunctions.GetAvailableResolutions(true)
                    : HelperFunctions.GetAvailableResolutions();

                foreach (var rX in r)
                {
                    ComboResolution.Items.Add(new ComboBoxItem {Content = rX.Value});
                }

                switch (layer.ResolutionType)
                {
                    case ResolutionType.ExportLayers:
                        // Export layers get a disabled outputs menu. The header set here is
                        // replaced by the SetMenuText call near the end of this method, so only
                        // the disabled state lasts.
                        MnuOutputs.IsEnabled = Constants.False;
                        MnuOutputs.Header = Constants.Common;
                        break;
                    default:
                        MnuOutputs.IsEnabled = Constants.True;
                        break;
                }

                var combineOutputsBinding = Constants.True;
                // Mesh outputs hide the resolution combo and skip its binding. Save outputs and
                // tiled meshes force it visible. Any other layer type keeps the visibility and
                // binding that the XAML and the flag give it.
                switch (layer)
                {
                    case MeshOutput mo:
                        ComboResolution.Visibility = Visibility.Hidden;
                        combineOutputsBinding = Constants.False;
                        break;
                    case SaveOutput so:
                        ComboResolution.Visibility = Visibility.Visible;
                        break;
                    case TiledMesh so:
                        ComboResolution.Visibility = Visibility.Visible;
                        break;
                }

                if (combineOutputsBinding)
                {
                    // SelectedIndex is bound two-way to layer.Resolution, so the index assignments
                    // below also write back into the layer.
                    ComboResolution.SetBinding(Selector.SelectedIndexProperty,
                        new Binding(Constants.Resolution) {Source = layer, Mode = BindingMode.TwoWay});
                    // When the app setting names a concrete default and the layer is still at the
                    // auto index, the setting wins. Otherwise an index past the end of the list is
                    // reset to the setting. For example, with five items a stored index of 7 is
                    // replaced by optDefaultResolution before it is selected.
                    if (Configuration.GetAppSettings().optDefaultResolution != Constants.Auto &&
                        layer.Resolution == Constants.AutoIndex)
                    {
                        ComboResolution.SelectedIndex = Configuration.GetAppSettings().optDefaultResolution;
                    }
                    else
                    {
                    
                        if (layer.Resolution >= ComboResolution.Items.Count)
                        {
                            layer.Resolution = Configuration.GetAppSettings().optDefaultResolution;
                        }

                        ComboResolution.SelectedIndex = layer.Resolution;
                    }

                                // Attached after the initial selection, so only later changes go
                                // through this handler, which copies the new index into the layer
                                // again.
                                ComboResolution.SelectionChanged += (sndr, evtargs) =>
                                {
                                    try
                                    {
                                        layer.Resolution = ComboResolution.SelectedIndex;
                                    }

                                    catch (Exception ex)
                                    {
                                        GaeaException.HandleException(ex);
                                        throw;
                                    }
                                };
                }

                // One checkable item is created for each output port, in port order, with the port
                // as its DataContext. The Select projection is lazy, so each item is built as the
                // loop reaches it.
                foreach (var p in layer.Ports.Where(p => p.PortType == PortType.Output).Select(p =>
                         {
                             var mnu = new MenuItem
                                 {Header = HelperFunctions.GetPortDisplayName(p), IsCheckable = Constants.True, DataContext = p};
                             return mnu;
                         }))
                {
                    // Ticking an item flips the port's IsActive-named property through the two-way
                    // binding, without a click handler.
                    p.SetBinding(MenuItem.IsCheckedProperty,
                        new Binding(Constants.IsActive) {Mode = BindingMode.TwoWay});
                    MnuOutputs.Items.Add(p);
                }

                // The name box edits the layer's CustomName directly. Enter and Escape handling
                // and the focus snapshot are added on top of that binding.
                DisplayLabel.SetBinding(TextBox.TextProperty,
                    new Binding(Constants.CustomName) {Source = layer, Mode = BindingMode.TwoWay});
                DisplayLabel.KeyUp += DisplayLabel_KeyUp;
                DisplayLabel.GotFocus += DisplayLabel_GotFocus;
                DisplayLabel.PreviewMouseRightButtonUp += DisplayLabel_PreviewMouseRightButtonUp;

                ToolTip = layer.LongDescription;

                // Selects the name box text through the shared helper once everything is wired.
                HelperFunctions.SelectText(DisplayLabel);

                contextLoaded = true;

                // The Primary, All and None shortcuts are only offered when the layer has more
                // than one main output. With one output, the check item alone covers it.
                if (layer.Ports.GetMainOutputs().Count() > 1)
                {
                    var mnuAll = new MenuItem { Header = Constants.AllOutputs };
                    var mnuNone = new MenuItem { Header = Constants.NoOutputs };
                    var mnuPrimary = new MenuItem { Header = Constants.PrimaryOutput };

                    mnuAll.Click += MnuAll_Click;
                    mnuNone.Click += MnuNone_Click;
                    mnuPrimary.Click += MnuPrimary_Click;

                    MnuOutputs.Items.Add(new Separator());
                    MnuOutputs.Items.Add(mnuPrimary);
                    MnuOutputs.Items.Add(mnuAll);
                    MnuOutputs.Items.Add(mnuNone);
                }

                // Gives the header its first value from the current port states.
                SetMenuText();

                BuildMyContextMenu();
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the name box's right-click menu: Copy, Cut, Paste, a separator and Help, placed
        /// at the mouse pointer over the name box.
        /// </summary>
        private void BuildMyContextMenu()
        {
            try
            {
                myContextMenu = new ContextMenu();
                var mnuCopy = new MenuItem {Header = Constants.Copy, InputGestureText = Constants.CopyGesture};
                mnuCopy.Click += (sndr, evtargs) =>
                {
                    try
                    {
                        // The handler under the Copy header only copies the selection and leaves
                        // the text as it is.
                        Clipboard.SetText(DisplayLabel.SelectedText);
                    }

                    catch (Exception ex)
                    {
                        GaeaException.HandleException(ex);
                        throw;
                    }
                };

                var mnuCut = new MenuItem {Header = Constants.Cut, InputGestureText = Constants.CutGesture};
                mnuCut.Click += (sndr, evtargs) =>
                {
                    try
                    {
                        // The handler under the Cut header copies the selection and then removes
                        // it from the name box.
                        Clipboard.SetText(DisplayLabel.SelectedText);
                        DisplayLabel.SelectedText = Constants.Empty;
                    }

                    catch (Exception ex)
                    {
                        GaeaException.HandleException(ex);
                        throw;
                    }
                };

                var mnuPaste = new MenuItem {Header = Constants.Paste, InputGestureText = Constants.PasteGesture};
                mnuPaste.Click += (sndr, evtargs) =>
                {
                    try
                    {
                        // Paste replaces the whole name rather than the selection, and it pushes
                        // the clipboard text to the node caption as well. An empty or text-free
                        // clipboard does nothing.
                        if (!string.IsNullOrEmpty(Clipboard.GetText()))
                        {
                            DisplayLabel.Text = Clipboard.GetText();
                            NodeFunctions.SetNodeCaption(layer, Clipboard.GetText());
                        }
                    }

                    catch (Exception ex)
                    {
                        GaeaException.HandleException(ex);
                        throw;
                    }
                };

                // Help asks the hosting window to open help for this layer.
                var mnuHelp = new MenuItem {Header = Constants.Help};
                mnuHelp.Click += (sndr, evtargs) =>
                {
                    try
                    {
                        (Window.GetWindow(this) as MainWindow).LaunchHelp(layer);
                    }

                    catch (Exception ex)
                    {
                        GaeaException.HandleException(ex);
                        throw;
                    }
                };

                myContextMenu.Items.Add(mnuCopy);
                myContextMenu.Items.Add(mnuCut);
                myContextMenu.Items.Add(mnuPaste);
                myContextMenu.Items.Add(new Separator());
                myContextMenu.Items.Add(mnuHelp);

                myContextMenu.PlacementTarget = DisplayLabel;
                myContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Marking the preview event handled keeps the TextBox's own right-click handling from
        /// running, so only the custom menu opens.
        /// </summary>
        private void DisplayLabel_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = Constants.True;

                myContextMenu.IsOpen = Constants.True;
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// All main outputs are switched off first and then only the one with ID Constants.Out is
        /// switched on. Reversing the order would switch the primary off again.
        /// </summary>
        private void MnuPrimary_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var p in layer.Ports.GetMainOutputs())
                {
                    p.SetActive(Constants.False);
                }

                layer.Ports.O(Constants.Out).SetActive(Constants.True);

                SetMenuText();
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Switches off every main output and refreshes the header.
        /// </summary>
        private void MnuNone_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var p in layer.Ports.GetMainOutputs())
                {
                    p.SetActive(Constants.False);
                }

                SetMenuText();
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Switches on every main output and refreshes the header.
        /// </summary>
        private void MnuAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var p in layer.Ports.GetMainOutputs())
                {
                    p.SetActive(Constants.True);
                }

                SetMenuText();
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Chooses the header in priority order. A disabled layer shows Disabled. If all main
        /// outputs are active it shows Common, and if none are it shows Disabled. Because All is
        /// true on an empty sequence, a layer with no main outputs shows Common. Only a partly
        /// active set reaches the last branch.
        /// </summary>
        private void SetMenuText()
        {
            try
            {
                if (!layer.IsEnabled)
                {
                    MnuOutputs.Header = Constants.Disabled;
                }
                else if (layer.Ports.GetMainOutputs().All(p => p.Active))
                {
                    MnuOutputs.Header = Constants.Common;
                }
                else if (layer.Ports.GetMainOutputs().All(p => !p.Active))
                {
                    MnuOutputs.Header = Constants.Disabled;
                }

                else
                {
                    // In a partly active set, the primary output alone gives PrimaryOnly, and any
                    // other mix gives MixedOutputs. For example, with three main outputs where
                    // only Out is on, the header is PrimaryOnly. If Out is off and one other
                    // output is on, it is MixedOutputs.
                    if (layer.Ports.O(Constants.Out).Active)
                    {
                        if (layer.Ports.GetMainOutputs().Where(p => p.ID != Constants.Out)
                            .All(p => !p.Active))
                        {
                            MnuOutputs.Header = Constants.PrimaryOnly;
                        }
                        else
                        {
                            MnuOutputs.Header = Constants.MixedOutputs;
                        }
                    }

                    else
                    {
                        MnuOutputs.Header = Constants.MixedOutputs;
                    }
                }

                // Save, mesh and tiled mesh outputs always end with an empty header, whatever the
                // port states were.
                if (layer is SaveOutput || layer is MeshOutput || layer is TiledMesh)
                {
                    MnuOutputs.Header = Constants.Empty;
                }
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Maps the layer's node class to a brush resource. Several classes share a brush, so
        /// Simplex, Complex and Combine all use the complex brush. Terrain and any class not listed
        /// fall back to the terrain brush.
        /// </summary>
        private SolidColorBrush ModifierCache(LayerBase l)
        {
            try
            {
                SolidColorBrush mod;
                var nodeClass = HelperFunctions.GetNodeClass(l);
                switch (nodeClass)
                {
                    case NodeClass.Simplex:
                    case NodeClass.Complex:
                    case NodeClass.Combine:
                        // FindResource throws if the key is not found, and the as cast gives null
                        // if the resource is not a SolidColorBrush.
                        mod = FindResource(Constants.NodeComplex) as SolidColorBrush;
                        break;
                    case NodeClass.Derive:
                        mod = FindResource(Constants.NodeDerive) as SolidColorBrush;
                        break;
                    case NodeClass.Mask:
                    case NodeClass.Spline:
                    case NodeClass.Aspect:
                        mod = FindResource(Constants.NodeMask) as SolidColorBrush;
                        break;
                    case NodeClass.Mesh:
                        mod = FindResource(Constants.NodeMesh) as SolidColorBrush;
                        break;
                    case NodeClass.Transform:
                        mod = FindResource(Constants.NodeTransform) as SolidColorBrush;
                        break;
                    case NodeClass.Image:
                        mod = FindResource(Constants.NodeImageImport) as SolidColorBrush;
                        break;
                    case NodeClass.Erosion:
                        mod = FindResource(Constants.NodeErosion) as SolidColorBrush;
                        break;
                    case NodeClass.Export:
                        mod = FindResource(Constants.NodeExport) as SolidColorBrush;
                        break;
                    case NodeClass.Texture:
                    case NodeClass.Atmosphere:
                        mod = FindResource(Constants.NodeTexture) as SolidColorBrush;
                        break;
                    case NodeClass.Detail:
                        mod = FindResource(Constants.NodeDetail) as SolidColorBrush;
                        break;
                    case NodeClass.Terrain:
                    default:
                        mod = FindResource(Constants.NodeTerrain) as SolidColorBrush;
                        break;
                }

                // The chosen brush is registered with ThreadSafeThemeManager before it is returned
                // to the label.
                ThreadSafeThemeManager.RegisterBrush(mod);

                return mod;
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Records the name at the moment the box gains focus, so Escape can put it back.
        /// </summary>
        private void DisplayLabel_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                _editingText = DisplayLabel.Text;
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Enter commits and Escape reverts. Other keys only edit the text through the binding.
        /// </summary>
        private void DisplayLabel_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Enter:
                        // On Enter, an empty box resets the node caption to the layer's long
                        // description. Any other text becomes the caption. In both cases the box
                        // is then emptied.
                        _editingText = DisplayLabel.Text;
                        if (string.IsNullOrEmpty(_editingText))
                        {
                            DisplayLabel.Text = Constants.Empty;
                            NodeFunctions.SetNodeCaption(layer, layer.LongDescription);
                            return;
                        }

                        DisplayLabel.Text = Constants.Empty;
                        NodeFunctions.SetNodeCaption(layer, _editingText);
                        _editingText = Constants.Empty;
                        return;
                    case Key.Escape:
                        // Escape restores the focus-time snapshot. If the box had "Ridge" on focus
                        // and the user typed "Ridge2", Escape brings back "Ridge".
                        DisplayLabel.Text = _editingText;
                        _editingText = Constants.Empty;
                        break;
                }
            }

            catch (Exception ex)
            {
                GaeaException.HandleException(ex);
                throw;
            }
        }
    }
}
