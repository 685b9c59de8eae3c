/*
 * Lets the user paint a mask on a canvas and stores it in the resource manager under MaskId. On
 * load, an existing mask is inverted and mapped through a red-to-white lookup, so masked areas
 * show red on white; with no stored mask, a blank white 1024x1024 canvas is created. Mouse-up,
 * undo, redo, clear and closing all call OnSave. OnSave turns the canvas back into a grayscale
 * mask with red strokes light on a dark background, then stores it. The pen slider sets the brush
 * size and the size of the Indicator element, which is rendered into the canvas cursor.
 */
using Gaea.Core;
using Gaea.Core.Parameters;
using Gaea.Core.Resources;
using Gaea.UI.Controls;
using Gaea.UI.Editors;
using ImageMagick;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Media.Imaging;
using Telerik.Windows.Media.Imaging.ImageEditorCommands;
using Telerik.Windows.Media.Imaging.Shapes;
using Telerik.Windows.Media.Imaging.Tools;
using ShapeToolSettings = Telerik.Windows.Media.Imaging.Tools.UI.ShapeToolSettings;

namespace Gaea.UI.Dialogs
{
    public static class Extensions
    {
        /// <summary>
        /// Writes the GDI bitmap to an in-memory PNG and decodes it as a WPF BitmapImage, which the
        /// RadBitmap wraps.
        /// </summary>
        public static RadBitmap ToRadBitmap(this System.Drawing.Bitmap bitmap)
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                image.BeginInit();
                image.StreamSource = stream;
                // OnLoad decodes the pixels during EndInit, so the image stays usable after the
                // using block disposes the stream.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.EndInit();
            }

