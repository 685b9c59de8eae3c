/*
 * Binds the viewport toolbar's menus and value controls to persisted user options, per-project
 * viewport state and the objects reached through O and B. On Loaded it creates a debounce timer,
 * subscribes to preview-resolution changes, fills the clut preset picker and calls ReloadSettings.
 * ReloadSettings copies stored values into the controls while _isLoading is true, so the change
 * handlers ignore those writes. After that, each handler writes the user's change back to
 * User.Options or ProjectSession.TerrainState and pushes it onward, with sky edits funnelled
 * through a 100 ms debounce into UpdateSky. Overlay choice, opacity and file move between the
 * toolbar properties, TerrainState and B through LoadOverlayFromState, SetOverlayToState and
 * AssignOverlayFile.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Humanizer;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Render;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;

namespace DalsaTec.Gaea.Toolbars
{
    public partial class ViewportToolbar : UserControl
    {
        /// <summary>
        /// Created in Loaded and null until then; Sky_ValueChanged checks for null, so sky edits
        /// made before the first Loaded are dropped.
        /// </summary>
        private DispatcherTimer debounceTimer;
        /// <summary>
        /// Quiet period: the timer fires only after this many milliseconds pass with no further sky
        /// edit.
        /// </summary>
        private const int debounceInterval = 100; // ms
        
        public OverlayImage OverlayChoice { get; set; }
        public OverlayOpacity OverlayOpacity { get; set; } = OverlayOpacity.P25;
        public string OverlayFilename { get; set; }
        /// <summary>
        /// Replaced by AssignOverlayFile, or set to null when no overlay is shown; null or a
        /// missing file stops Session_PreviewResolutionChanged from reloading it.
        /// </summary>
        internal string currentOverlay = "grid_dark";
        /// <summary>
        /// Shared suppression flag: while it is true, every handler that checks it returns at once,
        /// so programmatic writes to controls are not treated as user edits.
        /// </summary>
        private bool _isLoading = true;

        public ViewportToolbar()
        {
            InitializeComponent();
            // ReloadSettings returns while this flag is true, so it has to be cleared before
            // Loaded calls it.
            _isLoading = false; // Set after InitializeComponent
            Loaded += ViewportToolbar_Loaded;
            Unloaded += ViewportToolbar_Unloaded;

            // memory recall dot
            memCam.DotStored += MemCam_DotStored;
            // Only a dot whose stored data is a CameraPosition moves the camera; dots holding null
            // or other data are ignored.
            memCam.DotRecalled += (s, e) =>
            {
                var v = e.Dot.Data;
                if (v is CameraPosition p) O.Viewport.SetCamera(p);
            };
        }

        private void ViewportToolbar_Unloaded(object sender, RoutedEventArgs e)
        {
            // Paired with the subscription in Loaded, so a load/unload cycle does not leave the
            // handler attached and a later Loaded does not add a second one.
            ProjectSession.PreviewResolutionChanged -= Session_PreviewResolutionChanged;
            // Stopping discards a pending debounced sky update.
            debounceTimer?.Stop();
        }

        private void ViewportToolbar_Loaded(object sender, RoutedEventArgs e)
        {
            // initialize timer here if not already done
            debounceTimer ??= new DispatcherTimer(
                TimeSpan.FromMilliseconds(debounceInterval),
                DispatcherPriority.Background,
                DebouncedEvent,
                Dispatcher);

            // This DispatcherTimer constructor starts the timer immediately, so it is stopped here
            // to keep DebouncedEvent from firing before any sky edit; the ??= reuses the same
            // timer on later Loaded events.
            debounceTimer.Stop();

            ProjectSession.PreviewResolutionChanged += Session_PreviewResolutionChanged;

            // The None preview built here takes its colour from TerrainState's GroundBrightness.
            AddClutPreviews();
            ReloadSettings();
        }

        /// <summary>
        /// Copies every persisted toolbar setting into the controls and the live viewport. It
        /// marshals itself onto the UI thread synchronously when called from elsewhere. It does
        /// nothing while _isLoading is set or O.Viewport is null, and in that case the ApplySky at
        /// the end is skipped too.
        /// </summary>
        public void ReloadSettings()
        {
            // make sure we’re on the Dispatcher
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ReloadSettings());
                return;
            }

            // guard if still building
            if (_isLoading || O.Viewport == null)
                return;

            // The value-changed handlers fire as each control below is assigned; with the flag
            // raised they return without writing back or restarting the debounce. The finally
            // block lowers it again even if a step throws.
            _isLoading = true; // block events
            try
            {
                // Discards a pending debounced update; ApplySky at the end pushes the reloaded sky
                // instead.
                debounceTimer?.Stop();
    
                qpContours.IsChecked = User.Options.Viewport.ShowContours;
                if (O.Viewport?.ContourSettings != null)
                {
                    O.Viewport!.ContourSettings.EnableContours = User.Options.Viewport.ShowContours;
                }
                qpColorErosion.IsChecked = User.Options.Viewport.ColorErosion;
                qpUseFullRange.IsChecked = User.Options.Viewport.UseFullRange;
                qpInvert.IsChecked = User.Options.Viewport.InvertRange;
                // The toggle handlers flip these B flags rather than reading the check boxes, so
                // the ticks and the flags must start from the same option values.
                B.ColorErosion = User.Options.Viewport.ColorErosion;
                B.UseFullRange = User.Options.Viewport.UseFullRange;
                B.Invert = User.Options.Viewport.InvertRange;

                SetMenuSelection(mnuMask, User.Options.Nodes.MaskGradient);
                // Called after MaskGradient's tick is set, in the same order as Mask_ValueChanged.
                User.SetMaskColor();

                qpCamFOV.Value = User.Options.Navigation.CameraFOV;
                // The focal-length field is never stored; it is derived from the stored FOV each
                // time.
                qpCamFOVmm.Value = ViewportControl.FovToFocalLength(qpCamFOV.Value);
                qpCamSpeed.Value = User.Options.Navigation.MoveSensitivity;
                O.Viewport?.CameraSetFOV((float)qpCamFOV.Value);
                O.Viewport?.CameraSetSpeed((float)qpCamSpeed.Value);
                
                // Reuses the submenu handler, which ignores its arguments, to sync the camera mode
                // ticks and icon.
                Camera_OnSubmenuOpened(null, null);

                SetRenderIcon();

                try
                {
                    // A missing viewport, scene or terrain yields 0, and an
                    // InvalidOperationException while reading ClipFloor also falls back to 0.
                    qpClip.Value = O.Viewport?.Scene?.Terrain?.ClipFloor ?? 0.0f;
                }
                catch (InvalidOperationException)
                {
                    qpClip.Value = 0.0;
                }

                // Overlay settings come from the project's TerrainState rather than User.Options,
                // so they follow the loaded project.
                LoadOverlayFromState();
                B.ShowOverlay = OverlayChoice != OverlayImage.none;
                if (B.ShowOverlay)
                {
                    // Resolves the overlay path and loads it only if the file exists.
                    AssignOverlayFile();
                }
                else
                {
                    currentOverlay = null;
                }
                
                // OSD
                mnuOSD.IsChecked = User.Options.Interface.ShowOSD;

                if (O.ViewportArea != null)
                {
                    O.ViewportArea.OSD = User.Options.Interface.ShowOSD;
                }
                
                // Decoration
                tglDecoGrid.IsChecked = User.Options.Viewport.ShowGrid;
                tglPlace.IsChecked = User.Options.Viewport.ShowGround;
                tglDecoCompass.IsChecked = User.Options.Viewport.ShowCompass;
                // Grid and ground visibility are sent together in one SetGrid call.
                O.Viewport?.SetGrid(User.Options.Viewport.ShowGrid, User.Options.Viewport.ShowGround);
                if (O.ViewportArea != null)
                {
                    O.ViewportArea.EnableCompass = User.Options.Viewport.ShowCompass;
                    O.ViewportArea.Compass.Visibility = User.Options.Viewport.ShowCompass ? Visibility.Visible : Visibility.Collapsed;
                }

                // Besides aligning the toolbar, this moves the OSD and compass and stores the
                // layout back into User.Options.
                ApplyToolbarLayout(User.Options.Viewport.Toolbar);

                // Names are listed in enum value order, so a stored Quality index selects the
                // matching entry. A member's description is used when GetEnumDescription returns
                // one; otherwise its name is humanized in title case, so a name such as HighDetail
                // shows as "High Detail".
                var qualities = Enum.GetValues<RendererQuality>()
                    .Select(value => GraphControl.GetEnumDescription(value) ?? value.ToString().Humanize(LetterCasing.Title))
                    .ToArray();

                qpQuality.ItemsSource = qualities;
                // Without a TerrainState the sky controls keep whatever values they already hold.
                var s = ProjectSession.TerrainState?.Viewport?.Settings;
                if (s != null)
                {
                    qpAz.Value = s.SunAzimuth;
                    qpAlt.Value = s.SunAltitude;
                    qpSun.Value = s.SunIntensity;
                    qpAmb.Value = s.AmbientIntensity;
                    qpExp.Value = s.Exposure;
                    qpAir.Value = s.AirDensity;
                    qpHaze.Value = s.Haze;
                    qpOz.Value = s.Ozone;
                    qpGrnd.Value = s.GroundBrightness;
                    qpFg.Value = s.FogDensity;
                    qpAtmo.SelectedIndex = s.FogMode;
                    qpQuality.SelectedIndex = s.Quality;
                    // The sun dial mirrors the stored azimuth and altitude.
                    sun.Azimuth  = s.SunAzimuth;
                    sun.Altitude = s.SunAltitude;
                    
                    if (O.Viewport != null)
                    {
                        O.Viewport.FogDensity = s.FogDensity;
                        // FogMode index 0 turns fog off; any higher index enables fog and is also
                        // cast to FogMode as the mode.
                        O.Viewport.EnableFog = s.FogMode > 0;
                        O.Viewport.FogMode = (FogMode) s.FogMode;
                    }
                }
            }
            finally
            {
                _isLoading = false;
            }

            // Runs after _isLoading is cleared and outside the try; ApplySky returns by itself
            // when the viewport is not ready.
            ApplySky();
        }


        private void Execute(object sender, RoutedEventArgs e)
        {
            // The clicked element is passed to O.Shell, which resolves and runs the action.
            O.Shell.ExecuteActionFromElement(sender);
        }

        /// <summary>
        /// Refreshes every sky control from TerrainState.Viewport.Settings, then pushes them with
        /// UpdateSky. It returns only when O.Viewport reports IsReady as false; a null O.Viewport
        /// does not stop it, because the lifted comparison is then false.
        /// </summary>
        internal void SetupSkyEditor()
        {
            if (O.Viewport?.IsReady == false) return;
            
            qpAz.Value   = ProjectSession.TerrainState.Viewport.Settings.SunAzimuth;
            qpAlt.Value  = ProjectSession.TerrainState.Viewport.Settings.SunAltitude;
            qpSun.Value  = ProjectSession.TerrainState.Viewport.Settings.SunIntensity;
            qpAmb.Value  = ProjectSession.TerrainState.Viewport.Settings.AmbientIntensity;
            qpExp.Value  = ProjectSession.TerrainState.Viewport.Settings.Exposure;
            qpAir.Value  = ProjectSession.TerrainState.Viewport.Settings.AirDensity;
            qpHaze.Value = ProjectSession.TerrainState.Viewport.Settings.Haze;
            qpOz.Value   = ProjectSession.TerrainState.Viewport.Settings.Ozone;
            qpGrnd.Value = ProjectSession.TerrainState.Viewport.Settings.GroundBrightness;
            qpFg.Value   = ProjectSession.TerrainState.Viewport.Settings.FogDensity; 
            qpAtmo.SelectedIndex  = ProjectSession.TerrainState.Viewport.Settings.FogMode;

            sun.Azimuth  = ProjectSession.TerrainState.Viewport.Settings.SunAzimuth;
            sun.Altitude = ProjectSession.TerrainState.Viewport.Settings.SunAltitude;
            
            qpQuality.SelectedIndex = ProjectSession.TerrainState.Viewport.Settings.Quality;
            
            // push into the live viewport:
            UpdateSky();
        }

        /// <summary>
        /// The project material is refreshed through ProjectSession.SetMaterial before the light is
        /// set.
        /// </summary>
        internal void UpdateSky()
        {
            ProjectSession.SetMaterial();
            ApplySky();
        }

        /// <summary>
        /// Pushes the sky settings into the live 3D viewport: the sun direction from azimuth and
        /// altitude (Z up, as the engine's lighting computes it) and the sun and ambient light
        /// scaled by their intensities.
        /// </summary>
        private void ApplySky()
        {
            var s = ProjectSession.TerrainState?.Viewport?.Settings;
            if (s == null || O.Viewport?.IsReady != true) return;
            // Degrees to radians: 90 becomes about 1.5708.
            float az = s.SunAzimuth * MathF.PI / 180f, alt = s.SunAltitude * MathF.PI / 180f;
            // The z part is sin(alt), and the horizontal part cos(alt) is split by azimuth.
            // Azimuth 0 at altitude 0 gives (0, -1, 0), azimuth 90 at altitude 0 gives (1, 0, 0),
            // and altitude 90 gives (0, 0, 1) for any azimuth.
            var sun = new Vector3(MathF.Cos(alt) * MathF.Sin(az), -MathF.Cos(alt) * MathF.Cos(az), MathF.Sin(alt));
            // The fixed tints are multiplied by the intensities; a sun intensity of 2 gives (2,
            // 1.86, 1.6), and an ambient intensity of 0.5 gives (0.35, 0.4, 0.45).
            O.Viewport.SetLight(sun, new Vector3(1f, 0.93f, 0.8f) * s.SunIntensity, new Vector3(0.7f, 0.8f, 0.9f) * s.AmbientIntensity);
            O.Viewport.InvalidateVisual();
        }
        
        /// <summary>
        /// Handles every sky parameter control; the sender's Name picks which field of
        /// TerrainState.Viewport.Settings receives the value. Fog density, fog mode and the sun
        /// dial are updated at once, while the rest reaches the viewport only through the debounced
        /// UpdateSky.
        /// </summary>
        private void Sky_ValueChanged(object sender)
        {
            // Ignored while loading and before Loaded has created the timer.
            if (_isLoading || debounceTimer == null) return;
    
            switch (sender)
            {
                case QFloatParam fp:
                    // Matching uses nameof on the control fields. A name that matches no case
                    // writes nothing but still restarts the timer below.
                    switch (fp.Name)
                    {
                        case nameof(qpAz):
                            ProjectSession.TerrainState.Viewport.Settings.SunAzimuth = (float)fp.Value;
                            sun.Azimuth = ProjectSession.TerrainState.Viewport.Settings.SunAzimuth;
                            break;
                        case nameof(qpAlt):
                            ProjectSession.TerrainState.Viewport.Settings.SunAltitude = (float)fp.Value;
                            sun.Altitude = ProjectSession.TerrainState.Viewport.Settings.SunAltitude;
                            break;
                        case nameof(qpExp):
                            ProjectSession.TerrainState.Viewport.Settings.Exposure = (float)fp.Value;
                            break;
                        case nameof(qpGrnd):
                            ProjectSession.TerrainState.Viewport.Settings.GroundBrightness = (float)fp.Value;
                            break;
                        case nameof(qpSun):
                            ProjectSession.TerrainState.Viewport.Settings.SunIntensity = (float)fp.Value;
                            break;
                        case nameof(qpAmb):
                            ProjectSession.TerrainState.Viewport.Settings.AmbientIntensity = (float)fp.Value;
                            break;
                        case nameof(qpAir):
                            ProjectSession.TerrainState.Viewport.Settings.AirDensity = (float)fp.Value;
                            break;
                        case nameof(qpHaze):
                            ProjectSession.TerrainState.Viewport.Settings.Haze = (float)fp.Value;
                            break;
                        case nameof(qpOz):
                            ProjectSession.TerrainState.Viewport.Settings.Ozone = (float)fp.Value;
                            break;
                        case nameof(qpFg):
                            ProjectSession.TerrainState.Viewport.Settings.FogDensity = (float)fp.Value;
                            O.Viewport.FogDensity = ProjectSession.TerrainState.Viewport.Settings.FogDensity;
                            break;
                    }
                    break;

                case QEnumParam ep:
                    switch (ep.Name)
                    {
                        case nameof(qpAtmo):
                            ProjectSession.TerrainState.Viewport.Settings.FogMode = ep.SelectedIndex;
                            O.Viewport.EnableFog = ProjectSession.TerrainState.Viewport.Settings.FogMode > 0;
                            O.Viewport.FogMode = (FogMode) ProjectSession.TerrainState.Viewport.Settings.FogMode;
                            break;
                        case nameof(qpQuality):
                            ProjectSession.TerrainState.Viewport.Settings.Quality = ep.SelectedIndex;
                            break;
                    }
                    break;
            }
    
            // Stop then Start restarts the countdown: edits at 0, 40 and 80 ms lead to a single
            // UpdateSky near 180 ms.
            debounceTimer.Stop();
            debounceTimer.Start();
        }

        private void DebouncedEvent(object sender, EventArgs e)
        {
            // Stopped first, so the timer fires once per burst of edits rather than every 100 ms.
            debounceTimer.Stop();
            UpdateSky();
        }
        
        /// <summary>
        /// Read on every access, so it returns whichever ToolbarLayoutSettings instance
        /// User.Options holds now, including the copy that ApplyToolbarLayout stores.
        /// </summary>
        private static ToolbarLayoutSettings _toolbarLayout => User.Options.Viewport.Toolbar;
        
        private void ToolbarLayout_Click(object sender, RoutedEventArgs e)
        {
            // Menu items carry their choice in a string Tag; a click from anything else is
            // ignored.
            if (sender is not MenuItem mi || mi.Tag is not string tag) return;
    
            // The default arms keep the current value, so a placement tag leaves orientation
            // unchanged and an orientation tag leaves placement unchanged. For "V", placement
            // stays as it was and orientation becomes Vertical; an unknown tag changes neither but
            // still reapplies the layout.
            _toolbarLayout.Placement = tag switch
            {
                "TR" => ToolbarPlacement.TopRight,
                "BR" => ToolbarPlacement.BottomRight,
                "TL" => ToolbarPlacement.TopLeft,
                "BL" => ToolbarPlacement.BottomLeft,
                _    => _toolbarLayout.Placement
            };
            _toolbarLayout.Orientation = tag switch
            {
                "V" => Orientation.Vertical,
                "H" => Orientation.Horizontal,
                _    => _toolbarLayout.Orientation
            };
    
            ApplyToolbarLayout(_toolbarLayout);
        }

        /// <summary>
        /// Applies a layout to the toolbar stack and to this control's own alignment, ticks the
        /// matching menu items and moves the OSD and compass. It then stores a new
        /// ToolbarLayoutSettings copy in User.Options rather than the passed object.
        /// </summary>
        private void ApplyToolbarLayout(ToolbarLayoutSettings layout)
        {
                toolbarStack.Orientation = layout.Orientation;

                (HorizontalAlignment h, VerticalAlignment v) = layout.Placement switch
                {
                    ToolbarPlacement.TopLeft => (HorizontalAlignment.Left, VerticalAlignment.Top),
                    ToolbarPlacement.TopRight => (HorizontalAlignment.Right, VerticalAlignment.Top),
                    ToolbarPlacement.BottomLeft => (HorizontalAlignment.Left, VerticalAlignment.Bottom),
                    ToolbarPlacement.BottomRight => (HorizontalAlignment.Right, VerticalAlignment.Bottom),
                    _ => (HorizontalAlignment.Right, VerticalAlignment.Top)
                };

                // The toolbar aligns itself inside its parent, and an undefined placement falls
                // back to top right.
                HorizontalAlignment = h;
                VerticalAlignment = v;

                mnuV.IsChecked = layout.Orientation == Orientation.Vertical;
                mnuH.IsChecked = layout.Orientation == Orientation.Horizontal;

                mnuTL.IsChecked = layout.Placement == ToolbarPlacement.TopLeft;
                mnuTR.IsChecked = layout.Placement == ToolbarPlacement.TopRight;
                mnuBL.IsChecked = layout.Placement == ToolbarPlacement.BottomLeft;
                mnuBR.IsChecked = layout.Placement == ToolbarPlacement.BottomRight;

                // memCam sits 8 units away along the stacking direction.
                memCam.Margin = layout.Orientation switch
                {
                    Orientation.Horizontal => new(8, 0, 0, 0),   // to the right
                    _                      => new(0, 8, 0, 0)    // below
                };
                
                // The OSD and level HUD receive the same layout object.
                O.ViewportArea.ApplyOSDLayout(layout); // update OSD + level HUD with new position

                // The compass goes to the left only when the toolbar sits top right, and to the
                // right for every other placement.
                O.ViewportArea.Compass.HorizontalAlignment = layout.Placement == ToolbarPlacement.TopRight 
                    ? HorizontalAlignment.Left 
                    : HorizontalAlignment.Right;
                
                // persist
                User.Options.Viewport.Toolbar = new ToolbarLayoutSettings
                {
                    Orientation = layout.Orientation,
                    Placement = layout.Placement
                };
        }

        /// <summary>
        /// Reads the overlay settings, which TerrainState.Viewport stores as ints, and casts them
        /// to the enums. It ticks the menu items whose numeric Tag equals those ints and hands B
        /// the opacity as a fraction.
        /// </summary>
        internal void LoadOverlayFromState()
        {
            OverlayChoice = (OverlayImage)ProjectSession.TerrainState.Viewport.OverlayImage;
            OverlayOpacity = (OverlayOpacity)ProjectSession.TerrainState.Viewport.OverlayOpacity;
            OverlayFilename = ProjectSession.TerrainState.Viewport.CustomOverlayFile;
            SetMenuSelection(mnuOpacity, (int) OverlayOpacity);
            SetMenuSelection(mnuOverlay, (int) OverlayChoice);
            B.OverlayOpacity = GetFloatFromOverlayOpacity(OverlayOpacity);
        }
        internal void SetOverlayToState()
        {
            // Each null-conditional assignment is skipped when TerrainState or its Viewport is
            // null, so nothing is written in that case.
            ProjectSession.TerrainState?.Viewport?.OverlayImage = (int)OverlayChoice;
            ProjectSession.TerrainState?.Viewport?.OverlayOpacity = (int)OverlayOpacity;
            ProjectSession.TerrainState?.Viewport?.CustomOverlayFile = OverlayFilename;
        }

        /// <summary>
        /// Stores the current camera in the dot, labels it and redraws memCam so the new label
        /// shows.
        /// </summary>
        private void MemCam_DotStored(object sender, MemoryDotEventArgs e)
        {
            // Save current camera view into the dot & time-stamp
            var cp = O.Viewport.GetCamera();
            e.Dot.Data = cp;
            // Current local time, formatted with the invariant culture so the label looks the same
            // under any UI culture.
            e.Dot.Label = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            memCam.Refresh();
        }

        /// <summary>
        /// Rebuilds the material and, if an overlay is active and its file still exists, loads that
        /// file into B again.
        /// </summary>
        private void Session_PreviewResolutionChanged(int newResolution)
        {
            ProjectSession.SetMaterial();
            // reload overlay if used
            if (!string.IsNullOrEmpty(currentOverlay) && File.Exists(currentOverlay))
            {
                B.LoadOverlay(currentOverlay);
            }
        }

        /// <summary>
        /// Maps each of the six OverlayOpacity members to a fraction between 0 and 1, for example
        /// P25 to 0.25; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        private static float GetFloatFromOverlayOpacity(OverlayOpacity oo)
        {
            return oo switch
            {
                OverlayOpacity.P0 => 0f,
                OverlayOpacity.P10 => 0.1f,
                OverlayOpacity.P25 => 0.25f,
                OverlayOpacity.P50 => 0.5f,
                OverlayOpacity.P75 => 0.75f,
                OverlayOpacity.P100 => 1f,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Checking sets Grid.Visible directly, while the other three grid and ground handlers pass
        /// both current check states to SetGrid.
        /// </summary>
        private void TglDecoGrid_OnChecked(object sender, RoutedEventArgs e)
        {
            User.Options.Viewport.ShowGrid = true;
            O.Viewport?.Grid?.Visible = true;
        }

        private void TglDecoGrid_OnUnchecked(object sender, RoutedEventArgs e)
        {
            User.Options.Viewport.ShowGrid = false;
            O.Viewport?.SetGrid(tglDecoGrid.IsChecked, tglPlace.IsChecked);
        }

        private void tglPlace_OnChecked(object sender, RoutedEventArgs e)
        {
            User.Options.Viewport.ShowGround = true;
            O.Viewport?.SetGrid(tglDecoGrid.IsChecked, tglPlace.IsChecked);
        }

        private void tglPlace_OnUnchecked(object sender, RoutedEventArgs e)
        {
            User.Options.Viewport.ShowGround = false;
            O.Viewport?.SetGrid(tglDecoGrid.IsChecked, tglPlace.IsChecked);
        }

        private void TglDecoCompass_OnChecked(object sender, RoutedEventArgs e)
        {
            User.Options.Viewport.ShowCompass = true;
            // Both assignments are skipped when ViewportArea is null.
            O.ViewportArea?.Compass.Visibility = Visibility.Visible;
            O.ViewportArea?.EnableCompass = true;
        }

        private void TglDecoCompass_OnUnchecked(object sender, RoutedEventArgs e)
        {
            User.Options.Viewport.ShowCompass = false;
            O.ViewportArea.Compass.Visibility = Visibility.Collapsed;
            O.ViewportArea.EnableCompass = false;
        }

        /// <summary>
        /// Re-ticks the three decoration toggles from User.Options each time the submenu opens, so
        /// the ticks match the stored options.
        /// </summary>
        private void Main_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            tglDecoGrid.IsChecked = User.Options.Viewport.ShowGrid;
            tglPlace.IsChecked = User.Options.Viewport.ShowGround;
            tglDecoCompass.IsChecked = User.Options.Viewport.ShowCompass;
        }

        // Camera - Save / Load
        private void LoadCamera(object sender, RoutedEventArgs e)
        {
            LoadCamera();
        }

        /// <summary>
        /// Opens a load dialog in the project's Cameras folder; its callback deserializes the
        /// chosen file as a CameraPosition and applies it.
        /// </summary>
        private void LoadCamera()
        {
            FileDialogs.Load(FileDialogOptions.Camera with
            {
                Title = "Load Camera settings...",
                InitialDirectory = ProjectSession.Cameras
            }, fileName =>
            {
                var cp = FileHelpers.LoadFromFile<CameraPosition>(fileName);

                LoadCamera(cp);
            });
        }

        internal void LoadCamera(CameraPosition cp)
        {
            O.Viewport.SetCamera(cp);
        }

        /// <summary>
        /// Captures the camera at click time, before the dialog opens, so the saved position is the
        /// one shown when Save was chosen.
        /// </summary>
        internal void SaveCamera(object sender, RoutedEventArgs e)
        {
            var cp = O.Viewport.GetCamera();
            SaveCamera(cp);
        }

        internal void SaveCamera(CameraPosition cp)
        {
            FileDialogs.Save(FileDialogOptions.Camera with
            {
                Title = "Save Camera settings as...",
                InitialDirectory = ProjectSession.Cameras
            }, fileName =>
            {
                FileHelpers.SaveToFile(fileName, cp);
            });
        }

        // Decoration

        private void mnuOSD_Click(object sender, RoutedEventArgs e)
        {
            // Toggles from the area's current OSD state, then mirrors the result into the tick and
            // the user option.
            O.ViewportArea.OSD = !O.ViewportArea.OSD;
            mnuOSD.IsChecked = O.ViewportArea.OSD;
            User.Options.Interface.ShowOSD = O.ViewportArea.OSD;
            // update
            O.ViewportArea.G_AfterNodeChanged(O.SelectedNode);
        }

        // Mask Gradient
        private void Mask_ValueChanged(object sender, RoutedEventArgs e)
        {
            // A click whose Tag is missing or not an integer is ignored; a Tag of "2" selects mask
            // gradient 2.
            if (_isLoading || 
                sender is not MenuItem { Tag: string tag } 
                || !int.TryParse(tag, out var choice)) return;
            User.Options.Nodes.MaskGradient = choice;
            SetMenuSelection(mnuMask, choice);
            User.SetMaskColor();
            // Task.Run puts Rerender on a thread-pool thread, so the click handler returns before
            // the render finishes.
            Task.Run(B.Rerender);
        }

        // Overlay Opacity
        private void Opacity_OnValueChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading || sender is not MenuItem { Tag: string tag } 
                || !int.TryParse(tag, out var choice)) return;
            // The Tag's integer is cast straight to OverlayOpacity; B's fraction and the menu tick
            // follow it, and the choice is saved into TerrainState.
            OverlayOpacity = (OverlayOpacity)choice;
            B.OverlayOpacity = GetFloatFromOverlayOpacity(OverlayOpacity);
            SetMenuSelection(mnuOpacity, choice);
            SetOverlayToState();
            Task.Run(B.Rerender);
        }

        // Overlay Image
        private void Overlay_ValueChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading || 
                sender is not MenuItem { Tag: string tag } 
                || !int.TryParse(tag, out var choice)) return;
            var choiceEnum = (OverlayImage)choice;
            // Custom asks for an image first and applies only inside the dialog callback, with the
            // chosen path. Every other choice reuses the previously stored custom filename.
            if (choiceEnum == OverlayImage.Custom)
            {
                FileDialogs.Load(new FileDialogOptions
                {
                    Filter = FileDialogs.Filters.BasicImages,
                    Title = "Load Overlay",
                    InitialDirectory = $"{Paths.Resources}\\Overlays\\"
                }, file =>
                {
                    ApplyOverlay(choiceEnum, file);
                });
            }
            else
            {
                ApplyOverlay(choiceEnum, OverlayFilename);
            }
        }

        /// <summary>
        /// Applies an overlay change: it updates the toolbar properties, B, both menus and
        /// TerrainState, then rerenders in the background.
        /// </summary>
        private void ApplyOverlay(OverlayImage choice, string filename)
        {
            OverlayChoice = choice;
            OverlayFilename = filename;
            

            B.ShowOverlay = choice != OverlayImage.none;
            if (B.ShowOverlay)
            {
                AssignOverlayFile();
                // An overlay at 0 opacity would not show, so P0 is raised to P50; switching from
                // none to an image with P0 stored gives B 0.5.
                if (OverlayOpacity == OverlayOpacity.P0)
                    OverlayOpacity = OverlayOpacity.P50;
            }
            else
            {
                currentOverlay = null;
            }

            // Computed after the P0 adjustment, so B receives the raised value.
            B.OverlayOpacity = GetFloatFromOverlayOpacity(OverlayOpacity);

            SetMenuSelection(mnuOverlay, (int) OverlayChoice);
            SetMenuSelection(mnuOpacity, (int) OverlayOpacity);

            SetOverlayToState();

            Task.Run(B.Rerender);
        }

        /// <summary>
        /// Ticks each MenuItem child whose Tag parses to index and unticks every other MenuItem
        /// child. With index 3, only the item tagged "3" is checked, items with non-numeric tags
        /// are unticked, and children that are not MenuItems are left alone.
        /// </summary>
        private static void SetMenuSelection(MenuItem menu, int index)
        {
            foreach (var child in menu.Items)
            {
                if (child is not MenuItem { Tag: string tag } menuItem) continue;
                menuItem.IsChecked = int.TryParse(tag, out var i) && i == index;
            }
        }

        /// <summary>
        /// Ignored while loading or without a viewport or scene; otherwise the value is written
        /// straight to the terrain's ClipFloor.
        /// </summary>
        private void Clip_ValueChanged(object sender)
        {
            if (_isLoading || O.Viewport == null) return;
            if (O.Viewport.Scene is null) return;
            O.Viewport.Scene.Terrain.ClipFloor = (float)qpClip.Value;
        }

        /// <summary>
        /// Resolves currentOverlay and loads it into B only when the file exists; currentOverlay is
        /// set even when it does not. Custom uses OverlayFilename as it is. Any other choice takes
        /// the OverlayImage member whose value is one above the choice and uses its name as the
        /// file name in the Overlays resource folder, so a choice with value 2 loads the png named
        /// after member 3.
        /// </summary>
        internal void AssignOverlayFile()
        {
            if (OverlayChoice == OverlayImage.Custom)
            {
                currentOverlay = OverlayFilename;
            }
            else
            {
                var value = (int) OverlayChoice + 1;
                var path = $"{Paths.Resources}\\Overlays\\";
                currentOverlay = $"{path}{(OverlayImage)value}.png";
            }

            if (File.Exists(currentOverlay))
            {
                B.LoadOverlay(currentOverlay);
            }
        }

        private void QpReset_OnCommandExecuted(object sender, EventArgs e)
        {
            // Replaces all sky settings with a fresh default instance; SetupSkyEditor then
            // refreshes the controls and pushes them.
            ProjectSession.TerrainState.Viewport.Settings = new ViewportRenderSettings();
            SetupSkyEditor();
        }

        private void SunDial_PositionChanged(object sender, SunPositionChangedEventArgs e)
        {
            if (_isLoading) return;
            // The chained assignment writes the dial position into both the settings and the
            // sliders. Unlike Sky_ValueChanged, this pushes at once through UpdateSky, with no
            // debounce.
            qpAz.Value  = ProjectSession.TerrainState.Viewport.Settings.SunAzimuth  = (float)e.Azimuth;
            qpAlt.Value = ProjectSession.TerrainState.Viewport.Settings.SunAltitude = (float)e.Altitude;
            UpdateSky();
        }

        /// <summary>
        /// FOV and focal length are two views of one value. Editing either recomputes the other
        /// with the ViewportControl conversions, applies the FOV to the camera and saves only the
        /// FOV to User.Options.
        /// </summary>
        private void QpCamFOV_OnValueChanged(object sender)
        {
            if (_isLoading) return;
            qpCamFOVmm.Value = ViewportControl.FovToFocalLength(qpCamFOV.Value);
            O.Viewport.CameraSetFOV((float)qpCamFOV.Value);
            User.Options.Navigation.CameraFOV = (float)qpCamFOV.Value;
            
        }

        private void QpCamFOVmm_OnValueChanged(object sender)
        {
            if (_isLoading) return;
            qpCamFOV.Value = ViewportControl.FocalLengthToFov(qpCamFOVmm.Value);
            O.Viewport.CameraSetFOV((float)qpCamFOV.Value);
            User.Options.Navigation.CameraFOV = (float)qpCamFOV.Value;
            
        }

        private void QpCamSpeed_OnValueChanged(object sender)
        {
            if (_isLoading) return;
            O.Viewport.CameraSetSpeed((float)qpCamSpeed.Value);
            User.Options.Navigation.MoveSensitivity = (float)qpCamSpeed.Value;
        }

        private void QpResetCam_OnCommandExecuted(object sender, EventArgs e)
        {
            // Resets the FOV to 40, syncs the focal length, applies and saves it, then runs the
            // reset-position action; this handler does not check _isLoading.
            qpCamFOV.Value = 40.0f;
            qpCamFOVmm.Value = ViewportControl.FovToFocalLength(qpCamFOV.Value);
            O.Viewport.CameraSetFOV((float)qpCamFOV.Value);
            User.Options.Navigation.CameraFOV = (float)qpCamFOV.Value;
            QActions.Execute("viewport.reset-position");
        }

        private void QpInvert_OnValueChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Flips B's flag instead of reading the check box. The chained assignment then saves
            // the result to User.Options and re-ticks the box, and Rerender runs synchronously
            // here.
            B.Invert = !B.Invert;
            qpInvert.IsChecked = User.Options.Viewport.InvertRange = B.Invert;
            B.Rerender();
        }

        private void QpColorErosion_OnValueChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Uses the same flip-and-mirror pattern for colour erosion.
            B.ColorErosion = !B.ColorErosion;
            qpColorErosion.IsChecked = User.Options.Viewport.ColorErosion = B.ColorErosion;
            B.Rerender();
        }

        private void qpUseFullRange_OnValueChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Uses the same flip-and-mirror pattern for the full-range flag.
            B.UseFullRange = !B.UseFullRange;
            qpUseFullRange.IsChecked = User.Options.Viewport.UseFullRange = B.UseFullRange;
            B.Rerender();
        }

        private void QpContours_OnValueChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Uses the same toggle pattern on O.Viewport's ContourSettings, with no rerender call.
            O.Viewport.ContourSettings.EnableContours = !O.Viewport.ContourSettings.EnableContours;
            qpContours.IsChecked = User.Options.Viewport.ShowContours = O.Viewport.ContourSettings.EnableContours;
        }

        /// <summary>
        /// Builds the preset picker items. Item 0 is "None" and item i+1 previews clut i, so each
        /// item's position equals the HeightClut value that selects it.
        /// </summary>
        internal void AddClutPreviews()
        {
            // Display names are paired by index with the order of Cluter.AllCluts.
            var names = new List<string>(22) 
                { "Atlas", "Sirocco", "Cinder", "Moraine", "Argent", "Borealis", "Elysian", "Azurite", 
                    "Chalcedony", "Byzantium", "Verdigris", "Porphyry", "Malachite", 
                    "Fluorite", "Iberia", "Viridia", "Aegean", "Atacama", "Patina", "Vesper", "Arcadia", "Moonstone"
                };

            // The single gradient is mapped through each clut to produce that clut's preview
            // strip.
            var gradient = Gradients.LinearGradient(128, 90);

            var preview = Cluter.AllCluts
                .Select(clut => Cluter.MapCluts(gradient, clut))
                .ToList();

            var ground = ProjectSession.TerrainState.Viewport.Settings.GroundBrightness;
            var presets = new List<BitmapDropDownItem>
            {
                new()
                {
                    // The None entry previews a flat three-channel map with GroundBrightness in
                    // every channel.
                    Name = "None",
                    IsChecked = User.Options.Viewport.HeightClut == 0,
                    Bitmap = new Map(new Resolution(128), 3, [ground, ground, ground]).ToWriteableBitmap()
                }
            };

            var i = 0;
            foreach (var map in preview)
            {
                // Labels count from 1 with two digits, so the first clut reads "01 Atlas"; an item
                // is ticked when its 1-based position matches the stored HeightClut.
                presets.Add(new()
                {
                    Name = $"{(i + 1):00} {names[i]}",
                    Bitmap = map.ToWriteableBitmap(),
                    IsChecked = User.Options.Viewport.HeightClut == i + 1
                });
                i++;
                
            }
            PresetPicker.ItemsSource = null; // when changing clut between 0 and others otherwise the apply logic doesn't reset in PresetPicker_OnClick
            PresetPicker.ItemsSource = presets;
        }
        
        private void CamOrbit_OnClick(object sender, RoutedEventArgs e)
        {
            O.Viewport?.SetCameraMode(ViewportCameraMode.Orbit);
        }

        private void CamFPS_OnClick(object sender, RoutedEventArgs e)
        {
            O.Viewport?.SetCameraMode(ViewportCameraMode.FirstPerson);
        }

        /// <summary>
        /// The four render-mode items are ignored while loading or before ViewportArea exists.
        /// </summary>
        private void MnuRaw_OnClick(object sender, RoutedEventArgs e)
        {
            if (_isLoading || O.ViewportArea == null)
                return;
            O.ViewportArea.SetRenderRaw();
        }
        private void MnuClay_OnClick(object sender, RoutedEventArgs e)
        {
            if (_isLoading || O.ViewportArea == null)
                return;
            O.ViewportArea.SetRenderClay();
        }
        private void MnuRealistic_OnClick(object sender, RoutedEventArgs e)
        {
            if (_isLoading || O.ViewportArea == null)
                return;
            O.ViewportArea.SetRenderRealistic();
        }
        private void MnuMesh_OnClick(object sender, RoutedEventArgs e)
        {
            if (_isLoading || O.ViewportArea == null)
                return;
            O.ViewportArea.SetRenderMesh();
        }

        private void Render_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            SetRenderIcon();
            tglFlat.IsChecked = O.Shell.isFlat;
        }

        /// <summary>
        /// Clears all four renderer ticks, then ticks the item and sets the icon matching
        /// B.Current's type. If B.Current matches none of the three types tested, every item stays
        /// unticked and the icon keeps its previous value.
        /// </summary>
        private void SetRenderIcon()
        {
            mnuRaw.IsChecked = false;
            mnuClay.IsChecked = false;
            mnuRealistic.IsChecked = false;
            mnuMesh.IsChecked = false;
            
            if (B.Current is RawRenderer)
            {
                rendererIcon.Icon = "renderer-raw";
                mnuRaw.IsChecked = true;
            }

            if (B.Current is ClayRenderer)
            {
                rendererIcon.Icon = "renderer-clay";
                mnuClay.IsChecked = true;
            }

            if (B.Current is RealisticRenderer)
            {
                rendererIcon.Icon = "renderer-realistic";
                mnuRealistic.IsChecked = true;
            }
            
        }
        
        private void Camera_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            // A null O.Viewport compares as not Orbit, so the first-person tick and icon are
            // shown.
            var mode = O.Viewport?.CameraMode == ViewportCameraMode.Orbit;
            if (mode)
            {
                camOrbit.IsChecked = true;
                camFPS.IsChecked = false;
                cameraIcon.Icon = "viewport-camera-orbit";
            }
            else
            {
                camFPS.IsChecked = true;
                camOrbit.IsChecked = false;
                cameraIcon.Icon = "viewport-camera-fps";
            }
        }

        /// <summary>
        /// The clicked container's index in the picker is the clut choice, because AddClutPreviews
        /// put None at index 0; clicking the third item stores HeightClut 2, the clut labelled
        /// "02".
        /// </summary>
        private void PresetPicker_OnClick(object sender, RoutedEventArgs e)
        {
            // find our item
            if (sender is not MenuItem item) return;
            var choice = PresetPicker.ItemContainerGenerator.IndexFromContainer(item);
            if (choice < 0) return;

            // set all others to unchecked, this one to checked
            for (var i = 0; i < PresetPicker.Items.Count; i++)
            {
                if (PresetPicker.Items[i] is not BitmapDropDownItem it) continue;
                it.IsChecked = i == choice;
            }

            // apply to model / UI
            User.Options.Viewport.HeightClut = choice;
            // GetClutMap runs only after HeightClut has been updated.
            User.GetClutMap();
            // With no TerrainState, the viewport is cleared instead of rerendered.
            if (ProjectSession.TerrainState is null)
            {
                B.ClearViewport();
                return;
            }
            B.Rerender();
        }
    }
}
