/*
 * Draws a short string in the application's monospace font over one corner of an element, without
 * taking mouse input. Setting Text and every layout update of the element invalidate the adorner,
 * so OnRender redraws the text at the corner chosen by TextPosition and follows size changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

public class TextAdorner : Adorner
{

  private string _text = "";
  private readonly Typeface _typeface;
  private readonly Brush _textBrush;
  private readonly double _fontSize;
  /// <summary>
  /// Read once in the constructor from the adorner's DPI and passed to FormattedText to scale the
  /// glyphs.
  /// </summary>
  private readonly double pixelsPerDip;

  public TextAdornerPosition TextPosition { get; set; } = TextAdornerPosition.BottomRight;

  public string Text
  {
    get => _text;
    set
    {
      _text = value;
      InvalidateVisual();
    }
  }

  public TextAdorner(UIElement adornedElement, string text) : base(adornedElement)
  {
    Text = text;
    // The font and brush come from the application resource dictionary, so they must be defined
    // there before any adorner is built.
    FontFamily monospaceFont = (FontFamily)Application.Current.Resources["Font-Monospace"];
    _typeface = new(monospaceFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    _textBrush = (Brush)Application.Current.Resources["ParamsN-Color6"];
    _fontSize = 10;
    IsHitTestVisible = false;
    adornedElement.LayoutUpdated += (_, _) => InvalidateVisual();
    pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
  }

  protected override void OnRender(DrawingContext drawingContext)
  {
    FormattedText formattedText = new(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _typeface, _fontSize, _textBrush, pixelsPerDip);

    // Calculate position for the text
    double x = 5;
    double y = 5;

    // Each corner keeps a 5-pixel margin, and any position not listed keeps the default (5, 5).
    // For example, 60-pixel-wide text on a 300-pixel-wide element at BottomRight starts at x = 300
    // - 60 - 5 = 235.
    switch (TextPosition)
    {
      case TextAdornerPosition.BottomRight:
        x = AdornedElement.RenderSize.Width - formattedText.Width - 5;
        y = AdornedElement.RenderSize.Height - formattedText.Height - 5;
        break;
      case TextAdornerPosition.BottomLeft:
        y = AdornedElement.RenderSize.Height - formattedText.Height - 5;
        break;
      case TextAdornerPosition.TopRight:
        x = AdornedElement.RenderSize.Width - formattedText.Width - 5;
        break;
    }
    // Draw text
    drawingContext.DrawText(formattedText, new(x, y));
  }
}
