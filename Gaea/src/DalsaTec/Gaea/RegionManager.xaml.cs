using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Resources.Localization;
using Region = DalsaTec.Gaea.Engine.Fx.Region;

namespace DalsaTec.Gaea;

public partial class RegionManager
{
	public delegate void RegionUpdatedHandler(Region region);

	public delegate void RegionSourceUpdatedHandler();
	internal Region currentRegion;

	// List to hold references to the dynamically created visual elements
	private List<RegionControl> RegionVisuals;

	private readonly DispatcherTimer resizeTimer;

	internal bool LivePreview;

	internal bool SnapRegionsToCanvas;
	private Point mousePosition;
	internal bool ShowRefImage;
	/// <summary>
	/// A grid cell covers 512 terrain pixels at any resolution.
	/// </summary>
	internal int ProportionateRegionsGridUnit = 512;

	// Class-level flags/variables
	private bool isDragging;
	private bool hasChanged;
	private Point mouseOffset;
	private Point mouseDownPosition;
	private RegionControl currentDragControl;
	/// <summary>
	/// The value is in device-independent pixels and is applied to each axis separately.
	/// </summary>
	private const double DragThreshold = 5; // Adjust the threshold as needed.
	private bool hasStartedDragging;
	private RegionControl nextDragRegion;

	internal ImageBrush referenceImageBrush;
	internal float refernceImageOpacity = 0.25f;

	private double gridSize;
	private float _resolutionProportionate;

	public RegionManager()
	{
		InitializeComponent();

		Loaded += RegionManager_Loaded;

		RegionVisuals = new List<RegionControl>();

		// Handle resize n stuff here
		SizeChanged += RegionManager_SizeChanged;
		resizeTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(500)
		};
		resizeTimer.Tick += ResizeTimer_Tick;

