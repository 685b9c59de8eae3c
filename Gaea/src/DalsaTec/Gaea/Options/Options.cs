/*
 * Declares the option groups and the Options object that holds one of each. In SearchOptions,
 * BuildOptions and the two numbers of SatMapOptions, each DefaultValue attribute equals the value
 * the property starts with, so a new instance already holds those defaults. Options raises
 * PropertyChanged only for UiScale, and its static Instance is created once when the type is
 * initialized and then shared.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

// ReSharper disable InconsistentNaming

namespace DalsaTec.Gaea.Options;

internal sealed class SearchOptions
{
    [DefaultValue(true)]
    public bool ShowFamilyName { get; set; } = true;

    [DefaultValue(true)]
    public bool ShowIcons { get; set; } = true;

    [DefaultValue(10)]
    public int MaximumResults { get; set; } = 10;
}

internal sealed class BuildOptions
{
    [DefaultValue(false)]
    public bool PreventHiRes { get; set; }

    [DefaultValue(BuildResolution.x4096)]
    public BuildResolution DefaultResolution { get; set; } = BuildResolution.x4096;

    [DefaultValue(BuildResolution.x1024)]
    public BuildResolution DefaultPreviewResolution { get; set; } = BuildResolution.x1024;

    [DefaultValue(BuildResolution.x2048)]
    public BuildResolution DefaultRenderResolution { get; set; } = BuildResolution.x2048;

    [DefaultValue(ThumbnailStorage.Local)]
    public ThumbnailStorage ThumbnailStorage { get; set; } = ThumbnailStorage.Local;

    [DefaultValue(true)]
    public bool AdaptiveDebounce { get; set; } = true;
}

internal sealed class SatMapOptions
{
    [DefaultValue(2)]
    public int ListSize { get; set; } = 2;

    [DefaultValue(1)]
    public int ListDensity { get; set; } = 1;

    /// <summary>
    /// Starts as an empty list and, unlike the other members of these groups, has no DefaultValue
    /// attribute.
    /// </summary>
    public List<int> Favorites { get; set; } = [];
}

internal class Options : INotifyPropertyChanged
{
    [DefaultValue(6)]
    [Hidden]
    public int OptionsVersion { get; set; } = 6;

    public ApplicationOptions Application { get; set; } = new();
    public InterfaceOptions Interface { get; set; } = new();
    public NavigationOptions Navigation { get; set; } = new();
    public ViewportOptions Viewport { get; set; } = new();
    public GraphOptions Graph { get; set; } = new();
    public NodeOptions Nodes { get; set; } = new();
    public ToolboxOptions Toolbox { get; set; } = new();
    public SearchOptions Search { get; set; } = new();
    public BuildOptions Build { get; set; } = new();
    public SatMapOptions SatMaps { get; set; } = new();

    /// <summary>
    /// Each group is given a fresh object here. So every Options, including the short-lived ones
    /// built by the tabs' ResetDefaults, owns its own groups, and edits to one never reach
    /// Instance.
    /// </summary>
    public Options()
    {
        Application = new ApplicationOptions();
        Interface = new InterfaceOptions();
        Navigation = new NavigationOptions();
        Viewport = new ViewportOptions();
        Graph = new GraphOptions();
        Nodes = new NodeOptions();
        Toolbox = new ToolboxOptions();
        Search = new SearchOptions();
        Build = new BuildOptions();
        SatMaps = new SatMapOptions();
    }

    [Hidden]
    public double UiScale
    {
        get => this.Interface.UiScale;
        // The equality check skips both the write and the event when the scale is unchanged, for
        // example when setting 1.25 over 1.25. Writing Interface.UiScale directly raises no event.
        set
        {
            if (this.Interface.UiScale == value) return;
            this.Interface.UiScale = value;
            this.OnPropertyChanged(nameof(UiScale));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Built once at type initialization. The property itself cannot be reassigned, but its groups
    /// and their values stay mutable.
    /// </summary>
    [Hidden]
    public static Options Instance { get; } = new();
}
