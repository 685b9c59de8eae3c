/*
 * Draws one line of text over an element's adorner layer, inset 5 units from the corner picked by
 * TextPosition. The typeface, size and brush are read once from application resources, and
 * FindResource throws if any key is missing. The text is redrawn whenever Text is set or the
 * adorned element updates its layout.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Controls.Adorners
{
    public class TextAdorner : Adorner
    {
        private string _text;
        private TextAdornerPosition _textPosition;
        private readonly Typeface _typeface;
        private readonly Brush _textBrush;
        private readonly double _fontSize;
        private readonly double pixelsPerDip;

        public string Text
        {
            get
            {
                return this._text;
            }
            set
            {
                this._text = value;
                base.InvalidateVisual();
            }
        }

        public TextAdornerPosition TextPosition
        {
            get
            {
                return this._textPosition;
            }
            set
            {
                // Unlike Text, this setter does not invalidate, so a new position only shows at
                // the next render, for example after a layout update.
                this._textPosition = value;
            }
        }

        public TextAdorner(UIElement adornedElement, string text) : base(adornedElement)
        {
            this._text = string.Empty;
            this._textPosition = TextAdornerPosition.BottomRight;
            this.Text = text;
            // Lets mouse input pass through the text to the element underneath.
            this.IsHitTestVisible = false;
            this._typeface = new Typeface((FontFamily)Application.Current.FindResource("FontAwesomeSolid"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            this._fontSize = (double)Application.Current.FindResource("LargeFontSize");
            this._textBrush = (Brush)Application.Current.FindResource("PrimaryHueMidBrush");
            // The DPI is captured only once, here, and is not refreshed if it changes later.
            DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
            this.pixelsPerDip = dpiInfo.PixelsPerDip;
            // Every layout pass of the adorned element triggers a redraw, so the corner position
            // follows the element's size.
            adornedElement.LayoutUpdated += delegate (object _, EventArgs _)
            {
                base.InvalidateVisual();
            };
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            FormattedText formattedText = new FormattedText(this.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, this._typeface, this._fontSize, this._textBrush, this.pixelsPerDip);
            double num;
            double num2;
            switch (this.TextPosition)
            {
                case TextAdornerPosition.BottomRight:
                    {
                        // Positions are based on the element's DesiredSize, not its rendered size.
                        // For a 200×100 element and 40×20 text, BottomRight draws at (155, 75).
                        num = base.AdornedElement.DesiredSize.Width - formattedText.Width - 5.0;
                        num2 = base.AdornedElement.DesiredSize.Height - formattedText.Height - 5.0;
                        break;
                    }
                case TextAdornerPosition.TopRight:
                    {
                        num = base.AdornedElement.DesiredSize.Width - formattedText.Width - 5.0;
                        num2 = 5.0;
                        break;
                    }
                case TextAdornerPosition.BottomLeft:
                    {
                        num = 5.0;
                        num2 = base.AdornedElement.DesiredSize.Height - formattedText.Height - 5.0;
                        break;
                    }
                // Handles TopLeft, and also any value outside the declared positions.
                default:
                    {
                        num = 5.0;
                        num2 = 5.0;
                        break;
                    }
            }
            drawingContext.DrawText(formattedText, new Point(num, num2));
        }
    }
}
