/*
 * Hosts the 2D map view: it shows one node's output on a chosen port and keeps overlay layers
 * sized to the image. It also handles zoom, the ruler, the measuring tools, saving and the
 * post-process menus. When the current node changes, G_AfterNodeChanged rebuilds the layers,
 * points the image and port picker at the node, and refreshes the measuring reference. Rerender
 * sends the graph and port to B.Render, and B_RenderCompleted queues the follow-up UI work on the
 * dispatcher. While a construction layer is being dragged, ConstructionPreviewRequested draws a
 * fast preview straight onto the image; EndConstructionPreview clears that state and redraws the
 * last render.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Gizmos;
using DalsaTec.Gaea.Controls.Measurement;
using DalsaTec.Gaea.Editors.GodMode;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Render;
using DalsaTec.Gaea.Resources.Localization;
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalsaTec.Gaea.Areas
{
    /// <summary>
    /// Interaction logic for Viewport2DArea.xaml
    /// </summary>
    public partial class Viewport2DArea : Area
    {
        /// <summary>
        /// Set while code itself fills or resets controls, so QpPort_OnValueChanged ignores the
        /// selection changes this causes; it is cleared straight after.
        /// </summary>
        internal bool _isLoading;
        /// <summary>
        /// The construction layer whose preview is currently drawn; only this layer's requests
        /// reuse the preview state, and EndConstructionPreview resets it to null.
        /// </summary>
        private ConstructionLayer? _constructionPreviewOwner;
        /// <summary>
        /// Preview builder reused across requests while the owner and resolution stay the same; it
        /// is disposed whenever the preview ends.
        /// </summary>
        private ConstructionPreview? _constructionPreview;
        /// <summary>
        /// Resolution the current builder was made with, 0 when there is none, so a changed
        /// ConstructionPreviewResolution forces a new builder.
        /// </summary>
        private int _activeConstructionPreviewResolution;

        /// <summary>
        /// A value of zero or less is replaced by 512 when a preview is built.
        /// </summary>
        public int ConstructionPreviewResolution { get; set; } = 512;

        /// <summary>
        /// Mirrors the ViewportLayer children of grid; AddLayer, RemoveLayers and RemoveLayer
        /// change both together.
        /// </summary>
        internal readonly List<ViewportLayer> Layers = new();


        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public Viewport2DArea()
        {
            InitializeComponent();
            Loaded += Viewport2D_Loaded;
            // Ends any construction preview on unload, so its builder is disposed.
            Unloaded += (_, _) => EndConstructionPreview();
            MouseLeftButtonDown += Image_MouseLeftButtonDown;
            B.RenderCompleted += B_RenderCompleted;            
            G.AfterNodeChanged += G_AfterNodeChanged;
            SizeChanged += Viewport2D_SizeChanged;
            // Two size handlers are attached: the first updates the layers, the second the ruler's
            // fit zoom.
            SizeChanged += Viewport2DArea_SizeChanged;

            measureHud.CloseControl += MeasureHud_CloseControl;

            // The markers lie over the image, and the browser places new annotations at the centre
            // of the visible part of the map.
            O.annotationHost.Attach2D(AnnotationOverlay, uv => UVToPoint(uv, AnnotationOverlay), p => PointToUV(p, AnnotationOverlay));
            // New annotations are anchored at the UV under the centre of mainGrid, which lies
            // outside 0 to 1 when that centre is off the image.
            O.annotationHost.AttachBrowser(AnnotationList, () => PointToUV(new Point(mainGrid.ActualWidth / 2, mainGrid.ActualHeight / 2), mainGrid));
        }     

        /// <summary>The point of the image at a UV (0 to 1 across the map), in the coordinates of <paramref name="target"/>.</summary>
        private Point UVToPoint(System.Numerics.Vector2 uv, UIElement target) =>
            image.TranslatePoint(new Point(uv.X * image.ActualWidth, uv.Y * image.ActualHeight), target);

        /// <summary>The UV of the image under a point given in the coordinates of <paramref name="source"/>.</summary>
        private System.Numerics.Vector2 PointToUV(Point point, UIElement source)
        {
            // Maps the point into image space and divides by the image size; for example, (150,
            // 75) on a 300 by 300 image gives the UV (0.5, 0.25).
            Point onImage = source.TranslatePoint(point, image);
            return new System.Numerics.Vector2((float)(onImage.X / image.ActualWidth), (float)(onImage.Y / image.ActualHeight));
        }

        #endregion


        #region Actions

        void B_RenderCompleted((Map, PoolArray<byte>) output, Node node)
        {
            // The UI work is queued at Render priority rather than run inline, so it happens on
            // the dispatcher's thread after the handler returns.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                ConstructionLayer layer = GetLayer<ConstructionLayer>();                
                // Construction boundaries are refreshed only when the finished render belongs to
                // the node that the construction layer shows.
                if (layer?.Node == node)
                    layer.RefreshBoundaries(true);
                if (measureSurface?.IsVisible == true)
                {
                    // The measuring surface re-reads the cache so its values match the new render.
                    measureSurface.Reference = G.Cache(image.Node, CurrentPort)?.Data;
                    measureSurface.Refresh();
                }                                    
            }));
        }

        void MeasureHud_CloseControl(object sender)
        {
            btnMeasure.IsChecked = false;
        }

        void Viewport2DArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            rulerLeft.FitZoom = zoomBorder.FitZoomValue;
        }

        void G_AfterNodeChanged(Node sender)
        {
            // Layers are rebuilt before the image is retargeted, so a construction layer exists
            // for the new node from the start.
            AdjustLayers(sender);
            // A null sender clears the view: node id 0 and a null port.
            image.Node = sender?.Id ?? 0;
            CurrentPort = sender?.Out?.Name;
            image.Port = CurrentPort;
            if (B.Current != null)
                B.Current.PostProcess = Nodes.ProcessInput.None;
            image.Mode = RenderSurfaceMode.LastRender;
            if (measureSurface.IsVisible)
            {
                // With a node, measuring gets a copy of its cached map; with none, it falls back
                // to a cached secondary map.
                measureSurface.Reference = sender != null ? G.Cache(image.Node, CurrentPort)?.Data?.Copy() : MapExtensions.GetCachedSecondaryMap(true);
                measureSurface.Refresh();
            }
            // The toolbar is usable only while a graph is current.
            Toolbar.IsEnabled = G.CurrentGraph != null;


            if (sender != null)
            {
                // Filling the port list selects index 0, which would otherwise fire
                // QpPort_OnValueChanged and render a second time; CurrentPort is already set
                // above.
                _isLoading = true;
                qpPort.ItemsSource = sender.Outs.Select(x => x.Name);
                qpPort.SelectedIndex = 0;
                _isLoading = false;
            }
        }

        /// <summary>
        /// Adjust layers if needed
        /// </summary>
        /// <param name="sender">The node</param>
        private void AdjustLayers(Node sender)
        {
            // Every existing layer is removed first, which also detaches preview handlers, so
            // switching nodes never leaves layers of the old node.
            RemoveLayers();

            // if construction, add layer
            if (sender is Construction con)
            {
                ConstructionLayer layer = new() { Node = con };
                AddLayer(layer);
            }
        }

        /// <summary>
        /// When the Loaded event is fired we have all the information to start rendering
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Event arguments</param>
        void Viewport2D_Loaded(object sender, RoutedEventArgs e)
        {
            // Guards the setup below against port-change handling.
            _isLoading = true;
            if (B.Current != null)
                B.Current.PostProcess = Nodes.ProcessInput.None;
            measureHud.Target = measureSurface;

            zoomBorder.Fit();
            _isLoading = false;

            // Ruler visibility is restored from the user options before the first render.
            btnShowRuler.IsChecked = User.Options.Viewport.ShowRuler;

            // The first render runs only after loading, when the view has its size.
            Rerender();
        }

        /// <summary>
        /// When the a color menu item is clicked we execute the command
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Event arguments</param>
        void Execute(object sender, RoutedEventArgs e)
        {
            O.Shell.ExecuteActionFromElement(sender);
        }

        /// <summary>
        /// When the a color menu item is clicked we execute the command, and re-render
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Event arguments</param>
        void ExecuteAndRerender(object sender, RoutedEventArgs e)
        {
            O.Shell.ExecuteActionFromElement(sender);
            Rerender();
        }

        /// <summary>
        /// Render the data
        /// </summary>
        internal void Rerender()
        {
            // Without a graph nothing is rendered and the mask colour is left unchanged.
            if (G.CurrentGraph == null)
                return;

            // The mask colour is set before the render call so that this render uses it.
            O.Shell.SetMaskColor(User.Options.Nodes.MaskGradient);
            B.Render(G.CurrentGraph, CurrentPort);
        }

        /// <summary>
        /// When the mouse left button is down on the graph (double-click)
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Event arguments</param>
        void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles zoom. When zoomed in beyond 1, or exactly at the fit value,
            // it goes to 100%; otherwise it fits. For example, with fit at 0.4, a zoom of 0.4 goes
            // to 100%, while 0.7 fits.
            if (e.ClickCount == 2)
            {
                // if we're not fit or fit is 100% then set at 100%
                if (zoomBorder.ViewportZoom > 1 || zoomBorder.ViewportZoom == zoomBorder.FitZoomValue)
                {
                    zoomBorder.ZoomPercent(100);
                }
                else
                {
                    zoomBorder.Fit();
                }
            }
        }

        /// <summary>
        /// Save the current 2D view
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Event arguments</param>
        void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            // Saving is refused when the last render is wider than the allowed maximum; with a
            // maximum of 2048, a 4096 render shows the message and a 2048 render saves.
            int maxResolution = ProjectSession.GetMaxResolution();
            if (LastRender.Width > maxResolution)
            {
                string overrideMsg = string.Format(Messages.Viewport2D_SaveRestriction_Msg, maxResolution, maxResolution);
                string overrideTitle = string.Format(Messages.Viewport2D_SaveRestriction_Title, G.CurrentGraph?.Name);
                MboxService.MBox(O.Shell, overrideMsg, overrideTitle, MessageBoxButton.OK, QTaskDialogIcon.Information);
            }
            else
            {
                FileDialogs.Save(new() { Title = "Save 2D View", Filter = "PNG (*.png)|*.png", InitialDirectory = Paths.Screenshots }, (filename) =>
                {
                    // Checked again inside the callback, which runs only after a file has been
                    // chosen.
                    if (image == null)
                        return;

                    image.Bitmap.Save(filename);
                });
            }
        }

        /// <summary>
        /// When the a post process menu item is clicked we execute the command, and re-render
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Event arguments</param>
        void Enhancement_OnClick(object sender, RoutedEventArgs e)
        {
            // The item's Tag holds a ProcessInput value as an integer string; items whose Tag does
            // not parse are ignored.
            if (sender is MenuItem mi && mi.Tag is string tag && int.TryParse(tag, out int i))
            {
                if (B.Current == null) return;
                B.Current.PostProcess = (ProcessInput)i;
                // The check marks are updated before the new render is requested.
                UpdateEnhancementMenu();
                Rerender();
            }
        }

        /// <summary>
        /// Defaults to "Out"; it becomes null when a node has no output.
        /// </summary>
        public String? CurrentPort { get; set; } = "Out";

        /// <summary>The map the 2D view shows: the shown node's cache on the chosen port (null when unbuilt).</summary>
        internal Map GetActual() => G.Cache(image.Node, CurrentPort)?.Data;

        /// <summary>The resolution of the map the 2D view shows (the preview resolution while nothing is built).</summary>
        internal Resolution CurrentResolution => GetActual()?.Resolution ?? ProjectSession.PreviewResolution;
        void UpdateEnhancementMenu()
        {
            // With no renderer, the menu shows None as checked.
            ProcessInput pp = B.Current?.PostProcess ?? ProcessInput.None;
            mnuEnhanceNone.IsChecked = (pp == ProcessInput.None);
            mnuEnhanceLevel.IsChecked = (pp == ProcessInput.Equalize);
            mnuEnhanceEqualize.IsChecked = (pp == ProcessInput.Autolevel);
        }

        /// <summary>
        /// When a different port is selected, we re-render
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        void QpPort_OnValueChanged(object sender)
        {
            // Selections made during loading are ignored.
            if (_isLoading) return;
            // Any construction preview is ended first, since a preview is only valid on the node's
            // main output.
            EndConstructionPreview();
            CurrentPort = qpPort.SelectedItem.ToString();
            image.Port = CurrentPort;
            Rerender();
        }

        /// <summary>
        /// Update Mask presets
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Event arguments</param>
        void MenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Each mask item is checked when its parameter, as a string, equals the current mask
            // gradient as a string.
            new List<MenuItem> { mnuMaskGrey, mnuMaskHot, mnuMaskRed, mnuMaskBlue, mnuMaskSpec }.ForEach(menuItem =>
                menuItem.IsChecked = User.Options.Nodes.MaskGradient.ToString() == QA.GetParameter(menuItem)?.ToString());

            UpdateEnhancementMenu();
        }

        void ConstructionPreviewRequested(object sender, ConstructionPreviewRequest request)
        {
            // Requests from layers that are not in Layers, or from senders that are not
            // construction layers, are ignored.
            if (sender is not ConstructionLayer layer || !Layers.Contains(layer))
                return;

            // A final request draws nothing; for the owning layer it marks the image as awaiting
            // the final render only while a preview is on screen.
            if (request == ConstructionPreviewRequest.Final)
            {
                if (ReferenceEquals(_constructionPreviewOwner, layer))
                    image.AwaitingFinalRender = image.IsPreviewOverride;
                return;
            }

            // A preview is drawn only while the layer is interacting, the view is loaded and
            // drawing, and the layer's node is the current graph. That node must also be the shown
            // node, on its main output port.
            bool layerMatches = layer.IsInteracting
                && IsLoaded
                && image.IsDrawing
                && ReferenceEquals(G.CurrentGraph, layer.Node)
                && image.Node == layer.Node.Id
                && CurrentPort == layer.Node.Out?.Name;
            if (!layerMatches)
            {
                // A request that no longer matches ends the preview only if this layer owns it.
                if (ReferenceEquals(_constructionPreviewOwner, layer))
                    EndConstructionPreview();
                return;
            }

            Guid? selectedId = layer.SelectedPlacementId;
            // Without a selected placement the request is dropped and any existing preview stays
            // as it is.
            if (!selectedId.HasValue || layer.SelectedPlacement == null)
                return;

            try
            {
                // The preview is built from the construction's input map; a missing or disposed
                // input ends the preview.
                Map? source = layer.Node.In?.GetConnectedMap();
                if (source == null || source.IsDisposed)
                {
                    EndConstructionPreview();
                    return;
                }

                int resolution = ConstructionPreviewResolution;
                if (resolution <= 0)
                    resolution = 512;

                // The builder is rebuilt when another layer owns it, when none exists, or when the
                // resolution changed; switching from 512 to 1024, for example, disposes the old
                // builder and creates one at 1024.
                if (!ReferenceEquals(_constructionPreviewOwner, layer) || _constructionPreview == null ||
                    _activeConstructionPreviewResolution != resolution)
                {
                    EndConstructionPreview();
                    _constructionPreviewOwner = layer;
                    _constructionPreview = new(layer.Node.GetSourceMap, resolution);
                    _activeConstructionPreviewResolution = resolution;
                }
                // The selected placement is passed to the builder again on every request, before
                // the frame is built.
                _constructionPreview.SelectPlacement(source, layer.Node.Placements, selectedId.Value);

                using ConstructionPreviewFrame frame = _constructionPreview.BuildInteractive(layer.Node.Placements, layer.FastInteraction);
                // The frame is declared with using, so it is disposed when the method exits,
                // including on every return below.
                RendererBase? renderer = B.Current;
                if (renderer == null)
                {
                    EndConstructionPreview();
                    return;
                }

                // The renderer's quality is lowered to its fastest mode for the preview and
                // restored in finally, even if rendering throws.
                RendererQuality savedQuality = renderer.Quality;
                try
                {
                    renderer.Quality = RendererQuality.FastestNoAOShadow;

                    Map terrain = frame.Terrain;
                    // Terrain is passed by ref, so the resolution used for drawing is read from
                    // the value after GetRender returns; Item2 holds the rendered bytes.
                    var previewData = renderer.GetRender(ref terrain, frame.Overlay, RenderIntent.Preview).Item2;
                    image.AwaitingFinalRender = false;
                    // Flags the image as showing a preview rather than a final render, which
                    // EndConstructionPreview checks to decide on a redraw.
                    image.IsPreviewOverride = true;
                    image.DrawFromBytes(previewData, terrain.Resolution);
                    // The byte buffer is disposed once it has been drawn.
                    previewData.Dispose();
                }
                finally
                {
                    renderer.Quality = savedQuality;
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the preview and is logged; the exception is not rethrown.
                EndConstructionPreview();
                ex.Log("Construction interactive preview failed.");
            }
        }

        void EndConstructionPreview(bool restore = true)
        {
            // With restore false the redraw is skipped; otherwise the last render is redrawn only
            // when a preview was shown and the image is loaded. Calling this again does nothing
            // beyond resetting the fields.
            bool wasOverride = image.IsPreviewOverride;
            image.IsPreviewOverride = false;
            _constructionPreview?.Dispose();
            _constructionPreview = null;
            _constructionPreviewOwner = null;
            _activeConstructionPreviewResolution = 0;
            if (restore && wasOverride && image.IsLoaded)
                image.Redraw();
        }

        void DetachConstructionPreview(ViewportLayer layer)
        {
            if (layer is not ConstructionLayer construction)
                return;
            // The handler is removed first, so a removed layer cannot start a new preview.
            construction.PreviewRequested -= ConstructionPreviewRequested;
            // The preview is ended without a redraw when the detached layer owned it.
            if (ReferenceEquals(_constructionPreviewOwner, construction))
                EndConstructionPreview(false);
        }

        #endregion

        #region Methods
        /// <summary>
        /// Add a gizmos layer
        /// </summary>
        /// <param name="layer">The layer</param>
        public void AddLayer(ViewportLayer layer)
        {
            // The layer is added to grid and Layers together; the removal methods walk grid and
            // then remove from Layers.
            grid.Children.Add(layer);
            Layers.Add(layer);
            layer.HorizontalAlignment = HorizontalAlignment.Stretch;
            layer.VerticalAlignment = VerticalAlignment.Stretch;

            // Add bindings for the ActualHeight or ActualWidth of the children.
            Binding bindingWidth = new("ActualWidth") { Source = image };
            // The layer's size is bound to the image's actual size, so the overlay tracks the
            // image as it zooms and resizes.
            layer.SetBinding(WidthProperty, bindingWidth);
            Binding bindingHeight = new("ActualHeight") { Source = image };
            layer.SetBinding(HeightProperty, bindingHeight);
            // Only construction layers subscribe to preview requests; DetachConstructionPreview
            // removes the subscription.
            if (layer is ConstructionLayer construction)
                construction.PreviewRequested += ConstructionPreviewRequested;

            // layers might need to run methods once they're added so ActualWidth and ActualHeight are valid.
            layer.Init();
        }

        /// <summary>
        /// Get a layer of the viewport 
        /// </summary>
        /// <typeparam name="L">The layer type</typeparam>
        public L? GetLayer<L>() where L : ViewportLayer
        {
            // Returns the first layer of type L, or null when there is none.
            return Layers.OfType<L>().FirstOrDefault();
        }

        public void UpdatePositionInLayers()
        {
            foreach (ViewportLayer vl in Layers)
            {
                // A layer that has not been measured yet gets mainGrid's size and a forced layout,
                // so Update sees valid dimensions.
                if (vl.ActualWidth == 0 || vl.ActualHeight == 0)
                {
                    vl.Width = mainGrid.ActualWidth;
                    vl.Height = mainGrid.ActualHeight;
                    vl.UpdateLayout();
                }

                vl.Update();
            }
        }

        public void RemoveLayers()
        {
            // Walks backwards so RemoveAt does not shift the children not yet visited.
            for (int i = grid.Children.Count - 1; i >= 0; i--)
            {
                if (grid.Children[i] is ViewportLayer layerObject)
                {
                    // The preview handler is detached before removal, so an owned preview ends
                    // without a redraw.
                    DetachConstructionPreview(layerObject);
                    grid.Children.RemoveAt(i);
                    Layers.Remove(layerObject);
                }
            }
        }

        #endregion

        void Viewport2D_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePositionInLayers();
        }
        
        private void ClippedGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero or negative size is ignored; otherwise mainGrid is clipped to a rectangle
            // with 4-pixel rounded corners.
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;

            mainGrid.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 4, 4);
        }

        private void Viewport2DArea_OnMouseEnter(object? sender, MouseEventArgs e)
        {
            // The ruler fades only when it is switched on; a collapsed ruler stays hidden.
            if (rulerLeft.IsVisible)
                WPF.FadeIn(rulerLeft, 0.2);
        }

        private void Viewport2DArea_OnMouseLeave(object? sender, MouseEventArgs e)
        {
            if (rulerLeft.IsVisible)
                WPF.FadeOut(rulerLeft, 0.5, .4);
        }

        private void BtnShowRuler_OnChanged(object sender, RoutedEventArgs e)
        {
            // Returns if the ruler does not exist yet.
            if (rulerLeft == null) return;
            rulerLeft.Visibility = btnShowRuler.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            // The choice is saved to the user options and restored on the next load.
            User.Options.Viewport.ShowRuler = btnShowRuler.IsChecked;
        }

        private void Measure_Show(object sender, RoutedEventArgs e)
        {
            // Measuring works on a copy of the shown node's cached map on the current port.
            measureSurface.Reference = G.Cache(image.Node, CurrentPort).Data.Copy();
            WPF.FadeInAndShow(measureHud, .15);
            WPF.FadeInAndShow(measureSurface, .15);
        }

        private void Measure_Hide(object sender, RoutedEventArgs e)
        {
            WPF.Collapse(measureHud);
            WPF.Collapse(measureSurface);
        }

        public void RemoveLayer<T>() where T : ViewportLayer
        {
            // Same walk as RemoveLayers, restricted to layers of type T, with preview handlers
            // detached first.
            for (var i = grid.Children.Count - 1; i >= 0; i--)
            {
                if (grid.Children[i] is T layerObject)
                {
                    DetachConstructionPreview(layerObject);
                    grid.Children.RemoveAt(i);
                    Layers.Remove(layerObject);
                }
            }
        }
    }
}
