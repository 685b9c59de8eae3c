/*
 * Canvas geometry helpers. One builds an element's box from its Canvas Left/Top and its size. A
 * point test picks a single winner among the overlapping elements. A rectangle test collects every
 * element that matches the chosen selection mode.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls.Elements
{
	/// <summary>
	/// Extension methods for element hit testing and bounding box calculations.
	/// </summary>
	internal static class ExtensionMethods
	{
		#region Public Methods

		/// <summary>
		/// Gets the bounding box of an element with optional inflation.
		/// </summary>
		/// <param name="e">The element.</param>
		/// <param name="pixels">Pixels to inflate by.</param>
		/// <param name="factor">Factor to scale inflation by.</param>
		/// <returns>The inflated bounding box.</returns>
		public static Rect GetBoundingBox(this Element e, double pixels = 0.0, double factor = 0.0)
		{
			double x = Canvas.GetLeft(e);
			double y = Canvas.GetTop(e);
			// Unmeasured elements report 0 or NaN, so the set Width is used instead.
			double w = (e.ActualWidth == 0 || double.IsNaN(e.ActualWidth)) ? e.Width : e.ActualWidth;
			double h = (e.ActualHeight == 0 || double.IsNaN(e.ActualHeight)) ? e.Height : e.ActualHeight;
			Rect result = new Rect(x, y, w, h);

			if (pixels != 0.0)
			{
				// Inflate grows every side. Example: 5 pixels on a 100×50 box at (10, 10) gives
				// (5, 5, 110, 60).
				result.Inflate(pixels, pixels);
			}

			if (factor != 0.0)
			{
				// Each side grows by the given fraction of the size. A factor of 0.1 on a width of
				// 100 adds 10 per side, so the width becomes 120.
				result.Inflate(w * factor, h * factor);
			}

			return result;
		}

		/// <summary>
		/// Hit tests a point, returning the topmost element.
		/// </summary>
		/// <param name="g">The graph control.</param>
		/// <param name="p">The point to test.</param>
		/// <returns>The element at the point, or null if none.</returns>
		public static Element? HitPoint(this GraphControl g, Point p)
		{
			Element? result = null;

			// Tie rules are applied in order: a lower Type wins first, then a higher z-index, then
			// a later child index in the same panel. If the parents differ and the z-index is
			// equal, the element found first stays.
			foreach (Element e in g.Elements)
			{
				if (e.HitTest(p))
				{
					if (result is null || e.Type < result.Type)
					{
						result = e;
					}
					else if (e.Type == result.Type)
					{
						int elementZ = Panel.GetZIndex(e);
						int resultZ = Panel.GetZIndex(result);

						if (elementZ > resultZ)
						{
							result = e;
						}
						else if (elementZ == resultZ && e.Parent is Panel panel && e.Parent == result.Parent && panel.Children.IndexOf(e) > panel.Children.IndexOf(result))
						{
							// Same type, same zindex, same parent, higher index = on top
							result = e;
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Hit tests a rectangle, returning all elements within/intersecting it.
		/// </summary>
		/// <param name="g">The graph control.</param>
		/// <param name="r">The rectangle to test.</param>
		/// <param name="mode">The selection mode (Partial or Full).</param>
		/// <returns>Array of elements intersecting the rectangle.</returns>
		public static Element[] HitRect(this GraphControl g, Rect r, GraphControl.SelectionMode mode)
		{
			List<Element> result = new List<Element>();

			foreach (Element e in g.Elements)
			{
				// Partial selects elements that intersect the box. Full uses the element's
				// rectangle hit test. Any other mode selects nothing. Results keep the enumeration
				// order of Elements.
				bool hit = mode switch
				{
					GraphControl.SelectionMode.Partial => e.Intersects(r),
					GraphControl.SelectionMode.Full => e.HitTest(r),
					_ => false
				};

				if (hit)
				{
					result.Add(e);
				}
			}

			return result.ToArray();
		}
		#endregion
	}
}
