/*
 * Shows a layer's rendered view in a zoomable image and builds a right-click menu around it. When
 * the control loads it builds the menu once and fits the zoom border to the control, and it refits
 * on size changes while isZoom is set. A double click switches between fitting the control and
 * showing the view at ViewDistance units square. Opening the menu reads the cache value under the
 * cursor into five copyable entries. SetLayer and RenderViewNodes fill the menu's tail with the
 * layer's view ports; picking one stores its description in GlobalUI.t_WorkerStr, redisplays the
 * layer and raises LayerSourceUpdated.
 */
using Gaea.Core;
using Gaea.Engine;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Workers;
using Gaea.Internals;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Extensions;
using Gaea.UI.Extensions.Inputs;
using Gaea.UI.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Gaea.UI.Controls
{
    /// <summary>
    /// Interaction logic for MapViewer.xaml
    /// </summary>
    public partial class MapViewer : UserControl
    {
        #region Locals

        /// <summary>
        /// Built once in MapViewer_Loaded and then reused; RenderViewNodes and Item_Click read its
        /// items, so they must not run before the control has loaded.
        /// </summary>
        ContextMenu _miContextMenu;
        /// <summary>
        /// True after DisplayFull or any mouse wheel turn, false after DisplayActualSize; it picks
        /// what a double click switches to and whether a resize refits the view.
        /// </summary>
        bool isZoom;
        public delegate void LayerSourceUpdatedHandler(object sender);
        public event LayerSourceUpdatedHandler LayerSourceUpdated;

        /// <summary>
        /// When set before the control loads, the zoom border gets the RenderUI padding and offset
        /// margins.
        /// </summary>
        internal bool IsNode3D = false;
        private int mouseX = 25;

        /// <summary>
        /// Copy texts for mi0 to mi4, kept equal to their headers and refreshed each time the
        /// context menu opens.
        /// </summary>
        string mi0Text = String.Empty;
        string mi1Text = String.Empty;
        string mi2Text = String.Empty;
        string mi3Text = String.Empty;
        string mi4Text = String.Empty;

        /// <summary>
        /// Created in the constructor so the click handlers can be attached there; MapViewer_Loaded
        /// later places them in the Copy submenu.
        /// </summary>
        MenuItem mi0;
        MenuItem mi1;
        MenuItem mi2;
        MenuItem mi3;
        MenuItem mi4;

        #endregion Locals

        #region Constructors

        public MapViewer()
        {
            mi0 = new MenuItem();
            mi1 = new MenuItem();
            mi2 = new MenuItem();
            mi3 = new MenuItem();
            mi4 = new MenuItem();


            InitializeComponent();

            Loaded += MapViewer_Loaded;

            imgMap.MouseLeftButtonDown += Image_MouseLeftButtonDown;
            imgMap.ContextMenuOpening += Image_ContextMenuOpening;
            this.zb1.MouseWheel += ZoomBorder_MouseWheel;

            // Each entry copies the text captured when the menu last opened, not a value read at
            // click time.
            mi0.Click += (c, __) =>
            {
                Clipboard.SetText(this.mi0Text);
            };

            mi1.Click += (c, __) =>
            {
                Clipboard.SetText(this.mi1Text);
            };

            mi2.Click += (c, __) =>
            {
                Clipboard.SetText(this.mi2Text);
            };

            mi3.Click += (c, __) =>
            {
                Clipboard.SetText(this.mi3Text);
            };

            mi4.Click += (c, __) =>
            {
                Clipboard.SetText(this.mi4Text);
            };
        }
        #endregion Constructors

        #region Events


        #region Image Context

        /// <summary>
        /// Maps the cursor to a cell of the view cache and fills the five copy entries with its
        /// position and value.
        /// </summary>
        private void Image_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // The horizontal ratio is scaled into row and the vertical ratio into col. With
                // ViewDistance 1024 and an image 512 wide, a cursor at 256 gives row 512; a cursor
                // at 512 gives 1024, which is clamped to 1023.
                int row = Math.Min((int)((e.CursorLeft / imgMap.ActualWidth) * Distance.ViewDistance), Distance.ViewDistance - 1);
                int col = Math.Min((int)((e.CursorTop / imgMap.ActualHeight) * Distance.ViewDistance), Distance.ViewDistance - 1);
                // The cache is read for the current layer and the default port at view level,
                // whatever view is checked in the menu.
                var cacheData = Data.ViewCacheData(new WorkerData(GlobalUI.t_layer, Globals.DEFAULTPORT, CacheLevel.View));
                // The view cache is laid out row by row with ViewDistance cells per line, so the
                // vertical index times ViewDistance plus the horizontal index picks the cell. A
                // cursor on the right or bottom edge is held to the last cell of the line.
                float z = cacheData[(col * Distance.ViewDistance) + row];

                // x and y are the cell indices divided by ViewDistance, so row 512 of 1024 shows
                // as x:0000.5. mt and ft scale the raw value by MaximumDisplayZoom and
                // TransformHeight, and nv shows it unscaled.
                mi0.Header = mi0Text = String.Format("x:{0:0000.0} y:{1:0000.0}", (float)row / Distance.ViewDistance, (float)col / Distance.ViewDistance);
                mi1.Header = mi1Text = String.Format("px:{0} py:{1}", row, col);
                mi2.Header = mi2Text = String.Format("mt:{0:F2}", Distance.MaximumDisplayZoom * z);
                mi3.Header = mi3Text = String.Format("ft:{0:F2}", z * Data.ViewCache().TransformHeight);
                mi4.Header = mi4Text = String.Format("nv:{0:F4}", z);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Image Context
        #region MapViewer

        private void MapViewer_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loaded can be raised again when the control re-enters a visual tree, so the menu
                // is built only the first time.
                if (_miContextMenu == null)
                {
                    _miContextMenu = new ContextMenu();
                    // The disabled items act as labels, splitting the position entries (mi0, mi1)
                    // from the height entries (mi2 to mi4).
                    MenuItem miCopyItem = new MenuItem() { Header = StringsHelper.Get("S_MapViewer_Copy") };
                    miCopyItem.Items.Add(new MenuItem() { IsEnabled = false, Header = StringsHelper.Get("S_MapViewer_CopyValue") });
                    miCopyItem.Items.Add(mi0);
                    miCopyItem.Items.Add(mi1);
                    miCopyItem.Items.Add(new MenuItem() { IsEnabled = false, Header = StringsHelper.Get("S_Generic_Distance") });
                    miCopyItem.Items.Add(mi2);
                    miCopyItem.Items.Add(mi3);
                    miCopyItem.Items.Add(mi4);
                    _miContextMenu.Items.Add(miCopyItem);

                    MenuItem miSender = new MenuItem { Header = StringsHelper.Get("S_MapViewer_Save") };
                    miSender.Click += MiSave_Click;
                    _miContextMenu.Items.Add(miSender);

                    // RenderViewNodes removes every item after the Trilinear label and replaces
                    // them with the view list, so the Save entry, this separator and the label
                    // are kept.
                    _miContextMenu.Items.Add(new Separator());
                    MenuItem miTrilinear = new MenuItem { IsEnabled = false, Header = StringsHelper.Get("S_MapViewer_Trilinear") };
                    _miContextMenu.Items.Add(miTrilinear);

                    imgMap.ContextMenu = _miContextMenu;
                }

                // Leaves room around the view for the 3D render layout, with the extra renderMax
                // at the bottom.
                if (IsNode3D == true)
                {
                    zb1.Margin = new Thickness(RenderUI.renderPadding, RenderUI.renderOffset, RenderUI.renderPadding, RenderUI.renderOffset + RenderUI.renderMax );
                }

                // Once the control has loaded, the view is fitted to it immediately and again on
                // later resizes.
                this.SizeChanged += new SizeChangedEventHandler(MapViewer_SizeChanged);
                DisplayFull();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void MapViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // While the view is at actual size, resizing leaves its pixel size alone.
                if (isZoom)
                {
                    DisplayFull();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion MapViewer
        #region Image

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only a double click switches mode; a single click does nothing here.
                if (e.ClickCount == 2)
                {
                    if (isZoom)
                    {

                        DisplayActualSize();
                    }
                    else
                    {
                        DisplayFull();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion Image


        /// <summary>
        /// MiSave_Click
        /// 
        /// Saves the image.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event Args.</param>
        private void MiSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Refuses to save when GetRamUsageEstimation is true and GetAvailRam reports less
                // than 4000, and shows a message instead.
                if (Data.GetRamUsageEstimation() && (ProcessorData.GetAvailRam() < 4000))
                {
                    MboxService.Show(Window.GetWindow(this), StringsHelper.Get("S_MapViewer_Memory"), StringsHelper.Get("S_Generic_Error"), MessageBoxButton.OK, TaskDialogIcon.None, String.Empty, TaskDialogIcon.None);
                    return;
                }

                // Without an image source there is nothing to save, so no dialog opens.
                if (imgMap.Source != null)
                {
                    SaveFileDialog sfd = new SaveFileDialog
                    {
                        Title = StringsHelper.Get("S_MapViewer_Save"),
                        Filter = StringsHelper.Get("S_MapViewer_FileFilterPng"),
                        AddExtension = true,
                        OverwritePrompt = true,
                        CustomPlaces = FileIO.SaveDialogPaths(),
                        InitialDirectory = Config.Properties.application.behaviour.getConfigValue("LastViewSaved", "")
                    };

                    bool? result = sfd.ShowDialog();
                    // ShowDialog returns false or null when the dialog is cancelled or closed, and
                    // both end the save.
                    if (result != true)
                        return;

                    // The chosen folder is stored and used as the dialog's starting folder next
                    // time.
                    Config.Properties.application.behaviour.addConfigValue("LastViewSaved", System.IO.Path.GetDirectoryName(sfd.FileName));
                    // SavePngToDisk queues the write and returns without waiting, so the file may
                    // not exist yet when this handler ends.
                    SavePngToDisk(sfd.FileName);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// SetLayer
        /// 
        /// Sets the view layer and shows it.
        /// </summary>
        /// <param name="layer">View Layer.</param>
        internal void SetLayer(LayerBase layer)
        {
            // Passing the layer already shown does nothing, so the view list and its checked entry
            // stay as they are.
            try
            {
                if (GlobalUI.t_layer == layer)
                    return;

                GlobalUI.t_layer = layer;

                RenderViewNodes(GlobalUI.t_layer);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// RenderViewNodes
        /// 
        /// Show this view.
        /// </summary>
        /// <param name="layer">View Layer.</param>
        internal void RenderViewNodes(LayerBase layer)
        {
            try
            {
                // Cleared first, so a null layer leaves no view selected; it is set to the default
                // port only after the list is rebuilt.
                GlobalUI.t_WorkerStr = String.Empty;

                if (layer == null) return;

                // The rebuild runs on the control's dispatcher, and Wait blocks the caller until
                // it is done.
                this.Dispatcher.BeginInvoke(GlobalUI.Priority, new Action(() =>
                {
                    // Clear
                    while (_miContextMenu.Items.Count > 4)
                        _miContextMenu.Items.RemoveAt(_miContextMenu.Items.Count - 1);

                    // Build
                    foreach (Port view in ((IEnumerable<Port>)layer.OutputPorts).Where(p => ProcessorData.GetPortMode(p) == Globals.PORTMODE_VIEW).OrderBy(p => ProcessorData.GetPortInt(p)))
                    {
                        // Only ports in view mode are listed, in order of their port number. The
                        // entry whose description equals DEFAULTPORT starts checked, and Tag keeps
                        // that description for Item_Click.
                        MenuItem viewItem = new MenuItem() { IsCheckable = true, IsChecked = ProcessorData.GetPortDesc(view) == Globals.DEFAULTPORT, Header = ProcessorData.GetPortStr(view), Tag = ProcessorData.GetPortDesc(view) };
                        viewItem.Click += Item_Click;

                        _miContextMenu.Items.Add(viewItem);
                    }
                    // Matches the entry checked above, so the selected view and the menu agree
                    // after a rebuild.
                    GlobalUI.t_WorkerStr = Globals.DEFAULTPORT;

                })).Wait();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Selects the clicked view. The port description is stored first, then every check is
        /// cleared, then the layer is redisplayed, the clicked entry is checked and listeners are
        /// told.
        /// </summary>
        private void Item_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GlobalUI.t_layer == null)
                    return;

                GlobalUI.t_WorkerStr = (sender as MenuItem).Tag.ToString();

                foreach (var item in _miContextMenu.Items)
                {
                    var itemMenu = item as MenuItem;
                    if (itemMenu != null)
                        itemMenu.IsChecked = false;
                }

                var layer = GlobalUI.t_layer;
                if (layer != null)
                    ViewManager.DisplayView(layer);

                (sender as MenuItem).IsChecked = true;

                RaiseLayerSourceUpdated();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// The handler is copied to a local so the null check and the call use the same delegate,
        /// even if a listener unsubscribes in between.
        /// </summary>
        protected virtual void RaiseLayerSourceUpdated()
        {
            try
            {
                var handler = LayerSourceUpdated;
                if (handler == null) return;

                handler(this);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Public Methods

        /// <summary>
        /// Any wheel turn counts as zoomed, so the next double click goes to actual size and
        /// resizes refit the view.
        /// </summary>
        private void ZoomBorder_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            isZoom = true;
        }
        #region Private Methods

        /// <summary>
        /// Sets the border and the image to the control's current width and height, resets the zoom
        /// border's pan and zoom, and blocks until this has run on the dispatcher.
        /// </summary>
        internal void DisplayFull()
        {
            try
            {
                this.Dispatcher.BeginInvoke(GlobalUI.Priority, new Action(() =>
                {
                    double size;

                    zb1.Height = imgMap.Height = size = this.ActualHeight;
                    zb1.Width = imgMap.Width = size = this.ActualWidth;
                    zb1.Reset();

                    isZoom = true;
                })).Wait();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sizes the view to ViewDistance by ViewDistance, one unit per cache cell per side, and
        /// resets the zoom border.
        /// </summary>
        internal void DisplayActualSize()
        {
            try
            {
                this.Dispatcher.BeginInvoke(GlobalUI.Priority, new Action(() =>
                {
                    double size;

                    zb1.Height = imgMap.Height = size = Distance.ViewDistance;
                    zb1.Width = imgMap.Width = size = Distance.ViewDistance;
                    zb1.Reset();

                    isZoom = false;
                })).Wait();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The write is queued without Wait, so errors inside it are raised on the dispatcher and
        /// not by this try. FileMode.Create replaces an existing file, and the image source must be
        /// a BitmapSource for the cast to succeed.
        /// </summary>
        internal void SavePngToDisk(string FileName = "")
        {
            try
            {
                this.Dispatcher.BeginInvoke(GlobalUI.Priority, new Action(() =>
                {
                    using (var stream = new FileStream(FileName, FileMode.Create))
                    {
                        var encoder = new PngBitmapEncoder();
                        var image = BitmapFrame.Create((BitmapSource)imgMap.Source);
                        encoder.Frames.Add(image);
                        encoder.Save(stream);
                    }
                }));
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Private Methods
    }
}
