/*
 * Draws a bitmap, found by resource key or loaded from a URI, stretched to the control's size and
 * colored by BorderBrush. ResolveIcon sets _image when Icon changes or the template is applied,
 * and OnRender passes it to DrawBitmap. DrawBitmap draws the bitmap unchanged, draws a recolored
 * copy for a solid color, or fills any other brush through the image used as an opacity mask.
 * Recolored copies live in a static dictionary shared by every instance, keyed by bitmap reference
 * and color, which is emptied all at once when it reaches 512 entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalsaTec.Gaea.Controls;

public class QIcon : Control
{
    private BitmapSource _image;
    private Brush _defaultBrush;
    /// <summary>
    /// Pixels whose luminance, on a 0 to 1 scale, is below this value keep their original bytes
    /// when recolored.
    /// </summary>
    private const double TintThreshold = 0.1;
    private const int MaxTintCacheEntries = 512;
    /// <summary>
    /// Keys compare bitmaps by reference, so two equal images loaded separately get separate
    /// entries.
    /// </summary>
    private static readonly Dictionary<TintKey, BitmapSource> TintedBitmapCache = new();

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(string), typeof(QIcon), new FrameworkPropertyMetadata(null, OnIconChanged));
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(QIconState), typeof(QIcon), new FrameworkPropertyMetadata(QIconState.Normal));
    /// <summary>
    /// When false, the bitmap is drawn with its own colors whatever BorderBrush is.
    /// </summary>
    public static readonly DependencyProperty AlwaysColorizeProperty = DependencyProperty.Register(nameof(AlwaysColorize), typeof(bool), typeof(QIcon), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    static QIcon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(QIcon), new FrameworkPropertyMetadata(typeof(QIcon)));
    }

    public QIcon()
    {
        Focusable = false;
        IsTabStop = false;
    }

    public QIcon(string icon) : this()
    {
        Icon = icon;
        ResolveIcon();
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public QIconState State
    {
        get => (QIconState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public bool AlwaysColorize
    {
        get => (bool)GetValue(AlwaysColorizeProperty);
        set => SetValue(AlwaysColorizeProperty, value);
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((QIcon)d).ResolveIcon();
    }

    /// <summary>
    /// BorderBrush is the tint color that DrawBitmap reads, so changing it forces a redraw.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        if (e.Property == BorderBrushProperty)
        {
            InvalidateVisual();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The icon is resolved again here so that the resource lookup runs once the control has
        // its template.
        ResolveIcon();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        if (_image == null)
        {
            return;
        }

        var width = RenderSize.Width;
        var height = RenderSize.Height;

        // Before layout, or when collapsed, the size is zero and nothing is drawn.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var rect = new Rect(0, 0, width, height);
        DrawBitmap(dc, _image, rect);
    }

    private void DrawBitmap(DrawingContext dc, BitmapSource image, Rect rect)
    {
        // A null brush becomes Brushes.Transparent and draws nothing. The check compares
        // references, so a separately created transparent brush still goes on to be drawn.
        var iconBrush = BorderBrush ?? Brushes.Transparent;
        if (iconBrush == Brushes.Transparent)
        {
            return;
        }

        if (!AlwaysColorize || IsDefaultIconBrush(iconBrush))
        {
            dc.DrawImage(image, rect);
            return;
        }

        if (TryGetSolidColor(iconBrush, out var solidColor))
        {
            dc.DrawImage(GetTintedBitmap(image, solidColor), rect);
            return;
        }

        // Any brush that is not solid, such as a gradient, is painted only where the image has
        // alpha, because the image is pushed as an opacity mask.
        var imageBrush = new ImageBrush(image)
        {
            Stretch = Stretch.Fill,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center
        };

        if (imageBrush.CanFreeze)
        {
            imageBrush.Freeze();
        }

        dc.PushOpacityMask(imageBrush);
        dc.DrawRectangle(iconBrush, null, rect);
        dc.Pop();
    }

    /// <summary>
    /// Looks up the "Icon-Default" resource and keeps it once found; while it is missing, the
    /// lookup is repeated on every call. A brush matches when it is the same instance, or a solid
    /// brush of the same color.
    /// </summary>
    private bool IsDefaultIconBrush(Brush brush)
    {
        if (_defaultBrush == null)
        {
            _defaultBrush = TryFindResource("Icon-Default") as Brush;
        }

        if (_defaultBrush == null)
        {
            return false;
        }

        if (ReferenceEquals(brush, _defaultBrush))
        {
            return true;
        }

        return brush is SolidColorBrush candidate &&
               _defaultBrush is SolidColorBrush defaultColor &&
               candidate.Color == defaultColor.Color;
    }

    private static bool TryGetSolidColor(Brush brush, out Color color)
    {
        if (brush is SolidColorBrush solidBrush)
        {
            color = solidBrush.Color;
            return true;
        }

        color = default;
        return false;
    }

    /// <summary>
    /// Clearing the cache before adding keeps it at no more than 512 entries, at the cost of
    /// dropping every cached entry at once.
    /// </summary>
    private static BitmapSource GetTintedBitmap(BitmapSource source, Color color)
    {
        var key = new TintKey(source, color);

        if (TintedBitmapCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        if (TintedBitmapCache.Count >= MaxTintCacheEntries)
        {
            TintedBitmapCache.Clear();
        }

        var tinted = CreateTintedBitmap(source, color);
        TintedBitmapCache[key] = tinted;
        return tinted;
    }

    /// <summary>
    /// Converts the image to Bgra32 and replaces each pixel's color with the tint scaled by the
    /// pixel's Rec. 709 luminance, and multiplies its alpha by the tint's alpha. For example, with
    /// tint R200 G100 B0 A255, a white pixel becomes (200,100,0), a gray of 128 has coverage about
    /// 0.502 and becomes (100,50,0), and a gray of 20 falls below the threshold and is left
    /// unchanged.
    /// </summary>
    private static BitmapSource CreateTintedBitmap(BitmapSource source, Color color)
    {
        BitmapSource converted;

        if (source.Format == PixelFormats.Bgra32)
        {
            converted = source;
        }
        else
        {
            var convertedBitmap = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            if (convertedBitmap.CanFreeze)
            {
                convertedBitmap.Freeze();
            }

            converted = convertedBitmap;
        }

        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        // Each Bgra32 pixel takes four bytes and the rows are packed with no padding, so the
        // stride is the width times 4.
        var stride = width * 4;
        var pixels = new byte[stride * height];

        converted.CopyPixels(pixels, stride, 0);

        var alpha = color.A / 255.0;
        var red = color.R;
        var green = color.G;
        var blue = color.B;

        for (var index = 0; index < pixels.Length; index += 4)
        {
            var colorBlue = pixels[index];
            var colorGreen = pixels[index + 1];
            var colorRed = pixels[index + 2];
            var srcAlpha = pixels[index + 3];

            var coverage = ((colorRed * 0.2126) + (colorGreen * 0.7152) + (colorBlue * 0.0722)) / 255.0;

            if (coverage < TintThreshold)
            {
                continue;
            }

            pixels[index] = (byte)(blue * coverage);
            pixels[index + 1] = (byte)(green * coverage);
            pixels[index + 2] = (byte)(red * coverage);
            pixels[index + 3] = (byte)(srcAlpha * alpha);
        }

        var tinted = BitmapSource.Create(width, height, converted.DpiX, converted.DpiY, PixelFormats.Bgra32, null, pixels, stride);

        if (tinted.CanFreeze)
        {
            tinted.Freeze();
        }

        return tinted;
    }

    /// <summary>
    /// A resource can be a BitmapSource, or an ImageBrush whose source is a BitmapSource. Anything
    /// else, or a resource that is not found, makes the string be tried as a URI. Empty or
    /// whitespace Icon clears the drawing.
    /// </summary>
    private void ResolveIcon()
    {
        _image = null;

        if (string.IsNullOrWhiteSpace(Icon))
        {
            InvalidateVisual();
            return;
        }

        var candidate = TryFindResource(Icon);
        switch (candidate)
        {
            case BitmapSource bitmap:
                _image = bitmap;
                break;
            case ImageBrush { ImageSource: BitmapSource iconBrushImage }:
                _image = iconBrushImage;
                break;
        }

        _image ??= TryLoadBitmap(Icon);

        InvalidateVisual();
    }

    /// <summary>
    /// OnLoad decodes the whole image at EndInit. Any exception, such as a bad URI or a missing
    /// file, returns null, and the control then draws nothing.
    /// </summary>
    private static BitmapSource TryLoadBitmap(string value)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(value, UriKind.RelativeOrAbsolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();

            if (image.CanFreeze)
            {
                image.Freeze();
            }

            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Record equality pairs the bitmap's reference equality with the color's value equality.
    /// </summary>
    private readonly record struct TintKey(BitmapSource Source, Color Color);
}