		// Attach event handlers to the Canvas
		RegionCanvas.MouseLeftButtonDown += Canvas_MouseDown;
		RegionCanvas.MouseMove += Canvas_MouseMove;
		RegionCanvas.MouseLeftButtonUp += Canvas_MouseUp;
	}

	private void RegionManager_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		Resize();
	}

	private void ResizeTimer_Tick(object sender, EventArgs e)
	{
		resizeTimer.Stop();

		Resize();
	}

	private async void RegionManager_Loaded(object sender, RoutedEventArgs e)
	{
		// This is set before the check below, so the reference image always loads on first show.
		ShowRefImage = true;

		Resize(); // we do this so the tiles are added

		// Automatically set the region to the current actor
		LivePreview = B.Current.Actor != null;
		// If the current actor is a region, it is selected and reported to the host.
		SelectCurrentRegion();

		// An opacity of 0 is treated as not set and replaced with 25%. That keeps the reference
		// image from loading invisible.
		if (User.Options.Viewport.RegionReferenceImageOpacity == 0f)
		{
			User.Options.Viewport.RegionReferenceImageOpacity = 0.25f;
		}

		refernceImageOpacity = User.Options.Viewport.RegionReferenceImageOpacity;

		if (ShowRefImage)
		{
			await ShowReferenceImage();
		}
	}

	private void SelectCurrentRegion()
	{
		if (B.Current.Actor != null)
		{
			// Find a RegionControl whose Region is the same as the actor's
			RegionControl currentRegionControl = RegionVisuals.FirstOrDefault(x => x.Region == B.Current.Actor);

			// Select it if it exists
			if (currentRegionControl != null)
			{
				currentRegionControl.SelectRegion();

				OnRegionUpdated(currentRegionControl.Region);
			}
		}
	}

	internal void UnFocusAllRegions()
	{
		foreach (RegionControl rc in RegionVisuals)
		{
			rc.UnFocusRegion();
		}
	}

	private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
	{
		// Lets unfocus all regions
		UnFocusAllRegions();

		if (sender is Canvas)
		{
			// Lets focus the canvas, this will ensure that the keys work
			RegionCanvas.Focus();

			Point clickPoint = e.GetPosition(RegionCanvas);

			// If we saw a region click on it and it still exists after lets use it and skip trying to drag it
			if (nextDragRegion != null)
			{
				double left = Canvas.GetLeft(nextDragRegion);
				double top = Canvas.GetTop(nextDragRegion);

				// Create a rectangle from the child element's position and dimensions
				Rect rect = new(left, top, nextDragRegion.ActualWidth, nextDragRegion.ActualWidth);

				if (rect.Contains(clickPoint))
				{
					// Get start positions
					mouseDownPosition = clickPoint; // Store initial mouse-down point
					mouseOffset = new Point(clickPoint.X - left, clickPoint.Y - top);

					// Explicitly set currentDragControl to the clicked control
					currentDragControl = nextDragRegion;
					currentDragControl.FocusRegion();

					// Optionally, capture mouse to ensure you get Canvas_MouseUp.
					nextDragRegion.CaptureMouse();

					nextDragRegion = null;

					return;
				}
				else
				{
					// Otherwise lets just clear the drag memory and proceed with figuring out what we are clicking on
					nextDragRegion = null;
				}
			}

			// Find all RegionControls that contain the click point
			var matches = RegionCanvas.Children
				.OfType<RegionControl>()
				.Where(c =>
				{
					double left = Canvas.GetLeft(c);
					double top = Canvas.GetTop(c);
					Rect rect = new(left, top, c.ActualWidth, c.ActualWidth);
					return rect.Contains(clickPoint);
				})
				.OrderByDescending(c => Canvas.GetZIndex(c))
				.ToList();

			if (matches.Count == 0)
			{
				return;
			}

			// With Shift held over overlapping regions, a picker menu lists every region under the
			// pointer, topmost first. Nothing is dragged on this press.
			if (Keyboard.IsKeyDown(Key.LeftShift) && matches.Count > 1)
			{
				ContextMenu contextMenu = new()
				{
					PlacementTarget = RegionCanvas,
					Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
				};
				foreach (RegionControl a in matches)
				{
					MenuItem mi = new()
					{
						Header = a.Region.Name,
						Tag = a
					};

					mi.Click += (s, args) =>
					{
						nextDragRegion = (RegionControl) (s as MenuItem)?.Tag;
						nextDragRegion.FocusRegion();
					};

					contextMenu.Items.Add(mi);
				}

				RegionCanvas.ContextMenu = contextMenu;

				// Schedule the context menu to open asynchronously
				Dispatcher.BeginInvoke(new Action(() =>
				{
					contextMenu.IsOpen = true;
				}), System.Windows.Threading.DispatcherPriority.Input);
				return; // exit the event handler early on
			}

			// Otherwise retain your original behavior:
			RegionControl targetRegion = (Keyboard.IsKeyDown(Key.LeftAlt) && matches.Count > 1)
				? matches[1]
				: matches[0];

			// Record the absolute starting positions.
			mouseDownPosition = clickPoint;
			Point currentPositions = new(Canvas.GetLeft(targetRegion), Canvas.GetTop(targetRegion));
			mouseOffset = new Point(clickPoint.X - currentPositions.X, clickPoint.Y - currentPositions.Y);

			// Set current drag control to the selected region.
			currentDragControl = targetRegion;
			if (currentDragControl is not null)
			{
				RegionCanvas.Cursor = Cursors.SizeAll;
				currentDragControl.FocusRegion();
			}

			targetRegion.CaptureMouse();
		}
	}

	private void Canvas_MouseMove(object sender, MouseEventArgs e)
	{
		if (currentDragControl == null)
		{
			return;
		}

		// Get the current absolute mouse position.
		Point currentMousePos = e.GetPosition(RegionCanvas);

		// If we haven't yet begun dragging, check whether the movement exceeds the threshold.
		if (!isDragging)
		{
			// A drag starts only once the pointer has moved more than DragThreshold pixels on
			// either axis. A plain click therefore only focuses a region and never moves it.
			if (Math.Abs(currentMousePos.X - mouseDownPosition.X) > DragThreshold ||
				Math.Abs(currentMousePos.Y - mouseDownPosition.Y) > DragThreshold)
			{
				// Now we begin dragging.
				isDragging = true;
				hasStartedDragging = true;
				Point currentPositions = new(
					Canvas.GetLeft(currentDragControl),
					Canvas.GetTop(currentDragControl));
				// The offset is taken again at the moment the threshold is crossed, measured
				// against the control's current position. The region then follows the pointer from
				// where it is, without jumping by the threshold distance.
				mouseOffset = new Point(
					currentMousePos.X - currentPositions.X,
					currentMousePos.Y - currentPositions.Y);
			}
			else
			{
				// Not enough movement; do nothing.
				return;
			}
		}

		// Proceed with dragging since isDragging is now true.
		if (hasStartedDragging)
		{
			// Calculate new top-left position.
			double newX = currentMousePos.X - mouseOffset.X;
			double newY = currentMousePos.Y - mouseOffset.Y;

			// Apply snapping using a proportionate measure (e.g., grid snapping).
			if (SnapRegionsToCanvas)
			{
				// Snapping divides by the size of one grid unit on the canvas and multiplies back.
				// An exact half rounds toward zero. Example: a resolution of 2048 with a 512 unit
				// gives a grid of 0.25 × 800 = 200 px on an 800 px canvas. Then newX 310 → 1.55 →
				// 2 → 400, while 300 → 1.5 → 1 → 200.
				newX = Math.Round(newX / gridSize, MidpointRounding.ToZero) * gridSize;
				newY = Math.Round(newY / gridSize, MidpointRounding.ToZero) * gridSize;
			}

			// Ensure the element remains within canvas bounds.
			var adjustedPosition = EnsureWithinBounds(currentDragControl, newX, newY);
			newX = adjustedPosition.X;
			newY = adjustedPosition.Y;

			// Update the Canvas position for the dragged element.
			Canvas.SetLeft(currentDragControl, newX);
			Canvas.SetTop(currentDragControl, newY);

			hasChanged = true; // Mark that a change has occurred.
		}
	}

	private Point EnsureWithinBounds(UIElement element, double newX, double newY)
	{
		Rect elementBounds = new(newX, newY, element.RenderSize.Width, element.RenderSize.Height);
		Rect canvasBounds = new(0, 0, RegionCanvas.ActualWidth, RegionCanvas.ActualWidth);
		Rect actualCanvasBounds = new(canvasBounds.Location, canvasBounds.Size);

		if (!actualCanvasBounds.Contains(elementBounds))
		{
			if (elementBounds.Left < canvasBounds.Left)
			{
				newX = canvasBounds.Left;
			}

			if (elementBounds.Right > canvasBounds.Right)
			{
				newX = canvasBounds.Right - elementBounds.Width;
			}

			if (elementBounds.Top < canvasBounds.Top)
			{
				newY = canvasBounds.Top;
			}

			if (elementBounds.Bottom > canvasBounds.Bottom)
			{
				newY = canvasBounds.Bottom - elementBounds.Height;
			}
		}

		return new Point(newX, newY);
	}

	private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
	{
		if (hasChanged)
		{
			// Resizing on release realigns the shapes after fast drags, where the pointer may have
			// moved outside the canvas.
			Resize(); // Important for fast moving if the cursor "outside" the area
			hasChanged = false;
		}

		if (currentDragControl != null)
		{
			// Restore the cursor to its default state
			RegionCanvas.Cursor = null;

			// Release mouse capture explicitly
			currentDragControl.ReleaseMouseCapture();

			try
			{
				if (hasStartedDragging)
				{
					// Extract child position from main canvas
					int childLeft = (int) Canvas.GetLeft(currentDragControl);
					int childTop = (int) Canvas.GetTop(currentDragControl);
					// Update Region position and perform actions based on new position
					Region r = Glb.Terrain.Regions.First(region => region.Name == currentDragControl.Region.Name);

					// The region stores its position as a fraction of the control width, rounded
					// to 5 decimals. Example: childLeft 200 on an 800 px grid becomes 0.25. The
					// pixel values are cast to int first, so fractional pixels are dropped.
					r.ProportionatePosition =
						new Float2((float) Math.Round((childLeft / ControlGrid.ActualWidth), 5, MidpointRounding.ToZero),
							(float) Math.Round(childTop / ControlGrid.ActualWidth, 5));

					currentDragControl.UpdateLabels();

					if(LivePreview)
					{
						OnRegionUpdated(r);
					}

					// Lets update the node in case changes were made
					B.SafelyBuildNode(Glb.SelectedNode);
				}
			}
			catch (Exception)
			{
			}

			// The drag state is cleared even when updating the region fails, so the next press
			// starts clean.
			currentDragControl = null;
			mouseOffset = new Point();
			hasStartedDragging = false;
			isDragging = false;
		}
	}

	/// <summary>
	///     Method to resize the child according to the host canvas
	/// </summary>
	private void Resize()
	{
		// The work is queued at Render priority so it runs after layout has updated ActualWidth.
		// Without the delay, the shapes and gridSize would be computed from the old size during
		// SizeChanged.
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
		{
			foreach (RegionControl rc in RegionVisuals)
			{
				rc.ResizeRegionShape();
			}

			CalculateStats();

			// Lets reset our snapgrid
			if (RegionCanvas.ActualWidth > 0)
			{
				// gridSize is only recomputed when the canvas has a width, so a zero-width layout
				// pass never gives a grid of 0. A grid of 0 would make the snap division produce
				// NaN or infinity.
				gridSize = RegionCanvas.ActualWidth * _resolutionProportionate;
			}
		}));

		hasChanged = false;
	}

	internal void UpdateTileStats()
	{
	}

	internal void CalculateStats()
	{
		// Proportionate resolution is the unit/ grid size at any resolution
		_resolutionProportionate = (float) ProportionateRegionsGridUnit / Glb.State.Sizing.Resolution;

		//Calculate size of a single resolution unit in the canvas
		gridSize = RegionCanvas.ActualWidth * _resolutionProportionate;

		// If the resolution is 1024 and the grid/ unit is still 512, it would mean the wits are twice as big
		float units = (float) Glb.State.Sizing.Resolution / ProportionateRegionsGridUnit;

		gridTiles.Opacity = .3;
		grid.CellCount = (int) units;
		gridTiles.CellCount = (int) Glb.State.Tiles.CountPerAxis;

		grid.InvalidateVisual();
		gridTiles.InvalidateVisual();

		UpdateTileStats();
	}

	private void miAddRegion_OnClick(object sender, RoutedEventArgs e)
	{
		AddNewRegion();
	}

	internal void AddNewRegion()
	{
		U.Add(U.GraphModified("New region added"));

		// Create new region with default properties
		Engine.Fx.Region newRegion = new()
		{
			ProportionateWidth = .25f,
			ProportionatePosition = new Float2(mousePosition.X / ActualWidth, mousePosition.Y / ActualWidth),
			Name = "Region 001",
			Color = ((SolidColorBrush) ElementHelper.GetRandomSwatch()).Color.ToColor()
		};

		if (Glb.Terrain.Regions == null)
		{
			Glb.Terrain.Regions = [];
		}

		if (Glb.Terrain.Regions != null)
		{
			// make sure we dont have the same name
			int c = 0;

			while (Glb.Terrain.Regions.Any(x =>
			{
				return x.Name == newRegion.Name;
			}))
			{
				// Renaming stops after 100 attempts, so the loop always ends. Past that point, the
				// region is added under whatever name it has reached.
				if (c++ >= 100)
				{
					break; // this shouldnt happen
				}

				newRegion.Name = Shell.Increment(newRegion.Name) ?? "";
			}

			// Lets automatically add the new region to the list (we dont have to add it)
			Glb.Terrain.Regions.Add(newRegion);
		}

		currentRegion = newRegion;

		UpdateRegions();

		// Lets notify that the region's source had a change (the size or list changed)
		OnRegionSourceUpdated();

		B.SafelyBuildNode(Glb.SelectedNode);
	}

	// Function to update all regions (i.e. those in the list)
	internal void UpdateRegions()
	{
		// When the list is null or empty, the method returns before the canvas is rebuilt.
		if (Glb.Terrain.Regions == null || Glb.Terrain.Regions?.Count == 0)
		{
			return;
		}

		// Clear any existing controls from the Canvas
		RegionCanvas.Children.Clear();

		// Clear the list of visual references
		RegionVisuals.Clear();

		int regionOrderIndex = 0;

		if (Glb.Terrain.Regions == null)
		{
			return;
		}

		foreach (Region regionVisual in Glb.Terrain.Regions)
		{
			RegionControl rc = new(regionVisual);
			rc.ResizeEnded += Rc_ResizeEnded;
			rc.RegionDeletion += Rc_RegionDeletion;

			// Add RegionControl to Canvas
			RegionCanvas.Children.Add(rc);
			// Also the Z index
			Canvas.SetZIndex(rc, regionOrderIndex++);

			// Add the RegionControl to the list for later reference
			RegionVisuals.Add(rc);
		}

		SelectCurrentRegion();
	}

	private void Rc_ResizeEnded(object sender)
	{
		OnRegionUpdated((sender as RegionControl)?.Region);
	}

	private void Rc_RegionDeletion(Region region)
	{
		U.Add(U.GraphModified($"Region deleted {region.Name}"));

		// If the deleted region is the active preview actor, the preview is switched back before
		// the region is removed.
		if (B.Current.Actor == region)
		{
			O.Shell.StandardPreview();
		}

		// Find the RegionControl associated with the region
		RegionControl visual =
			RegionVisuals.First(x => x.Region.Name == region.Name);

		RegionVisuals.Remove(visual);
		RegionCanvas.Children.Remove(visual);

		Glb.Terrain.Regions.Remove(region);

		UpdateRegions();

		// Lets notify that the region's source had a change (the size or list changed)
		OnRegionSourceUpdated();

		B.SafelyBuildNode(Glb.SelectedNode);
	}

	private static void EnsurePositionBounds(Region region)
	{
		int x = region.Position.X;
		int y = region.Position.Y;

		// A tile coordinate past the tile count on an axis is reset to 0 on that axis only.
		if (x >= Glb.State.Tiles.CountPerAxis)
		{
			x = 0;
		}

		if (y >= Glb.State.Tiles.CountPerAxis)
		{
			y = 0;
		}

		// The position is written back only when a coordinate actually changed.
		if (region.Position.X != x || region.Position.Y != y)
		{
			region.Position = new Int2(x, y);
		}
	}

	private void miRemoveRegion_OnClick(object sender, RoutedEventArgs e)
	{
		// Lets confirm this was intended
		var confirmResult = MboxService.MBox(this, Messages.Region_DeleteRegion_Msg, Messages.Region_DeleteRegion_Title,
			MessageBoxButton.YesNo, QTaskDialogIcon.Warning).Result;

		if (confirmResult is QTaskDialogButtonResult.Cancel or QTaskDialogButtonResult.No)
		{
			return;
		}

		if (B.Current.Actor == currentRegion)
		{
			O.Shell.StandardPreview();
		}

		// Find the RegionControl associated with the removed region
		RegionControl visual =
			RegionVisuals.First(x => x.Region.Name == currentRegion.Name);

		RegionVisuals.Remove(visual);
		RegionCanvas.Children.Remove(visual);

		Glb.Terrain.Regions.Remove(currentRegion);

		UpdateRegions();

		B.SafelyBuildNode(Glb.SelectedNode);
	}

	// Event trigger
	public event RegionUpdatedHandler RegionUpdated;

	protected virtual void OnRegionUpdated(Region region)
	{
		RegionUpdated?.Invoke(region);
	}

	// Event trigger
	public event RegionSourceUpdatedHandler RegionSourceUpdated;

	protected virtual void OnRegionSourceUpdated()
	{
		RegionSourceUpdated?.Invoke();
	}

	private void MiSaveCurrentPreview_OnClick(object sender, RoutedEventArgs e)
	{
		O.Shell.SaveCurrentNodePreview();
	}

	private async Task MiShowReferenceImage_OnChecked(object sender, RoutedEventArgs e)
	{
		User.Options.Viewport.ShowRegionReferenceImage = true;

		await ShowReferenceImage();
	}

	private void MiShowReferenceImage_OnUnchecked(object sender, RoutedEventArgs e)
	{
		BackgroundBorder.Background = (Brush) FindResource("Popup-Border");

		User.Options.Viewport.ShowRegionReferenceImage = false;
	}

	private void MiShowSavedReference_OnChecked(object sender, RoutedEventArgs e)
	{
		User.Options.Viewport.ShowRegionReferenceImage = true;

		if (File.Exists(O.Shell.RegionPreviewFile))
		{
			ShowSavedReference();
		}
	}

	private async void MiShowSavedReference_OnUnchecked(object sender, RoutedEventArgs e)
	{
		User.Options.Viewport.ShowRegionReferenceImage = false;

		// Just always update with the current node
		await ShowCurrentNodePreview();
	}

	internal async Task ShowReferenceImage()
	{
		// The saved file is used only while its menu item is checked. Otherwise the current node
		// is rendered live.
		if (File.Exists(O.Shell.RegionPreviewFile) && miShowSavedReference.IsChecked)
		{
			ShowSavedReference();
		}
		else
		{
			await ShowCurrentNodePreview();
		}
	}

	private async Task ShowCurrentNodePreview()
	{
		if (Glb.Terrain != null)
		{
			// Create and show the progress dialog
			ProgressDialog pd = new("Loading preview",
				"Loading preview, please wait this may take a while...", false);

			// Lets enter the render cache
			BitmapSource bs = await Task.Run(() =>
			{
				var renderOutcome = B.Current.GetRender(Glb.ActiveNode, Glb.ActiveNode.Out);

				// When there is no render, the method returns null and the brush is built with no
				// image.
				if (renderOutcome.Item1 == null)
				{
					return null;
				}

				// The render is resized to 1024 before the bitmap is sized from its resolution.
				// The resolution is therefore read after the resize.
				Transformer.Resize(renderOutcome.Item1, new Resolution(1024),
					Transformer.ResizeMethod.HighQuality);

				// unpack image bytes
				int mapRes = renderOutcome.Item1.Resolution.X;

				// assign to image
				WriteableBitmap image = new(
					mapRes,
					mapRes,
					96, 96,
					PixelFormats.Rgb24,
					null);

				// Must use pixel buffer for speed
				image.Lock();
				// Rgb24 uses 3 bytes per pixel, so the stride is mapRes × 3. Example: 1024 × 3 =
				// 3072 bytes per row.
				image.WritePixels(new Int32Rect(0, 0, mapRes, mapRes),
					renderOutcome.Item2.Data, mapRes * 3, 0);
				image.Unlock();

				// The bitmap is built on a worker thread. It must be frozen before the UI thread
				// can use it as an ImageSource.
				image.Freeze(); // No changes expected for it.

				// Dispose and trim the map, dont need it anymore
				renderOutcome.Item1.Dispose();
				renderOutcome.Item2.Dispose();

				return image;
			});

			referenceImageBrush = new ImageBrush
			{
				ImageSource = bs,
				Opacity = refernceImageOpacity
			};

			// Close the progress dialog
			pd?.Dispose();

			// Set the background to the reference image
			BackgroundBorder.Background = referenceImageBrush;
		}
	}

	private void ShowSavedReference()
	{
		BitmapImage bitmap = new();
		bitmap.BeginInit();

		// Proper URI formatting
		string cacheBuster = new Uri(O.Shell.RegionPreviewFile, UriKind.RelativeOrAbsolute)
		                             ?.ToString() +
		                     "?ts=" + DateTime.Now.Ticks;
		bitmap.UriSource = new Uri(cacheBuster, UriKind.RelativeOrAbsolute);

		// Proper cache options usage
		bitmap.CacheOption = BitmapCacheOption.OnLoad;
		bitmap.EndInit();
		bitmap.Freeze(); // Optional: Makes it thread-safe and performant

		referenceImageBrush = new ImageBrush
		{
			ImageSource = bitmap,
			Opacity = refernceImageOpacity
		};

		BackgroundBorder.Background = referenceImageBrush;
	}

	private void FrameworkElement_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
	{
		mousePosition = Mouse.GetPosition(RegionCanvas);

		// Only an opacity that equals one of the four menu values gets a checked item.
		var item = FindMenuItemByTag(refernceImageOpacity);
		if (item != null)
		{
			item.IsChecked = true;
		}

		// Saved reference
		miShowSavedReference.Visibility = File.Exists(O.Shell.RegionPreviewFile)
			? Visibility.Visible
			: Visibility.Collapsed;

		miOpacityMenu.Visibility = Visibility.Visible;
		miOpacity10.Visibility = Visibility.Visible;
		miOpacity25.Visibility = Visibility.Visible;
		miOpacity50.Visibility = Visibility.Visible;
		miOpacity75.Visibility = Visibility.Visible;
		OpacitySeparator.Visibility = Visibility.Visible;
		OpacityTopSeparator.Visibility = Visibility.Visible;

		miSnapRegions.IsChecked = SnapRegionsToCanvas;
	}

	private void MiOpacity_OnClick(object sender, RoutedEventArgs e)
	{
		if (sender is not MenuItem mi)
		{
			return;
		}

		if (mi.Tag == null)
		{
			return;
		}

		// The opacity menu tags are declared as Single in the markup, so the conversion is exact
		// for those items.
		var opacity = Convert.ToSingle(mi.Tag);

		if (referenceImageBrush != null)
		{
			referenceImageBrush.Opacity = opacity;
		}

		refernceImageOpacity = opacity;

		User.Options.Viewport.RegionReferenceImageOpacity = opacity;

		WPF.Check(mi, [miOpacity10, miOpacity25, miOpacity50, miOpacity75]);
	}

	private MenuItem FindMenuItemByTag(float referenceImageOpacity)
	{
		// Lets just quickly check if we have this item in the list
		MenuItem[] menuItems = [miOpacity10, miOpacity25, miOpacity50, miOpacity75];

		foreach (MenuItem menuItem in menuItems)
		{
			if (menuItem.Tag != null)
			{
				// The values are compared with a tolerance because float opacities may not match
				// the tag values bit for bit.
				if (AreFloatsEqual(Convert.ToSingle(menuItem.Tag), referenceImageOpacity))
				{
					return menuItem;
				}
			}
		}

		return null;
	}

	private bool AreFloatsEqual(float value1, float value2, float epsilon = 0.00001f)
	{
		return Math.Abs(value1 - value2) < epsilon;
	}

	private void MiSnapRegions_OnChecked(object sender, RoutedEventArgs e)
	{
		SnapRegionsToCanvas = true;
	}

	private void MiSnapRegions_OnUnchecked(object sender, RoutedEventArgs e)
	{
		SnapRegionsToCanvas = false;
	}

	private void MiLive_OnClick(object sender, RoutedEventArgs e)
	{
		Resize();
	}

	internal void UpdateRegionLabel(Region region)
	{
		var visual = RegionVisuals.FirstOrDefault(x => x.Region == region);
		visual?.UpdateLabels();
	}
}
