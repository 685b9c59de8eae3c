/*
 * Base WPF control for items on the graph canvas. It holds id, position, group and selection
 * state, and gives default box bounds and hit tests from its Canvas position and size, which
 * subclasses can override. UpdatePosition(Float2, bool) stores the position, runs the virtual
 * hook, moves the control on the canvas and, by default, refreshes Hitbox, which the base computes
 * as the bounds padded by 10 pixels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

public class Element : Control
{
	public static readonly DependencyProperty IsSelectedProperty =
		DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(Element), new PropertyMetadata(false));

	public int Id { get; set; }
	public Float2 Position { get; set; }

	/// <summary>
	/// Translucent black brushes. DrawShadow outlines the control with the first one.
	/// </summary>
	Brush Shadow1 = new SolidColorBrush(Color.FromArgb(78, 000, 000, 000));
	Brush Shadow2 = new SolidColorBrush(Color.FromArgb(51, 000, 000, 000));
	Brush Shadow3 = new SolidColorBrush(Color.FromArgb(17, 000, 000, 000));

	public virtual ElementType Type => ElementType.Object;

	public Rect Hitbox { get; set; }

	public virtual void UpdateHitbox() => Hitbox = GetBoundingBox(10);
	public virtual bool Locked => false;

	public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

	public bool IsViewportVisible { get; set; }

	public virtual void SetGraphIndex(int graphIndex)
	{
	}

	public virtual void UpdatePosition()
	{
	}

	public int GraphIndex { get; set; }
	public int Group { get; set; }

	/// <summary>
	/// Width and Height are used in place of the actual size while the control has not been
	/// measured (zero or NaN). pixels and factor inflate each side, as in the connection override.
	/// </summary>
	public virtual System.Windows.Rect GetBoundingBox(double pixels = 0, double factor = 0)
	{
		double left = Canvas.GetLeft(this);
		double top = Canvas.GetTop(this);
		double width = ActualWidth == 0 || double.IsNaN(ActualWidth) ? Width : ActualWidth;
		double height = ActualHeight == 0 || double.IsNaN(ActualHeight) ? Height : ActualHeight;

		var rect = new System.Windows.Rect(left, top, width, height);
		if (pixels != 0) rect.Inflate(pixels, pixels);
		if (factor != 0) rect.Inflate(width * factor, height * factor);

		return rect;
	}

	public void UpdatePosition(Float2 pos, bool updateHitbox = true)
	{
		Position = pos;
		UpdatePosition();
		WPF.SetCanvasPosition(this, pos);
		
		if (updateHitbox)
			UpdateHitbox();
	}

	/// <summary>
	/// Sets the position to the given value directly and skips the hitbox refresh, leaving Hitbox
	/// to a later UpdateHitbox call.
	/// </summary>
	public void Move(Float2 offset)
	{
		var pos = new Float2(offset.X, offset.Y);
		UpdatePosition(pos, false);
	}

	/// <summary>
	/// The padded bounds of this element must wholly contain the other element's unpadded bounds.
	/// </summary>
	public bool Contains(Element other, double pixels, double factor = 0)
	{
		var rect = GetBoundingBox(pixels, factor);
		return rect.Contains(other.GetBoundingBox());
	}

	/// <summary>
	/// Only the other element's Position point is tested, not its size.
	/// </summary>
	public bool Contains(Element other)
	{
		var rect = GetBoundingBox();
		return rect.Contains(other.Position.X, other.Position.Y);
	}

	public virtual void DrawShadow(System.Windows.Media.DrawingContext drawingContext)
	{
		drawingContext.DrawRoundedRectangle(Brushes.Transparent, new System.Windows.Media.Pen(Shadow1, 1), new Rect(-.5, -.5, ActualWidth + 1, ActualHeight + 1), 5, 5);
	}

	public virtual bool HitTest(System.Windows.Point p) => GetBoundingBox().Contains(p);
	/// <summary>
	/// The rectangle must fully contain the element. Intersects below accepts partial overlap.
	/// </summary>
	public virtual bool HitTest(System.Windows.Rect r) => r.Contains(GetBoundingBox());
	public virtual bool Intersects(System.Windows.Rect r) => r.IntersectsWith(GetBoundingBox());
}
