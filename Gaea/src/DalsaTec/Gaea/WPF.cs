/*
 * Collects WPF helpers for the UI: opacity fades and size animation, menu building, dispatcher
 * marshalling, resource brush lookup, color and bitmap conversion, tree walking, text readouts and
 * small string and visibility helpers. The class is static. Its only shared state is two sets of
 * brush caches, the toolbox and readout brushes, each filled from application resources on first
 * use, so these calls need a running Application with those resources loaded. Engine maps reach
 * the screen through ToWriteableBitmap or UpdateFromMap. Both can resize, convert clamped RGB
 * values to bytes through ExportColorBytes, and write them into an Rgb24 bitmap. Calls that touch
 * WPF elements must run on their dispatcher thread, which InvokeIf, BeginInvokeIf, Delay and
 * Delayed help reach.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ImageMagick;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using Color = DalsaTec.Gaea.Engine.Color;
using Point = System.Windows.Point;

namespace DalsaTec.Gaea;
#pragma warning disable WPF0001

internal static class WPF
{
    /// <summary>
    /// Per-category toolbox brush caches, each filled by GetToolboxBrush on its first lookup of
    /// that category and reused afterwards without another resource search.
    /// </summary>
    internal static SolidColorBrush BrushPrimitive;
    internal static SolidColorBrush BrushLandscape;
    internal static SolidColorBrush BrushSurface;
    internal static SolidColorBrush BrushModify;
    internal static SolidColorBrush BrushSimulate;
    internal static SolidColorBrush BrushDerive;
    internal static SolidColorBrush BrushColorize;
    internal static SolidColorBrush BrushRender;
    internal static SolidColorBrush BrushUtility;
    internal static SolidColorBrush BrushMacro;

    /// <summary>
    /// Fades opacity from 1 to 0 and collapses the element when the animation completes. It starts
    /// from full opacity even if the element was partly faded, and does nothing if the element is
    /// already collapsed.
    /// </summary>
    internal static void FadeOutAndCollapse(
        this FrameworkElement element, 
        double durationInSeconds = .5d,
        double delay = 0
        )
    {
        // An already collapsed element is left alone, so no animation restarts on it and its
        // opacity is not touched.
        if (element.Visibility == Visibility.Collapsed)
        {
            return;
        }

        // With animations disabled, the end state is applied at once: collapsed and fully
        // transparent, the same as after the animation.
        if (Features.DisableAnimations)
        {
            element.Collapse();
            element.Opacity = 0;
            return;
        }

        // BeginTime holds the animation at its start for the delay. For example, delay 0.3 and
        // duration 0.5 collapse the element about 0.8 seconds after the call.
        var fadeOutAnimation = new DoubleAnimation
        {
            BeginTime = TimeSpan.FromSeconds(delay),
            From = 1.0,
            To = 0.0,
            Duration = TimeSpan.FromSeconds(durationInSeconds)
        };

        // The handler is declared before it is assigned so the lambda can refer to itself and
        // unsubscribe after running once.
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            element.Collapse();
            fadeOutAnimation.Completed -= handler;
        };

        fadeOutAnimation.Completed += handler;
        element.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
    }

    /// <summary>
    /// Animates opacity to the given value with no From, so the fade continues from the current,
    /// possibly animated, opacity instead of jumping to 1. Visibility is left unchanged.
    /// </summary>
    internal static void FadeOut(
        this FrameworkElement element,
        double durationInSeconds = .5d,
        double to = 0,
        double delay = 0
        )
    {
        if (Features.DisableAnimations)
        {
            element.Opacity = to;
            return;
        }

        // Leaving From unset lets a fade that interrupts a running fade go on smoothly from
        // wherever the opacity is now.
        var fadeOutAnimation = new DoubleAnimation
        {
            BeginTime = TimeSpan.FromSeconds(delay),
            To = to,
            Duration = TimeSpan.FromSeconds(durationInSeconds)
        };

        EventHandler? handler = null;
        handler = (_, _) =>
        {
            fadeOutAnimation.Completed -= handler;
        };

        fadeOutAnimation.Completed += handler;
        element.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
    }

    /// <summary>
    /// Animates opacity toward the target, 1 by default, starting from the current value.
    /// Visibility is not changed, so a collapsed element stays invisible.
    /// </summary>
    internal static void FadeIn(
        this FrameworkElement element,
        double durationInSeconds = .2d,
        double to = 1,
        double delay = 0
        )
    {
        if (Features.DisableAnimations)
        {
            element.Opacity = to;
            return;
        }

        var fadeInAnimation = new DoubleAnimation
        {
            BeginTime = TimeSpan.FromSeconds(delay),
            To = to,
            Duration = TimeSpan.FromSeconds(durationInSeconds)
        };

        EventHandler? handler = null;
        handler = (_, _) =>
        {
            fadeInAnimation.Completed -= handler;
        };

        fadeInAnimation.Completed += handler;
        element.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
    }

    /// <summary>
    /// Makes the element visible first and then animates its opacity from 0 to 1, so it appears at
    /// once and brightens. This is the reverse of FadeOutAndCollapse.
    /// </summary>
    internal static void FadeInAndShow(
        this FrameworkElement element,
        double durationInSeconds = .15d,
        double delay = 0
    )
    {
        if (Features.DisableAnimations)
        {
            element.Visible();
            element.Opacity = 1;
            return;
        }

        // Visibility must be set before the animation starts, otherwise a collapsed element would
        // animate unseen.
        element.Visible();

        var fadeInAnimation = new DoubleAnimation
        {
            BeginTime = TimeSpan.FromSeconds(delay),
            From = 0.0,
            To = 1.0,
            Duration = TimeSpan.FromSeconds(durationInSeconds)
        };

        EventHandler? handler = null;
        handler = (_, _) =>
        {
            fadeInAnimation.Completed -= handler;
        };

        fadeInAnimation.Completed += handler;
        element.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
    }

    /// <summary>
    /// Creates a new menu item, tags it with the action id through QA, and also writes it into the
    /// caller's ref variable. The caller's field and the return value then refer to the same item.
    /// </summary>
    public static MenuItem MenuAction(ref MenuItem menuItem, string id)
    {
        menuItem = new MenuItem();
        QA.SetActionId(menuItem, id);
        return menuItem;
    }

    public static MenuItem MenuAction(ref MenuItem menuItem, string id, RoutedEventHandler clickHandler)
    {
        menuItem = MenuAction(ref menuItem, id);
        menuItem.Click += clickHandler; 
        return menuItem;
    }

    /// <summary>
    /// The header is looked up in the localized command resources by id. When no string exists for
    /// that id, the given header is used as the fallback.
    /// </summary>
    public static MenuItem Submenu(ref MenuItem menuItem, string id, string header)
    {
        menuItem = new MenuItem
        {
            Header = Resources.Localization.Commands.ResourceManager.GetString(id) ?? header
        };
        QA.SetActionId(menuItem, id);
        return menuItem;
    }

    public static MenuItem Submenu(ref MenuItem menuItem, string id, string header, RoutedEventHandler clickHandler)
    {
        menuItem = Submenu(ref menuItem, id, header);
        menuItem.Click += clickHandler;
        return menuItem;
    }

    /// <summary>
    /// Builds a tagged action item with its click handler, stores it in menuItem and appends it to
    /// the target's items in a single call.
    /// </summary>
    public static void AddAction(ItemsControl target, ref MenuItem menuItem, string id, RoutedEventHandler clickHandler)
    {
        target.Items.Add(MenuAction(ref menuItem, id, clickHandler));
    }

    public static void AddSubmenu(ItemsControl target, ref MenuItem menuItem, string id, string header, RoutedEventHandler clickHandler)
    {
        target.Items.Add(Submenu(ref menuItem, id, header, clickHandler));
    }

    public static void AddSeparator(ItemsControl target)
    {
        target.Items.Add(new Separator());
    }

    /// <summary>
    /// Adds a disabled item, so the text appears as a non-clickable label inside the menu.
    /// </summary>
    public static MenuItem AddHeader(ItemsControl target, string header)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = false,
        };
        target.Items.Add(item);
        return item;
    }

    // Runs the given action on the UI thread using Invoke if not already on the UI thread.
    public static void InvokeIf(Action action, DispatcherPriority priority = DispatcherPriority.Render)
    {
        // On the UI thread the action runs immediately and the priority is ignored. From any other
        // thread, Invoke blocks the caller until the dispatcher has run the action.
        if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
        {
            action.Invoke();
        }
        else
        {
            Application.Current.Dispatcher.Invoke(action, priority);
        }
    }

    // Runs the given action on the UI thread using BeginInvoke if not already on the UI thread.
    public static void BeginInvokeIf(Action action, DispatcherPriority priority = DispatcherPriority.Render)
    {
        // From another thread BeginInvoke queues the action and returns at once, so the caller
        // must not rely on it having run. On the UI thread it runs synchronously instead.
        if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
        {
            action.Invoke();
        }
        else
        {
            Application.Current.Dispatcher.BeginInvoke(action, priority);
        }
    }

    /// <summary>
    /// Appends the given fragment to a fixed base address and opens the result through OpenLink.
    /// </summary>
    internal static void OpenShortlink(string url)
    {
        OpenLink("https://links.example/" + url);
    }
    /// <summary>
    /// Hands the URL to the Windows shell process to open. Any failure to start the process is
    /// swallowed, so the caller gets no signal that the link did not open.
    /// </summary>
    internal static void OpenLink(string url)
    {
        try
        {
            Process.Start("explorer.exe", url);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reads the whole file into a memory stream and decodes the image from that stream instead of
    /// the file path. Returns null on any failure, including a missing or unreadable file.
    /// </summary>
    internal static BitmapImage LoadBitmap(string filename)
    {
        try
        {
            var memoryStream = new MemoryStream();
            BitmapImage originalIcon = new BitmapImage();
            byte[] fileBytes = File.ReadAllBytes(filename);
            memoryStream.Write(fileBytes, 0, fileBytes.Length);
            // The stream must be rewound after writing, otherwise the decoder would start reading
            // at the end and find no data.
            memoryStream.Position = 0;
            originalIcon.BeginInit();
            originalIcon.StreamSource = memoryStream;
            originalIcon.EndInit();
            return originalIcon;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Produces count brushes that sample an image in resources\images from left to right. The
    /// image is squeezed to a count by 1 strip, so each brush is the blend of one vertical band.
    /// For count 10, each brush covers a tenth of the width.
    /// </summary>
    internal static SolidColorBrush[] GetColors(string file, int count = 10)
    {
        using (var image = new MagickImage(Paths.Resources + "\\images\\" + file))
        {
            // Ignoring the aspect ratio forces exactly count columns and one row whatever the
            // source shape, so GetPixel(i, 0) is valid for every i below count.
            image.Resize(new MagickGeometry((uint)count, 1) { IgnoreAspectRatio = true });
            var colors = new SolidColorBrush[count];

            using (IPixelCollection<byte> pixels = image.GetPixels())
            {
                for (var i = 0; i < count; i++)
                {
                    // Only the first three bytes, red, green and blue, are used, so any alpha is
                    // dropped.
                    var rgbBytes = pixels.GetPixel(i, 0).ToColor().ToByteArray();
                    colors[i] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(rgbBytes[0], rgbBytes[1], rgbBytes[2]));
                }

                return colors;
            }
        }
    }
    /// <summary>
    /// Returns the brush for a node category from the "Swatch-Toolbox-&lt;category&gt;" resource
    /// and caches it in that category's field on first use. The default arm stores into
    /// BrushUtility, so whichever of Utility or an unlisted category is looked up first fills that
    /// field for both.
    /// </summary>
    internal static SolidColorBrush GetToolboxBrush(NodeCategory category)
    {
        return category switch
        {
            NodeCategory.Primitive => BrushPrimitive ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Landscape => BrushLandscape ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Surface => BrushSurface ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Modify => BrushModify ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Simulate => BrushSimulate ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Derive => BrushDerive ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Colorize => BrushColorize ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Render => BrushRender ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Utility => BrushUtility ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            NodeCategory.Macro => BrushMacro ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
            _ => BrushUtility ??= Application.Current.FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
        };
    }

    /// <summary>
    /// Returns the ListBox that generated this item container, or null when the generating control
    /// is not a ListBox.
    /// </summary>
    internal static ListBox? GetParentListBox(this ListBoxItem listBoxItem)
    {
        return ItemsControl.ItemsControlFromItemContainer(listBoxItem) as ListBox;
    }

    /// <summary>
    /// Places the window over the working area of one monitor and sizes it to fill that area. An
    /// index of -1 picks the primary monitor, and an index past the last monitor falls back to
    /// monitor 0.
    /// </summary>
    internal static void PositionWindowOnMonitor(this Window window, int monitorIndex)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        System.Windows.Forms.Screen monitor;

        if (monitorIndex == -1)
        {
            monitor = screens.First(x => x.Primary);
        }
        else
        {
            if (monitorIndex >= screens.Length)
            {
                monitorIndex = 0;
                monitor = screens[monitorIndex];
            }

            monitor = screens[monitorIndex];
        }


        // Manual startup location is needed so the Left and Top set below are honored instead of
        // being overridden by a centering rule.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = monitor.WorkingArea.Left;
        window.Top = monitor.WorkingArea.Top;
        window.Width = monitor.WorkingArea.Width;
        window.Height = monitor.WorkingArea.Height;
    }

    /// <summary>
    /// Builds the resource key from enum names and looks it up in application resources. For
    /// example, Teal with the standard set gives "Accent-Teal", and Teal with Muted gives
    /// "Accent-Muted-Teal". FindResource throws when the key is missing.
    /// </summary>
    internal static Brush GetBrush(BrushName name, BrushSet set = BrushSet.Standard)
    {
        var application = Application.Current;
        string brushName;
        if (set == BrushSet.Standard)
        {
            brushName = "Accent-" + Enum.GetName(typeof(BrushName), name);
        }
        else
        {
            brushName = "Accent-" + Enum.GetName(typeof(BrushSet), set) + "-" + Enum.GetName(typeof(BrushName), name);
        }
        return application.FindResource(brushName) as Brush;
    }

    // Each entry is the brush key in App.xaml;
    // The various tables depend on the ordinal value of each item to be this value.
    public static string[] MarkBrushNames = ["Orange", "LightOrange", "Yellow", "Lime", "Olive", "Green", "Teal", "DarkBlue", "Blue", "Purple", "Magenta", "Pink", "Gray", "Tan", "DarkYellow", "Brown"];

    /// <summary>
    /// The enum value is used as an index into MarkBrushNames. For example, (int)mark of 2 gives
    /// the key "MarkYellow".
    /// </summary>
    internal static SolidColorBrush GetBrush(MarkBrushes mark) => Application.Current.FindResource("Mark" + MarkBrushNames[(int)mark]) as SolidColorBrush;

    internal static SolidColorBrush GetSolidColorBrush(string name)
    {
        return Application.Current.FindResource(name) as SolidColorBrush;
    }
    /// <summary>
    /// Animates Width and Height together from the currently rendered size to the targets. Starting
    /// from ActualWidth and ActualHeight works even when Width or Height were left at automatic
    /// (NaN).
    /// </summary>
    internal static void AnimateSize(this FrameworkElement element, double newWidth, double newHeight, int durationMilliseconds = 200)
    {
        var widthAnimation = new DoubleAnimation
        {
            From = element.ActualWidth,
            To = newWidth,
            Duration = TimeSpan.FromMilliseconds(durationMilliseconds)
        };

        var heightAnimation = new DoubleAnimation
        {
            From = element.ActualHeight,
            To = newHeight,
            Duration = TimeSpan.FromMilliseconds(durationMilliseconds)
        };

        // Each animation is bound to the element and its property so the storyboard can drive both
        // properties in parallel from a single Begin.
        Storyboard.SetTarget(widthAnimation, element);
        Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(FrameworkElement.WidthProperty));

        Storyboard.SetTarget(heightAnimation, element);
        Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(FrameworkElement.HeightProperty));

        var storyboard = new Storyboard();
        storyboard.Children.Add(widthAnimation);
        storyboard.Children.Add(heightAnimation);
        storyboard.Begin();
    }

    /// <summary>
    /// Concatenates the bytes that BitConverter gives for R, G and B, in that order and in the
    /// machine's byte order. The result can be handed on as raw data.
    /// </summary>
    internal static byte[] ToFloatByteArray(this Color c)
    {
        var data = new List<byte>();
        data.AddRange(BitConverter.GetBytes(c.R));
        data.AddRange(BitConverter.GetBytes(c.G));
        data.AddRange(BitConverter.GetBytes(c.B));
        return data.ToArray();
    }

    /// <summary>
    /// Runs the action once after the delay on the current thread's dispatcher. The timer stops
    /// itself on its first tick, so the action never repeats. It must be called from a thread that
    /// has a running dispatcher.
    /// </summary>
    internal static void Delay(Action action, int delay = 150)
    {
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(delay)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            action.Invoke();
        };
        timer.Start();
    }

    /// <summary>
    /// Wraps raw Rgb24 bytes as a square image of width by width pixels. The array must hold width
    /// * width * 3 bytes. For example, width 4 needs 48 bytes with a row stride of 12.
    /// </summary>
    public static BitmapSource ToBitmapSource(this byte[] bytes, int width)
    {
        var pixelFormat = PixelFormats.Rgb24;
        return BitmapSource.Create(
            width,      // width
            width,      // height
            96, 96,     // DPI
            pixelFormat,
            null,       // palette
            bytes,      // pixel data as byte[]
            width * (pixelFormat.BitsPerPixel / 8) // stride
        );
    }

    /// <summary>
    /// Converts the first three channels of a map into a new square Rgb24 bitmap. With size 0 the
    /// map keeps its own resolution; otherwise it is resized first. Only the X resolution is used
    /// for both dimensions.
    /// </summary>
    internal static WriteableBitmap? ToWriteableBitmap(this Map map, int size = 0)
    {
        if (map.NumberOfChannels < 3)
        {
            // This only works for color or RGB maps (at least 3 channels)
            return null;
        }

        // Work happens on a copy, or on a resized result, so the caller's map is never changed by
        // the conversion.
        var toDisplay = map.Copy();

        if (size != 0)
        {
            // Resize map to the display size prior to conversion
            toDisplay = Transformer.Resize(map, new Resolution(size));
        }

        // Create the pixel array
        var pixels = new PoolArray<byte>(toDisplay.Resolution.Area * 3);
        toDisplay.ExportColorBytes(pixels);

        // Assumes the map is already resized properly
        var resolution = toDisplay.Resolution.X;

        var bitmap = new WriteableBitmap(
            resolution, resolution, // Dimensions
            96, 96,                 // DPI
            PixelFormats.Rgb24,     // No alpha necessary
            null);                  // No palette

        bitmap.Lock();

        // Calculate the stride
        var channels = 3;
        var bitsPerChannel = 8; // Header format expects 8 bits per channel
        // Stride is the byte length of one row: resolution * 3, so 768 for a 256-wide image.
        var stride = resolution * (channels * (bitsPerChannel / 8));

        bitmap.WritePixels(new Int32Rect(0, 0, resolution, resolution), pixels.Data, stride, 0);

        bitmap.Unlock();

        return bitmap;
    }


    // Writes the first three channels as interleaved Rgb24 bytes, each value clamped to 0..1.
    private static void ExportColorBytes(this Map map, PoolArray<byte> pixels)
    {
        // The pixel buffer must hold at least Area * 3 bytes, and the map must have three channels
        // with Area values each. Example: 0.5 becomes 127 because 127.5 is truncated, 1.2 clamps
        // to 255, and -0.3 clamps to 0.
        var r = map[0].Data;
        var g = map[1].Data;
        var b = map[2].Data;
        for (var i = 0; i < map.Resolution.Area; i++)
        {
            pixels.Data[i * 3] = (byte)(Math.Clamp(r[i], 0f, 1f) * 255f);
            pixels.Data[i * 3 + 1] = (byte)(Math.Clamp(g[i], 0f, 1f) * 255f);
            pixels.Data[i * 3 + 2] = (byte)(Math.Clamp(b[i], 0f, 1f) * 255f);
        }
    }

    /// <summary>
    /// Refreshes an existing bitmap in place from a map, using the same resize and byte export as
    /// ToWriteableBitmap. The bitmap must be at least resolution by resolution pixels, because
    /// WritePixels covers that square from the origin. Maps with fewer than three channels are not
    /// checked here.
    /// </summary>
    internal static void UpdateFromMap(this WriteableBitmap Bitmap, Map map, int size = 0)
    {
        var toDisplay = map.Copy();

        if (size != 0)
        {
            // Resize map to display prior to displaying the data.
            toDisplay = Transformer.Resize(map, new Resolution(size));
        }

        // Create a pixel data array
        var pixels = new PoolArray<byte>(toDisplay.Resolution.Area * 3);
        toDisplay.ExportColorBytes(pixels);

        // Assumes the map is already resized properly
        var resolution = toDisplay.Resolution.X;

        Bitmap.Lock();

        // Calculate the stride

        var channels = 3;
        var bitsPerChannel = 8; // Header format expects 8 bits per channel
        var stride = resolution * (channels * (bitsPerChannel / 8));

        Bitmap.WritePixels(new Int32Rect(0, 0, resolution, resolution), pixels.Data, stride, 0);

        Bitmap.Unlock();
    }

    /// <summary>
    /// Formats floats with one to two decimals and everything else with ToString. For example,
    /// 3.14159f gives "3.14", 2f gives "2.0" and 0.5f gives "0.5". A null object gives null.
    /// </summary>
    internal static string Sanitize(this object obj)
    {
        try
        {
            if (obj is float)
            {
                return ((float)obj).ToString("#0.0#");
            }
        }
        catch (Exception)
        {
        }

        return obj?.ToString();
    }
    
    /// <summary>
    /// Expands all parent TreeViewItems of the selected item of the given TreeView
    /// </summary>
    public static void ExpandParents(this TreeView treeView)
    {
        // When the tree is filled through ItemsSource, SelectedItem is a data object rather than a
        // DependencyObject, and nothing is expanded.
        if (treeView?.SelectedItem is not DependencyObject item)
        {
            return;
        }

        ExpandParents(item);
    }

    /// <summary>
    /// Expands all parent TreeViewItems of the given TreeViewItem
    /// </summary>
    public static void ExpandParents(this TreeViewItem item)
    {
        ExpandParents((DependencyObject)item);
    }

    /// <summary>
    /// Expands all parent TreeViewItems of the given DependencyObject
    /// </summary>
    public static void ExpandParents(this DependencyObject item)
    {
        if (item == null) return;

        DependencyObject parent = GetParent(item);

        while (parent is not null)
        {
            if (parent is TreeViewItem treeViewItem)
            {
                treeViewItem.IsExpanded = true;
            }
            else if (parent is TreeView)
            {
                break;
            }

            parent = GetParent(parent);
        }
    }

    /// <summary>
    /// Gets the parent DependencyObject of the given element
    /// </summary>
    private static DependencyObject GetParent(DependencyObject obj)
    {
        if (obj == null) return null;

        var parent = VisualTreeHelper.GetParent(obj);
        if (parent != null) return parent;

        if (obj is FrameworkElement fe)
        {
            return fe.Parent;
        }

        return null;
    }
    
    /// <summary>
    /// Shortens a path to fit the TextBlock's current width while keeping the root and as much of
    /// the end as fits. The result looks like root + "..." + tail, using the block's own font and
    /// DPI for measuring. Any failure returns the path unchanged.
    /// </summary>
    public static string TruncatePath(string path, TextBlock textBlock)
    {
        try
        {
            string root = Path.GetPathRoot(path) ?? string.Empty;
            
            Typeface typeface = new(
                textBlock.FontFamily, 
                textBlock.FontStyle, 
                textBlock.FontWeight, 
                textBlock.FontStretch);
    
            var dpi = VisualTreeHelper.GetDpi(textBlock);

            // Measures text with the block's typeface, size and DPI. Only the width is used, so
            // the brush and culture do not affect the result.
            FormattedText Measure(string text)
            {
                return new FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    textBlock.FontSize,
                    Brushes.Black,
                    dpi.PixelsPerDip);
            }

            // Check if full path fits
            if (Measure(path).Width <= textBlock.ActualWidth)
            {
                return path;
            }

            // Measure width of "C:\"
            var rootWidth = Measure(root + "...");

            // Remaining width for filename + extension
            var remainingWidth = textBlock.ActualWidth - rootWidth.Width;

            // When even the root and the ellipsis fill the block, no part of the tail can be
            // shown.
            if (remainingWidth <= 0)
            {
                return root + "...";
            }

            // Get the part of path after the drive letter
            string pathWithoutRoot = path.Substring(root.Length);

            // Keep trimming from the beginning until it fits
            for (int i = pathWithoutRoot.Length; i >= 0; i--)
            {
                string option = pathWithoutRoot[^i..];
                if (Measure(option).Width <= remainingWidth)
                {
                    return root + "..." + option;
                }
            }

            return root + "...";
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Reads one pixel assuming four bytes per pixel in BGRA order, and returns it as an opaque RGB
    /// color with the alpha dropped. Bitmaps in other pixel formats would be read wrongly.
    /// </summary>
    public static System.Windows.Media.Color Sample(BitmapSource bitmap, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // Casting to uint turns negative coordinates into very large values. So x = -1 becomes
        // 4294967295 and fails the same upper bound check as an index that is too large.
        if ((uint)x >= bitmap.PixelWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }
        if ((uint)y >= bitmap.PixelHeight)
        {
            throw new ArgumentOutOfRangeException(nameof(y));
        }

        var pixel = new byte[4]; // BGRA
        bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);

        return System.Windows.Media.Color.FromRgb(pixel[2], pixel[1], pixel[0]);
    }
    
    /// <summary>
    /// Waits on the thread pool, then runs the action on the dispatcher at the given priority.
    /// Cancelling during the wait throws from Task.Delay before the action is queued.
    /// </summary>
    public static async Task Delayed(this Dispatcher dispatcher, Action action, int delayMs = 1000, DispatcherPriority priority = DispatcherPriority.Render, CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(false) keeps the wait from holding the UI thread; the next line marshals
        // back to the dispatcher.
        await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
        await dispatcher.InvokeAsync(action, priority, cancellationToken);
    }

    /// <summary>
    /// Helper method for single instance windows
    /// </summary>
    public static T ShowSingle<T>(Func<T> create) where T : Window
    {
        // Looks for an already open window of type T, and uses the first one found if there are
        // several.
        var win = Application.Current.Windows
            .OfType<T>()
            .FirstOrDefault();

        // An existing window is restored if minimized and brought forward, and the factory is not
        // called in that case.
        if (win is not null)
        {
            if (win.WindowState == WindowState.Minimized)
            {
                win.WindowState = WindowState.Normal;
            }
            win.Activate();
            win.Focus();
            return win;
        }

        win = create();
        win.Show();
        return win;
    }

    #region TAGS

    /// <summary>
    /// WPF Element Tag2 Property
    /// </summary>
    public static readonly DependencyProperty Tag2Property =
        DependencyProperty.RegisterAttached(
            "Tag2",
            typeof(object),
            typeof(WPF),
            new FrameworkPropertyMetadata(null)
        );

    /// <summary>
    /// WPF Element Tag2 Setter
    /// </summary>
    public static void SetTag2(DependencyObject element, object value)
    {
        element.SetValue(Tag2Property, value);
    }
    /// <summary>
    /// WPF Element Tag2 Getter
    /// </summary>
    public static object GetTag2(DependencyObject element)
    {
        return element.GetValue(Tag2Property);
    }

    /// <summary>
    /// WPF Element Tag3 Property
    /// </summary>
    public static readonly DependencyProperty Tag3Property =
        DependencyProperty.RegisterAttached(
            "Tag3",
            typeof(object),
            typeof(WPF),
            new FrameworkPropertyMetadata(null)
        );

    /// <summary>
    /// WPF Element Tag3 Setter
    /// </summary>
    public static void SetTag3(DependencyObject element, object value)
    {
        element.SetValue(Tag3Property, value);
    }

    /// <summary>
    /// WPF Element Tag3 Getter
    /// </summary>
    public static object GetTag3(DependencyObject element)
    {
        return element.GetValue(Tag3Property);
    }

    #endregion TAGS

    #region READOUT BRUSHES

    private static Brush? headerBrush;
    private static Brush? contentBrush;
    private static Brush? infoBrush;

    /// <summary>
    /// Fills the readout brush caches from the muted accent set on first call. The ??= keeps later
    /// calls from repeating the resource lookups.
    /// </summary>
    private static void LoadReadoutBrushes()
    {
        headerBrush ??= GetBrush(BrushName.Bright, BrushSet.Muted);
        contentBrush ??= GetBrush(BrushName.Teal, BrushSet.Muted);
        infoBrush ??= GetBrush(BrushName.Green, BrushSet.Muted);
    }

    #endregion READOUT BRUSHES

    #region READOUT EXTENSION METHODS

    // This removes all existing ink elements
    public static void ClearRuns(this TextBlock readout)
    {
        // Clearing is also the step that loads the readout brushes. Until ClearRuns has run once,
        // headerBrush, contentBrush and infoBrush are still null, and AddRun and AddInfo would
        // give their runs a null Foreground.
        LoadReadoutBrushes();
        readout.Inlines.Clear();
    }

    // This inserts a pair of ink elements that represent a normal node info item with a header and a content section.
    public static void AddRun(this TextBlock readout, string header, string content)
    {
        // Each entry takes three inlines: the header text with ": " appended, the content, and a
        // line break, so entries stack one per line.
        readout.Inlines.Add(new Run(header + ": ") { Foreground = headerBrush });
        readout.Inlines.Add(new Run(content) { Foreground = contentBrush });
        readout.Inlines.Add(new LineBreak());
    }

    // This inserts a single line break.
    public static void Linebreak(this TextBlock readout)
    {
        readout.Inlines.Add(new LineBreak());
    }

    // This inserts an ink element that represents a status/info message in the readout.
    public static void AddInfo(this TextBlock readout, string info)
    {
        readout.Inlines.Add(new Run(info) { Foreground = infoBrush });
        readout.Inlines.Add(new LineBreak());
    }

    // This inserts an ink element that represents a warning message in the readout.
    public static void AddWarning(this TextBlock readout, string warning)
    {
        // The warning brush is looked up on every call instead of cached, so it does not depend on
        // ClearRuns having run.
        readout.Inlines.Add(new Run(warning) { Foreground = GetBrush(BrushName.Red, BrushSet.Muted) });
        readout.Inlines.Add(new LineBreak());
    }

    #endregion READOUT EXTENSION METHODS

    /// <summary>
    /// Walks up the visual tree only, starting with obj itself, and returns the first element of
    /// type T or null. Logical-only parents are not followed, unlike GetParent above.
    /// </summary>
    public static T FindAncestor<T>(DependencyObject obj) where T : DependencyObject
    {
        while (obj != null)
        {
            if (obj is T t) return t;
            obj = VisualTreeHelper.GetParent(obj);
        }
        return null;
    }

    /// <summary>
    /// Fills in a menu item in place and returns it for chaining. The icon is set as a plain
    /// string, so it shows as text content. The border brush is only changed when one is given.
    /// </summary>
    public static MenuItem New(this MenuItem m, string header, string icon = "", string gesture = "", Brush border = null)
    {
        m.Header = header;
        m.Icon = icon;
        m.InputGestureText = gesture;
        if (border is not null)
        {
            m.BorderBrush = border;
        }

        return m;
    }

    public static Float2 ToFloat2(this Point point)
    {
        return new Float2(point.X, point.Y);
    }
    public static Point ToPoint(this Float2 point)
    {
        return new Point(point.X, point.Y);
    }

    /// <summary>
    /// Unchecks every other item and then checks the target, so the target ends up checked even if
    /// it also appears in others. Null entries are skipped.
    /// </summary>
    public static void Check(this MenuItem target, params MenuItem[] others)
    {
        foreach (var item in others)
        {
            if (item is not null)
            {
                item.IsChecked = false;
            }
        }

        target.IsChecked = true;
    }

    /// <summary>
    /// Same exclusive selection for check boxes: the others are cleared first and the target is set
    /// last.
    /// </summary>
    public static void Check(this CheckBox target, params CheckBox[] others)
    {
        foreach (var item in others)
        {
            item.IsChecked = false;
        }

        target.IsChecked = true;
    }

    public static void Uncheck(params MenuItem[] others)
    {
        foreach (var item in others)
        {
            item.IsChecked = false;
        }
    }

    public static void Uncheck(params CheckBox[] others)
    {
        foreach (var item in others)
        {
            item.IsChecked = false;
        }
    }

    /// <summary>
    /// Scales 0..1 float components to bytes by truncation. For example, (1, 0.5, 0) with alpha 1
    /// gives A 255, R 255, G 127, B 0.
    /// </summary>
    public static System.Windows.Media.Color ToWPFColor(this Color color, float alpha = 1f)
    {
        return new()
        {
            A = (byte)(alpha * 255),
            R = (byte)(color.R * 255),
            G = (byte)(color.G * 255),
            B = (byte)(color.B * 255)
        };
    }

    public static SolidColorBrush ToSolidColorBrush(this Color color)
    {
        return ToSolidColorBrush(ToWPFColor(color));
    }

    /// <summary>
    /// The parameter becomes the alpha byte directly, so larger values are more opaque. The default
    /// 0.5 gives alpha 127 with the brush's RGB kept.
    /// </summary>
    public static SolidColorBrush ToTransparent(this SolidColorBrush brush, float transparency = .5f)
    {
        var color = new System.Windows.Media.Color()
        {
            A = (byte)(transparency * 255),
            R = brush.Color.R,
            G = brush.Color.G,
            B = brush.Color.B,
        };

        return new SolidColorBrush(color);
    }

    public static SolidColorBrush ToSolidColorBrush(this System.Windows.Media.Color color)
    {
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Divides each byte by 255 to get 0..1 floats and drops alpha. For example, R 255 gives 1.0
    /// and R 51 gives 0.2.
    /// </summary>
    public static Color ToColor(this System.Windows.Media.Color color)
    {
        return new Color((float)(color.R / 255.0), (float)(color.G / 255.0), (float)(color.B / 255.0));
    }

    /// <summary>
    /// The brush must be a SolidColorBrush; for any other brush the as-cast yields null before
    /// Color is read.
    /// </summary>
    public static Color ToColor(this Brush sbc)
    {
        var c = (sbc as SolidColorBrush).Color;
        return new Color((float)(c.R / 255.0), (float)(c.G / 255.0), (float)(c.B / 255.0));
    }

    /// <summary>
    /// Renders the control with GetScreenshotBitmap and writes it as PNG, replacing any existing
    /// file with that name.
    /// </summary>
    internal static void Screenshot(string filename, System.Windows.Controls.Control control, double dpi = 96)
    {
        // Create a RenderTargetBitmap to hold the snapshot
        RenderTargetBitmap bitmap = GetScreenshotBitmap(control, dpi);

        // Encode and save as PNG
        BitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using (FileStream fileStream = new FileStream(filename, FileMode.Create))
        {
            encoder.Save(fileStream);
        }
    }

    /// <summary>
    /// The bitmap's pixel size is the control's actual size truncated to whole numbers. The control
    /// must already be laid out, or the size would be zero.
    /// </summary>
    internal static RenderTargetBitmap GetScreenshotBitmap(Control control, double dpi = 96)
    {
        // Create a RenderTargetBitmap to hold the snapshot
        RenderTargetBitmap bitmap = new RenderTargetBitmap(
            (int)control.ActualWidth, (int)control.ActualHeight,
            dpi, dpi,
            PixelFormats.Pbgra32);

        // Take the snapshot
        bitmap.Render(control);
        return bitmap;
    }

    /// <summary>
    /// Moves the mouse cursor to the center of the element on screen. For an element whose top-left
    /// lands at screen (100, 200) with size 40 by 20, the cursor goes to (120, 210).
    /// </summary>
    public static void SetCursorPosition(this Window window, UIElement element)
    {
        if (element is null)
        {
            return;
        }

        if (window is null)
        {
            return;
        }

        // The element's top-left corner is mapped first into window coordinates and then into
        // screen coordinates. The element must be inside this window's visual tree for
        // TransformToAncestor to succeed.
        var windowPoint = element.TransformToAncestor(window).Transform(new Point(0, 0));
        var screenPoint = window.PointToScreen(windowPoint);

        var width = element.RenderSize.Width;
        var height = element.RenderSize.Height;

        var right = screenPoint.X + width / 2;
        var bottom = screenPoint.Y + height / 2;

        Controls.NativeMethods.SetCursorScreen(new Point(right, bottom));
    }

    // Writes the bitmap to the file as PNG.
    internal static void Save(this BitmapSource bitmap, string filename)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(filename);
        encoder.Save(stream);
    }

    // Runs the action on the item and hands the item on, for set-up inside an initializer.
    internal static T AndAlso<T>(this T item, Action<T> action)
    {
        action(item);
        return item;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void Visible(this FrameworkElement f) => f.Visibility = Visibility.Visible;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void Collapse(this FrameworkElement f) => f.Visibility = Visibility.Collapsed;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void Hide(this FrameworkElement f) => f.Visibility = Visibility.Hidden;
    
    /// <summary>
    /// Returns the assigned value, so Enable always yields true and Disable always yields false.
    /// </summary>
    internal static bool Enable(this FrameworkElement f) => f.IsEnabled = true;
    
    internal static bool Disable(this FrameworkElement f) => f.IsEnabled = false;

    public static void SetCanvasPosition(this FrameworkElement f, Float2 pos)
    {
        Canvas.SetLeft(f, pos.X);
        Canvas.SetTop(f, pos.Y);
    }

    public static void SetCanvasPosition(this FrameworkElement f, double x, double y)
    {
        Canvas.SetLeft(f, x);
        Canvas.SetTop(f, y);
    }

    /// <summary>
    /// Canvas.GetLeft and GetTop return NaN when no position was ever set, so the result can hold
    /// NaN components.
    /// </summary>
    public static Float2 GetCanvasPosition(this FrameworkElement f)
    {
        return new Float2(Canvas.GetLeft(f), Canvas.GetTop(f));
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Visibility ToVisibility(this bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    
    /// <summary>
    /// A null, indeterminate state counts as unchecked.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsChecked(this CheckBox chk) => chk.IsChecked == true;
    
    internal static bool IsChecked(this System.Windows.Controls.Primitives.ToggleButton chk) => chk.IsChecked == true;

    /// <summary>
    /// Adds a child item tagged "HEADER" and returns the parent menu item rather than the new
    /// child, so calls can be chained on the parent.
    /// </summary>
    internal static MenuItem AddHeader(this MenuItem menuItem, string headerText)
    {
        menuItem.Items.Add(new MenuItem
        {
            Header = headerText,
            Tag = "HEADER",
        });

        return menuItem;
    }
    
    /// <summary>
    /// True for null, empty or whitespace-only strings.
    /// </summary>
    internal static bool IsEmpty(this string s) => string.IsNullOrEmpty(s) || string.IsNullOrWhiteSpace(s);
    
    /// <summary>
    /// Only null and empty count here; a whitespace-only string counts as not empty, unlike
    /// IsEmpty.
    /// </summary>
    internal static bool NotEmpty(this string s) => !string.IsNullOrEmpty(s);
    
    /// <summary>
    /// Falls back to alt when s is null, empty or only whitespace. For example, "  " gives alt and
    /// "x" gives "x".
    /// </summary>
    internal static string IfEmpty(this string s, string alt) => s.IsEmpty() == false ? s : alt;

    /// <summary>
    /// Keeps ASCII letters and digits and replaces every other character with '0', so the length
    /// stays the same. For example, "a-b c" gives "a0b0c". A null or blank input gives an empty
    /// string.
    /// </summary>
    internal static string SafeString(this string s)
    {
        if (s.IsEmpty())
        {
            return string.Empty;
        }

        var chars = s.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // Only the plain ASCII ranges pass. Accented letters and other Unicode letters are
            // replaced too.
            if (c is not (>= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'))
            {
                chars[i] = '0';
            }
        }

        return new string(chars);
    }
}
