/*
 * Holds the application's user preferences as one shared Options object reached through the static
 * Instance property, covering viewport navigation, toolbox layout, node graph behaviour and
 * assorted display toggles. Most settings are plain auto-properties whose initializers supply the
 * values a fresh object starts with, while the DefaultValue attributes only attach metadata that
 * tools may read and never assign anything themselves. Of all the properties, only UiScale raises
 * PropertyChanged, so bindings refresh automatically for that setting alone; changes to the others
 * are seen only by code that reads them again. Apart from the singleton, the object shares no
 * state and needs no particular order of calls.
 */
using Ookii.CommandLine;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Modifiers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using DalsaTec.Humble;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Input;
using System.Xml.Serialization;
using DalsaTec.Gaea.Properties;
using System.Windows.Documents;
using SharedMemory;
using Hardware.Info;
using DalsaTec.Humble.Converter;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.UI.Controls.Nodes;
using DalsaTec.Humble.Records;

namespace DalsaTec.Gaea.UI.Options;

class Options : INotifyPropertyChanged
{
    [DefaultValue(5)]
    public int OptionsVersion { get; set; } = 5;
    [DefaultValue(false)]
    public bool CompactUI { get; set; } = false;

    /// <summary>
    /// Instance returns the single object stored in the static readonly field below, whose
    /// initializer runs before the class is first used, so Instance never returns null. The
    /// implicit constructor is not private, so other code can still create separate Options objects
    /// that share nothing with Instance.
    /// </summary>
    public static Options Instance => instance;
    private static readonly Options instance = new Options();

