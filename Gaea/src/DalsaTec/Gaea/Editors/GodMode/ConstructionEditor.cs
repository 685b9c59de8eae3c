/*
 * A WPF panel that edits a Construction node's placements. It lists them, shows a
 * ConstructionPlacementEditor for the selected one, and keeps the selection and edits in step with
 * a ConstructionLayer drawn in the 2D view. Selection can change from either the list or the
 * layer, and each side forwards the change to the other. The suppression flags stop those
 * forwarded changes from echoing back. Edits go to the layer as begin, notify, then commit or
 * cancel, and Changed tells the host. Dragging rows reorders the node's placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Fx.GodMode;

namespace DalsaTec.Gaea.Editors.GodMode;

public partial class ConstructionEditor : UserControl, IEditorControl, IDropTarget
{
	private Construction? _node;
	private ConstructionLayer? _layer;
	private ConstructionPlacementEditor? _placementEditor;
	private Guid? _selectedPlacementId;
	/// <summary>
	/// Set while the list is rebuilt or cleared from code, so List_SelectionChanged ignores those
	/// selection changes and does not push them to the layer.
	/// </summary>
	private bool _suppressSelection;
	/// <summary>
	/// Set around calls into the layer so the events those calls raise are dropped by the Layer*
	/// handlers instead of bouncing back into this editor.
	/// </summary>
	private bool _suppressLayerEvents;
	/// <summary>
	/// True while RefreshFromTarget repopulates the list; PlacementVisibilityChanged returns early
	/// while it is set.
	/// </summary>
	private bool _refreshingList;
	/// <summary>
	/// Taken on mouse down, before the checkbox flips, and consumed and cleared by
	/// PlacementVisibilityChanged.
	/// </summary>
	private ConstructionPlacement? _visibilitySnapshot;  //cache placement before visibility toggle

	/// <summary>
	/// Passed to the layer's CommitPlacementEdit on every commit this editor starts.
	/// </summary>
	public bool BuildNodeOnCommit { get; set; } = true;
	/// <summary>
	/// When this is true and Changed has a subscriber, HandlesCommitBuild returns true to the
	/// layer.
	/// </summary>
	public bool ChangedHandlesBuild { get; set; } = true;

	public ConstructionEditor(IPropable node, System.Reflection.PropertyInfo prop)
	{
		InitializeComponent();

		boundaryMode.ItemsSource = Enum.GetValues<ConstructionBoundaryMode>();
		boundaryMode.SelectedItem = ConstructionBoundaryMode.None;

		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		Target = node;
		Property = prop;

		GongSolutions.Wpf.DragDrop.DragDrop.SetIsDragSource(list, true);
		GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(list, true);
		GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(list, this);
		GongSolutions.Wpf.DragDrop.DragDrop.SetItemsPanelOrientation(list, Orientation.Vertical);
		// A vertical threshold of 8 pixels starts a drag. A horizontal threshold of
		// double.MaxValue means sideways movement alone never starts one.
		GongSolutions.Wpf.DragDrop.DragDrop.SetMinimumVerticalDragDistance(list, 8);
		GongSolutions.Wpf.DragDrop.DragDrop.SetMinimumHorizontalDragDistance(list, double.MaxValue);
	}

	public ConstructionLayer? Layer
	{
		get => _layer;
		// Detaches from the old layer before swapping, so its events stop reaching this editor.
		// The boundary and fast-preview controls are then synced from the new layer before events
		// are attached.
		set
		{
			if (ReferenceEquals(_layer, value))
				return;

			DetachLayer();
			_layer = value;
			if (_layer != null)
			{
				boundaryMode.SelectedItem = _layer.BoundaryMode;
				tglFastPreviews.IsChecked = _layer.FastInteraction;
			}
			AttachLayer();
			ApplySnapSettings();
			SyncSelectionFromLayer();
			RefreshFromTarget();
		}
	}

	public Construction? Node => _node;

	/// <summary>
	/// Looked up by id on each read, so it returns null once the placement is no longer in the
	/// node.
	/// </summary>
	public ConstructionPlacement? SelectedPlacement
	{
		get
		{
			if (_selectedPlacementId == null)
				return null;
			var id = _selectedPlacementId.Value;
			return _node?.Placements.FirstOrDefault(p => p.Id == id);
		}
	}

	public IPropable? Target
	{
		get => _node;
		set
		{
			// The cast throws if the target is not a Construction. Changing the node drops the
			// selection and any open placement editor.
			var node = (Construction?)value;
			if (ReferenceEquals(_node, node))
				return;

			ClearPlacementEditor();
			_node = node;
			_selectedPlacementId = null;
			RefreshFromTarget();
		}
	}

	public System.Reflection.PropertyInfo? Property { get; set; }
	public EditorBase? Editor { get; set; }

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Reuses the view's ConstructionLayer only if it is bound to this node. Otherwise it
		// replaces that layer with a new one for this node.
		if (O.View2D.GetLayer<ConstructionLayer>() is not { } layer || !ReferenceEquals(layer.Node, Node))
		{
			O.View2D.RemoveLayer<ConstructionLayer>();
			layer = new ConstructionLayer { Node = Node! };
			O.View2D.AddLayer(layer);
		}

		Layer = layer;
		// The toggle handlers are unhooked while IsChecked is synced, so the sync does not write
		// back into the layer.
		tglFastPreviews.Unchecked -= TglFastPreviews_OnUnchecked;
		tglFastPreviews.Checked -= TglFastPreviews_OnChecked;
		tglFastPreviews.IsChecked = Layer.FastInteraction;
		tglFastPreviews.Unchecked += TglFastPreviews_OnUnchecked;
		tglFastPreviews.Checked += TglFastPreviews_OnChecked;
		// Needed because the Layer setter returns early for the same layer, and OnUnloaded has
		// detached events. AttachLayer detaches first, so repeating it never double-subscribes.
		AttachLayer();
		ApplySnapSettings();
		RefreshFromTarget();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		DetachLayer();
		ClearPlacementEditor();
	}

	public void RefreshFromTarget()
	{
		if (_node == null || !IsInitialized)
			return;

		// The rebuild is deferred at Render priority, and each call queues its own pass. The
		// layer's selection wins over the local one. If neither id is found, the first row is
		// selected.
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
		{
			// Snapshot intended selection
			var intended = _layer?.SelectedPlacementId ?? _selectedPlacementId;
			_suppressSelection = true;
			_refreshingList = true;

			try
			{
				list.Items.Clear();
				for (var i = 0; i < _node.Placements.Count; i++)
				{
					var placement = _node.Placements[i];
					var nodePlacement = GetNode(placement);
					// The row colour comes from the source node's CustomColor, or 0 when no node
					// is connected.
					placement.Color = nodePlacement?.CustomColor ?? 0;
					list.Items.Add(new PlacementListItem { Placement = placement, Title = GetPlacementTitle(placement) });
				}

				// Restore selection in one pass
				PlacementListItem? selected = null;
				if (intended != null)
				{
					var id = intended.Value;
					selected = list.Items.OfType<PlacementListItem>().FirstOrDefault(x => x.Placement.Id == id);
				}

				selected ??= list.Items.OfType<PlacementListItem>().FirstOrDefault();
				list.SelectedItem = selected;
				_selectedPlacementId = selected?.Placement.Id;
			}
			finally
			{
				_refreshingList = false;
				_suppressSelection = false;
			}

			// Rebind editor after list settles
			if (list.SelectedItem is PlacementListItem item)
				ShowPlacementEditor(item.Placement);
			else
				ClearPlacementEditor();

			if (_layer != null)
			{
				_suppressLayerEvents = true;
				try
				{
					// Suppressed so the layer's refresh and selection events do not re-enter this
					// editor.
					_layer.RefreshPlacements();
					if (_selectedPlacementId is { } id)
						_layer.SelectPlacement(id);
				}
				finally { _suppressLayerEvents = false; }
			}
		}));
	}

	public void NodeUpdated(string property = "")
	{
		RefreshFromTarget();
	}

	public void SetDefault() { }

	public void Detach()
	{
		DetachLayer();
		// Removes every layer from the 2D view, not only the construction layer.
		O.View2D.RemoveLayers();
		ClearPlacementEditor();
	}

	private void List_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		if (_suppressSelection)
			return;

		if (list.SelectedItem is not PlacementListItem selected)
		{
			_selectedPlacementId = null;
			ClearPlacementEditor();
			return;
		}

		_selectedPlacementId = selected.Placement.Id;
		ShowPlacementEditor(selected.Placement);

		// Calls the layer only when its selection differs, which avoids a redundant select.
		if (_layer != null && (_layer.SelectedPlacementId is not { } id || id != selected.Placement.Id))
		{
			_suppressLayerEvents = true;
			try { _layer.SelectPlacement(selected.Placement.Id); }
			finally { _suppressLayerEvents = false; }
		}
	}

	/// <summary>
	/// Setting SelectedItem goes through List_SelectionChanged, so the placement editor and the
	/// layer follow. An id that is not in the list does nothing.
	/// </summary>
	public void SelectPlacement(Guid id)
	{
		var item = list.Items.OfType<PlacementListItem>().FirstOrDefault(x => x.Placement.Id == id);
		if (item != null)
			list.SelectedItem = item;
	}

	private void ShowPlacementEditor(ConstructionPlacement placement)
	{
		// For the same placement, the existing editor is refreshed rather than recreated, so it
		// stays alive in the middle of an edit.
		if (_placementEditor?.Placement?.Id == placement.Id)
		{
			_placementEditor.RefreshFromPlacement();
			UpdatePlacementEditorAppearance(placement);
			return;
		}

		ClearPlacementEditor();
		_placementEditor = new ConstructionPlacementEditor
		{
			Placement = placement,
			Margin = new Thickness(0, 8, 0, 0)
		};
		UpdatePlacementEditorAppearance(placement);
		_placementEditor.Changed += PlacementEditorChanged;
		_placementEditor.EditStarted += PlacementEditorEditStarted;
		_placementEditor.EditCompleted += PlacementEditorEditCompleted;
		_placementEditor.EditCancelled += PlacementEditorEditCancelled;
		editorPanel.Children.Add(_placementEditor);
	}

	private void UpdatePlacementEditorAppearance(ConstructionPlacement placement)
	{
		if (_placementEditor == null)
			return;
		// A Color of 0 or 1 gives no border. Higher values index MarkColors by Color - 1; for
		// example, Color 3 uses index 2.
		_placementEditor.BorderBrush = placement.Color switch
		{
			<= 1 => Brushes.Transparent,
			_ => WPF.ToSolidColorBrush(MarkColors.Random(placement.Color - 1))
		};
	}

	private void ClearPlacementEditor()
	{
		if (_placementEditor == null)
			return;
		// Unsubscribes before removing the editor so a discarded editor cannot call back into this
		// one.
		_placementEditor.Changed -= PlacementEditorChanged;
		_placementEditor.EditStarted -= PlacementEditorEditStarted;
		_placementEditor.EditCompleted -= PlacementEditorEditCompleted;
		_placementEditor.EditCancelled -= PlacementEditorEditCancelled;
		editorPanel.Children.Remove(_placementEditor);
		_placementEditor = null;
	}

	private void PlacementEditorEditStarted(object? sender, EventArgs e)
	{
		if (_selectedPlacementId is not { } id)
			return;
		_layer?.BeginPlacementEdit(id);
	}

	private void PlacementEditorChanged(object sender)
	{
		if (_selectedPlacementId is not { } id)
			return;

		RefreshPlacementItem(id);
		if (_layer != null)
		{
			_suppressLayerEvents = true;
			try { _layer.NotifyPlacementChanged(id, true); }
			finally { _suppressLayerEvents = false; }
		}

		// While the layer is interacting, Changed is held back. The completed edit raises it
		// instead.
		if (_layer?.IsInteracting != true)
			RaiseChanged();
	}

	private void PlacementEditorEditCompleted(object? sender, EventArgs e)
	{
		if (_selectedPlacementId is not { } id)
			return;

		RefreshPlacementItem(id);
		if (_layer != null)
		{
			_suppressLayerEvents = true;
			// Commits with BuildNodeOnCommit and then always raises Changed.
			try { _layer.CommitPlacementEdit(id, BuildNodeOnCommit); }
			finally { _suppressLayerEvents = false; }
		}

		RaiseChanged();
	}

	private void PlacementEditorEditCancelled(object? sender, EventArgs e)
	{
		if (_selectedPlacementId is not { } id)
			return;

		if (_layer != null)
		{
			_suppressLayerEvents = true;
			// The layer handles the cancel first, then the row and the editor re-read the
			// placement. No Changed is raised.
			try { _layer.CancelPlacementEdit(id); }
			finally { _suppressLayerEvents = false; }
		}

		RefreshPlacementItem(id);
		_placementEditor?.RefreshFromPlacement();
	}

	private void Visibility_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		if (sender is CheckBox cb && cb.DataContext is PlacementListItem item)
			_visibilitySnapshot = item.Placement.Clone(false);
	}

	private void PlacementVisibilityChanged(object sender, RoutedEventArgs e)
	{
		if (_refreshingList)
			return;
		if (_node == null || sender is not CheckBox cb || cb.DataContext is not PlacementListItem item)
			return;

		Guid id = item.Placement.Id;

		// The binding has already flipped IsVisible. The code keeps the new value, restores the
		// snapshot, and begins the edit. It then reapplies visibility, notifies and commits, so
		// the toggle runs as an ordinary layer edit that starts from the pre-toggle state.
		if (_layer != null && _visibilitySnapshot != null && _visibilitySnapshot.Id == id)
		{
			var newVisible = item.Placement.IsVisible;
			item.Placement.CopyFrom(_visibilitySnapshot);
			_layer.BeginPlacementEdit(id);
			item.Placement.IsVisible = newVisible;
			_layer.NotifyPlacementChanged(id, false);
			_layer.CommitPlacementEdit(id, BuildNodeOnCommit);
		}
		else
		{
			// Without a matching snapshot, the layer is only refreshed and asked for a final
			// preview.
			_layer?.RefreshPlacements();
			_layer?.RequestFinalPreview();
		}

		_visibilitySnapshot = null;
		RefreshPlacementItem(id);
		RaiseChanged();
	}

	private void BoundaryModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		if (_layer != null && boundaryMode.SelectedItem is ConstructionBoundaryMode mode)
			_layer.BoundaryMode = mode;
	}

	private void SnapSettingsChanged(object sender)
	{
		ApplySnapSettings();
	}

	private void ApplySnapSettings()
	{
		// Reads the four snap controls: move, rotate, scale and value.
		_layer?.SetSnap(qpSnapMove.Value, qpSnapRotate.Value, qpSnapScale.Value, qpSnapValue.Value);
	}

	private void AttachLayer()
	{
		if (_layer == null)
			return;

		DetachLayer();
		_layer.PlacementSelectionChanged += LayerPlacementSelectionChanged;
		_layer.PlacementChanged += LayerPlacementChanged;
		_layer.EditCompleted += LayerEditCompleted;
		_layer.EditCancelled += LayerEditCancelled;
		// Hands the layer a callback so it can ask whether this editor's Changed will handle the
		// build after a commit.
		_layer.EditorHandlesCommitBuild = HandlesCommitBuild;
	}

	private bool HandlesCommitBuild()
	{
		return ChangedHandlesBuild && Changed != null;
	}

	private void DetachLayer()
	{
		if (_layer == null)
			return;
		_layer.PlacementSelectionChanged -= LayerPlacementSelectionChanged;
		_layer.PlacementChanged -= LayerPlacementChanged;
		_layer.EditCompleted -= LayerEditCompleted;
		_layer.EditCancelled -= LayerEditCancelled;
		// Delegate equality checks the target and the method. The callback is cleared only if it
		// is still this editor's, so another editor's callback survives.
		if (_layer.EditorHandlesCommitBuild == HandlesCommitBuild)
			_layer.EditorHandlesCommitBuild = null;
	}

	private void LayerPlacementSelectionChanged(object? sender, ConstructionPlacement? placement)
	{
		if (_suppressLayerEvents)
			return;

		// Deferred through the dispatcher. A null placement clears the list under suppression.
		// Otherwise SelectPlacement routes the choice through List_SelectionChanged, which calls
		// the layer back only if the selections differ.
		Dispatcher.BeginInvoke(new Action(() =>
		{
			if (placement == null)
			{
				_suppressSelection = true;
				list.SelectedItem = null;
				_suppressSelection = false;
				_selectedPlacementId = null;
				ClearPlacementEditor();
				return;
			}

			SelectPlacement(placement.Id);
		}));
	}

	private void LayerPlacementChanged(object? sender, ConstructionPlacement placement)
	{
		if (_suppressLayerEvents)
			return;

		// Read when the event fires, not inside the queued action, because the layer's interaction
		// state can change before the action runs.
		var wasInteracting = (sender as ConstructionLayer)?.IsInteracting == true;
		Dispatcher.BeginInvoke(new Action(() =>
		{
			// Drops events queued before the editor switched to a different layer.
			if (!ReferenceEquals(sender, _layer))
				return;

			RefreshPlacementItem(placement.Id);
			if (_selectedPlacementId == placement.Id)
			{
				_placementEditor?.RefreshFromPlacement();
				UpdatePlacementEditorAppearance(placement);
			}

			if (!wasInteracting)
				RaiseChanged();
		}));
	}

	private void LayerEditCompleted(object? sender, ConstructionPlacement placement)
	{
		if (_suppressLayerEvents)
			return;

		Dispatcher.BeginInvoke(new Action(() =>
		{
			if (!ReferenceEquals(sender, _layer))
				return;

			RefreshPlacementItem(placement.Id);
			if (_selectedPlacementId == placement.Id)
				_placementEditor?.RefreshFromPlacement();

			RaiseChanged();
		}));
	}

	private void LayerEditCancelled(object? sender, ConstructionPlacement placement)
	{
		if (_suppressLayerEvents)
			return;

		Dispatcher.BeginInvoke(new Action(() =>
		{
			RefreshPlacementItem(placement.Id);
			if (_selectedPlacementId == placement.Id)
				_placementEditor?.RefreshFromPlacement();
		}));
	}

	private void SyncSelectionFromLayer()
	{
		if (_layer?.SelectedPlacementId is { } id)
			SelectPlacement(id);
	}

	/// <summary>
	/// Recomputes the title and re-announces all bound properties so the row's swatch and blend
	/// mode redraw too.
	/// </summary>
	private void RefreshPlacementItem(Guid id)
	{
		var item = list.Items.OfType<PlacementListItem>().FirstOrDefault(x => x.Placement.Id == id);
		if (item == null)
			return;
		item.Title = GetPlacementTitle(item.Placement);
		item.Refresh();
	}

	private string GetPlacementTitle(ConstructionPlacement placement)
	{
		// The fallback label is 1-based: SourceIndex 0 gives "Terrain 1". Any exception from the
		// lookup also falls back to this label.
		if (_node == null)
			return $"Terrain {placement.SourceIndex + 1}";

		// Name from source node, fallback to index
		try
		{
			var source = GetNode(placement);
			return source?.Name ?? $"Terrain {placement.SourceIndex + 1}";
		}
		catch (Exception)
		{
			return $"Terrain {placement.SourceIndex + 1}";
		}
	}

	private Engine.Fx.Node? GetNode(ConstructionPlacement placement)
	{
		// Placement sources start at input slot 1, so SourceIndex 2 reads Ins[3].
		var input = _node!.Ins[placement.SourceIndex + 1];
		return input?.GetNode();
	}

	public void DragOver(IDropInfo dropInfo)
	{
		// A move is offered only when a row is dragged onto a different row.
		if (dropInfo.Data is PlacementListItem && dropInfo.TargetItem is PlacementListItem target && !ReferenceEquals(dropInfo.Data, target))
		{
			dropInfo.Effects = DragDropEffects.Move;
			dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
		}
		else
			dropInfo.Effects = DragDropEffects.None;
	}

	public void Drop(IDropInfo dropInfo)
	{
		if (_node == null || dropInfo.Data is not PlacementListItem source || dropInfo.TargetItem is not PlacementListItem target)
			return;

		var sourceIndex = _node.Placements.IndexOf(source.Placement);
		var targetIndex = _node.Placements.IndexOf(target.Placement);
		if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
			return;

		var id = source.Placement.Id;
		// Removing first shifts later rows up, so a downward drag lands after the target. For
		// [A,B,C], dropping A on C gives [B,C,A], and dropping C on A gives [C,A,B].
		_node.Placements.RemoveAt(sourceIndex);
		_node.Placements.Insert(targetIndex, source.Placement);
		// Stored before the deferred rebuild so the rebuilt list can restore it when the layer has
		// no selection.
		_selectedPlacementId = id;
		_layer?.RefreshPlacements();
		_layer?.RequestFinalPreview();
		RefreshFromTarget();
		SelectPlacement(id);
		RaiseChanged();
	}

	public event IEditorControl.ChangedHandler? Changed;

	public void RaiseChanged()
	{
		Changed?.Invoke(this);
	}

	private void BtnRefresh_OnClick(object sender, RoutedEventArgs e)
	{
		// The refresh button only raises Changed and leaves the host to rebuild.
		RaiseChanged();
	}

	private void TglFastPreviews_OnChecked(object sender, RoutedEventArgs e)
	{
		if (_layer != null)
			_layer.FastInteraction = true;
	}

	private void TglFastPreviews_OnUnchecked(object sender, RoutedEventArgs e)
	{
		if (_layer != null)
			_layer.FastInteraction = false;
	}

	/// <summary>
	/// Wraps one placement as a list row. Swatch and BlendMode are computed on each read, so they
	/// update only when Refresh announces them.
	/// </summary>
	private sealed class PlacementListItem : System.ComponentModel.INotifyPropertyChanged
	{
		public ConstructionPlacement Placement { get; init; } = null!;

		public string Title
		{
			get => _title;
			set
			{
				// Skips equal values so no PropertyChanged fires for unchanged titles.
				if (_title == value)
					return;
				_title = value;
				OnPropertyChanged();
			}
		}
		private string _title = string.Empty;

		/// <summary>
		/// Uses Color - 1 for every value and falls back to transparent only if the conversion
		/// returns null.
		/// </summary>
		public Brush Swatch => WPF.ToSolidColorBrush(MarkColors.Random(Placement.Color - 1)) ?? Brushes.Transparent;

		public string BlendMode => Placement.Composition.BlendMode.ToString();

		public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

		public void Refresh()
		{
			OnPropertyChanged(nameof(Title));
			OnPropertyChanged(nameof(Swatch));
			OnPropertyChanged(nameof(BlendMode));
		}

		private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
