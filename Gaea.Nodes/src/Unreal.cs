/*
 * Collects the map on every input port during a build, then on export resizes maps to a size drawn
 * from the project resolution or a chosen target, prefixes each file name by its port's map type,
 * and writes PNG images. Input and preview ports are always created in pairs, so a preview's index
 * in Outs also picks its input in Ins and its Map1–Map10 setting. Outside the GUI, Build also
 * writes a definition file under the build path holding the resample size and terrain dimensions;
 * in the GUI, UpdateUI creates the save definition when none exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;

using System.ComponentModel;

namespace DalsaTec.Gaea.Nodes
{
  [Name("Unreal")]
  [Family("Assets")]
  [Toolbox(NodeCategory.Pipeline)]
  [Classification(Classification.Outputs)]
  [ShortCode("ue")]
  [Icon("x-unreal")]
  [CanCreatePorts(20)]
  public class Unreal : Node
  {
    #region Fields

    /// <summary>
    /// Grows by 3 per added port pair from a start of 1; AddNewPort derives port numbers from it
    /// and stops at 59.
    /// </summary>
    private int portCount;
    private bool sizeAuto;
    private UnrealSizes size;

    private bool dontResize;
    private string lodInfo;
    private bool unrealFriendlyNaming;

    /// <summary>
    /// Backing fields for Map1–Map10, selected by port index in GetMapType and GetPrefix.
    /// </summary>
    private UEMapType Ueport0;
    private UEMapType Ueport1;
    private UEMapType Ueport2;
    private UEMapType Ueport3;
    private UEMapType Ueport4;
    private UEMapType Ueport5;
    private UEMapType Ueport6;
    private UEMapType Ueport7;
    private UEMapType Ueport8;
    private UEMapType Ueport9;

    private bool AddInput1;

    private byte information2;
    private byte information1;

    #endregion

    #region Constructers

    /// <summary>
    /// Only Ueport1–Ueport9 get explicit defaults: the next three ports default to color, the rest
    /// to mask.
    /// </summary>
    public Unreal()
    {
      portCount = 1;
      sizeAuto = true;
      size = UnrealSizes.x2017;
      dontResize = true;
      unrealFriendlyNaming = true;

      Ueport1 = UEMapType.Color;
      Ueport2 = UEMapType.Color;
      Ueport3 = UEMapType.Color;
      Ueport4 = UEMapType.Mask;
      Ueport5 = UEMapType.Mask;
      Ueport6 = UEMapType.Mask;
      Ueport7 = UEMapType.Mask;
      Ueport8 = UEMapType.Mask;
      Ueport9 = UEMapType.Mask;
      Name = "Unreal";
      CanMask = false;
    }

    #endregion

    #region Properties

    public int PortCount
    {
      get => portCount;
      set => portCount = value;
    }

    [Parameter(true, 0, 1)]
    public bool AutomaticSize
    {
      get => sizeAuto;
      set => sizeAuto = value;
    }

    [Parameter(Parameters.List, UnrealSizes.x2017, 0f, 1f)]
    public UnrealSizes TargetSize
    {
      get => size;
      set => size = value;
    }

    [Parameter(true, 0, 1)]
    public bool DontResizeTextures
    {
      get => dontResize;
      set => dontResize = value;
    }

    [Parameter(Parameters.TextMedium)]
    [TextFormat(false, true, "")]
    [JsonIgnore]
    public string LODInfo
    {
      get => lodInfo;
      set => lodInfo = value;
    }

    [Group("Naming", GroupType.Normal, false)]
    [Parameter(true, 0f, 1f)]
    public bool UnrealFriendlyNaming
    {
      get => unrealFriendlyNaming;
      set => unrealFriendlyNaming = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Height, 0f, 1f)]
    public UEMapType Map1
    {
      get => Ueport0;
      set => Ueport0 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Color, 0f, 1f)]
    public UEMapType Map2
    {
      get => Ueport1;
      set => Ueport1 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Color, 0f, 1f)]
    public UEMapType Map3
    {
      get => Ueport2;
      set => Ueport2 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Color, 0f, 1f)]
    public UEMapType Map4
    {
      get => Ueport3;
      set => Ueport3 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Mask, 0f, 1f)]
    public UEMapType Map5
    {
      get => Ueport4;
      set => Ueport4 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Mask, 0f, 1f)]
    public UEMapType Map6
    {
      get => Ueport5;
      set => Ueport5 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Mask, 0f, 1f)]
    public UEMapType Map7
    {
      get => Ueport6;
      set => Ueport6 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Mask, 0f, 1f)]
    public UEMapType Map8
    {
      get => Ueport7;
      set => Ueport7 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Mask, 0f, 1f)]
    public UEMapType Map9
    {
      get => Ueport8;
      set => Ueport8 = value;
    }

    [Parameter(Parameters.Dropdown, UEMapType.Mask, 0f, 1f)]
    public UEMapType Map10
    {
      get => Ueport9;
      set => Ueport9 = value;
    }

    [Parameter(Parameters.Link, "port-connect")]
    [Name("Add Input")]
    public bool AddInput
    {
      get => AddInput1;
      set => AddInput1 = value;
    }

    /// <summary>
    /// The two Information bytes exist only to carry their descriptions into the parameter panel.
    /// </summary>
    [Group("Information", GroupType.Collapsible, true)]
    [Parameter]
    [Description("This node is meant to work with the Gaea-Unreal Bridge. Once the build is complete, open " +
                 "Unreal Engine and click the Gaea Importer button.\n\n" +
                 "For more information, see Help in the Node menu.")]
    public byte Information2
    {
      get => information2;
      set => information2 = value;
    }

    [Parameter(), Separator]
    [Description("Unreal Friendly Naming:\n" +
                 "This will prefix 'T_' in front of masks and textures and 'H_' in front of the heightfield.\n\n" +
                 "NOTE: The heightfield should always be the primary input. You can drop a connection on the middle " +
                 "of a node to add additional ports.")]
    public byte Information1
    {
      get => information1;
      set => information1 = value;
    }

    #endregion

    #region Methods

    internal override void UpdateUI()
    {
      // The manual target size is shown only while automatic sizing is off.
      VisibilityTable["TargetSize"] = (sizeAuto ? 1 : 0) == 0;

      // Each map-type dropdown appears only with friendly naming on and once the input count
      // passes its threshold.
      VisibilityTable["Map1"] = unrealFriendlyNaming && Ins.Length > 1;
      VisibilityTable["Map2"] = unrealFriendlyNaming && Ins.Length > 1;
      VisibilityTable["Map3"] = unrealFriendlyNaming && Ins.Length > 2;
      VisibilityTable["Map4"] = unrealFriendlyNaming && Ins.Length > 5;
      VisibilityTable["Map5"] = unrealFriendlyNaming && Ins.Length > 6;
      VisibilityTable["Map6"] = unrealFriendlyNaming && Ins.Length > 7;
      VisibilityTable["Map7"] = unrealFriendlyNaming && Ins.Length > 8;
      VisibilityTable["Map8"] = unrealFriendlyNaming && Ins.Length > 9;
      VisibilityTable["Map9"] = unrealFriendlyNaming && Ins.Length > 10;
      // Flat output uses the project sizing resolution and tiled output the tile resolution; Build
      // and GetResampleSize pick the value the same way.
      var num = Module.Project.Output.Type == OutputType.Flat ? Module.Project.Sizing.Resolution : Module.Project.Tiles.Resolution;
      if (!AutomaticSize)
      {
        // The info text reports the chosen TargetSize, the size export resamples to.
        LODInfo = "Terrain will be resized to " + GetUnrealSize(TargetSize);
      }
      else
      {
        // The dictionary indexer throws for a key it lacks, and the catch turns that into the
        // invalid-size message.
        try
        {
          var key = num;
          LODInfo = "Terrain will be resized to " + UELookup[key];
        }
        catch (Exception)
        {
          LODInfo = "Terrain size is not within a valid Unreal Engine resolution.";
        }
      }

      // Created once and kept, so a save definition set earlier survives later UI updates.
      if (SaveDefinition == null)
      {
        SaveDefinition = new SaveDefinition(Id, Name, FileFormats.PNG, true, false);
      }

      foreach (var port in Outs)
      {
        port.IsExporting = true;
      }
    }

    internal override void Build()
    {
      // Without a primary input nothing is committed and no definition file is written.
      if (!In.IsConnected)
      {
        return;
      }

      var num = Module.Project.Output.Type == OutputType.Flat ? Module.Project.Sizing.Resolution : Module.Project.Tiles.Resolution;
      // Any resolution value above 37 that UELookup lacks fails the build before any map is copied.
      if (num > 37 && !UELookup.ContainsKey(num))
      {
        throw ExHelper.NodeFailed("Memory usage is too high, terrain resolution is over 8k resolution.");
      }

      if (Module.GenApp != ApplicationMode.Gui)
      {
        // Outside the GUI a fresh definition with an empty name and file name replaces the one
        // UpdateUI made.
        SaveDefinition = new SaveDefinition(Id, "", FileFormats.PNG, true, false) { Filename = "" };
      }
      var num2 = 0;
      // num2 counts ports in Ins order, so the first input takes Map1's type and any input past
      // the tenth counts as height.
      foreach (var port in Ins)
      {
        var value = GetMapType(num2);
        var map = PortMaps.GetMapFromPort(port).Copy();
        // Outside the GUI a height map is converted to a color map before it is committed.
        if (Module.GenApp != ApplicationMode.Gui && value == UEMapType.Height)
        {
          map = MapTools.ToColor(map);
        }
        // Commits under the port name minus "Input", e.g. "Input3" becomes "3".
        Commit(port.Name.Replace("Input", ""), map, map.Info.RenderIntent);
        num2++;
      }

      if (Module.GenApp != ApplicationMode.Gui)
      {
        // The aspect ratio comes from a flattened, normalized copy of the primary map, which
        // scales terrain height in the Y dimension of the definition.
        MapTools.GetAspectRatio(MapTools.Normalize(MapTools.Flatten(PortMaps.GetMapFromPort(In).Copy())), out var yMultiplier, out _);
        var definition = Val.CreateDefinition(Module.Terrain.Id.ToString(), GetResampleSize(), Module.Terrain.Width, yMultiplier * Module.Terrain.Height, Module.Terrain.Height);
        File.WriteAllText(DefinitionFile, definition);
      }
    }

    internal override Port AddNewPort()
    {
      // Port numbers come from PortCount / 3 + 1: at 1 this gives "Input1"/"Output1", at 4
      // "Input2", and at the last allowed value 58 it gives "Input20".
      if (PortCount < 59)
      {
        var port = new Port(this, "Input" + ((PortCount / 3) + 1)) { Type = PortType.In };
        var port2 = new Port(this, "Output" + ((PortCount / 3) + 1)) { Type = PortType.Preview };

        // The input and its preview are added together, which keeps Ins and Outs index-aligned for
        // ExportMap.
        Ports.Add(port);
        Ports.Add(port2);

        PortCount += 3;
        // Returns null once 59 is reached, so no port is added and no count change is raised.
        RaisePortCountChanged();
        return port;
      }
      return null;
    }

    internal string DefinitionFile => Val.BuildPath + "ue.json";

    internal override void ExportBucket()
    {
      // Saves one PNG per connected input, named by node id, node name, port name without spaces
      // and the current tile's Y and X position.
      foreach (var port in Ins)
      {
        if (!port.IsConnected)
        {
          continue;
        }
        var map = PortMaps.GetMapFromPort(port)?.Copy();
        if (map == null)
        {
          throw ExHelper.NodeFailed("Could not get map from port.");
        }

        var buildName = $"{Id}-{Name}-{port.Name.Replace(" ", "")}_y{Val.CurrentTile.Position.Y}_x{Val.CurrentTile.Position.X}.png";
        MapWriter.Save(Path.Combine(Val.ExportPath, buildName), map);
      }
    }

    private int GetResampleSize()
    {
      // In automatic mode a resolution value missing from UELookup throws KeyNotFoundException; in
      // manual mode an unlisted TargetSize yields 0.
      if (AutomaticSize)
      {
        var key = Module.Project.Output.Type == OutputType.Flat ? Module.Project.Sizing.Resolution : Module.Project.Tiles.Resolution;
        return UELookup[key];
      }
      return GetUnrealSize(TargetSize);
    }

    internal override string GetExportFilename(string portName, string suffix = "", Dictionary<string, object> criteria = null)
    {
      // Returns only the suffix, ignoring the port name and criteria.
      return suffix;
    }

    internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
    {
      // The preview's position in Outs selects both the map type and, further down, the matching
      // input in Ins.
      var num = Outs.ToList().IndexOf(port);
      var text = UnrealFriendlyNaming ? GetPrefix(num) : "";
      var text2 = IOFactory.Extensions[FileFormats.PNG];
      if (map != null)
      {
        map = Val.PrepareForExport(map);
        // With DontResizeTextures on, only height and weight maps are resampled and color and mask
        // maps keep their resolution; with it off every map is resampled.
        if (DontResizeTextures)
        {
          var mapType = GetMapType(num);
          if (mapType == UEMapType.Height || mapType == UEMapType.Weight)
          {
            map = Transformer.Resize(map, new Resolution(GetResampleSize()), Transformer.ResizeMethod.ClassicLinear);
          }
        }
        else
        {
          map = Transformer.Resize(map, new Resolution(GetResampleSize()), Transformer.ResizeMethod.ClassicLinear);
        }

        var port2 = Ins[num];
        var text3 = port2.Connection.Target?.Name ?? string.Empty;
        // The target port's name is appended after the delimiter, except when it is "Output" and
        // the project removes primary port names.
        var text4 = text3 != "Output" || !Module.Project.Output.RemovePrimaryPortName ? PortNamer.Current.Defaults.FilenameDelimiter + text3 : string.Empty;
        // Name order is prefix, source node name, optional port part, the given file name and the
        // PNG extension, e.g. "T_" + "Erosion" + "_Out" + suffix + ".png" when the delimiter is
        // "_".
        var buildName = $"{text}{PortMaps.GetSourceNode(port2).Name}{text4}{filename}{text2}";
        Val.Export(IOFactory.CleanFilename(buildName, null), map, true);
      }
    }

    private string GetPrefix(int i)
    {
      // Indexes past nine get no prefix, even though GetMapType treats them as height.
      return i switch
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
        _ => "",
      };
    }

    private UEMapType GetMapType(int i)
    {
      return i switch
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
        _ => UEMapType.Height,
      };
    }

    private static string GetPrefixFromUEMapType(UEMapType type)
    {
      // Only height maps get "H_"; every other type, including unlisted ones, gets "T_".
      return type switch
      {
        UEMapType.Height => "H_",
        UEMapType.Mask => "T_",
        UEMapType.Color => "T_",
        UEMapType.Weight => "T_",
        _ => "T_",
      };
    }

    /// <summary>
    /// Turns the enum into the edge length its name carries; unlisted values give 0.
    /// </summary>
    internal static int GetUnrealSize(UnrealSizes size)
    {
      switch (size)
      {
        case UnrealSizes.x8129:
          return 8129;
        case UnrealSizes.x4033:
          return 4033;
        case UnrealSizes.x2017:
          return 2017;
        case UnrealSizes.x1009:
          return 1009;
        case UnrealSizes.x505:
          return 505;
        case UnrealSizes.x253:
          return 253;
        case UnrealSizes.x127:
          return 127;
        default:
          return 0;
      }
    }
    #endregion

    /// <summary>
    /// Keyed by the project resolution value chosen in UpdateUI, Build and GetResampleSize, e.g. 31
    /// gives an edge of 2017; it is static and mutable, so every node shares one table.
    /// </summary>
    internal static Dictionary<int, int> UELookup = new()
    {
      { 37, 8129 },
      { 36, 4033 },
      { 31, 2017 },
      { 18, 1009 },
      { 30, 505 },
      { 51, 253 },
      { 72, 127 }
    };
  }
}