    // Viewport Settings
    private double _uiScale = 1;
    /// <summary>
    /// UiScale is backed by _uiScale, which starts at 1, so that its setter can compare and notify;
    /// the auto-properties around it have no such hook.
    /// </summary>
    public double UiScale
    {
        get => _uiScale;
        set
        {
            // The exact comparison suppresses the event when the same value is assigned again:
            // setting 1.5 on a scale already at 1.5 raises nothing, while changing 1 to 1.5 stores
            // the value and raises PropertyChanged for UiScale.
            if (_uiScale != value)
            {
                _uiScale = value;
                OnPropertyChanged(nameof(UiScale));
            }
        }
    }
    [DefaultValue(-1)]
    public int Monitor { get; set; } = -1;
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Virtual so a derived class can intercept or extend notifications; every notification raised
    /// by this class passes through here.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        // Copying the delegate to a local first means a handler removed on another thread between
        // the null check and the call cannot turn the invocation into a null dereference; with no
        // subscribers nothing is raised.
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
            handler(this, new PropertyChangedEventArgs(propertyName));
    }
    public ViewportConfig ViewportConfig { get; set; }

    [DefaultValue(true)]
    public bool InvertY { get; set; } = true;

    [DefaultValue(false)]
    public bool InvertZoom { get; set; } = false;

    [DefaultValue(false)]
    public bool AltRotate { get; set; } = false;

    [DefaultValue(false)]
    public bool AltPan { get; set; } = false;

    [DefaultValue(false)]
    public bool AltZoom { get; set; } = false;

    /// <summary>
    /// The button is kept as a byte; the initializer converts the WPF MouseButton value Left to its
    /// underlying number so it fits the byte property.
    /// </summary>
    [DefaultValue(0)]
    public byte RotateButton { get; set; } = (byte)MouseButton.Left;

    [DefaultValue(2)]
    public byte PanButton { get; set; } = 2;

    [DefaultValue(1f)]
    public byte ZoomButton { get; set; } = 1;

    [DefaultValue(1f)]
    public float RotateSensitivity { get; set; } = 1f;

    [DefaultValue(1f)]
    public float PanSensitivity { get; set; } = 1f;

    [DefaultValue(1f)]
    public float ZoomSensitivity { get; set; } = 1f;

    [DefaultValue(1f)]
    public float InclineSensitivity { get; set; } = 1f;

    [DefaultValue(1f)]
    public float KeyRotateSensitivity { get; set; } = 1f;

    // Viewport UI
    [DefaultValue(false)]
    public bool PreciseValue { get; set; } = false;

    [DefaultValue(true)]
    public bool ShowTicks { get; set; } = true;

    //Map
    [DefaultValue(false)]
    public bool AlwaysShowMaskPort { get; set; } = false;

    // Advanced Viewport Settings
    public BuildResolution DefaultBuildResolution { get; set; } = BuildResolution._512; //store preferred resolution
    public BuildResolution DefaultPreviewResolution { get; set; } = BuildResolution._256;
    public BuildResolution DefaultRenderResolution { get; set; } = BuildResolution._4096; //store preferred resolution
    /// <summary>
    /// ShowRegionReferenceImage starts true only if a debugger is attached when the object is built
    /// and the application setting ReferenceImageDisabled is true; both are read once at
    /// construction, and later changes to either do not update it.
    /// </summary>
    [DefaultValue(false)]
    public bool ShowRegionReferenceImage { get; set; } = Debugger.IsAttached && Settings.Default.ReferenceImageDisabled;
    public float RegionReferenceImageOpacity { get; set; } = 0;
    
    // Toolbox
    [DefaultValue(ToolboxMode.Expanded)]
    public ToolboxMode ToolboxMode { get; set; } = ToolboxMode.Expanded;

    [DefaultValue(ToolboxMenus.Nested)]
    public ToolboxMenus ToolboxMenus { get; set; } = ToolboxMenus.Nested;

    [DefaultValue(true)]
    public bool ShowIconsInToolbox { get; set; } = true;
    /// <summary>
    /// The collection expression builds a new List holding five node names for each Options object,
    /// so adding or removing favourites changes only that object's list.
    /// </summary>
    public List<string> Favorites { get; set; } = ["Combine", "Abs", "Terrace", "Invert", "BevelCorners"];

    // Node Settings
    [DefaultValue(true)]
    public bool ShowAdvancedTools { get; set; } = true;

    [DefaultValue(true)]
    public bool ExpandDataView { get; set; } = true;

    [DefaultValue(true)]
    public bool ShowNodeAlerts { get; set; } = true;

    [DefaultValue(true)]
    public bool ShowBuildTime { get; set; } = true;

    // Advanced Options
    [DefaultValue(true)]
    public bool MoveLazyCursor { get; set; } = true;
    public Color ViewportBackground { get; set; } = new Color(0);

    [DefaultValue(true)]
    public bool ShowGrid { get; set; } = true;

    [DefaultValue(true)]
    public bool ShowCompass { get; set; } = true;

    [DefaultValue(true)]
    public bool ShowPlace { get; set; } = true;

    // Node Settings

    [DefaultValue(true)]
    public bool RecordGraphMovementUndos { get; set; } = true;
    [DefaultValue(true)]
    public bool ShowFamilyName { get; set; } = true;
    [DefaultValue(true)]
    public bool ShowIconsInSearchResults { get; set; } = true;
    [DefaultValue(10)]
    public int MaximumSearchResults { get; set; } = 10;
    [DefaultValue(25)]
    public int GridSize { get; set; } = 25;
    [DefaultValue(false)]
    public bool ShowGraphGrid { get; set; } = false;
    [DefaultValue(false)]
    public bool SnapToGrid { get; set; } = false;
    [DefaultValue(true)]
    public bool SnapToItems { get; set; } = true;
    [DefaultValue(true)]
    public bool SnapToPorts { get; set; } = true;
    public NodeSize DefaultNodeSize { get; set; } = NodeSize.Small; //Initial Size of new widgets
    /// <summary>
    /// NodeDisplay starts as a new object from its parameterless constructor, so a fresh Options
    /// never holds null here unless code assigns null.
    /// </summary>
    public NodeDisplay NodeDisplay { get; set; } = new();
    public IconState DataViewIcons { get; set; } = IconState.Color;

    [DefaultValue(false)]
    public bool PreventHiRes { get; set; } = false;
    [DefaultValue(5)]
    public int ViewportQuality { get; set; } = 5;

    // Lazy Options
    [DefaultValue(2)]
    public int LazyViewport { get; set; } = 2;
    [DefaultValue(2)]
    public int LazyLighting { get; set; } = 2;
    [DefaultValue(2)]
    public int LazyGraph { get; set; } = 2;
    [DefaultValue(2)]
    public int LazyProperties { get; set; } = 2;
    [DefaultValue(2)]
    public int LazyModifiers { get; set; } = 2;
    [DefaultValue(2)]
    public int LazyTree { get; set; } = 2;
    [DefaultValue(2)]
    public int LazyVariables { get; set; } = 2;
    [DefaultValue(2)]
    public int LazyBuild { get; set; } = 2;
    [DefaultValue(2)]
    public int LazySettings { get; set; } = 2;
    [DefaultValue(false)]
    public bool FlipQE { get; set; } = false;
    [DefaultValue(true)]
    public bool BuildShine { get; set; } = true;
    [DefaultValue(false)]
    public bool ClassicNodeStyle { get; set; } = false;
    [DefaultValue(false)]
    public bool DoubleClickConnect { get; set; } = true;
    [DefaultValue(false)]
    public bool HideTabs { get; set; } = false;
    [DefaultValue(false)]
    public bool HideBookmarkShortcuts { get; set; } = false;
    [DefaultValue(false)]
    public bool DontClearViewport { get; set; } = false;
    [DefaultValue(false)]
    public bool ConfineShortcuts { get; set; } = false;
    [DefaultValue(true)]
    public bool ClearOldFiles { get; set; } = true;
    [DefaultValue(false)]
    public bool StackedSatMaps { get; set; } = false;
    [DefaultValue(false)]
    public bool DisableAnimations { get; set; } = false;
    [DefaultValue(ThumbnailStorage.Central)]
    public ThumbnailStorage ThumbnailStorage { get; set; } = ThumbnailStorage.Central;
    [DefaultValue(false)]
    public bool AdaptiveDebounce { get; set; } = false;

    [DefaultValue(0)]
    public int MaskGradient { get; set; } = 0;
    [DefaultValue(false)]
    public bool NewAutolayout { get; set; } = false;

    [DefaultValue(null)]
    public string ScreenDeviceName { get; set; } = null;
    [DefaultValue(false)]
    public bool ToolboxPinHighUse { get; set; } = false;
    [DefaultValue(false)]
    public bool ToolboxHighlightHighUse { get; set; } = false;
    [DefaultValue(true)]
    public bool ToolboxLeftAlignLabels { get; set; } = true;
    [DefaultValue(true)]
    public bool ToolboxCompact { get; set; } = true;
    [DefaultValue(ToolboxStyle.Menus)]
    public ToolboxStyle ToolboxStyle { get; set; } = ToolboxStyle.Menus;
    [DefaultValue(true)]
    public bool PopulateMRUOnStart { get; set; } = true;
    [DefaultValue(2)]
    public int ToolboxColumns { get; set; } = 2;
    [DefaultValue(true)]
    public bool ToolboxCategorized { get; set; } = true;
    [DefaultValue(false)]
    public bool AcceptOnLostFocus { get; set; } = false;
    [DefaultValue(false)]
    public bool SliderSeed { get; set; } = false;
    [DefaultValue(true)]
    public bool ShowNavigationHint { get; set; } = true;
    /// <summary>
    /// AutosaveInterval carries no DefaultValue attribute, unlike most of its neighbours, and gets
    /// its starting value of 5 from the initializer alone.
    /// </summary>
    public int AutosaveInterval { get; set; } = 5;

    /// <summary>
    /// GizmoType has neither an initializer nor an attribute, so it starts at the int default of
    /// zero.
    /// </summary>
    public int GizmoType { get; set; }
}
