/*
 * Exports terrain maps to the Unreal bridge. Build commits each input map: the "Primary" port goes
 * out under the node name and every other port as Name_portName. Outside bake mode it also zeroes
 * the sea on height maps and writes a terrain definition file. At export time, ExportMap resamples
 * maps to the size from GetResampleSize and builds filenames whose prefix depends on the port's
 * index and the matching Map1–Map10 type. ExportBucket writes one manifest-headed map per
 * connected input. UpdateUI shows the map-type choices according to how many inputs exist and
 * fills the LOD label from the same sizing rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Gaea node for the Unreal Bridge label map-handling logic.
/// </summary>
[Name("Unreal"), Family("Assets"), Toolbox(NodeCategory.Output), Classification(Classification.ExportNode), ShortCode("ue")]
[Icon("x-unreal"), CanCreatePorts(20)]
public class Unreal : Node
{
    #region Node

    /// <summary>
    /// Default constructor.
    /// </summary>
    public Unreal()
    {
        // PortCount starts at 1, and AddNewPort raises it by 3 on each call, so it counts toward
        // the 20 cap rather than matching Ports.Count.
        PortCount = 1;
        AutomaticSize = true;
        TargetSize = UnrealSizes.x2017;
        DontResizeTextures = true;
        UnrealFriendlyNaming = true;
        // GetMapType reads these defaults by input index: input 0 is Height, inputs 1–3 are Color
        // and inputs 4–9 are Mask.
        Map1 = UEMapType.Height;
        Map2 = UEMapType.Color;
        Map3 = UEMapType.Color;
        Map4 = UEMapType.Color;
        Map5 = UEMapType.Mask;
        Map6 = UEMapType.Mask;
        Map7 = UEMapType.Mask;
        Map8 = UEMapType.Mask;
        Map9 = UEMapType.Mask;
        Map10 = UEMapType.Mask;
        Name = "Unreal";
        CanMask = false;
    }

    /// <summary>
    /// Output ports.
    /// </summary>
    public int PortCount { get; set; }

    /// <summary>
    /// Automatic Resize / Manual Resize.
    /// </summary>
    [Parameter(true)]
    public bool AutomaticSize { get; set; }

    /// <summary>
    /// Unreal sizing
    /// </summary>
    [Parameter(Parameters.Hide, UnrealSizes.x2017)]
    public UnrealSizes TargetSize { get; set; }

    /// <summary>
    /// Only applies to UE Controlled image sizes.
    /// </summary>
    [Parameter(true)]
    public bool DontResizeTextures { get; set; }

    /// <summary>
    /// LOD information.
    /// </summary>
    [Parameter(Parameters.Label), TextFormat(false, true)]
    [JsonIgnore]
    public string LODInfo { get; set; }

    /// <summary>
    /// Will prefix all map types (besides heightfields) with 'T_'.
    /// </summary>
    [Group("Naming"), Parameter(true)]
    public bool UnrealFriendlyNaming { get; set; }

    /// <summary>
    /// Map 1.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Height)]
    public UEMapType Map1 { get; set; }

    /// <summary>
    /// Map 2.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Color)]
    public UEMapType Map2 { get; set; }

    /// <summary>
    /// Map 3.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Color)]
    public UEMapType Map3 { get; set; }

    /// <summary>
    /// Map 4.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Color)]
    public UEMapType Map4 { get; set; }

    /// <summary>
    /// Map 5.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Mask)]
    public UEMapType Map5 { get; set; }

    /// <summary>
    /// Map 6.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Mask)]
    public UEMapType Map6 { get; set; }

    /// <summary>
    /// Map 7.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Mask)]
    public UEMapType Map7 { get; set; }

    /// <summary>
    /// Map 8.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Mask)]
    public UEMapType Map8 { get; set; }

    /// <summary>
    /// Map 9.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Mask)]
    public UEMapType Map9 { get; set; }

    /// <summary>
    /// Map 10.
    /// </summary>
    [Parameter(Parameters.Choice, UEMapType.Mask)]
    public UEMapType Map10 { get; set; }

    [Parameter(Parameters.Custom, "port-connect"), Name("Add Input")]
    public bool AddInput { get; set; }

    /// <summary>
    /// The byte value only carries the Description text shown in the collapsible Information group.
    /// </summary>
    [Group("Information", GroupType.Horizontal, true)]
    [Parameter]
    [Description("This node is meant to work with the Gaea-Unreal Bridge. Once the build is complete, open Unreal Engine and click the Gaea Importer button.\n\nFor more information, see Help in the Node menu.")]
    public byte Information2 { get; set; }

    /// <summary>
    /// Carries the naming help text, placed after a separator.
    /// </summary>
    [Parameter, Separator]
    [Description("Unreal Friendly Naming:\nThis will prefix 'T_' in front of masks and textures and 'H_' in front of the heightfield.\n\nNOTE: The heightfield should always be the primary input. You can drop a connection on the middle of a node to add additional ports.")]
    public byte Information1 { get; set; }

    #endregion

    /// <summary>
    /// Rebuilds the user interface.
    /// </summary>
    internal override void UpdateUI()
    {
        // Visibilities
        VisibilityTable[nameof(TargetSize)] = AutomaticSize == false;
        // Map1 stays visible, and each later MapN appears only with friendly naming on and more
        // than N−1 inputs. For example, 3 inputs show Map2 and Map3 but hide Map4 through Map10.
        VisibilityTable[nameof(Map2)] = UnrealFriendlyNaming ? Ins.Length > 1 : false;
        VisibilityTable[nameof(Map4)] = UnrealFriendlyNaming ? Ins.Length > 3 : false;
        VisibilityTable[nameof(Map3)] = UnrealFriendlyNaming ? Ins.Length > 2 : false;
        VisibilityTable[nameof(Map5)] = UnrealFriendlyNaming ? Ins.Length > 4 : false;
        VisibilityTable[nameof(Map6)] = UnrealFriendlyNaming ? Ins.Length > 5 : false;
        VisibilityTable[nameof(Map7)] = UnrealFriendlyNaming ? Ins.Length > 6 : false;
        VisibilityTable[nameof(Map8)] = UnrealFriendlyNaming ? Ins.Length > 7 : false;
        VisibilityTable[nameof(Map9)] = UnrealFriendlyNaming ? Ins.Length > 8 : false;
        VisibilityTable[nameof(Map10)] = UnrealFriendlyNaming ? Ins.Length > 9 : false;

        // Set the lod information.
        var res = (Resolutions)(context.Output.Type == OutputType.Landscape ? context.Sizing.Resolution : context.Tiles.Resolution);
        // Landscape outputs take their resolution from Sizing, and every other output type takes
        // it from Tiles. Build and GetResampleSize repeat this same choice.
        if (AutomaticSize == false)
        {
            // In manual sizing the label reports TargetSize, the size used for resampling.
            LODInfo = "LOD0 size:" + GetUnrealSize(TargetSize);
        }
        else
        {
            // The Dictionary indexer throws KeyNotFoundException when res has no UELookup entry,
            // and the catch turns that into the fallback label.
            try
            {
                LODInfo = "LOD0 size: " + UELookup[(int)res];
            }
            catch (Exception)
            {
                LODInfo = "LOD0 information could not be populated.";
            }
        }

        // Create export definition.
        SaveDefinition ??= new(Id, Name, FileFormats.PNG16);
    }

    /// <summary>
    /// Run when node builds.
    /// </summary>
    internal override void Build()
    {
        // error-handling
        if (In.IsConnected == false) return;
        var res = (Resolutions)(context.Output.Type == OutputType.Landscape ? context.Sizing.Resolution : context.Tiles.Resolution);
        // Resolutions values are compared by their underlying number, so any entry ordered above
        // x8129 fails the build before anything is committed.
        if (res > Resolutions.x8129) throw ExHelper.NodeFailed("Target Unreal resolution is too high. Max is 8129.");

        // if we are in the editor, create a export definition
        if (context.ApplicationMode != ApplicationMode.Bake)
            SaveDefinition = new(Id, "", FileFormats.PNG16) { Filename = "" };

        // output
        var idx = 0;
        // idx follows the order of Ins, so input i takes the map type from Map(i+1), and any input
        // past the tenth is treated as Height.
        foreach (var port in Ins)
        {
            var mapType = GetMapType(idx);
            // In editor mode a height map has SetSea(0) applied before it is committed, while bake
            // mode commits height maps without that step.
            var output = port.GetInMap().Copy();
            if (context.ApplicationMode != ApplicationMode.Bake && mapType == UEMapType.Height)
                output = output.SetSea(0);
            // For example, a port named "Color 1" on a node named "Unreal" commits as
            // "Unreal_Color 1".
            Commit(port.Name == "Primary" ? $"{Name}" : $"{Name}_{port.Name}", output, output.Info.RenderIntent);
            idx++;
        }

        // Create definition file
        if (context.ApplicationMode != ApplicationMode.Bake)
        {
            // Get info.
            var output = In.GetInMap().Copy();
            // The minimum of the normalized primary map, times the terrain height, gives the level
            // passed to the template. For example, a minimum of 0.25 with Height 1000 gives 250.
            output = output.GetNormalized();
            output.GetMinMax(out var level, out _);

            // Create and write definition.
            var definition = DefinitionHelper.MeshProcessor.MeshSettingsTextTemplate(context.Terrain.Id.ToString("B"), GetResampleSize(), context.Terrain.Width, level * context.Terrain.Height, context.Terrain.Height);
            // Each non-bake build overwrites Terrain.definition in the orchestrator's output
            // folder.
            System.IO.File.WriteAllText(DefinitionFile, definition);
        }
    }

    /// <summary>
    /// Adds a new port. This is a helper Interactive function.
    /// </summary>
    internal override Port AddNewPort()
    {
        // Starting from 1, PortCount goes 4, 7, 10, 13, 16, 19, 22. Seven calls succeed, and after
        // that the node returns null.
        if (PortCount < 20) // max ports
        {
            // The label number is PortCount/3+1 in integer division. PortCount 1 gives "Color
            // 1"/"Mask 1", and 4 gives "Color 2"/"Mask 2".
            var newPort = new Port(this, "Color " + (PortCount / 3 + 1)) { Type = PortType.In };
            var newPort2 = new Port(this, "Mask " + (PortCount / 3 + 1)) { Type = PortType.Out };
            Ports.Add(newPort);
            Ports.Add(newPort2);
            PortCount += 3;
            RaisePortCountChanged();
            // Only the input port is returned to the caller, even though a paired output port was
            // added as well.
            return newPort;
        }
        return null;
    }

    /// <summary>
    /// The definition file.
    /// </summary>
    internal string DefinitionFile => BuildOrchestrator.OutputFolder + "\\Terrain.definition";

    /// <summary>
    /// Run when a bucket exports.
    /// </summary>
    internal override void ExportBucket()
    {
        // Unconnected inputs are skipped, and a connected port whose map comes back null aborts
        // the whole bucket export.
        foreach (var port in Ins)
        {
            // Export portmap
            if (port.IsConnected)
            {
                var map = port.GetInMap()?.Copy();
                if (map == null) throw ExHelper.NodeFailed("An error occurred while trying to cook one of the Unreal Bridge ports.");
                // The header fields are joined by "<~~~>": Id, Name, port name, the literal
                // "node", then Position.Y and Position.X, all wrapped in brackets and ended by a
                // carriage return. Any "Primary" text in the port name becomes "H_" plus the node
                // name.
                string addendum =
                    "[ " +
                    Id +
                    "<~~~>" +
                    Name +
                    "<~~~>" +
                    port.Name.Replace("Primary", "H_" + Name) +
                    "<~~~>node<~~~>" +
                    Position.Y +
                    "<~~~>" +
                    Position.X +
                    " ]\r";
                // The shared ExportBucketManifest text comes first, and this port's header follows
                // on a new line.
                addendum = ExportBucketManifest + "\n" + addendum;
                Map.ExportMap<float>(addendum, map);
            }
        }
    }

    /// <summary>
    /// Returns the correct resampling resolution.
    /// </summary>
    private int GetResampleSize()
    {
        // Automatic sizing looks up the LOD0 size for the current resolution. Manual sizing
        // converts TargetSize, which gives 0 for an unlisted enum value.
        if (AutomaticSize)
        {
            var res = (Resolutions)(context.Output.Type == OutputType.Landscape ? context.Sizing.Resolution : context.Tiles.Resolution);
            // Unlike UpdateUI, nothing here catches the KeyNotFoundException raised for a
            // resolution missing from UELookup.
            return UELookup[(int)res];
        }

        return GetUnrealSize(TargetSize);
    }

    /// <summary>
    /// Returns the export filename.
    /// </summary>
    /// <param name="portName">Name of the port.</param>
    /// <param name="suffix">Suffix added to the basic export filename.</param>
    /// <param name="criteria">Extra filename criteria.</param>
    internal override string GetExportFilename(string portName, string suffix = "", Dictionary<string, object> criteria = null) => suffix;

    /// <summary>
    /// The port's position in Outs supplies the prefix, the map type and the index into Ins.
    /// IndexOf returns −1 for a port not found, which gives the "C_" prefix and the Height type.
    /// </summary>
    internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
    {
        var idx = Outs.ToList().IndexOf(port);
        var prefix = UnrealFriendlyNaming ? GetPrefix(idx) : "";
        // The extension always comes from the PNG16 entry, whatever format the base exporter is
        // given.
        var suffix = IoHelpers.FileFormatExtensions[FileFormats.PNG16];

        if (map != null)
        {
            // The sea is applied into the map here, so the file carries no separate sea component.
            map = map.ApplySea(); // in UE export, do not have a sea component.
            // When DontResizeTextures is on, only Height and Weight maps are resampled; when it is
            // off, every map is resized bicubically, for example to 2017×2017.
            if (DontResizeTextures)
            {
                var maptype = GetMapType(idx);
                if (maptype is UEMapType.Height or UEMapType.Weight)
                    map = Transformer.Resize(map, new Resolution(GetResampleSize()), Transformer.ResizeMethod.Bicubic);
            }
            else map = Transformer.Resize(map, new Resolution(GetResampleSize()), Transformer.ResizeMethod.Bicubic);
            var currentPort = Ins[idx];
            // The connection target's port name becomes part of the filename. A "Primary" target
            // is dropped when RemovePrimaryPortName is set; otherwise the name is added after the
            // preference delimiter.
            var targetName = currentPort.Connection.Target?.Name ?? string.Empty;
            var customName = targetName == "Primary" && context.Output.RemovePrimaryPortName
                ? string.Empty
                : Garden.Preferences.Defaults.FilenameDelimiter + targetName;

            // For example, with friendly naming, Map1 set to Height and the primary port removed,
            // the name is "H_" plus the source node's name, then filename, then the PNG16
            // extension.
            base.ExportMap(map, prefix + currentPort.GetSourceNode().Name + customName + filename + suffix, port);
        }
    }

    /// <summary>
    /// Gets the file prefix for this index.
    /// </summary>
    /// <param name="i">The index.</param>
    private string GetPrefix(int i) =>
        i switch
        {
            0 => GetPrefixFromUEMapType(Map1),
            1 => GetPrefixFromUEMapType(Map2),
            2 => GetPrefixFromUEMapType(Map3),
            3 => GetPrefixFromUEMapType(Map4),
            4 => GetPrefixFromUEMapType(Map5),
            5 => GetPrefixFromUEMapType(Map6),
            6 => GetPrefixFromUEMapType(Map7),
            7 => GetPrefixFromUEMapType(Map8),
            8 => GetPrefixFromUEMapType(Map9),
            9 => GetPrefixFromUEMapType(Map10),
            _ => "C_"
        };

    /// <summary>
    /// Gets the UE map type from this index.
    /// </summary>
    /// <param name="i">The index.</param>
    private UEMapType GetMapType(int i) =>
        i switch
        {
            0 => Map1,
            1 => Map2,
            2 => Map3,
            3 => Map4,
            4 => Map5,
            5 => Map6,
            6 => Map7,
            7 => Map8,
            8 => Map9,
            9 => Map10,
            _ => UEMapType.Height
        };

    /// <summary>
    /// Gets the file prefix for a UE map type.
    /// </summary>
    /// <param name="type">The map type.</param>
    private static string GetPrefixFromUEMapType(UEMapType type) =>
        type switch
        {
            UEMapType.Height => "H_",
            UEMapType.Mask => "T_",
            UEMapType.Color => "TD_",
            UEMapType.Weight => "TD_",
            _ => "TD_",
        };

    /// <summary>
    /// UE definition
    /// </summary>
    internal static Dictionary<int, int> UELookup = new()
    {
        { 36, 8129 },
        { 35, 4033 },
        { 30, 2017 },
        { 18, 1009 },
        { 29, 505 },
        { 49, 253 },
        { 70, 127 }
    };

    /// <summary>
    /// Maps the UnrealSizes choice to its pixel edge length. Any value not listed returns 0, which
    /// GetResampleSize passes straight into the resize call.
    /// </summary>
    internal static int GetUnrealSize(UnrealSizes size) =>
        size switch
        {
            UnrealSizes.x8129 => 8129,
            UnrealSizes.x4033 => 4033,
            UnrealSizes.x2017 => 2017,
            UnrealSizes.x1009 => 1009,
            UnrealSizes.x505 => 505,
            UnrealSizes.x253 => 253,
            UnrealSizes.x127 => 127,
            _ => 0
        };
}
