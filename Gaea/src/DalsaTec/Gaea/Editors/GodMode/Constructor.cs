/*
 * Provides a window for editing a node's list of construction placements, with a list, gizmos and
 * a property editor all showing the same placements matched by Guid. Edits from a gizmo or the
 * editor are written into Node.Placements and then copied to the other views. Two preview and
 * renderer pairs are used: the fast pair, at PreviewResolution, is throttled while an edit is in
 * progress, and the final pair, at FinalResolution, runs after completed edits and setting
 * changes. BeginInteraction snapshots the selected placement, and CommitInteraction or
 * CancelInteraction then drops or restores that snapshot. Node must be set before the window
 * loads, because OnLoaded builds everything from it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dark.Net;
using GongSolutions.Wpf.DragDrop;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Fx.GodMode;
using DalsaTec.Gaea.Render;
using DragDrop = GongSolutions.Wpf.DragDrop.DragDrop;

namespace DalsaTec.Gaea.Editors.GodMode;

public partial class Constructor : Window, GongSolutions.Wpf.DragDrop.IDropTarget
{
	/// <summary>
	/// List row for one placement. Refresh raises change notices for all three shown properties,
	/// because Swatch and BlendMode are computed from Placement and have no setters of their own.
	/// </summary>
	private sealed class PlacementListItem : INotifyPropertyChanged
	{
		public ConstructionPlacement? Placement { get; init; }

		private string _title = string.Empty;
		public string Title
		{
			get => _title;
			set
			{
				// Skipping equal values means setting an unchanged title, as
				// RefreshSelectedPlacementItem does, raises no notice.
				if (_title == value)
				{
					return;
				}
				_title = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Uses the same shifted index as everywhere else: a Color of 2 shows MarkColors entry 1.
		/// It is null for a row without a placement.
		/// </summary>
		public System.Windows.Media.Brush? Swatch => Placement is null ? null : MarkColors.Random(Placement.Color - 1).ToWPFColor().ToSolidColorBrush();

		public string BlendMode => Placement?.Composition.BlendMode.ToString() ?? string.Empty;

		public event PropertyChangedEventHandler? PropertyChanged;

		public void Refresh()
		{
			OnPropertyChanged(nameof(Title));
			OnPropertyChanged(nameof(Swatch));
			OnPropertyChanged(nameof(BlendMode));
		}

		private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
	/// <summary>
	/// Must be assigned by the caller before the window loads; nothing here checks it for null.
	/// </summary>
	public Construction Node { get; set; } = null!;

	/// <summary>
	/// Changed at runtime by ResolutionClicked, which rebuilds only the fast renderer and preview.
	/// </summary>
	public int PreviewResolution { get; set; } = 512;
	public int FinalResolution { get; } = 2048;

	private readonly RealisticRenderer _fastRenderer = new RealisticRenderer();
	private readonly RealisticRenderer _finalRenderer = new RealisticRenderer();
	/// <summary>
	/// Both previews are owned by this window and are disposed when recreated and on closing.
	/// </summary>
	private ConstructionPreview? _fastPreview;
	private ConstructionPreview? _finalPreview;
	private ConstructionPlacementEditor? _placementEditor;
	/// <summary>
	/// Survives list rebuilds, so the same placement can be selected again after
	/// RebuildPlacementList or Drop.
	/// </summary>
	private Guid? _selectedPlacementId;
	/// <summary>
	/// True only while RebuildPlacementList repopulates the list, so SelectionChanged ignores the
	/// events raised by clearing and re-selecting.
	/// </summary>
	private bool _suppressSelection;
	/// <summary>
	/// Starting at MinValue lets the first interactive change always pass the throttle.
	/// </summary>
	private DateTime _lastInteractiveRender = DateTime.MinValue;
	/// <summary>
	/// A non-null value means an interaction is in progress. BeginInteraction never overwrites it,
	/// so when both the editor and a gizmo report a start, the first snapshot is the one kept.
	/// </summary>
	private ConstructionPlacement? _interactionSnapshot;

	public Constructor()
	{
		DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
		InitializeComponent();
		Loaded += OnLoaded;
		Closing += OnClosing;
		SizeChanged += delegate (object _, SizeChangedEventArgs _)
		{
			RefreshGizmoPositions();
		};
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Renderers are configured before the previews and the first render. The list is built
		// before the gizmos, so RebuildGizmos can mark the restored selection active.
		ConfigureRenderers();
		RecreatePreviews();
		DragDrop.SetIsDragSource(list, value: true);
		DragDrop.SetIsDropTarget(list, value: true);
		DragDrop.SetDropHandler(list, this);
		list.SelectionChanged += SelectionChanged;
		RebuildPlacementList();
		RebuildGizmos();
		RenderFinal();
	}

	private void OnClosing(object sender, CancelEventArgs e)
	{
		_fastPreview?.Dispose();
		_finalPreview?.Dispose();
		// The node is rebuilt on close only when tglUpdateViewport is checked; completed edits use
		// the same rule.
		if (WPF.IsChecked(tglUpdateViewport))
		{
			Node.SafelyBuildNode();
		}
	}

	private void ConfigureRenderers()
	{
		_fastRenderer.RefreshLighting(PreviewResolution, -33f, 25f);
		_finalRenderer.RefreshLighting(FinalResolution, -33f, 25f);
		ApplyRendererQuality();
	}

	private void ApplyRendererQuality()
	{
		// Both renderers always share one quality setting, taken from tglFastLighting.
		RendererQuality quality = (tglFastLighting.IsChecked == true) ? RendererQuality.FastAO : RendererQuality.Normal;
		_fastRenderer.Quality = quality;
		_finalRenderer.Quality = quality;
	}

	private void RecreatePreviews()
	{
		_fastPreview?.Dispose();
		_finalPreview?.Dispose();
		// GetSourceMap is passed as a delegate rather than called, so the preview can read source
		// maps when it needs them.
		_fastPreview = new ConstructionPreview(Node.GetSourceMap, PreviewResolution)
		{
			Colorize = WPF.IsChecked(tglColorize)
		};
		_finalPreview = new ConstructionPreview(Node.GetSourceMap, FinalResolution)
		{
			Colorize = WPF.IsChecked(tglColorize)
		};
	}

	private string GetPlacementTitle(ConstructionPlacement placement)
	{
		try
		{
			// Source k is read from input port k + 1. For example, SourceIndex 0 reads Ins[1], and
			// if nothing is connected or the lookup throws, the title falls back to "Terrain 1".
			int index = placement.SourceIndex + 1;
			Engine.Fx.Port port = Node.Ins[index];
			string name = port.GetConnectedNode()?.Name;
			if (name == null)
			{
				return $"Terrain {placement.SourceIndex + 1}";
			}
			return name;
		}
		catch
		{
			return $"Terrain {placement.SourceIndex + 1}";
		}
	}

	private void RebuildPlacementList()
	{
		Guid? selection = _selectedPlacementId;
		_suppressSelection = true;
		list.Items.Clear();
		for (int i = 0; i < Node.Placements.Count; i++)
		{
			ConstructionPlacement placement = Node.Placements[i];
			// Colour 0 counts as unassigned. Such a placement gets a MarkColors colour by its list
			// position (colour k shows MarkColors entry k - 1, so the black first entry is never
			// given), and that colour is written back into the placement.
			if (placement.Color == 0)
			{
				// For example, with eight MarkColors entries, positions 0 to 6 get colours 2 to 8
				// and position 7 wraps back to 2.
				placement.Color = 2 + i % (MarkColors.randoms.Length - 1);
			}
			list.Items.Add(new PlacementListItem
			{
				Placement = placement,
				Title = GetPlacementTitle(placement)
			});
		}
		// Restores the previous selection by Id, or else picks the first row. With an empty list
		// this is null and the editor is cleared.
		PlacementListItem? placementListItem = list.Items.OfType<PlacementListItem>().FirstOrDefault(x => x.Placement?.Id == selection) ??
											   list.Items.OfType<PlacementListItem>().FirstOrDefault();
		list.SelectedItem = placementListItem;
		_suppressSelection = false;
		if (placementListItem?.Placement != null)
		{
			// Called directly because SelectionChanged was suppressed during the rebuild. If the
			// Id is unchanged, SelectPlacement skips CacheSelection.
			SelectPlacement(placementListItem.Placement.Id);
		}
		else
		{
			ClearEditor();
		}
	}

	private void SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!_suppressSelection)
		{
			if (list.SelectedItem is PlacementListItem placementListItem && placementListItem.Placement != null)
			{
				SelectPlacement(placementListItem.Placement.Id);
			}
			else
			{
				ClearEditor();
			}
		}
	}

	private void SelectPlacement(Guid id)
	{
		// Computed before the field is overwritten. Selecting the same Id again only rebuilds the
		// editor and gizmo highlight, without caching the selection again.
		bool selectionChanged = _selectedPlacementId != id;
		_selectedPlacementId = id;
		foreach (GizmoConstruction item in gz.Children.OfType<GizmoConstruction>())
		{
			item.IsActive = item.Tag is Guid guid && guid == id;
		}
		ConstructionPlacement? constructionPlacement = FindPlacement(id);
		if (constructionPlacement != null)
		{
			// The editor is recreated on every call, even for the same placement.
			ShowEditor(constructionPlacement);
		}
		if (selectionChanged)
		{
			CacheSelection();
		}
	}

	private void CacheSelection()
	{
		if (_selectedPlacementId is not Guid id)
		{
			return;
		}
		// Without input map data nothing is cached, and Render then draws nothing either.
		Map? data = Node.In.GetData<Map>();
		if (data == null)
		{
			return;
		}
		_fastPreview?.SelectPlacement(data, Node.Placements, id);
		_finalPreview?.SelectPlacement(data, Node.Placements, id);
	}

	private ConstructionPlacement? FindPlacement(Guid id)
	{
		return Node.Placements.FirstOrDefault((ConstructionPlacement p) => p.Id == id);
	}

	private void ShowEditor(ConstructionPlacement placement)
	{
		// The old editor is unsubscribed and removed first, so at most one editor exists and its
		// handlers stop firing.
		ClearEditor();
		_placementEditor = new ConstructionPlacementEditor
		{
			Placement = placement,
			Margin = new Thickness(16.0),
			BorderBrush = MarkColors.Random(placement.Color - 1).ToWPFColor().ToSolidColorBrush()
		};
		_placementEditor.Changed += PlacementEditorChanged;
		_placementEditor.EditStarted += PlacementEditorEditStarted;
		_placementEditor.EditCompleted += PlacementEditorEditCompleted;
		_placementEditor.EditCancelled += PlacementEditorEditCancelled;
		editorPanel.Children.Add(_placementEditor);
	}

	private void ClearEditor()
	{
		if (_placementEditor != null)
		{
			_placementEditor.Changed -= PlacementEditorChanged;
			_placementEditor.EditStarted -= PlacementEditorEditStarted;
			_placementEditor.EditCompleted -= PlacementEditorEditCompleted;
			_placementEditor.EditCancelled -= PlacementEditorEditCancelled;
			editorPanel.Children.Remove(_placementEditor);
			_placementEditor = null;
		}
	}

	private void PlacementEditorEditStarted(object sender, EventArgs e)
	{
		BeginInteraction();
	}

	private void PlacementEditorEditCancelled(object sender, EventArgs e)
	{
		CancelInteraction();
	}

	private void PlacementEditorChanged(object sender)
	{
		RefreshSelectedPlacementItem();
		SyncGizmoFromPlacement(_selectedPlacementId);
		// Fast renders are throttled to at most one per 33 ms. Changes that fall in between are
		// not drawn until a later change passes the check or the edit completes and triggers a
		// final render.
		if ((DateTime.UtcNow - _lastInteractiveRender).TotalMilliseconds >= 33.0)
		{
			RenderFast();
			_lastInteractiveRender = DateTime.UtcNow;
		}
	}

	private void PlacementEditorEditCompleted(object sender, EventArgs e)
	{
		// Drops the snapshot first, so a later cancel cannot roll back a finished edit.
		CommitInteraction();
		RefreshSelectedPlacementItem();
		SyncGizmoFromPlacement(_selectedPlacementId);
		RenderFinal();
		if (WPF.IsChecked(tglUpdateViewport))
		{
			Node.SafelyBuildNode();
		}
	}

	private void RefreshSelectedPlacementItem()
	{
		if (_selectedPlacementId is not Guid id)
		{
			return;
		}
		// A row that matches an Id necessarily has a non-null Placement.
		PlacementListItem? placementListItem = list.Items.OfType<PlacementListItem>().FirstOrDefault((PlacementListItem x) => x.Placement?.Id == id);
		if (placementListItem != null)
		{
			placementListItem.Title = GetPlacementTitle(placementListItem.Placement!);
			placementListItem.Refresh();
		}
	}

	private void RebuildGizmos()
	{
		// One gizmo is made per placement. Its Tag holds the placement Id, which every gizmo
		// handler uses to map back to the placement.
		gz.Children.Clear();
		foreach (ConstructionPlacement placement in Node.Placements)
		{
			ConstructionTransform transform = placement.Transform;
			GizmoConstruction gizmoConstruction = new GizmoConstruction
			{
				X = transform.X,
				Y = transform.Y,
				HeightScale = transform.HeightScale,
				ScaleX = transform.ScaleX,
				ScaleY = transform.ScaleY,
				Rotation = transform.Rotation,
				Shape = transform.Shape,
				HeightOffset = transform.HeightOffset,
				MaskBias = placement.Composition.MaskBias,
				FlipX = transform.FlipX,
				FlipY = transform.FlipY,
				Pivot = transform.Pivot,
				Color = MarkColors.Random(placement.Color - 1).ToWPFColor().ToSolidColorBrush(),
				Tag = placement.Id,
				IsActive = (placement.Id == _selectedPlacementId),
				Visibility = (placement.IsVisible ? Visibility.Visible : Visibility.Collapsed)
			};
			ApplySnapSettings(gizmoConstruction);
			gizmoConstruction.Activated += GizmoActivated;
			gizmoConstruction.ChangeStarted += GizmoChangeStarted;
			gizmoConstruction.Changed += GizmoChanged;
			gizmoConstruction.ChangeCompleted += GizmoChangeCompleted;
			gizmoConstruction.ChangeCancelled += GizmoChangeCancelled;
			gz.Children.Add(gizmoConstruction);
			base.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(gizmoConstruction.UpdateVisual));
		}
	}

	/// <summary>
	/// Only changes the list selection; SelectionChanged then runs SelectPlacement.
	/// </summary>
	private void GizmoActivated(object sender, EventArgs e)
	{
		if (sender is GizmoConstruction { Tag: Guid tag })
		{
			PlacementListItem? placementListItem = list.Items.OfType<PlacementListItem>().FirstOrDefault(x => x.Placement?.Id == tag);
			if (placementListItem != null)
			{
				list.SelectedItem = placementListItem;
			}
		}
	}

	private void GizmoChangeStarted(object sender, GizmoConstruction.Pose pose)
	{
		if (sender is GizmoConstruction { Tag: Guid tag })
		{
			// Selecting first means the snapshot is taken of the dragged gizmo's placement, not of
			// the previous selection.
			SelectPlacement(tag);
			BeginInteraction();
		}
	}

	private void GizmoChangeCancelled(object sender, GizmoConstruction.Pose pose)
	{
		if (sender is GizmoConstruction { Tag: Guid tag })
		{
			// The cancel pose is applied first, then CancelInteraction overwrites it with the
			// snapshot, so the snapshot wins whenever one exists.
			ApplyGizmoPose(tag, pose);
			CancelInteraction();
			_placementEditor?.RefreshFromPlacement();
			RenderFinal();
		}
	}

	private void GizmoChanged(object sender, GizmoConstruction.Pose pose)
	{
		if (sender is GizmoConstruction { Tag: Guid tag })
		{
			ApplyGizmoPose(tag, pose);
			if ((DateTime.UtcNow - _lastInteractiveRender).TotalMilliseconds >= 33.0)
			{
				RenderFast();
				_lastInteractiveRender = DateTime.UtcNow;
			}
		}
	}

	private void GizmoChangeCompleted(object sender, GizmoConstruction.Pose pose)
	{
		if (sender is GizmoConstruction { Tag: Guid tag })
		{
			ApplyGizmoPose(tag, pose);
			CommitInteraction();
			_placementEditor?.RefreshFromPlacement();
			RenderFinal();
			if (WPF.IsChecked(tglUpdateViewport))
			{
				Node.SafelyBuildNode();
			}
		}
	}

	/// <summary>
	/// An unknown Id is ignored. MaskBias is stored in Composition rather than Transform.
	/// </summary>
	private void ApplyGizmoPose(Guid id, GizmoConstruction.Pose pose)
	{
		ConstructionPlacement? constructionPlacement = FindPlacement(id);
		if (constructionPlacement != null)
		{
			ConstructionTransform transform = constructionPlacement.Transform;
			transform.X = pose.X;
			transform.Y = pose.Y;
			transform.HeightScale = pose.HeightScale;
			transform.Rotation = pose.Rotation;
			transform.ScaleX = pose.ScaleX;
			transform.ScaleY = pose.ScaleY;
			transform.HeightOffset = pose.HeightOffset;
			transform.Shape = pose.Shape;
			transform.FlipX = pose.FlipX;
			transform.FlipY = pose.FlipY;
			transform.Pivot = pose.Pivot;
			constructionPlacement.Composition.MaskBias = pose.MaskBias;
		}
	}

	private void SyncGizmoFromPlacement(Guid? id)
	{
		if (id is not Guid placementId)
		{
			return;
		}
		ConstructionPlacement? constructionPlacement = FindPlacement(placementId);
		if (constructionPlacement != null)
		{
			GizmoConstruction? gizmoConstruction = gz.Children.OfType<GizmoConstruction>().FirstOrDefault((GizmoConstruction x) => x.Tag is Guid guid && guid == placementId);
			if (gizmoConstruction != null)
			{
				ConstructionTransform transform = constructionPlacement.Transform;
				// The colour is refreshed as well, since the editor can change placement.Color.
				gizmoConstruction.Color = MarkColors.Random(constructionPlacement.Color - 1).ToWPFColor().ToSolidColorBrush();
				gizmoConstruction.SetPose(new GizmoConstruction.Pose(transform.X, transform.Y, transform.HeightScale, transform.Rotation, transform.ScaleX, transform.ScaleY, transform.HeightOffset, transform.Shape, constructionPlacement.Composition.MaskBias, transform.FlipX, transform.FlipY, transform.Pivot));
			}
		}
	}

	private void RefreshGizmoPositions()
	{
		foreach (GizmoConstruction item in gz.Children.OfType<GizmoConstruction>())
		{
			item.UpdateVisual();
		}
	}

	private void BeginInteraction()
	{
		if (_interactionSnapshot == null && _selectedPlacementId is Guid id)
		{
			ConstructionPlacement? constructionPlacement = FindPlacement(id);
			if (constructionPlacement != null)
			{
				_interactionSnapshot = constructionPlacement.Clone();
			}
		}
	}

	private void CommitInteraction()
	{
		_interactionSnapshot = null;
	}

	private void CancelInteraction()
	{
		// Does nothing without both a snapshot and a selection. CopyFrom restores into the same
		// object, so the list rows and gizmo Tags still match it.
		if (_interactionSnapshot != null && _selectedPlacementId is Guid id)
		{
			ConstructionPlacement? constructionPlacement = FindPlacement(id);
			if (constructionPlacement != null)
			{
				constructionPlacement.CopyFrom(_interactionSnapshot);
				_interactionSnapshot = null;
				RefreshSelectedPlacementItem();
				SyncGizmoFromPlacement(id);
				_placementEditor?.RefreshFromPlacement();
			}
		}
	}

	/// <summary>
	/// Existing gizmos are updated here; new gizmos get the current values in RebuildGizmos.
	/// </summary>
	private void SnapSettingsChanged(object sender)
	{
		foreach (GizmoConstruction item in gz.Children.OfType<GizmoConstruction>())
		{
			ApplySnapSettings(item);
		}
	}

	private void ApplySnapSettings(GizmoConstruction gizmo)
	{
		gizmo.TranslateSnap = qpSnapMove.Value;
		gizmo.RotateSnapDegrees = qpSnapRotate.Value;
		gizmo.ScaleSnap = qpSnapScale.Value;
		gizmo.ValueSnap = qpSnapValue.Value;
	}

	private void RenderFast()
	{
		Render(_fastPreview, _fastRenderer);
	}

	private void RenderFinal()
	{
		Render(_finalPreview, _finalRenderer);
	}

	/// <summary>
	/// When colorizing, or when nothing is selected, the full frame is built from the input map.
	/// Otherwise BuildInteractive relies on state set by CacheSelection. Errors are logged, and the
	/// surface keeps its last image.
	/// </summary>
	private void Render(ConstructionPreview? preview, RealisticRenderer renderer)
	{
		if (preview != null)
		{
			Map? data = Node.In.GetData<Map>();
			if (data != null)
			{
				try
				{
					using ConstructionPreviewFrame constructionPreviewFrame = ((preview.Colorize || !_selectedPlacementId.HasValue) ? preview.BuildFull(data, Node.Placements) : preview.BuildInteractive(Node.Placements));
					Map terrain = constructionPreviewFrame.Terrain;
					using PoolArray<byte> poolArray = renderer.Render(ref terrain, constructionPreviewFrame.Overlay).ToPoolArray();
					surface.DrawFromBytes(poolArray, terrain.Resolution);
				}
				catch (Exception exception)
				{
					exception.LogError("Construction preview failed.");
				}
			}
		}
	}

	private void ColorizeChanged(object sender, RoutedEventArgs e)
	{
		bool isColorize = WPF.IsChecked(tglColorize);
		if (_fastPreview != null)
		{
			_fastPreview.Colorize = isColorize;
		}
		if (_finalPreview != null)
		{
			_finalPreview.Colorize = isColorize;
		}
		// Only the final preview is redrawn; the fast preview uses the new setting on its next
		// render.
		RenderFinal();
	}

	private void PlacementVisibilityChanged(object sender, RoutedEventArgs e)
	{
		if (sender is CheckBox { DataContext: PlacementListItem item })
		{
			GizmoConstruction? gizmoConstruction = gz.Children.OfType<GizmoConstruction>().FirstOrDefault((GizmoConstruction x) => x.Tag is Guid guid && guid == item.Placement?.Id);
			if (gizmoConstruction != null)
			{
				gizmoConstruction.Visibility = ((item.Placement?.IsVisible == true) ? Visibility.Visible : Visibility.Collapsed);
			}
			// Only placements that come before the selection cause a re-cache. For example, with
			// [A, B, C] and B selected, toggling A re-caches but toggling C does not.
			if (IsBeforeSelection(item.Placement?.Id ?? Guid.Empty))
			{
				CacheSelection();
			}
			RenderFinal();
		}
	}

	/// <summary>
	/// Returns false when nothing is selected, when either Id is missing, or when both are the same
	/// placement. The loop stops as soon as both indices are found.
	/// </summary>
	private bool IsBeforeSelection(Guid placementId)
	{
		if (_selectedPlacementId is not Guid selectedId)
		{
			return false;
		}
		int placementIndex = -1;
		int selectedIndex = -1;
		for (int i = 0; i < Node.Placements.Count; i++)
		{
			Guid id = Node.Placements[i].Id;
			if (id == placementId)
			{
				placementIndex = i;
			}
			if (id == selectedId)
			{
				selectedIndex = i;
			}
			if (placementIndex >= 0 && selectedIndex >= 0)
			{
				break;
			}
		}
		if (placementIndex >= 0 && selectedIndex >= 0)
		{
			return placementIndex < selectedIndex;
		}
		return false;
	}

	private void RefreshClicked(object sender, RoutedEventArgs e)
	{
		// Invalidates both previews, then re-caches the selection before rendering.
		_fastPreview?.InvalidateAll();
		_finalPreview?.InvalidateAll();
		CacheSelection();
		RenderFinal();
	}

	private void LightingChanged(object sender, RoutedEventArgs e)
	{
		ApplyRendererQuality();
		RenderFinal();
	}

	private void ResolutionClicked(object sender, RoutedEventArgs e)
	{
		// Tag must parse as an int. Only 256, 512 and 1024 have menu checks, so any other value
		// leaves all three unchecked. The new fast preview has no cached selection, hence the call
		// to CacheSelection.
		if (sender is MenuItem { Tag: not null } menuItem && int.TryParse(menuItem.Tag.ToString(), out var result))
		{
			PreviewResolution = result;
			mnuRes256.IsChecked = result == 256;
			mnuRes512.IsChecked = result == 512;
			mnuRes1024.IsChecked = result == 1024;
			_fastRenderer.RefreshLighting(PreviewResolution, -33f, 25f);
			_fastPreview?.Dispose();
			_fastPreview = new ConstructionPreview(Node.GetSourceMap, PreviewResolution)
			{
				Colorize = WPF.IsChecked(tglColorize)
			};
			CacheSelection();
			RenderFinal();
		}
	}

	public void DragOver(IDropInfo dropInfo)
	{
		// A move is allowed only when one list row is dragged onto a different row.
		if (dropInfo.Data is PlacementListItem && dropInfo.TargetItem is PlacementListItem placementListItem && dropInfo.Data != placementListItem)
		{
			dropInfo.Effects = DragDropEffects.Move;
			dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
		}
		else
		{
			dropInfo.Effects = DragDropEffects.None;
		}
	}

	public void Drop(IDropInfo dropInfo)
	{
		if (dropInfo.Data is not PlacementListItem placementListItem || dropInfo.TargetItem is not PlacementListItem targetItem)
		{
			return;
		}
		// Remove, then insert at the target index. For example, with [A, B, C], dragging A onto C
		// gives [B, C, A], and dragging C onto A gives [C, A, B].
		int sourceIndex = Node.Placements.IndexOf(placementListItem.Placement);
		int targetIndex = Node.Placements.IndexOf(targetItem.Placement);
		if (sourceIndex >= 0 && targetIndex >= 0 && sourceIndex != targetIndex)
		{
			Node.Placements.RemoveAt(sourceIndex);
			Node.Placements.Insert(targetIndex, placementListItem.Placement);
			// The field is set directly, so SelectPlacement inside the rebuild sees no change and
			// skips caching; CacheSelection is therefore called explicitly after the gizmos are
			// rebuilt.
			_selectedPlacementId = placementListItem.Placement.Id;
			RebuildPlacementList();
			RebuildGizmos();
			CacheSelection();
			RenderFinal();
		}
	}
}