            return new RadBitmap(image);
        }
        /// <summary>
        /// Encodes the RadBitmap's WPF bitmap as BMP bytes, which OnSave feeds to MagickImage.
        /// </summary>
        public static byte[] ToBitmap(this RadBitmap radBitmap)
        {
            byte[] bytes;
            using (MemoryStream stream = new MemoryStream())
            {
                var pngEncoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                pngEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(radBitmap.Bitmap));
                pngEncoder.Save(stream);
                stream.Position = 0;
                bytes = stream.ToArray();
            }
            return bytes;
        }
    }
    public partial class MaskUI
    {
        /// <summary>
        /// Key used both to look up the mask when the window loads and as Id and Parent of each
        /// saved mask, so it has to be set before Loaded fires.
        /// </summary>
        internal Guid MaskId;
        public MaskUI()
        {
            InitializeComponent();
            Loaded += MaskUI_Loaded;
            Closing += MaskUI_Closing;
            Cursor = new System.Windows.Input.Cursor(AppDomain.CurrentDomain.BaseDirectory + "\\Resources\\Cursors\\Main Cursor.cur");
        }
        /// <summary>
        /// Refreshed after a save when requested; the null-conditional call lets the dialog save
        /// without an editor.
        /// </summary>
        internal MaskEditorEx Editor { get; set; }
        private void MaskUI_Closing(object sender, System.ComponentModel.CancelEventArgs e) => OnSave();
        /// <summary>
        /// Red paint reads darker than white once converted to grayscale. AutoLevel stretches that
        /// range, and Negate flips it, so strokes become light and unpainted areas dark. Alpha is
        /// switched off so only the gray channel is stored.
        /// </summary>
        private new void OnSave(bool update = true)
        {
            using (var bmp = new MagickImage(Iui.Image.ToBitmap())
            {
                ColorType = ColorType.Grayscale
            })
            {
                bmp.AutoLevel();
                bmp.Negate();
                // The color type is set again after AutoLevel and Negate so the stored bytes stay
                // grayscale.
                bmp.ColorType = ColorType.Grayscale;
                bmp.Alpha(AlphaOption.Off);
                ResourceManager.Instance.AddMask(new MaskResource() { Id = MaskId, Parent = MaskId, Data = bmp.ToByteArray() });
            }
            // A false update stores the mask but skips the editor refresh, as mouse-up does when
            // live update is off.
            if (update) Editor?.OnUpdate(false);
        }
        private void MaskUI_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            //setup UI events - quick access to tools
            BtnPen.Checked += (o, args) => OnPen(false);
            BtnShape.Checked += (o, args) => OnPen(true);
            BtnClear.Click += (o, args) => OnNew();
            //save the mask after each stroke
            Iui.MouseUp += Iui_MouseUp;
            //attach undo/redo commands to buttons
            BtnUndo.Click += (c, _) => { ((ImageEditorCommandBase)Iui.Commands.Undo).Execute(Iui); OnPen(BtnShape.IsChecked == true); OnSave(); };
            BtnRedo.Click += (c, _) => { ((ImageEditorCommandBase)Iui.Commands.Redo).Execute(Iui); OnPen(BtnShape.IsChecked == true); OnSave(); };
            if (ResourceManager.Instance.HasMask(MaskId))
            {
                using (var magick = new MagickImage(ResourceManager.Instance.GetMask(MaskId)))
                {
                    magick.Negate();
                    // Inverse of OnSave: after Negate, white (unmasked) pixels look up the white
                    // end of the 64-entry gradient and black (masked) pixels look up the red end.
                    using (var tmp = new MagickImage("gradient:red-white", 64, 1)) magick.Clut(tmp);
                    Iui.Image = new RadBitmap(magick.ToBitmapSource());
                }
                Iui.ApplyTemplate();
                Iui.ScaleFactor = 0f;
            }
            else OnNew();
            //Attach pen slider event - to update preview cursor
            PenSlider.Slider.PreviewMouseDown += (c, _) => { Indicator.Opacity = 1; }; //make preview visible
            PenSlider.DisplayType = ParameterDisplayType.Percentage;
            PenSlider.OnParameterUpdated();
            PenSlider.Slider.ValueChanged += OnValueChanged;
            PenSlider.Slider.PreviewMouseUp += OnUp;
            BtnPen.IsChecked = true;
            // Runs before OnSliderChange, which scales the indicator by GlobalUI.DPI.
            GlobalUI.GetDPIScale(this);
            // This order selects a tool, sizes the Indicator and only then builds the cursor from
            // it, so the cursor matches the slider value.
            OnPen();
            OnSliderChange();
            OnTrackMove();
        }
        private void BtnPen_Checked(object sender, RoutedEventArgs e) => OnPen(BtnShape.IsChecked == true);
        private void BtnShape_Checked(object sender, RoutedEventArgs e)
        {
            var settings = new ShapeTool { Shapes = { new RectangleShape() } };
            // One-shot 200 ms delay before the shape tool's settings are changed after
            // ExecuteTool. Elapsed runs off the UI thread, so the changes go through the
            // Dispatcher.
            var timer = new System.Timers.Timer(200) { AutoReset = false };
            timer.Elapsed += (c, _) =>
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
               {
                   var settingUI = settings.GetSettingsUI() as ShapeToolSettings;
                   // Stroke size 0 leaves only the fill. The fill is white while the shape button
                   // is checked and red otherwise, the same colors OnPen uses.
                   settingUI.StrokeSize = 0;
                   settingUI.FillColor = BtnShape.IsChecked == true ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Red;
               }));
            };
            Iui.ExecuteTool(settings);
            timer.Start();
            Iui.Cursor = new System.Windows.Input.Cursor(AppDomain.CurrentDomain.BaseDirectory + "\\Resources\\Cursors\\Precision.cur");
        }
        /// <summary>
        /// The mask is stored after every stroke; the editor is refreshed only when live update is
        /// checked.
        /// </summary>
        private void Iui_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => OnSave(BtnLiveUpdate.IsChecked == true);
        [SuppressMessage("Blocker Code Smell", "S2190:Loops and recursions should not be infinite.", Justification = "<Pending>")]
        private void OnNew()
        {
            // The 1024-pixel width here matches the divisor in OnSliderChange.
            using (var magick = new MagickImage(MagickColors.White, 1024, 1024))
            {
                Iui.Image = new RadBitmap(magick.ToBitmapSource());
            }
            Iui.ApplyTemplate();
            Iui.ScaleFactor = 0f;
            OnPen();
            OnSave();
        }
        private void OnUp(object c, System.Windows.Input.MouseButtonEventArgs __) => OnTrackMove();
        private void OnValueChanged(object c, RoutedPropertyChangedEventArgs<double> __) => OnSliderChange();
        private void OnTrackMove()
        {
            Indicator.Opacity = 1;
            // The hotspot is the indicator's centre, so clicks land in the middle of the brush
            // preview.
            int offset = (int)Indicator.Width / 2;
            Iui.Cursor = ConvertToCursor(Indicator, new System.Windows.Point(offset, offset));
            // The Indicator is made visible only long enough for ConvertToCursor to render it,
            // then hidden again.
            Indicator.Opacity = 0;
        }
        private void OnSliderChange()
        {
            Indicator.Opacity = 1;
            OnPen(BtnShape.IsChecked == true);
            // Converts the brush size to on-screen pixels. For example, a value of 50 on an Image
            // element 512 wide at DPI 1.0 gives 50 × 512 / 1024 × 1.0 = 25.
            Indicator.Width = Indicator.Height = PenSlider.Slider.Value * (Image.ActualWidth / 1024) * GlobalUI.DPI;
            Indicator.Opacity = 0;
        }
        private void OnPen(bool isFilled = false)
        {
            Iui.ExecuteTool(new DrawTool
            {
                DefaultBrushColor = isFilled ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Red,
                DefaultBrushSize = PenSlider.Value
            });
        }
        /// <summary>
        /// Converts a UIElement to a cursor.
        /// </summary>
        /// <param name="control">The control to be converted</param>
        /// <param name="hotSpot">The hotspot of the cursor (click location)</param>
        /// <returns>A cursor</returns>
        public System.Windows.Input.Cursor ConvertToCursor(System.Windows.UIElement control, System.Windows.Point hotSpot)
        {
            using (MemoryStream pngCursorStream = new MemoryStream())
            {
                // Measuring with unbounded space and arranging at the desired size lays out the
                // control on its own, so RenderTargetBitmap can draw it at 96 DPI.
                control.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                Rect rect = new Rect(0, 0, control.DesiredSize.Width, control.DesiredSize.Height);
                var renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)control.DesiredSize.Width, (int)control.DesiredSize.Height, 96, 96, PixelFormats.Pbgra32);
                control.Arrange(rect);
                renderTargetBitmap.Render(control);
                var pngEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                pngEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTargetBitmap));
                pngEncoder.Save(pngCursorStream);
                // The stream built below is a .cur file: a 6-byte header and one 16-byte directory
                // entry (22 bytes), then the PNG. Multi-byte fields are little-endian. The byte
                // casts keep only the low 8 bits, so a 300-pixel width is written as 44. A PNG
                // length of 1234 (0x04D2) is written as D2 04 00 00.
                using (var curCursorStream = new MemoryStream())
                {

                    // Reserved (2 bytes), must be zero
                    curCursorStream.Write(new byte[] { 0, 0 }, 0, 2);

                    // Resource type (2 bytes), type 2 is cursor
                    curCursorStream.Write(new byte[] { 2, 0 }, 0, 2);

                    // Number of images (2 bytes), we always use 1
                    curCursorStream.Write(new byte[] { 1, 0 }, 0, 2);

                    // Image width (1 byte)
                    curCursorStream.Write(new byte[] { (byte)control.DesiredSize.Width }, 0, 1);

                    // Image height (1 byte)
                    curCursorStream.Write(new byte[] { (byte)control.DesiredSize.Height }, 0, 1);

                    // Color count (1 byte)
                    curCursorStream.Write(new byte[] { 0 }, 0, 1);

                    // Reserved (1 byte), must be zero
                    curCursorStream.Write(new byte[] { 0 }, 0, 1);

                    // Hotspot X (2 bytes)
                    curCursorStream.Write(new byte[] { (byte)hotSpot.X, 0 }, 0, 2);

                    // Hotspot Y (2 bytes)
                    curCursorStream.Write(new byte[] { (byte)hotSpot.Y, 0 }, 0, 2);

                    // Image size (4 bytes)
                    curCursorStream.Write(new byte[] { (byte)(pngCursorStream.Length & 0x000000ff), (byte)((pngCursorStream.Length & 0x0000ff00) >> 8), (byte)((pngCursorStream.Length & 0x00ff0000) >> 16), (byte)((pngCursorStream.Length & 0xff000000L) >> 24) }, 0, 4);

                    // Image offset (4 bytes), we always use 22 (3 short, 4 bytes, 2 short, 4 bytes, 4 bytes = 22)
                    curCursorStream.Write(new byte[] { 22, 0, 0, 0 }, 0, 4);

                    // Copy all png data
                    pngCursorStream.Seek(0, SeekOrigin.Begin);
                    pngCursorStream.CopyTo(curCursorStream);

                    // Rewinds the stream so the Cursor constructor reads from the start of the
                    // header.
                    curCursorStream.Seek(0, SeekOrigin.Begin);

                    return new System.Windows.Input.Cursor(curCursorStream);
                }
            }
        }
    }
}
