/*
 * Holds the user's options and two MRU lists as static state, and pushes option values into the
 * running app. On first access, the static constructor loads both MRU lists. LoadOptions reads
 * User.options, fills sub-settings the file left null, then calls SetFeatureFlags, the viewport
 * and B updates, SetMaskColor and GetClutMap. SaveOptions stamps the current options version,
 * writes the file atomically and saves both MRU lists. SetInput maps the navigation options onto
 * the viewport and needs O.Viewport to exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using MdXaml;
using Newtonsoft.Json;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;
using DalsaTec.Gaea.Resources.Localization;
using DalsaTec.Gaea.Toolbars;

namespace DalsaTec.Gaea
{
    internal static partial class User
    {
        /// <summary>
        /// Holds defaults until LoadOptions finds a User.options file.
        /// </summary>
        public static Options.Options Options { get; set; } = new();

        /// <summary>The engine's user preferences (locations, network, backups).</summary>
        internal static Preferences Current => PluginRegistry.Preferences;

        internal static bool IsLicensed() => ProjectSession.IsLicensed();

        public static MRUList MRU_TOR { get; set; } = new(Paths.Settings + "\\gaea-tor.mru", 9);
        public static MRUList MRU_SUPER { get; set; } = new(Paths.Settings + "\\gaea-super.mru", 5000);

        /// <summary>
        /// Runs once before the first use of any User member, so both lists are loaded before
        /// ConsumeSuperMRU or SaveOptions touches them.
        /// </summary>
        static User()
        {
            MRU_TOR.Load();
            MRU_SUPER.Load();
        }

        /// <summary>
        /// Creates a combined superstructures mru
        /// </summary>
        public static List<MRUItem> ConsumeSuperMRU()
        {
            if (DalsaTec.Gaea.Features.AddDocsToMRU)
            {
                // Walks Paths.Docs and every subfolder, picking up each .terrain file.
                string[] docs = Directory.GetFiles(Paths.Docs, "*.terrain", SearchOption.AllDirectories);
                MRUList docsMru = new();
                for (int i = 0; i < docs.Length; i++)
                {
                    docsMru.AddItem(docs[i], true);
                }

                List<MRUItem> mrus = new();
                mrus.AddRange(MRU_SUPER.GetMRUItems(true));
                mrus.AddRange(docsMru.GetMRUItems(true));
                // DistinctBy keeps the first item for each FullFilename. MRU_SUPER entries
                // therefore win over document entries with the same file, and they come first.
                return mrus.DistinctBy(x => x.FullFilename).ToList();
            }

            return MRU_SUPER.GetMRUItems(true).ToList();
        }
        
        internal static void AssignCustomLocations(FileDialog dlg)
        {
            try
            {
                // Paths.Projects is always the first place, even when no custom folders are set.
                var places = new List<FileDialogCustomPlace> { new(Paths.Projects) };
                if (!string.IsNullOrEmpty(Current.Locations.Custom))
                {
                    // Custom holds one folder per line. Trimming and dropping empty entries turns
                    // "A", blank line, " B " into the two entries "A" and "B".
                    string[] onePerLine =
                        Current.Locations.Custom.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    foreach (var location in onePerLine)
                    {
                        // Folders that do not exist are skipped without notice.
                        if (Directory.Exists(location))
                        {
                            places.Add(new FileDialogCustomPlace(location));
                        }
                    }
                }

                if (Current.Locations.ShowCustomOnly)
                {
                    dlg.RootDirectory = Paths.Projects;
                }

                // CustomPlaces is assigned last, so an exception before this point leaves the
                // dialog's places unchanged; the error is only logged.
                dlg.CustomPlaces = places.ToArray();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Failed when adding custom dialog locations.");
                Serilog.Log.Error(ex.ToString().HideUsernameInPath());
            }
        }

        public static void LoadOptions()
        {
            // Without the file, the defaults already in Options stay in use.
            if (File.Exists(Path.Combine(Paths.Settings, "User.options")))
            {
                Serilog.Log.Information("Loading options");
                Options = FileUtils.DeserializeJsonOrDefault(Path.Combine(Paths.Settings, "User.options"), new Options.Options()) as Options.Options;
            }
            var viewopts = Options.Viewport;
            // A file without a toolbar layout gets a vertical toolbar placed top right.
            viewopts.Toolbar ??= new ToolbarLayoutSettings { Orientation = Orientation.Vertical, Placement = ToolbarPlacement.TopRight };

            var satOpts = Options.SatMaps;
            satOpts.Favorites ??= new List<int>();

            // Must run before ApplyCompact below, which reads Features.CompactUI set here.
            SetFeatureFlags();

            // The null-conditional assignment skips this step when the viewport or its contour
            // settings are absent.
            O.Viewport?.ContourSettings?.EnableContours = Options.Viewport.ShowContours;
            B.ColorErosion = Options.Viewport.ColorErosion;
            SetMaskColor();
            GetClutMap();
            DalsaTec.Gaea.Themes.ThemeKeys.ApplyCompact(DalsaTec.Gaea.Features.CompactUI);
        }

        /// <summary>
        /// Sets static flag bools with user preferences
        /// </summary>
        internal static void SetFeatureFlags()
        {
            DalsaTec.Gaea.Features.HideGraphTabs = Options.Interface.HideTabs;
            DalsaTec.Gaea.Features.DoubleClickConnect = Options.Graph.DoubleClickConnect;
            DalsaTec.Gaea.Features.ConfineShortcuts = Options.Graph.ConfineShortcuts;
            DalsaTec.Gaea.Features.DisableAnimations = Options.Interface.DisableAnimations;
            DalsaTec.Gaea.Features.UseAdaptiveDebounce = Options.Build.AdaptiveDebounce;
            DalsaTec.Gaea.Features.AcceptValueOnLoseFocus = Options.Interface.AcceptOnLostFocus;
            DalsaTec.Gaea.Features.CompactUI = Options.Interface.CompactUI;
            DalsaTec.Gaea.Features.RecordGraphMovementUndos = Options.Graph.RecordMovementUndos;
            // Only GizmoType 1 turns on the 3D gizmo; every other value turns it off.
            DalsaTec.Gaea.Features.Use3DGizmo = Options.Viewport.GizmoType == 1;
            DalsaTec.Gaea.Features.ExpanderSoloMode = Options.Interface.ExpanderSoloMode;
            DalsaTec.Gaea.Features.ToolboxShowNewness = Options.Toolbox.Newness;
            DalsaTec.Gaea.Features.EditorPreferDropdown = Options.Interface.PreferDropdowns;
            DalsaTec.Gaea.Features.SearchPrioritizeUsage = Options.Toolbox.PrioritizeUsage;
            DalsaTec.Gaea.Features.SearchScoredRanking = Options.Toolbox.RankedSearch;
        }

        public static void SaveOptions()
        {
            Serilog.Log.Information("Saving options file");
            // A fresh Options instance supplies the current version, so the saved file is always
            // stamped with it, whatever version was loaded.
            Options.OptionsVersion = new Options.Options().OptionsVersion;
            FileUtils.SaveJsonAtomic(Path.Combine(Paths.Settings, "User.options"), Options);
            MRU_SUPER.Save();
            MRU_TOR.Save();
        }
        public static void SetInput()
        {
            // Option values 0, 1 and 2 map to Left, Middle and Right; any other value maps to
            // None.
            static PointerButtons GetPointerButton(int i)
            {
                switch (i)
                {
                    case 0:
                        return PointerButtons.Left;
                    case 1:
                        return PointerButtons.Middle;
                    case 2:
                        return PointerButtons.Right;
                    default:
                        return PointerButtons.None;
                }
            }

            O.Viewport.SetInputPreferences(
                GetPointerButton(Options.Navigation.RotateButton),
                GetPointerButton(Options.Navigation.PanButton),
                GetPointerButton(Options.Navigation.ZoomButton),
                Options.Navigation.InvertY,
                Options.Navigation.InvertZoom,
                Options.Navigation.AltRotate,
                Options.Navigation.AltPan,
                Options.Navigation.AltZoom,
                Options.Navigation.RotateSensitivity,
                Options.Navigation.PanSensitivity,
                Options.Navigation.ZoomSensitivity,
                Options.Navigation.MoveSensitivity,
                Options.Navigation.FlipQE ? Key.E : Key.Q,
                Options.Navigation.FlipQE ? Key.Q : Key.E,
                Key.W,
                Key.S,
                Key.A,
                Key.D
            );
        }
        public static void SetMaskColor()
        {
            // The stored int is cast to MaskGradient, so 0–4 pick a gradient. Any other value
            // throws, and nothing here catches it, so it reaches the caller of LoadOptions.
            B.MaskClut = (MaskGradient)Options.Nodes.MaskGradient switch
            {
                MaskGradient.GrayScale => Cluter.GrayScale,
                MaskGradient.BlueGrayDark => Cluter.BlueGrayDark,
                MaskGradient.GreenGray => Cluter.GreenGray,
                MaskGradient.OrangeMasterpiece => Cluter.OrangeMasterpiece,
                MaskGradient.RedGreen => Cluter.RedGreen,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
        public static void GetClutMap()
        {
            try
            {
                // 0 leaves the current B.HeightfieldClut untouched.
                if (Options.Viewport.HeightClut == 0)
                {
                    return;
                }
                // The option is 1-based: HeightClut 3 selects AllCluts[2].
                B.HeightfieldClut = Cluter.AllCluts[Options.Viewport.HeightClut - 1];
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "GetClutMap failed.");
                // An index outside AllCluts resets the option to 1, the first entry, and applies
                // that entry.
                Options.Viewport.HeightClut = 1;
                B.HeightfieldClut = Cluter.AllCluts[0];
            }
        }
    }

    /// <summary>The mask colour gradients, in the order of User.Options.Nodes.MaskGradient.</summary>
    public enum MaskGradient
    {
        GrayScale,
        BlueGrayDark,
        GreenGray,
        OrangeMasterpiece,
        RedGreen
    }
}
