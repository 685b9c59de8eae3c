/*
 * Draws a small rounded label, or a dot, in the monospace font from the application's resources,
 * turning the text into glyph runs directly. Measure and render both read the element's
 * pixels-per-dip, take a fixed height from the font's line height, and fetch the text run from a
 * static cache keyed by text and DPI, so the run built during measure is normally reused by
 * render. The caches are static, so all badges share them, and the text cache is emptied all at
 * once when it reaches its limit. Application.Current must hold the "Font-Monospace" resource when
 * the type is first used, because the static fields read it then.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

public sealed class Badge : FrameworkElement
{
	/// <summary>
	/// A GlyphRun is built for one pixels-per-dip value, so the same text at another DPI needs its
	/// own entry.
	/// </summary>
	private readonly record struct CacheKey(string Text, double Dpi);
	/// <summary>
	/// Run is null for empty text, and Height is the badge height minus both paddings.
	/// </summary>
	private sealed record CachedText(GlyphRun? Run, double Width, double Height);

    private const double FontSize = 10;
    private const double Padding = 2;
    private const double Radius = 2;

    private const int MaxCachedLabels = 256;
    private static readonly Typeface Typeface = new(
        (FontFamily)Application.Current.FindResource("Font-Monospace"),
        FontStyles.Normal,
        FontWeights.Normal,
        FontStretches.Normal
    );

    private static readonly GlyphTypeface GlyphTypeface;
    private static readonly Dictionary<CacheKey, CachedText> TextCache = new();
    private static readonly Dictionary<double, double> HeightCache = new();

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Badge),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(Badge),
            new FrameworkPropertyMetadata(Brushes.Teal,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(Badge),
            new FrameworkPropertyMetadata(Brushes.White,
                FrameworkPropertyMetadataOptions.AffectsRender));

	    public static readonly DependencyProperty DotModeProperty =
	        DependencyProperty.Register(nameof(DotMode), typeof(bool), typeof(Badge),
	            new FrameworkPropertyMetadata(false,
	                FrameworkPropertyMetadataOptions.AffectsMeasure |
	                FrameworkPropertyMetadataOptions.AffectsRender));

    static Badge()
    {
        // Because this runs in the static constructor, the failure surfaces as a
        // TypeInitializationException on any later use of Badge.
        if (!Typeface.TryGetGlyphTypeface(out var glyphTypeface))
        {
            throw new InvalidOperationException("Unable to load the badge font.");
        }

        GlyphTypeface = glyphTypeface;
    }

    public Badge()
    {
        // The badge is decorative: it cannot be hit-tested or focused, so clicks reach whatever
        // lies beneath it.
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        IsHitTestVisible = false;
        Focusable = false;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Brush? Background
    {
        get => (Brush?)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

	    public bool DotMode
	    {
	        get => (bool)GetValue(DotModeProperty);
	        set => SetValue(DotModeProperty, value);
	    }

	    private double GetDpi()
	    {
	        return VisualTreeHelper.GetDpi(this).PixelsPerDip;
	    }

	    private static double GetBadgeHeight(double dpi)
	    {
	        if (HeightCache.TryGetValue(dpi, out double cachedHeight))
	        {
	            return cachedHeight;
	        }

	        // The glyph typeface height is a fraction of the em, so a line height of 1.2 gives 1.2
	        // × 10 + 4 = 16 pixels.
	        var height = Math.Ceiling(GlyphTypeface.Height * FontSize + Padding * 2);
	        HeightCache[dpi] = height;
	        return height;
	    }

	    private static CachedText GetText(string text, double dpi)
	    {
	        var key = new CacheKey(text, dpi);

	        if (TextCache.TryGetValue(key, out var cached))
	        {
	            return cached;
	        }

							var availableHeight = GetBadgeHeight(dpi) - (Padding * 2);

	        if (string.IsNullOrEmpty(text))
	        {
	            cached = new CachedText(null, 0, availableHeight);
	            AddToCache(key, cached);
	            return cached;
				}

		        var glyphIndices = new List<ushort>(text.Length);
            var advanceWidths = new List<double>(text.Length);
            double width = 0;

            foreach (var character in text)
            {
                // Characters the font lacks map to glyph 0, the font's missing-glyph shape, so the
                // width is still counted.
                if (!GlyphTypeface.CharacterToGlyphMap.TryGetValue(character, out var glyphIndex))
                {
                    glyphIndex = 0;
                }

                // Advance widths are also em fractions; at 0.6 em each character is 6 pixels wide,
                // so "99+" measures 18.
                var advance = GlyphTypeface.AdvanceWidths[glyphIndex] * FontSize;
                glyphIndices.Add(glyphIndex);
                advanceWidths.Add(advance);
                width += advance;
            }

            // Putting the origin on the baseline places the top of the text box at y = 0, which
            // the translate in OnRender relies on.
            var baseline = GlyphTypeface.Baseline * FontSize;

            var run = new GlyphRun(
                GlyphTypeface,
                0,
                false,
                FontSize,
                (float)dpi,
                glyphIndices,
                new Point(0, baseline),
                advanceWidths,
                null,
                null,
                null,
                null,
                null,
                null);

            cached = new CachedText(run, width, availableHeight);
            AddToCache(key, cached);
            return cached;
        }

		        private static void AddToCache(CacheKey key, CachedText value)
		        {
			            // This clears every entry rather than evicting one, so later requests
			            // rebuild their runs on demand.
			            if (TextCache.Count >= MaxCachedLabels)
			            {
				                TextCache.Clear();
				            }

			            TextCache[key] = value;
		        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double dpi = GetDpi();
            double height = GetBadgeHeight(dpi);

            // In dot mode the text is ignored and the element is a square one badge-height on each
            // side.
            if (DotMode)
            {
                return new Size(height, height);
            }

            var text = Text ?? string.Empty;
            var cached = GetText(text, dpi);
            // For "99+" this gives 18 + 2 × 2 = 22 pixels wide.
            var width = Math.Ceiling(cached.Width + Padding * 2);
            return new Size(width, height);
        }

        /// <summary>
        /// A new DPI changes the cache key and the glyph run, so both size and drawing are
        /// recomputed.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = RenderSize.Width;
            double height = RenderSize.Height;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            double dpi = GetDpi();
            double badgeHeight = GetBadgeHeight(dpi);

			if (DotMode)
			{
				// A 16 × 16 render size gives a radius of 8, drawn as an 8-pixel square at x = 8,
				// y = 4, at the right edge and centred vertically.
				var radius = Math.Min(badgeHeight, Math.Min(width, height)) / 2;
				dc.DrawRoundedRectangle(Background!, null, new Rect(width - radius, (height - radius) * 0.5, radius, radius), Radius, Radius);
				return;
			}

			dc.DrawRoundedRectangle(Background!, null, new Rect(0, 0, width, height), Radius, Radius);

			var text = Text ?? string.Empty;
			var cached = GetText(text, dpi);
			// Empty text leaves only the background drawn.
			if (cached.Run is null)
			{
				return;
			}

			// Centring the 22 × 16 "99+" badge around text 18 wide and 12 high gives x = 2 and y =
			// 2.
			var x = (width - cached.Width) * 0.5;
			var y = (height - cached.Height) * 0.5;

			dc.PushTransform(new TranslateTransform(x, y));
			dc.DrawGlyphRun(Foreground!, cached.Run);
			dc.Pop();
		}
}
