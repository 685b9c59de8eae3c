/*
 * Hosts a popup ink canvas where a mask is painted over a shaded preview of the layer's input, and
 * stores the strokes as an ink resource tied to that layer. Generate must run first: it sets up
 * the size and blur sliders from Parameters, wires the event handlers once, loads the preview and
 * any saved strokes, then opens the popup. Stroke, erase, blur and button events lead into
 * TransferInk. TransferInk writes the slider values back to Parameters, stores the strokes in the
 * resource manager under the layer's Id, and has the build service rebuild the layer and its
 * descendants. IsDirty tracks strokes not yet stored, so Dispose can store them.
 */
using System;
using System.Linq;

namespace Gaea.UI.Editors
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media;
    using Core.Parameters;
    using Core.Resources;
    using Engine.Core;
    using Engine.Core.Layer;
    using Engine.Core.Node;
    using Engine.Core.Parameters;
    using ImageMagick;
    using Internals;
    using Ookii.Dialogs.Wpf;
    using Services.Logging;
    using Services.Renderer;

    /// <summary>
    ///     Interaction logic for MaskEditor.xaml
    /// </summary>
    public partial class MaskEditor : UserControl, IEditor, IDisposable
    {
        /// <summary>
        /// Guards handler subscription so repeated Generate calls attach each handler only once;
        /// without it every stroke would run Collected several times.
        /// </summary>
        private bool HasInstantiated;
        /// <summary>
        /// Set by every stroke or erase in Collected, and cleared only after TransferInk has handed
        /// the strokes to the resource manager.
        /// </summary>
        private bool IsDirty;

        public MaskEditor()
        {
            this.InitializeComponent();
        }

        public void Dispose()
        {
            // Declared outside the try so the catch can pass their current values to
            // ErrorReporting.
            bool? autoSave = default(bool?);
            var isChecked = false;

            try
            {
                if (this.IsDirty)
                {
                    autoSave = this.chkAutoSave.IsChecked;
                    isChecked = true;
                    // True only when IsChecked is exactly true; false or null skips the prompt and
                    // stores the ink directly.
                    if (autoSave.GetValueOrDefault() == true & autoSave.HasValue)
                    {
                        var result = MboxService.Show(Window.GetWindow(this)
                            , "", "Would you like to commit changes to your mask?"
                            , MessageBoxButton.YesNo, TaskDialogIcon.Information);

                        // Answering No leaves the strokes unstored and IsDirty still set.
                        if (result.ButtonType == ButtonType.No)
                            return;
                    }

                    this.TransferInk();
                }
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, autoSave, isChecked);
                throw;
            }
        }

        public bool IsExplicit { get; set; } = false;

        /// <summary>
        /// Index into Singleton.Terrain.Layers, used by both Generate and TransferInk to find the
        /// layer being masked.
        /// </summary>
        public int LayerIndex { get; set; }

        public ParamList Parameters { get; set; }

        public void Generate()
        {
            Port port = default(Port);
            MagickImage magick = default(MagickImage);

            try
            {
                // Any value other than 2 selects the ink brush, so the editor always opens in
                // painting mode.
                this.SwitchBrush(1);

                this.sliSize.DisplayType = ParameterDisplayType.Integer;
                this.sliBlur.DisplayType = ParameterDisplayType.Integer;

                // Size starts at 1 so the brush and eraser never have zero width, while a blur of
                // 0 is allowed.
                this.sliSize.Min = 1;
                this.sliBlur.Min = 0;

                this.sliSize.NotifyChanges();
                this.sliBlur.NotifyChanges();

                // GetInt with a default of 0 supplies the saved values, which TransferInk writes
                // back on each store.
                this.sliSize.Value = this.Parameters.GetInt("Size", 0).Value;
                this.sliBlur.Value = this.Parameters.GetInt("Blur", 0).Value;

                if (!this.HasInstantiated)
                {
                    this.rdoM.Checked += this.RdoM_Checked;
                    this.rdoE.Checked += this.RdoE_Checked;
                    this.sliSize.Slider.ValueChanged += this.MainSlider_ValueChanged;
                    this.sliBlur.Slider.ValueChanged += this.MainSlider_ValueChanged1;
                    this.canvas.StrokeCollected += this.Canvas_StrokeCollected;
                    this.canvas.StrokeErased += this.Canvas_StrokeErased;
                    this.HasInstantiated = true;
                }

                try
                {
                    // The preview comes from the node wired into this layer's Input port;
                    // Guid.Empty means nothing is connected, so the previous image stays.
                    port = Singleton.Terrain.Layers[this.LayerIndex].Ports.GetPort("Input");
                    if (port.SourceLayer != Guid.Empty)
                        using (magick = Singleton.Cache.Get(port.SourceLayer, "Output").Magick)
                        {
                            // Magick.NET's Shade (azimuth 0, elevation 33) renders the height data
                            // as shaded relief, and AutoLevel stretches it to the full tonal
                            // range.
                            magick.Shade(0, 33);
                            magick.AutoLevel();
                            this.img.Source = magick.ToBitmapSource();
                        }
                }
                catch (NullReferenceException)
                {
                }

                try
                {
                    // The layer Id is the key that links the mask to its layer; TransferInk stores
                    // the resource with this Id as its Parent.
                    var parent = Singleton.Terrain.Layers[this.LayerIndex].Id;

                    // If the matching resource is not an InkResource, the cast yields null and
                    // Serialize throws the NullReferenceException caught below, leaving the canvas
                    // as it is.
                    if (Singleton.ResourceManager.Contains(parent))
                        this.canvas.Strokes = (
                            Singleton.ResourceManager.Resources.First(r => r.Parent == parent) as InkResource)
                            .Serialize();
                }
                catch (NullReferenceException)
                {
                }

                // Opened last so the popup appears with the brush, sliders, preview and strokes
                // already in place.
                this.popMask.IsOpen = true;
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, port, magick);
                throw;
            }
        }

        /// <summary>
        /// Erasing goes through the same path as drawing, so both mark the mask dirty and follow
        /// the same commit rule.
        /// </summary>
        private void Canvas_StrokeErased(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Collected();
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, sender, e);
                throw;
            }
        }

        private void Canvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
            try
            {
                this.Collected();
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, sender, e);
                throw;
            }
        }

        private void Collected()
        {
            bool? valueOrDefault = default(bool?);
            var isChecked = false;

            try
            {
                this.IsDirty = true;
                valueOrDefault = this.chkAutoSave.IsChecked;
                isChecked = false;
                // Stores at once only when IsChecked is exactly false; true or null leaves the
                // strokes waiting for Dispose or the test button.
                if (!valueOrDefault.GetValueOrDefault() & valueOrDefault.HasValue)
                    this.TransferInk();
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, valueOrDefault, isChecked);
                throw;
            }
        }

        /// <summary>
        /// Only hides the popup; pending strokes are not stored here.
        /// </summary>
        public void Closing()
        {
            try
            {
                this.popMask.IsOpen = false;
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this);
                throw;
            }
        }

        public void Ingest(string msg)
        {
            try
            {
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, msg);
                throw;
            }
        }

        public event EditorUpdated Update;

        public event RequestSendMessage RequestSendMessage;

        private void MainSlider_ValueChanged1(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // The blur radius is 1.25 times the slider value (8 gives 10), and the change is
                // stored at once so the Blur parameter is saved and the layer rebuilt.
                this.blur.Radius = this.sliBlur.Slider.Value * 1.25;
                this.TransferInk();
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, sender, e);
                throw;
            }
        }

        private void MainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // Keeps the eraser and brush the same size, so a Size of 20 gives a 20 by 20
                // ellipse for both; the Size parameter itself is saved on the next TransferInk.
                this.canvas.EraserShape = new EllipseStylusShape(this.sliSize.Value, this.sliSize.Value);
                this.canvas.DefaultDrawingAttributes.Width = this.sliSize.Value;
                this.canvas.DefaultDrawingAttributes.Height = this.sliSize.Value;
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, sender, e);
                throw;
            }
        }

        /// <summary>
        /// 2 selects the point eraser in SwitchBrush.
        /// </summary>
        private void RdoE_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SwitchBrush(2);
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, sender, e);
                throw;
            }
        }

        /// <summary>
        /// 0 selects the ink brush, the same as the 1 passed by Generate.
        /// </summary>
        private void RdoM_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SwitchBrush(0);
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, sender, e);
                throw;
            }
        }

        private void SwitchBrush(int i)
        {
            try
            {
                // Only 2 means erase; every other value builds a fresh ink brush.
                if (i == 2)
                {
                    this.canvas.EditingMode = InkCanvasEditingMode.EraseByPoint;
                    this.canvas.EraserShape = new EllipseStylusShape(this.sliSize.Value, this.sliSize.Value);
                }
                else
                {
                    this.canvas.EditingMode = InkCanvasEditingMode.InkAndGesture;
                    // A new DrawingAttributes replaces the old one; strokes keep their raw shape
                    // with FitToCurve off, and pen pressure still affects them.
                    this.canvas.DefaultDrawingAttributes = new DrawingAttributes
                    {
                        Color = Colors.DarkRed
                        , Width = this.sliSize.Value
                        , Height = this.sliSize.Value
                        , FitToCurve = false
                        , StylusTip = StylusTip.Ellipse
                        , IgnorePressure = false
                    };
                }
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, i);
                throw;
            }
        }

        /// <summary>
        /// Stores the strokes on demand, whatever the auto-save checkbox says.
        /// </summary>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.TransferInk();
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, sender, e);
                throw;
            }
        }


        private void TransferInk()
        {
            Guid parent = default(Guid);
            InkResource res = default(InkResource);
            LayerBase layer = default(LayerBase);
            Exception ex = default(Exception);

            try
            {
                try
                {
                    // The casts truncate, so a slider value of 12.7 is saved as 12.
                    this.Parameters.GetInt("Size", 0).Value = (int) this.sliSize.Value;
                    this.Parameters.GetInt("Blur", 0).Value = (int) this.sliBlur.Value;

                    parent = Singleton.Terrain.Layers[this.LayerIndex].Id;

                    // Id and Parent are both the layer Id, so each store refers to the same
                    // resource that Generate finds by Parent.
                    res = new InkResource
                    {
                        Id = parent
                        , Parent = parent
                    };

                    res.SetStrokes(this.canvas.Strokes);
                    Singleton.ResourceManager.AddOrUpdate(res);
                    // Cleared only after AddOrUpdate, so a failure earlier in the block leaves the
                    // mask marked dirty.
                    this.IsDirty = false;

                    layer = Singleton.Terrain.Layers[this.LayerIndex];
                    // Descendants are invalidated before UpdateNode so that nodes downstream
                    // rebuild from the new mask.
                    Singleton.BuildService.InvalidateDescendants(layer, BuildService.InvalidationMode.Normal);
                    Singleton.BuildService.UpdateNode(ref layer);
                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed here, so event handlers and Dispose carry
                    // on after a failed store.
                    ex = e;
                    LogService.Log("Exception", ex, null, false, false);
                }
            }
            catch (Exception ex1)
            {
                ErrorReporting.Report(ex1, this, parent, res, layer, ex);
                throw;
            }
        }
    }
}
