/*
 * Geometry helpers for graph elements: a canvas bounding box with optional padding, plus point and
 * rectangle hit tests over a GraphControl's elements.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls.Elements
{
    internal static class ExtensionMethods
    {
        /// <summary>
        /// Size falls back to Width/Height when the element has no laid-out size (0 or NaN). pixels
        /// pads each side by a fixed amount and factor by a fraction of the size, and both apply
        /// when set. Example: 100×50 at (10,20) with pixels 5 gives (5,15,110,60); factor 0.1 then
        /// adds 10 and 5 per side, giving (-5,10,130,70).
        /// </summary>
        public static Rect GetBoundingBox(this Element e, double pixels = 0, double factor = 0)
        {
            double x = Canvas.GetLeft(e);
            double y = Canvas.GetTop(e);

            double width = e.ActualWidth == 0 || double.IsNaN(e.ActualWidth) ? e.Width : e.ActualWidth;

            double height = e.ActualHeight == 0 || double.IsNaN(e.ActualHeight) ? e.Height : e.ActualHeight;

            var rect = new Rect(x, y, width, height);

            if (pixels != 0)
            {
                rect.Inflate(pixels, pixels);
            }

            if (factor != 0)
            {
                rect.Inflate(width * factor, height * factor);
            }

            return rect;
        }

        /// <summary>
        /// Among the elements hit at p, the lowest Type value wins. Ties on Type go to the higher
        /// ZIndex, and ties on both between children of one Panel go to the later child. Otherwise
        /// the first element found is kept, and null means nothing was hit.
        /// </summary>
        public static Element HitPoint(this GraphControl g, Point p)
        {
            Element hit = null;

            foreach (Element element in g.Elements)
            {
                if (!element.HitTest(p))
                {
                    continue;
                }

                if (hit == null || element.Type < hit.Type)
                {
                    hit = element;
                    continue;
                }

                if (element.Type != hit.Type)
                {
                    continue;
                }

                int zHit = Panel.GetZIndex(element);
                int zCurrent = Panel.GetZIndex(hit);

                if (zHit > zCurrent)
                {
                    hit = element;
                }
                else if (zHit == zCurrent && element.Parent is Panel panel && element.Parent == hit.Parent)
                {
                    if (panel.Children.IndexOf(element) > panel.Children.IndexOf(hit))
                    {
                        hit = element;
                    }
                }
            }

            return hit;
        }

        public static Element[] HitRect(this GraphControl g, Rect r, GraphControl.SelectionMode mode)
        {
            List<Element> hits = new List<Element>();

            foreach (Element element in g.Elements)
            {
                // Partial selects elements that intersect r, and Full selects those whose HitTest
                // accepts r; any other mode selects nothing.
                bool isHit = mode switch
                {
                    GraphControl.SelectionMode.Partial => element.Intersects(r),
                    GraphControl.SelectionMode.Full => element.HitTest(r),
                    _ => false,
                };

                if (isHit)
                {
                    hits.Add(element);
                }
            }

            return hits.ToArray();
        }
    }
}
