/*
 * Shows the gradient library as a filterable list of preview swatches and keeps the list selection
 * in step with a Guid-valued property on the edited target. OnApplyTemplate builds everything in a
 * fixed order: previews and their cached bitmaps, the stored size and density, the filter control
 * from the template part, the context menu, and finally the selection read back from the target. A
 * user pick flows from SelectionChanged through RaiseChanged to ApplyGradient, which writes the
 * Guid by reflection and raises Changed. Rebuilds, filtering and sorting run inside
 * SuppressSelection, a nestable counter, so selection changes the code makes itself are not
 * written back to the target.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Reflection;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;
using DalsaTec.Gaea.Nodes.Nodes.V3;
using RequestBringIntoViewEventArgs = System.Windows.RequestBringIntoViewEventArgs;
using RequestBringIntoViewEventHandler = System.Windows.RequestBringIntoViewEventHandler;

namespace DalsaTec.Gaea.Controls;

internal class SatMapListBox : System.Windows.Controls.ListBox, IEditorControl
{
    /// <summary>
    /// Wraps _previews in a filterable, sortable view that serves as ItemsSource; it stays null
    /// until LoadPreviews has run.
    /// </summary>
    private GradientCatalogFilter? _catalogFilter;
    private List<SatMapPreview>? _previews;

    private Border? _filterHolder;
    private SatMapFilterControl? _filterControl;

    /// <summary>
    /// Counts open SelectionScope objects. While it is above zero, selection changes are treated as
    /// coming from code and are not written to Target.
    /// </summary>
    private int _selectionSuppressionDepth;

    private bool _initialized;

    private System.Windows.Controls.MenuItem mnuFavorite = null!;
    private System.Windows.Controls.MenuItem mnuSimilar = null!;
    private System.Windows.Controls.MenuItem mnuEdit = null!;
    private System.Windows.Controls.MenuItem mnuMetadata = null!;
    private System.Windows.Controls.MenuItem mnuDelete = null!;

    public System.Windows.Size PreviewItemSize
    {
        get => (System.Windows.Size)GetValue(PreviewItemSizeProperty);
        set => SetValue(PreviewItemSizeProperty, value);
    }

    public static GradientLibrary Library => PluginRegistry.Gradients;

    public IPropable? Target { get; set; }
    public PropertyInfo? Property { get; set; }
    public EditorBase Editor { get; set; } = null!;
    public event IEditorControl.ChangedHandler? Changed;

    public override void OnApplyTemplate()
    {
        // Cleared first so that events fired during the rebuild are ignored, because
        // IsSelectionSuppressed also treats an uninitialized list as suppressed.
        _initialized = false;

        // Handlers come off before the rebuild and go back on after it, so loading previews and
        // restoring the selection cannot reach SatMapListBox_SelectionChanged.
        DetachEvents();

        using (SuppressSelection())
        {
            base.OnApplyTemplate();

            // Must run before SetupFilterControl, which hides the filter panel when no catalog
            // filter exists yet.
            LoadPreviews();

            SetSize(User.Options.SatMaps.ListSize);
            SetDensity(User.Options.SatMaps.ListDensity);

            SetupFilterControl();
            CreateContextMenu();

            RefreshFromTarget();
        }

        AttachEvents();

        _initialized = true;
    }

    /// <summary>
    /// Each handler is removed before it is added, so applying the template again never subscribes
    /// it twice.
    /// </summary>
    private void AttachEvents()
    {
        SelectionChanged -= SatMapListBox_SelectionChanged;
        SelectionChanged += SatMapListBox_SelectionChanged;

        RequestBringIntoView -= SatMapListBox_RequestBringIntoView;
        RequestBringIntoView += SatMapListBox_RequestBringIntoView;
    }

    private void DetachEvents()
    {
        SelectionChanged -= SatMapListBox_SelectionChanged;
        RequestBringIntoView -= SatMapListBox_RequestBringIntoView;

        if (_filterControl is not null)
        {
            _filterControl.FilterChanged -= FilterControl_FilterChanged;
            _filterControl.SortChanged -= FilterControl_SortChanged;
        }
    }


    /// <summary>
    /// While the left button is held, the request is marked handled, so clicking a partly visible
    /// item does not scroll the list under the pointer.
    /// </summary>
    private void SatMapListBox_RequestBringIntoView(
        object sender,
        RequestBringIntoViewEventArgs e)
    {
        if (Mouse.LeftButton == MouseButtonState.Pressed)
            e.Handled = true;
    }

    /// <summary>
    /// Scopes nest. OnApplyTemplate opens one, LoadPreviews another and RestoreSelection a third,
    /// and suppression lasts until the outermost one is disposed.
    /// </summary>
    private IDisposable SuppressSelection()
    {
        _selectionSuppressionDepth++;

        return new SelectionScope(this);
    }

    private bool IsSelectionSuppressed =>
        _selectionSuppressionDepth > 0 ||
        !_initialized;


    /// <summary>
    /// Rebuilds the preview list from the library. Bitmaps are cached in O.CLUTPreviews, and the
    /// whole cache is regenerated when its count differs from the library's or any library id is
    /// missing. For example, 40 gradients with 40 cached bitmaps but one new id rebuilds all 40.
    /// </summary>
    private void LoadPreviews()
    {
        using (SuppressSelection())
        {
            var library = Library ??
                          throw new InvalidOperationException(
                              "Gradient library must be initialized before creating SatMap controls."
                          );

            var entries = library.Gradients.ToArray();

            if (O.CLUTPreviews == null ||
                O.CLUTPreviews.Count != entries.Length ||
                entries.Any(x => !O.CLUTPreviews.ContainsKey(x.Id)))
            {
                O.CLUTPreviews = new Dictionary<Guid, BitmapSource>();

                foreach (var entry in entries)
                {
                    O.CLUTPreviews.Add(
                        entry.Id,
                        GradientBitmap.Create(entry.Colors)
                    );
                }
            }

            ItemsSource = null;

            // Index is the gradient's position in library order at this load, and IsCustom is the
            // inverse of IsBuiltIn.
            _previews = entries
                .Select((entry, index) =>
                    new SatMapPreview
                    {
                        Id = entry.Id,
                        Index = index,
                        Name = entry.DisplayName,
                        Bitmap = O.CLUTPreviews[entry.Id],
                        Analysis = entry.Analysis,
                        IsCustom = !entry.IsBuiltIn,
                        IsFavorite = entry.IsFavorite,
                        Nickname = entry.Nickname
                    })
                .ToList();

            _catalogFilter = new GradientCatalogFilter(_previews);
            ItemsSource = _catalogFilter.View;

            // The selection comes from Target's current value, not from the earlier list
            // selection, so after a reload the highlighted item matches the node.
            RestoreSelection(GetSelectedGradientId());
        }
    }

    /// <summary>
    /// Builds the Favorite, Similar, Metadata, CLUTer edit and Delete items. Their enabled state is
    /// decided each time the menu opens.
    /// </summary>
    private void CreateContextMenu()
    {
        var ctx =
            new System.Windows.Controls.ContextMenu();

        ContextMenuOpening -= Ctx_ContextMenuOpening;
        ContextMenuOpening +=
            Ctx_ContextMenuOpening;

        mnuFavorite =
            new System.Windows.Controls.MenuItem
            {
                Header = "Favorite",
                Icon = "satmap-filter-favorites"
            };

        mnuFavorite.Click +=
            MnuFavorite_Click;

        ctx.Items.Add(mnuFavorite);
        
        mnuSimilar = new MenuItem
        {
            Header = "Filter similar SatMaps"
        };

        mnuSimilar.Click += (_, _) => MoreLikeSelected();

        ctx.Items.Add(mnuSimilar);
        
        ctx.Items.Add(
            new System.Windows.Controls.Separator());

        mnuMetadata =
            new System.Windows.Controls.MenuItem
            {
                Header = "Edit Metadata..."
            };

        mnuMetadata.Click +=
            (_, _) => EditMetadata();

        ctx.Items.Add(mnuMetadata);

        mnuEdit =
            new System.Windows.Controls.MenuItem
            {
                Header = "Edit in CLUTer"
            };

        mnuEdit.Click +=
            (_, _) => EditInCluter();

        ctx.Items.Add(mnuEdit);

        ctx.Items.Add(
            new System.Windows.Controls.Separator());

        mnuDelete =
            new System.Windows.Controls.MenuItem
            {
                Header = "Delete",
                Icon = "node-delete"
            };

        mnuDelete.Click +=
            (_, _) => Delete();

        ctx.Items.Add(mnuDelete);

        ContextMenu = ctx;
    }

    /// <summary>
    /// Every item is disabled when no preview is selected. Otherwise Similar needs an Analysis,
    /// Edit needs a Colorize target and Delete needs a custom gradient, while Favorite carries a
    /// check for current favorites.
    /// </summary>
    private void Ctx_ContextMenuOpening(
        object sender,
        System.Windows.Controls.ContextMenuEventArgs e)
    {
        if (SelectedItem is not SatMapPreview preview)
        {
            mnuFavorite.IsEnabled = false;
            mnuSimilar.IsEnabled = false;
            mnuMetadata.IsEnabled = false;
            mnuEdit.IsEnabled = false;
            mnuDelete.IsEnabled = false;
            mnuFavorite.IsChecked = false;

            return;
        }

        mnuFavorite.IsEnabled = true;
        mnuSimilar.IsEnabled = preview.Analysis != null;
        mnuMetadata.IsEnabled = true;

        mnuEdit.IsEnabled =
            Target is Colorize;

        mnuDelete.IsEnabled =
            preview.IsCustom;

        mnuFavorite.IsChecked =
            preview.IsFavorite;
    }

    /// <summary>
    /// Toggles the favorite in the library and mirrors the flag on the preview, so no reload is
    /// needed. It then reapplies filters so that a favorites-only view drops or shows the item.
    /// </summary>
    private void MnuFavorite_Click(
        object sender,
        RoutedEventArgs e)
    {
        var preview =
            SelectedItem as SatMapPreview;

        if (preview == null)
            return;

        var isFavorite =
            !preview.IsFavorite;

        Library.SetFavorite(
            preview.Id,
            isFavorite);

        preview.IsFavorite = isFavorite;

        ApplyFilters();
    }

    private void EditMetadata()
    {
        if (SelectedItem is not SatMapPreview previewItem)
            return;

        var dlg = new GradientMetadataDialog(previewItem.Id)
        {
            Owner = O.Shell
        };

        // Reloads only after a confirmed dialog, because previews copy names and nicknames from
        // the library at load time.
        if (dlg.ShowDialog() != true)
            return;

        // Reload, refilter and reselect share one scope, so none of the intermediate selection
        // changes is written to Target.
        using (SuppressSelection())
        {
            LoadPreviews();
            ApplyFilters();

            RefreshFromTarget();
        }
    }

    private void Delete()
    {
        if (SelectedItem is not SatMapPreview p)
            return;

        // Built-in gradients are never deleted, in line with the menu item being disabled for
        // them.
        if (!p.IsCustom)
            return;

        using (SuppressSelection())
        {
            Library.Delete(p.Id);

            LoadPreviews();

            ApplyFilters();

            // If the deleted gradient was the target's, RestoreSelection finds no match and clears
            // the selection, while the target keeps the old id.
            RefreshFromTarget();
        }
    }

    /// <summary>
    /// Turns the Colorize node's last computed Data into an editable gradient: it copies Data into
    /// GradientData, switches Mode to Gradient and has the property area rebuild its controls. It
    /// needs Data from at least one successful run.
    /// </summary>
    private void EditInCluter()
    {
        var cm =
            Target as Colorize;

        if (cm == null)
            return;

        if (cm.Data == null)
        {
            MboxService.MBox(
                O.Shell,
                "You must first run the node successfully once to copy the Data to another mode.",
                "Run the node once");

            return;
        }

        cm.GradientData.Clear();
        cm.GradientData.AddRange(cm.Data);

        cm.Mode = Nodes.ColorMode.Gradient;

        O.PropertyArea.ApplyAndRegenerateControls(true);
    }

    private void SetupFilterControl()
    {
        // The filter panel is optional. A template without PART_FilterHolder leaves _filterControl
        // unset, so ApplyFilters and sorting return early.
        _filterHolder = GetTemplateChild("PART_FilterHolder") as Border;

        if (_filterHolder is null)
            return;

        if (_catalogFilter is null)
        {
            _filterHolder.Child = null;
            _filterHolder.Visibility = Visibility.Collapsed;
            _filterControl = null;
            return;
        }

        _filterControl = new SatMapFilterControl();

        _filterControl.FilterChanged += FilterControl_FilterChanged;
        _filterControl.SortChanged += FilterControl_SortChanged;
        // Density and size changes take effect and are saved to user options immediately through
        // SetDensity and SetSize.
        _filterControl.PreviewDensity += (_, i) => SetDensity(i);
        _filterControl.PreviewSize += (_, i) => SetSize(i);

        _filterHolder.Child = _filterControl;
        _filterHolder.Visibility = Visibility.Visible;
    }

    private void FilterControl_FilterChanged(object? sender, EventArgs e)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Sorting only reorders the view. The selected id is read before the sort and restored after
    /// it, so the same gradient stays highlighted.
    /// </summary>
    private void FilterControl_SortChanged(object? sender, EventArgs e)
    {
        if (_catalogFilter is null || _filterControl is null)
            return;

        var selectedId = GetSelectedGradientId();

        using (SuppressSelection())
        {
            _catalogFilter.Sort(_filterControl.State.Sort);
            RestoreSelection(selectedId);
        }
    }

    /// <summary>
    /// Rebuilds the catalog filter from scratch on every call: Reset clears earlier criteria, then
    /// each active option sets a score range. Vegetation needs 0.55 or more and the other five
    /// terrain flags need 0.40. Similarity matches need 0.55, with fuzziness taken from the state;
    /// Broad, for example, gives 0.65. The view is then refreshed and re-sorted and the selection
    /// restored. A selected gradient that is filtered out is just deselected, without touching
    /// Target.
    /// </summary>
    private void ApplyFilters()
    {
        if (_catalogFilter is null || _filterControl is null)
            return;

        using (SuppressSelection())
        {
            var selectedId = GetSelectedGradientId();
            var state = _filterControl.State;
            var filter = _catalogFilter.Filter;

            filter.Reset();

            filter.Custom = state.CustomOnly;
            filter.Favorites = state.FavoritesOnly;
            filter.Fuzziness = state.Fuzziness.ToValue();

            filter.SimilarityTarget =
                state.SimilarityTarget;

            filter.MinimumSimilarity =
                0.55;

            if (state.Vegetation)
                filter.Vegetation =
                    ScoreRange.AtLeast(0.55);

            if (state.Water)
                filter.Water =
                    ScoreRange.AtLeast(0.40);

            if (state.SnowIce)
                filter.SnowIce =
                    ScoreRange.AtLeast(0.40);

            if (state.SoilClay)
                filter.SoilClay =
                    ScoreRange.AtLeast(0.40);

            if (state.MineralOre)
                filter.MineralOre =
                    ScoreRange.AtLeast(0.40);

            if (state.LavaHeat)
                filter.LavaHeat =
                    ScoreRange.AtLeast(0.40);

            ApplyAppearanceFilters(filter, state);
            ApplyFlowFilter(filter, state);

            _catalogFilter.Refresh();
            _catalogFilter.Sort(state.Sort);

            RestoreSelection(selectedId);
        }
    }
    
    /// <summary>
    /// Does nothing without a filter panel, a selection, or an Analysis on the selected preview.
    /// </summary>
    public void MoreLikeSelected()
    {
        if (_filterControl is null ||
            SelectedItem is not SatMapPreview preview ||
            preview.Analysis is null)
            return;

        _filterControl.MoreLikeThis(preview.Analysis);
    }

    /// <summary>
    /// Sets every appearance range on each call, Any included. Warm and Cool each need 0.6 only
    /// when chosen. Neutral uses a NeutralCoverage of at least 0.5 and leaves Saturation at Any,
    /// Muted caps Saturation at 0.35, and Vivid needs 0.65.
    /// </summary>
    private static void ApplyAppearanceFilters(
        GradientFilter filter,
        SatMapFilterState state)
    {
        filter.Warm = state.Temperature == TemperatureFilter.Warm
            ? ScoreRange.AtLeast(0.6)
            : ScoreRange.Any;

        filter.Cool = state.Temperature == TemperatureFilter.Cool
            ? ScoreRange.AtLeast(0.6)
            : ScoreRange.Any;

        filter.Saturation = state.Saturation switch
        {
            SaturationFilter.Muted => ScoreRange.AtMost(0.35),
            SaturationFilter.Vivid => ScoreRange.AtLeast(0.65),

            _ => ScoreRange.Any
        };

        filter.NeutralCoverage = state.Saturation == SaturationFilter.Neutral
            ? ScoreRange.AtLeast(0.5)
            : ScoreRange.Any;

        filter.Contrast = state.Contrast switch
        {
            FilterLevel.Low => ScoreRange.Low,
            FilterLevel.Medium => ScoreRange.Medium,
            FilterLevel.High => ScoreRange.High,

            _ => ScoreRange.Any
        };
    }

    /// <summary>
    /// Sets at most one of the three direction ranges, at 0.6 or more. Any assigns nothing and
    /// relies on the earlier filter.Reset in ApplyFilters.
    /// </summary>
    private static void ApplyFlowFilter(
        GradientFilter filter,
        SatMapFilterState state)
    {
        switch (state.Flow)
        {
            case GradientFlow.DarkToLight:
                filter.DarkToLight = ScoreRange.AtLeast(0.6);
                break;

            case GradientFlow.LightToDark:
                filter.LightToDark = ScoreRange.AtLeast(0.6);
                break;

            case GradientFlow.Mixed:
                filter.NonMonotonic = ScoreRange.AtLeast(0.6);
                break;
        }
    }

    /// <summary>
    /// Reads the target's Guid property by reflection. Guid.Empty stands for no target, no
    /// property, or a value that is not a Guid.
    /// </summary>
    private Guid GetSelectedGradientId()
    {
        if (Target is null || Property is null)
            return Guid.Empty;

        if (Property.GetValue(Target) is Guid gradientId)
            return gradientId;

        return Guid.Empty;
    }

    /// <summary>
    /// Highlights the preview for gradientId only if it survives the current filter, since Items
    /// reflects the filtered view. Otherwise, and for Guid.Empty, it clears the selection. It runs
    /// suppressed, so none of this reaches Target.
    /// </summary>
    private void RestoreSelection(Guid gradientId)
    {
        using (SuppressSelection())
        {
            if (gradientId == Guid.Empty)
            {
                SelectedItem = null;
                return;
            }

            var match = _previews?
                .FirstOrDefault(x => x.Id == gradientId);

            if (match is null || !Items.Contains(match))
            {
                SelectedItem = null;
                return;
            }

            if (!ReferenceEquals(SelectedItem, match))
                SelectedItem = match;

            ScrollIntoView(match);
        }
    }

    /// <summary>
    /// Writes the id to Target only when it differs from the stored one, then shows it in the list.
    /// </summary>
    private void SelectGradient(Guid gradientId)
    {
        if (Target is not null && Property is not null && GetSelectedGradientId() != gradientId)
            ApplyGradient(gradientId);

        RestoreSelection(gradientId);
    }

    /// <summary>
    /// For a Node, the id is read from node.Metadata.Instance rather than from the node itself. For
    /// other targets it is the current value, so SelectGradient writes nothing and only reselects.
    /// </summary>
    public void SetDefault()
    {
        if (Target is null || Property is null)
            return;

        Guid gradientId;

        if (Target is Node node)
            gradientId = (Guid)Property.GetValue(node.Metadata.Instance)!;
        else
            gradientId = GetSelectedGradientId();

        SelectGradient(gradientId);
    }

    public void RefreshFromTarget()
    {
        RestoreSelection(GetSelectedGradientId());
    }

    /// <summary>
    /// Handles only this list's own user-driven changes; code-driven changes and SelectionChanged
    /// events bubbling up from nested selectors are ignored.
    /// </summary>
    private void SatMapListBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (IsSelectionSuppressed)
            return;

        if (!ReferenceEquals(e.OriginalSource, this))
            return;

        RaiseChanged();
    }

    /// <summary>
    /// Writes the selected gradient only when the list is not suppressed, a target and property
    /// exist, a preview with a non-empty id is selected, and that id differs from the stored one.
    /// Reselecting the current gradient therefore raises no Changed.
    /// </summary>
    public void RaiseChanged()
    {
        if (IsSelectionSuppressed)
            return;

        if (Target is null || Property is null)
            return;

        if (SelectedItem is not SatMapPreview item)
            return;

        if (item.Id == Guid.Empty)
            return;

        if (GetSelectedGradientId() == item.Id)
            return;

        ApplyGradient(item.Id);
    }

    /// <summary>
    /// Writes the gradient to the node and raises Changed. The caller checks that Target and
    /// Property are set and that the gradient differs from the one held.
    /// </summary>
    private void ApplyGradient(Guid gradientId)
    {
        if (Target is Colorize colorize)
        {
            colorize.LibraryItem = -1;
            colorize.Data = null;
        }
        else if (Target is Node node)
        {
            node.SetPropertyValue("Data", null);
        }

        Property.SetValue(Target, gradientId);

        Changed?.Invoke(this);
    }

    /// <summary>
    /// The default width of 78 matches SetDensity's fallback, so the template shows the densest
    /// layout until the stored density is applied.
    /// </summary>
    public static readonly DependencyProperty PreviewItemSizeProperty = DependencyProperty.Register(
        nameof(PreviewItemSize),
        typeof(System.Windows.Size),
        typeof(SatMapListBox),
        new FrameworkPropertyMetadata(new System.Windows.Size(78, 26)));


    /// <summary>
    /// Saves the choice, then maps it to a maximum height: 1 gives 260, 2 gives 360, and 0 or any
    /// other value gives 160.
    /// </summary>
    private void SetSize(int value)
    {
        User.Options.SatMaps.ListSize = value;

        int height = value switch
        {
            1 => 260,
            2 => 360,

            _ => 160
        };

        MaxHeight = height;
    }

    /// <summary>
    /// Saves the choice, then maps it to a swatch width at a fixed height of 26: 0 gives 256, 1
    /// gives 128, and anything else gives 78.
    /// </summary>
    private void SetDensity(int value)
    {
        User.Options.SatMaps.ListDensity = value;

        double width = value switch
        {
            0 => 256,
            1 => 128,
            
            _ => 78
        };

        PreviewItemSize = new System.Windows.Size(width, 26);
    }

    /// <summary>
    /// Decrements the owner's suppression depth once. Clearing _owner makes a second Dispose a
    /// no-op, so one scope can never lower the counter twice.
    /// </summary>
    private sealed class SelectionScope : IDisposable
    {
        private SatMapListBox? _owner;

        public SelectionScope(SatMapListBox owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            if (_owner is null)
                return;

            _owner._selectionSuppressionDepth--;
            _owner = null;
        }
    }
}
