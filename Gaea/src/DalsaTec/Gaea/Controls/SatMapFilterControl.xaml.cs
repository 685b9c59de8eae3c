/*
 * Holds filter and sort choices for a list of items in one owned SatMapFilterState and keeps
 * menus, bindable flags and a tooltip in step with it. Filter menu items carry "Group:Value" tags,
 * and FilterItem_Click parses each click into a state change. StateChanged then recomputes the
 * flags, resets every item's check mark from the state and rebuilds the tooltip. Only after that
 * are FilterChanged and/or SortChanged raised, so listeners read current values. SetState and
 * MoreLikeThis push state in from outside, two toggles set the favorites and custom flags, and a
 * context menu raises PreviewSize and PreviewDensity with indices 0 to 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;
using GradientAnalysis = DalsaTec.Gaea.Engine.Processing.ColorAnalysis.GradientAnalysis;
using GradientSort = DalsaTec.Gaea.Engine.Processing.ColorAnalysis.GradientSort;

namespace DalsaTec.Gaea.Controls;

public partial class SatMapFilterControl : UserControl
{
    /// <summary>
    /// True only while SynchronizeChecks writes IsChecked, so that FilterItem_Click ignores any
    /// event raised by those programmatic changes instead of treating them as user clicks and
    /// writing the state again.
    /// </summary>
    private bool _synchronizing;

    /// <summary>
    /// The int is the density index from the context menu: 0 for Low, 1 for Medium, 2 for High, the
    /// same numbers compared against ListDensity when the menu opens.
    /// </summary>
    public delegate void PreviewDensityHandler(object sender, int i);

    /// <summary>
    /// The int is the preview size index: 0 for Small, 1 for Medium, 2 for Large, matching the
    /// comparison against ListSize when the menu opens.
    /// </summary>
    public delegate void PreviewSizeHandler(object sender, int i);

    /// <summary>
    /// These flags are dependency properties so they can be bound, have private setters and are
    /// written only in UpdateFilterStates; until that first runs, each keeps its registered
    /// default.
    /// </summary>
    public static readonly DependencyProperty IsPresenceFilteredProperty =
        DependencyProperty.Register(nameof(IsPresenceFiltered),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsTemperatureFilteredProperty =
        DependencyProperty.Register(nameof(IsTemperatureFiltered),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsSaturationFilteredProperty =
        DependencyProperty.Register(nameof(IsSaturationFiltered),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsContrastFilteredProperty =
        DependencyProperty.Register(nameof(IsContrastFiltered),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsFlowFilteredProperty =
        DependencyProperty.Register(nameof(IsFlowFiltered),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsSortFilteredProperty =
        DependencyProperty.Register(nameof(IsSortFiltered),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(false));

    /// <summary>
    /// An OR over FavoritesOnly, CustomOnly and the other filter flags; sort order and fuzziness
    /// never make it true.
    /// </summary>
    public static readonly DependencyProperty IsAnyFilterActiveProperty =
        DependencyProperty.Register(nameof(IsAnyFilterActive),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsSimilarityFilteredProperty =
        DependencyProperty.Register(nameof(IsSimilarityFiltered),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Defaults to true, the value UpdateFilterStates gives when Fuzziness is Balanced.
    /// </summary>
    public static readonly DependencyProperty IsFuzzinessDefaultProperty =
        DependencyProperty.Register(nameof(IsFuzzinessDefault),
            typeof(bool),
            typeof(SatMapFilterControl),
            new PropertyMetadata(true));

    /// <summary>
    /// Raised after StateChanged, once per user action that changed a filter; a change to sort
    /// order alone raises only SortChanged.
    /// </summary>
    public event EventHandler? FilterChanged;

    public event EventHandler? SortChanged;

    public event PreviewSizeHandler? PreviewSize;

    protected virtual void RaisePreviewSize(int i)
    {
        this.PreviewSize?.Invoke(this, i);
    }

    public event PreviewDensityHandler? PreviewDensity;

    protected virtual void RaisePreviewDensity(int i)
    {
        this.PreviewDensity?.Invoke(this, i);
    }

    public bool IsFuzzinessDefault
    {
        get => (bool)this.GetValue(IsFuzzinessDefaultProperty);
        private set => this.SetValue(IsFuzzinessDefaultProperty, value);
    }

    public bool IsSimilarityFiltered
    {
        get => (bool)this.GetValue(IsSimilarityFilteredProperty);
        private set => this.SetValue(IsSimilarityFilteredProperty, value);
    }

    public bool IsPresenceFiltered
    {
        get => (bool)this.GetValue(IsPresenceFilteredProperty);
        private set => this.SetValue(IsPresenceFilteredProperty, value);
    }

    public bool IsTemperatureFiltered
    {
        get => (bool)this.GetValue(IsTemperatureFilteredProperty);
        private set => this.SetValue(IsTemperatureFilteredProperty, value);
    }

    public bool IsSaturationFiltered
    {
        get => (bool)this.GetValue(IsSaturationFilteredProperty);
        private set => this.SetValue(IsSaturationFilteredProperty, value);
    }

    public bool IsContrastFiltered
    {
        get => (bool)this.GetValue(IsContrastFilteredProperty);
        private set => this.SetValue(IsContrastFilteredProperty, value);
    }

    public bool IsFlowFiltered
    {
        get => (bool)this.GetValue(IsFlowFilteredProperty);
        private set => this.SetValue(IsFlowFilteredProperty, value);
    }

    public bool IsSortFiltered
    {
        get => (bool)this.GetValue(IsSortFilteredProperty);
        private set => this.SetValue(IsSortFilteredProperty, value);
    }

    public bool IsAnyFilterActive
    {
        get => (bool)this.GetValue(IsAnyFilterActiveProperty);
        private set => this.SetValue(IsAnyFilterActiveProperty, value);
    }

    /// <summary>
    /// Never replaced, only mutated: SetState copies values into this instance, so anyone holding
    /// the reference sees later changes.
    /// </summary>
    public SatMapFilterState State { get; } = new();

    public SatMapFilterControl()
    {
        this.InitializeComponent();
        this.Loaded += this.SatMapFilterControl_Loaded;
    }

    private void SatMapFilterControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes setup run on the first load only; without it, a control that is
        // unloaded and loaded again would add the context menu items a second time.
        this.Loaded -= this.SatMapFilterControl_Loaded;
        this.SetupOptionsMenu();
        this.SynchronizeChecks();
        this.UpdateUI();
    }

    private void SetupOptionsMenu()
    {
        // Each option only raises an event and writes no option itself; its checkable tick is
        // overwritten from User.Options the next time the menu opens.
        var smallMenuItem = CreateContextOption("Small", () => this.RaisePreviewSize(0));
        var mediumMenuItem = CreateContextOption("Medium", () => this.RaisePreviewSize(1));
        var largeMenuItem = CreateContextOption("Large", () => this.RaisePreviewSize(2));
        var densityLowMenuItem = CreateContextOption("Low", () => this.RaisePreviewDensity(0));
        var densityMediumMenuItem = CreateContextOption("Medium", () => this.RaisePreviewDensity(1));
        var densityHighMenuItem = CreateContextOption("High", () => this.RaisePreviewDensity(2));

        this.contextMenu.Items.Add(CreateContextHeader("Library Preview Size"));
        this.contextMenu.Items.Add(smallMenuItem);
        this.contextMenu.Items.Add(mediumMenuItem);
        this.contextMenu.Items.Add(largeMenuItem);
        this.contextMenu.Items.Add(new Separator());
        this.contextMenu.Items.Add(CreateContextHeader("Preview Density"));
        this.contextMenu.Items.Add(densityLowMenuItem);
        this.contextMenu.Items.Add(densityMediumMenuItem);
        this.contextMenu.Items.Add(densityHighMenuItem);

        // Check marks are recomputed from the stored options on each opening, so exactly the items
        // matching ListSize and ListDensity appear ticked, whatever was clicked before.
        this.contextMenu.SubmenuOpened += delegate(object _, RoutedEventArgs _)
        {
            var previewSize = User.Options.SatMaps.ListSize;
            var density = User.Options.SatMaps.ListDensity;

            smallMenuItem.IsChecked = previewSize == 0;
            mediumMenuItem.IsChecked = previewSize == 1;
            largeMenuItem.IsChecked = previewSize == 2;
            densityLowMenuItem.IsChecked = density == 0;
            densityMediumMenuItem.IsChecked = density == 1;
            densityHighMenuItem.IsChecked = density == 2;
        };
    }

    /// <summary>
    /// IsCheckable lets the item show a tick; the click handler simply invokes the supplied action.
    /// </summary>
    private static MenuItem CreateContextOption(string header, Action action)
    {
        var menuItem = new MenuItem
        {
            Header = header,
            IsCheckable = true
        };

        menuItem.Click += delegate(object _, RoutedEventArgs _)
        {
            action();
        };

        return menuItem;
    }

    /// <summary>
    /// A disabled item used as a section label. Its Tag "HEADER" has no colon, so a split on ':'
    /// yields one segment and both FilterItem_Click and GetCheckedState ignore it.
    /// </summary>
    private static MenuItem CreateContextHeader(string header)
    {
        return new MenuItem
        {
            Header = header,
            IsEnabled = false,
            Tag = "HEADER"
        };
    }

    /// <summary>
    /// Recomputes everything derived from State. Every mutation path calls it before raising
    /// FilterChanged or SortChanged, so handlers see updated flags, ticks and tooltip.
    /// </summary>
    private void StateChanged()
    {
        this.UpdateFilterStates();
        this.SynchronizeChecks();
        this.UpdateUI();
    }

    /// <summary>
    /// Copies each field into the owned State rather than keeping the argument, then refreshes the
    /// UI. It raises neither FilterChanged nor SortChanged, and a null argument throws
    /// ArgumentNullException.
    /// </summary>
    public void SetState(SatMapFilterState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        this.State.FavoritesOnly = state.FavoritesOnly;
        this.State.CustomOnly = state.CustomOnly;
        this.State.SimilarityTarget = state.SimilarityTarget;
        this.State.Vegetation = state.Vegetation;
        this.State.Water = state.Water;
        this.State.SnowIce = state.SnowIce;
        this.State.SoilClay = state.SoilClay;
        this.State.MineralOre = state.MineralOre;
        this.State.LavaHeat = state.LavaHeat;
        this.State.Temperature = state.Temperature;
        this.State.Saturation = state.Saturation;
        this.State.Contrast = state.Contrast;
        this.State.Flow = state.Flow;
        this.State.Sort = state.Sort;
        this.State.Fuzziness = state.Fuzziness;

        this.StateChanged();
    }

    private void UpdateFilterStates()
    {
        // A flow direction other than Any counts as a presence filter here, alongside the six
        // material flags.
        this.IsPresenceFiltered = this.State.Vegetation
            || this.State.Water
            || this.State.SnowIce
            || this.State.SoilClay
            || this.State.MineralOre
            || this.State.LavaHeat
            || this.State.Flow != GradientFlow.Any;
        this.IsTemperatureFiltered = this.State.Temperature != TemperatureFilter.Any;
        this.IsSaturationFiltered = this.State.Saturation != SaturationFilter.Any;
        this.IsContrastFiltered = this.State.Contrast != FilterLevel.Any;
        this.IsSortFiltered = this.State.Sort != GradientSort.Original;
        this.IsSimilarityFiltered = this.State.SimilarityTarget is not null;
        this.IsFuzzinessDefault = this.State.Fuzziness == FilterFuzziness.Balanced;
        // Example: with only Sort set to BestMatch and Fuzziness changed, this stays false while
        // IsSortFiltered is true and IsFuzzinessDefault false.
        this.IsAnyFilterActive = this.State.FavoritesOnly
            || this.State.CustomOnly
            || this.IsPresenceFiltered
            || this.IsTemperatureFiltered
            || this.IsSaturationFiltered
            || this.IsContrastFiltered
            || this.IsFlowFiltered
            || this.IsSimilarityFiltered;
    }

    /// <summary>
    /// Tags have the form "Group:Value", such as "Temperature:" followed by an enum name; the group
    /// picks the State field and the value is parsed into it.
    /// </summary>
    private void FilterItem_Click(object sender, RoutedEventArgs e)
    {
        // Events raised while ticks are set programmatically, senders that are not menu items and
        // items without a string tag are all dropped without touching the state.
        if (this._synchronizing ||
            sender is not MenuItem menuItem ||
            menuItem.Tag is not string tag)
        {
            return;
        }

        // The limit of 2 splits only at the first colon, so any later colons stay in the value; a
        // tag with no colon gives one segment and is ignored.
        var segments = tag.Split(':', 2);

        if (segments.Length != 2)
        {
            return;
        }

        var group = segments[0];
        var value = segments[1];

        var filterChanged = false;
        var sortChanged = false;

        switch (group)
        {
            case "Presence":
                this.SetPresence(value, menuItem.IsChecked);
                filterChanged = true;
                break;

            case "Temperature":
                // Checking an item sets that value, and unchecking resets to Any. Checking a
                // second item in the same group replaces the value, and SynchronizeChecks then
                // clears the tick on the first, so each group behaves like a radio set.
                this.State.Temperature = menuItem.IsChecked
                    ? ParseTemperature(value)
                    : TemperatureFilter.Any;

                filterChanged = true;
                break;

            case "Saturation":
                this.State.Saturation = menuItem.IsChecked
                    ? ParseSaturation(value)
                    : SaturationFilter.Any;

                filterChanged = true;
                break;

            case "Contrast":
                this.State.Contrast = menuItem.IsChecked
                    ? ParseFilterLevel(value)
                    : FilterLevel.Any;

                filterChanged = true;
                break;

            case "Flow":
                this.State.Flow = menuItem.IsChecked
                    ? ParseGradientFlow(value)
                    : GradientFlow.Any;

                filterChanged = true;
                break;

            case "Sort":
                // Sort is the only group that raises SortChanged instead of FilterChanged;
                // unchecking returns to Original order.
                this.State.Sort = menuItem.IsChecked
                    ? ParseGradientSort(value)
                    : GradientSort.Original;

                sortChanged = true;
                break;

            case "Fuzziness":
                // IsChecked is ignored, so clicking the selected fuzziness keeps it and the tick
                // is restored during synchronization. Enum.Parse throws ArgumentException for a
                // name it cannot match.
                this.State.Fuzziness = Enum.Parse<FilterFuzziness>(value, true);
                filterChanged = true;
                break;

            // An unknown group returns before StateChanged, so nothing is refreshed and no event
            // fires.
            default:
                return;
        }

        // Runs before either event, so handlers reading the flags or State see the new values.
        this.StateChanged();

        if (filterChanged)
        {
            this.FilterChanged?.Invoke(this, EventArgs.Empty);
        }

        if (sortChanged)
        {
            this.SortChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Starts a similarity search from the given analysis: it clears every other filter, ranks by
    /// best match and keeps the current fuzziness. Both events are always raised, since the filter
    /// and the order both change. A null argument throws.
    /// </summary>
    public void MoreLikeThis(GradientAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        // Read before Reset and written back after it, so the fuzziness choice survives whatever
        // Reset clears.
        var fuzziness = this.State.Fuzziness;

        this.State.Reset();
        this.State.SimilarityTarget = analysis;
        this.State.Sort = GradientSort.BestMatch;
        this.State.Fuzziness = fuzziness;
        this.StateChanged();

        this.FilterChanged?.Invoke(this, EventArgs.Empty);
        this.SortChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // Captured before Reset so that each event fires only if its part of the state was
        // actually active; clearing an already clear state raises nothing.
        var wasFiltered = this.State.IsFiltered;
        var wasSorted = this.State.Sort != GradientSort.Original;

        this.State.Reset();
        this.StateChanged();

        if (wasFiltered)
        {
            this.FilterChanged?.Invoke(this, EventArgs.Empty);
        }

        if (wasSorted)
        {
            this.SortChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// An unrecognised value changes nothing, though FilterItem_Click still raises FilterChanged
    /// for it.
    /// </summary>
    private void SetPresence(string value, bool enabled)
    {
        switch (value)
        {
            case "Vegetation":
                this.State.Vegetation = enabled;
                break;

            case "Water":
                this.State.Water = enabled;
                break;

            case "SnowIce":
                this.State.SnowIce = enabled;
                break;

            case "SoilClay":
                this.State.SoilClay = enabled;
                break;

            case "MineralOre":
                this.State.MineralOre = enabled;
                break;

            case "LavaHeat":
                this.State.LavaHeat = enabled;
                break;
        }
    }

    private void SynchronizeChecks()
    {
        // The finally block clears the flag even if GetCheckedState throws, for example on an
        // unparsable fuzziness name, so later clicks are not ignored for good.
        this._synchronizing = true;

        try
        {
            foreach (var menuItem in this.EnumerateMenuItems())
            {
                if (menuItem.Tag is not string tag)
                {
                    continue;
                }

                // Every tagged item is written, unticked ones included; this is what clears the
                // previous choice when another value in the same group is selected.
                menuItem.IsChecked = this.GetCheckedState(tag);
            }
        }
        finally
        {
            this._synchronizing = false;
        }
    }

    /// <summary>
    /// Returns whether the item for this tag matches the current state. Because the parse helpers
    /// fall back to Any or Original, a tag whose value cannot be parsed appears ticked whenever
    /// that group is unfiltered.
    /// </summary>
    private bool GetCheckedState(string tag)
    {
        var segments = tag.Split(':', 2);

        if (segments.Length != 2)
        {
            return false;
        }

        var group = segments[0];
        var value = segments[1];

        // Fuzziness uses Enum.Parse rather than a fallback helper, so an unknown fuzziness name
        // throws here during synchronization.
        return group switch
        {
            "Presence" => this.GetPresenceState(value),
            "Temperature" => this.State.Temperature == ParseTemperature(value),
            "Saturation" => this.State.Saturation == ParseSaturation(value),
            "Contrast" => this.State.Contrast == ParseFilterLevel(value),
            "Flow" => this.State.Flow == ParseGradientFlow(value),
            "Sort" => this.State.Sort == ParseGradientSort(value),
            "Fuzziness" => this.State.Fuzziness == Enum.Parse<FilterFuzziness>(value, true),
            _ => false
        };
    }

    private bool GetPresenceState(string value)
    {
        return value switch
        {
            "Vegetation" => this.State.Vegetation,
            "Water" => this.State.Water,
            "SnowIce" => this.State.SnowIce,
            "SoilClay" => this.State.SoilClay,
            "MineralOre" => this.State.MineralOre,
            "LavaHeat" => this.State.LavaHeat,
            _ => false
        };
    }

    /// <summary>
    /// Walks only Menu children of FilterMenus, depth first, yielding each item before its
    /// descendants; separators and other non-MenuItem entries are skipped along with anything
    /// beneath them.
    /// </summary>
    private IEnumerable<MenuItem> EnumerateMenuItems()
    {
        foreach (var topLevelMenu in this.FilterMenus.Children.OfType<Menu>())
        {
            foreach (var item in topLevelMenu.Items)
            {
                if (item is not MenuItem menuItem)
                {
                    continue;
                }

                yield return menuItem;

                foreach (var child in EnumerateMenuItems(menuItem))
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// Recursive helper for nested submenus; depth is limited only by how deep the menu tree goes.
    /// </summary>
    private static IEnumerable<MenuItem> EnumerateMenuItems(MenuItem parent)
    {
        foreach (var item in parent.Items)
        {
            if (item is not MenuItem menuItem)
            {
                continue;
            }

            yield return menuItem;

            foreach (var child in EnumerateMenuItems(menuItem))
            {
                yield return child;
            }
        }
    }

    private void UpdateUI()
    {
        // The tooltip is the only visible summary this class writes itself; the other indicators
        // come from the bound flags.
        this.ToolTip = this.BuildFilterSummary();
    }

    /// <summary>
    /// Builds a two-line summary, active filters first and sort order second. Example:
    /// FavoritesOnly and Water set with Original sort gives "Favorites, Water" then "Original
    /// order". Similarity target and fuzziness are not listed.
    /// </summary>
    private string BuildFilterSummary()
    {
        var parts = new List<string>();

        if (this.State.FavoritesOnly) parts.Add("Favorites");
        if (this.State.CustomOnly) parts.Add("Custom");
        if (this.State.Vegetation) parts.Add("Vegetation");
        if (this.State.Water) parts.Add("Water");
        if (this.State.SnowIce) parts.Add("Snow / Ice");
        if (this.State.SoilClay) parts.Add("Soil / Clay");
        if (this.State.MineralOre) parts.Add("Mineral / Ore");
        if (this.State.LavaHeat) parts.Add("Lava / Heat");
        if (this.State.Temperature != TemperatureFilter.Any) parts.Add(this.State.Temperature.ToString());
        if (this.State.Saturation != SaturationFilter.Any) parts.Add(this.State.Saturation.ToString());
        if (this.State.Contrast != FilterLevel.Any) parts.Add($"{this.State.Contrast} contrast");
        if (this.State.Flow != GradientFlow.Any)
        {
            // Known flow values get readable text; any other value falls back to its enum name.
            parts.Add(this.State.Flow switch
            {
                GradientFlow.DarkToLight => "Dark to light",
                GradientFlow.LightToDark => "Light to dark",
                GradientFlow.Mixed => "Mixed flow",
                _ => this.State.Flow.ToString()
            });
        }

        // With no filters the first line reads "No filters"; otherwise the parts are joined with
        // ", " in the order added above.
        var filters = parts.Count == 0 ? "No filters" : string.Join(", ", parts);
        // Example: Sort BestMatch gives "Sort: Best match".
        var sort = this.State.Sort == GradientSort.Original ? "Original order" : "Sort: " + FormatSort(this.State.Sort);

        return filters + "\n" + sort;
    }

    private static string FormatSort(GradientSort sort)
    {
        return sort switch
        {
            GradientSort.BestMatch => "Best match",
            GradientSort.HighestContrast => "Highest contrast",
            GradientSort.MostSaturated => "Most saturated",
            GradientSort.MostNeutral => "Most neutral",
            GradientSort.MostVegetation => "Most vegetation",
            GradientSort.MostWater => "Most water",
            GradientSort.MostComplex => "Most complex",
            _ => sort.ToString()
        };
    }

    /// <summary>
    /// These parsers are case-insensitive and return the group's neutral value (Any, or Original
    /// for sort) when the text does not parse, so a bad tag value clears that filter rather than
    /// throwing.
    /// </summary>
    private static TemperatureFilter ParseTemperature(string value)
    {
        return Enum.TryParse<TemperatureFilter>(value, true, out var result)
            ? result
            : TemperatureFilter.Any;
    }

    private static SaturationFilter ParseSaturation(string value)
    {
        return Enum.TryParse<SaturationFilter>(value, true, out var result)
            ? result
            : SaturationFilter.Any;
    }

    private static FilterLevel ParseFilterLevel(string value)
    {
        return Enum.TryParse<FilterLevel>(value, true, out var result)
            ? result
            : FilterLevel.Any;
    }

    private static GradientFlow ParseGradientFlow(string value)
    {
        return Enum.TryParse<GradientFlow>(value, true, out var result)
            ? result
            : GradientFlow.Any;
    }

    private static GradientSort ParseGradientSort(string value)
    {
        return Enum.TryParse<GradientSort>(value, true, out var result)
            ? result
            : GradientSort.Original;
    }

    /// <summary>
    /// Sets FavoritesOnly from the toggle and raises FilterChanged on every change, without
    /// checking whether the value actually differs.
    /// </summary>
    private void QToggle_OnCheckChanged(object sender)
    {
        if (sender is not QToggle menuItem)
        {
            return;
        }

        // Compared with true, so any other value, null included, clears the flag.
        this.State.FavoritesOnly = menuItem.IsChecked == true;
        this.StateChanged();
        this.FilterChanged?.Invoke(this, EventArgs.Empty);
    }
    
    private void QToggle2_OnCheckChanged(object sender)
    {
        if (sender is not QToggle menuItem)
        {
            return;
        }

        // Same pattern as the favorites toggle, applied to CustomOnly.
        this.State.CustomOnly = menuItem.IsChecked == true;
        this.StateChanged();
        this.FilterChanged?.Invoke(this, EventArgs.Empty);
    }
}
