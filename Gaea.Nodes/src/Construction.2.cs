/*
 * Combines a base layer with extra layer inputs into one map. Each extra input port has a matching
 * ConstructionPlacement in Placements, and PortCount counts those ports, so AddNewPort grows all
 * three together. RefreshCustomColors copies each connected upstream node's colour into its
 * placement. Build passes the base map, the placements and GetSourceMap to a
 * ConstructionCompositor, which fetches each extra layer through that callback.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Fx.GodMode;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[Name("Construction")]
[Family("Routing")]
[Classification(Classification.Fast)]
[Toolbox(NodeCategory.PortsAndMasks)]
[CanCreatePorts(18)]
public class Construction : Node
{
    /// <summary>
    /// Sixteen fixed colours, the same count as the PortCount cap in AddNewPort.
    /// </summary>
    internal static readonly Color[] PlacementColors = new Color[16]
    {
        new Color("#8e78ab"),
        new Color("#db3b77"),
        new Color("#0066cc"),
        new Color("#009933"),
        new Color("#ff3399"),
        new Color("#ff0000"),
        new Color("#6600cc"),
        new Color("#ff6600"),
        new Color("#990033"),
        new Color("#993300"),
        new Color("#009999"),
        new Color("#00a6d6"),
        new Color("#f69222"),
        new Color("#e58623"),
        new Color("#ffc800"),
        new Color("#c3ba00")
    };

    /// <summary>
    /// Counts the extra layer ports from Layer 1 on, not the base input; GetSourceMap uses it as
    /// the top valid port index.
    /// </summary>
    private int portCount;

    private byte constructionLayers;

    /// <summary>
    /// One entry per extra layer; SourceIndex n refers to Ins[n + 1], and Color 0 means no colour
    /// has been assigned yet.
    /// </summary>
    private List<ConstructionPlacement> placements;

    private ResizeQuality quality;

    private bool addInput;

    public int PortCount
    {
        get
        {
            return portCount;
        }
        set
        {
            portCount = value;
        }
    }

    [CustomEditor("DalsaTec.Gaea.Editors.GodMode.ConstructionEditor")]
    [Parameter(Parameters.Object)]
    public byte ConstructionLayers
    {
        get
        {
            return constructionLayers;
        }
        set
        {
            constructionLayers = value;
        }
    }

    public List<ConstructionPlacement> Placements
    {
        get
        {
            return placements;
        }
        set
        {
            placements = value;
        }
    }

    [Parameter(Parameters.List, ResizeQuality.Medium, 0f, 1f)]
    public ResizeQuality Quality
    {
        get
        {
            return quality;
        }
        set
        {
            quality = value;
        }
    }

    [Parameter(Parameters.Action, "port-connect")]
    [JsonIgnore]
    [Name("Add Input")]
    public bool AddInput
    {
        get
        {
            return addInput;
        }
        set
        {
            addInput = value;
        }
    }

    /// <summary>
    /// Starts with one extra port, Layer 1, and one placement with SourceIndex 0, matching
    /// portCount = 1.
    /// </summary>
    public Construction()
    {
        portCount = 1;
        placements = new List<ConstructionPlacement>();
        quality = ResizeQuality.Medium;
        base.Name = LanguageStrings.Construction;
        base.CanMask = false;
        base.In.DisplayName = "Layer 0";
        base.Ports.Add(new Port("Layer 1", PortType.Array));
        Placements.Add(new ConstructionPlacement
        {
            SourceIndex = 0,
            Color = 0
        });
    }

    /// <summary>
    /// The new port is named from the count before the increment: with PortCount 1 it is Layer 2,
    /// its placement gets SourceIndex 1, and PortCount becomes 2. At PortCount 16 it returns null
    /// and changes nothing.
    /// </summary>
    internal override Port AddNewPort()
    {
        if (PortCount >= 16)
        {
            return null;
        }
        int num = PortCount;
        Port port = new Port(this, $"Layer {num + 1}")
        {
            Type = PortType.Array
        };
        base.Ports.Add(port);
        int portCount = PortCount;
        PortCount = portCount + 1;
        Placements.Add(new ConstructionPlacement
        {
            SourceIndex = num,
            Color = 0
        });
        RaisePortCountChanged();
        return port;
    }

    internal override void UpdateUI()
    {
        RefreshCustomColors();
    }

    /// <summary>
    /// Only placements still at 0 get a colour, so a colour once set is kept. A placement with no
    /// connected node stays 0 and is retried on the next call. An upstream node without a colour
    /// gets a random one first, so node and placement share it.
    /// </summary>
    private void RefreshCustomColors()
    {
        foreach (ConstructionPlacement placement in Placements)
        {
            if (placement.Color != 0)
            {
                continue;
            }
            Port port = base.Ins[placement.SourceIndex + 1];
            Node node = port?.GetConnectedNode();
            if (node != null)
            {
                if (node.CustomColor == 0)
                {
                    node.CustomColor = MarkColors.RandomSet().Item1;
                }
                placement.Color = node.CustomColor;
            }
        }
    }

    internal override void Build()
    {
        // Refreshed here as well, so placements carry colours even if UpdateUI has not run since a
        // connection changed.
        RefreshCustomColors();
        Map map = base.In.GetMap();
        if (map == null)
        {
            throw ExHelper.NodeFailed("No upstream layer available");
        }
        using (ConstructionCompositor constructionCompositor = new ConstructionCompositor(GetSourceMap))
        {
            // The cast maps by underlying number, so each ResizeQuality member becomes the
            // TransformQuality member with the same value.
            Map output = constructionCompositor.BuildFinal(map, Placements, new ConstructionBuildOptions
            {
                Quality = (DalsaTec.Gaea.Engine.Utilities.Transformer.TransformQuality)Quality
            }, null, 0);
            Commit(output, true, true);
        }
    }

    /// <summary>
    /// Source index n reads port n + 1. Indexes outside 1..PortCount, or a null port, give null;
    /// with PortCount 3, source 2 reads Ins[3] and source 3 gives null.
    /// </summary>
    internal Map GetSourceMap(int sourceIndex)
    {
        int num = sourceIndex + 1;
        if (num < 1 || num > PortCount)
        {
            return null;
        }
        Port port = base.Ins[num];
        if (port == null)
        {
            return null;
        }
        return port.GetMap();
    }
}
