/*
 * Re-samples maps onto the levels of detail of the Mesher connected to the main input, and writes
 * one file per level. Build checks that input and commits its heightmap and every extra input.
 * ExportMap then sends each committed map through GetLODs, or through GetNormals for the main
 * output, and saves each level under a derived name. GetLODs and GetNormals run the same loop:
 * resize the heightmap to the current vertex count, build a mesh, rasterize, then shrink the
 * count. UpdateUI works out the same file names without rendering, so its naming must match
 * ExportMap's. AddNewPort adds inputs in color/mask pairs, tracked by PortCount.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace DalsaTec.Gaea.Nodes;

[Family("Utilities")]
[Name("TextureBaker")]
[Toolbox(NodeCategory.Exports)]
[ShortCode("txb")]
[Classification(Classification.Deprecated)]
[CanCreatePorts(20)]
[Directives(new string[1] { "IgnoreColorSpace" })]
public class TextureBaker : Node
{
    // Backs PortCount. AddNewPort compares it against a table limit and advances it by the same
    // table step it divides by for port-name suffixes.
    private int yc;
    // Backs GenerateNormals. The constructor seeds it from the table.
    private bool yd;
    private byte ye;
    private bool yf;
    // Backs LODInfo, which UpdateUI rewrites in full on every call and which is never serialized.
    private string yg;

    public int PortCount
    {
        get
        {
            return yc;
        }
        set
        {
            yc = value;
        }
    }

    // Sets the default port counter and normals flag, the node name and the main input's display
    // name from the string table, and whether masking is allowed.
    public TextureBaker()
    {
        yc = IntTable.Get(3);
        yd = IntTable.Get(1) != 0;
        int n = -40825;
        n += 50323;
        base.Name = StringTable.Get(n);
        n = 51280;
        n -= 41126;
        base.In.DisplayName = StringTable.Get(n);
        base.CanMask = IntTable.Get(0) != 0;
    }

    [Parameter(true, 0f, 1f)]
    public bool GenerateNormals
    {
        get
        {
            return yd;
        }
        set
        {
            yd = value;
        }
    }

    [Parameter]
    [Description("TextureBaker fits your maps to the mesh perfectly at any LOD.\n\nConnect Mesher/In port to a Mesher node that will be used to make a Mesh.\n\nAdd additional ports to connect to masks or color maps. To generate Tangent-space normal maps, check \"General Normal Map\".\n\nAn LOD will be generated for each input map corresponding to the number of LODs set in the Mesher node.")]
    [JsonIgnore]
    public byte Information
    {
        get
        {
            return ye;
        }
        set
        {
            ye = value;
        }
    }

    [Parameter(Parameters.ButtonAction, "port-connect")]
    [Name("Add Input")]
    public bool AddInput
    {
        get
        {
            return yf;
        }
        set
        {
            yf = value;
        }
    }

    [Separator]
    [Parameter(Parameters.Library)]
    [TextFormat(useEditBox: false, supports_return: true, "")]
    [JsonIgnore]
    public string LODInfo
    {
        get
        {
            return yg;
        }
        set
        {
            yg = value;
        }
    }

    // Rebuilds LODInfo as the list of file names ExportMap would write, one block per exportable
    // port with a blank line after each. If the main input is not a Mesher or carries no map, the
    // text is cleared and nothing else changes.
    internal override void UpdateUI()
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (!(base.In.GetSafeNode() is Mesher { LODs: var lODs }))
        {
            LODInfo = stringBuilder.ToString();
            return;
        }
        if (base.In.Input?.Copy() == null)
        {
            LODInfo = stringBuilder.ToString();
            return;
        }
        // The level count is the mesher's LODs plus a table offset, the same count GetLODs and
        // GetNormals loop over.
        int num = lODs + IntTable.Get(1);
        // A SaveDefinition must exist before its Format is read to choose the file extension
        // below.
        if (base.SaveDefinition == null)
        {
            base.SaveDefinition = new SaveDefinition(base.Id, base.Name, (FileFormats)IntTable.Get(10), IntTable.Get(1) != 0, IntTable.Get(0) != 0);
        }
        Port[] exportables = base.Exportables;
        for (int i = IntTable.Get(0); i < exportables.Length; i += IntTable.Get(1))
        {
            Port port = exportables[i];
            // The main output's block lists normal-map names and is skipped entirely when
            // GenerateNormals is off.
            if (port == base.Out)
            {
                if (!GenerateNormals)
                {
                    continue;
                }
                string fileName = base.Name + StringTable.Get(9797) + FileFormatEnum.Extensions[base.SaveDefinition.Format];
                string extension = Path.GetExtension(fileName);
                for (int j = IntTable.Get(0); j < num; j += IntTable.Get(1))
                {
                    // Level 0 keeps the base name. Later levels put a table suffix and the level
                    // index before the extension, so "name.ext" at level j becomes "name" + suffix
                    // + j + ".ext".
                    string text = ((j > IntTable.Get(0)) ? fileName.Replace(extension, $"{StringTable.Get(9818)}{j}{extension}") : fileName);
                    string text2 = text;
                    text2 = text2.FilterToken(null);
                    stringBuilder.AppendLine(text2);
                }
                stringBuilder.AppendLine();
            }
            else
            {
                // Extra ports are named after the node feeding the mesher's port whose name
                // matches this port's name after a table substitution. The chain assumes that
                // mesher port exists and is connected.
                string text = base.In.GetSafeNode().GetPort(port.Name.Replace(StringTable.Get(9057), StringTable.Get(8724))).Connection.Target.Parent.Name + FileFormatEnum.Extensions[base.SaveDefinition.Format];
                string extension2 = Path.GetExtension(text);
                for (int k = IntTable.Get(0); k < num; k += IntTable.Get(1))
                {
                    string text3 = ((k > IntTable.Get(0)) ? text.Replace(extension2, $"{StringTable.Get(9818)}{k}{extension2}") : text);
                    string text4 = text3;
                    text4 = text4.FilterToken(null);
                    stringBuilder.AppendLine(text4);
                }
                stringBuilder.AppendLine();
            }
        }
        // A table header goes before the collected names.
        LODInfo = $"{StringTable.Get(11350)}{stringBuilder}";
        if (base.SaveDefinition == null)
        {
            base.SaveDefinition = new SaveDefinition(base.Id, base.Name, (FileFormats)IntTable.Get(10), IntTable.Get(1) != 0, IntTable.Get(0) != 0);
        }
    }

    // Adds a color port and a mask port that share the suffix PortCount divided by the table step.
    // PortCount then grows by that step, so the next pair gets the next suffix. Returns the color
    // port, or null once PortCount reaches the table limit, adding nothing.
    internal override Port AddNewPort()
    {
        if (PortCount < IntTable.Get(59))
        {
            Port port = new Port(this, $"{StringTable.Get(12236)}{PortCount / IntTable.Get(3)}")
            {
                Type = PortType.Color
            };
            int num = -32724;
            num += 44603;
            Port port2 = new Port(this, $"{StringTable.Get(num)}{PortCount / IntTable.Get(3)}")
            {
                Type = PortType.Mask
            };
            base.Ports.Add(port);
            base.Ports.Add(port2);
            PortCount += IntTable.Get(3);
            // Listeners are notified only after both ports of the pair are in place.
            RaisePortCountChanged();
            return port;
        }
        return null;
    }

    // For every input after the first, reports a message built from the source node's name, or a
    // table fallback when the name is null, when that node's SaveDefinition is enabled. A missing
    // SaveDefinition gives null, which does not equal true, so it is not reported.
    internal override string[] CheckValidity()
    {
        List<string> list = new List<string>();
        if (base.Ins.Length > IntTable.Get(1))
        {
            Port[] array = base.Ins.Skip(IntTable.Get(1)).ToArray();
            for (int i = IntTable.Get(0); i < array.Length; i += IntTable.Get(1))
            {
                Port port = array[i];
                Node safeNode = port.GetSafeNode();
                if (safeNode != null)
                {
                    bool? isEnabled = safeNode.SaveDefinition?.IsEnabled;
                    if (isEnabled == true)
                    {
                        list.Add((safeNode.Name ?? StringTable.Get(10692)) + StringTable.Get(11263));
                    }
                }
            }
        }
        return list.ToArray();
    }

    // Fails unless the main input's node is a Mesher and its map is present. Any extra port left
    // unconnected also fails the whole build rather than being skipped.
    internal override void Build()
    {
        if (!(base.In.GetSafeNode() is Mesher))
        {
            throw ExHelper.NodeFailed(StringTable.Get(11066));
        }
        Map map = base.In.Input?.Copy();
        if (map == null)
        {
            throw ExHelper.RequiredNotConnected(StringTable.Get(10991));
        }
        // The mesher's heightmap is committed first, with both flags taken from the table.
        Commit(map, IntTable.Get(1) != 0, IntTable.Get(1) != 0);
        if (base.Ins.Length <= IntTable.Get(1))
        {
            return;
        }
        Port[] array = base.Ins.Skip(IntTable.Get(1)).ToArray();
        for (int i = IntTable.Get(0); i < array.Length; i += IntTable.Get(1))
        {
            Port port = array[i];
            Map map2 = port.Input?.Copy();
            if (map2 == null)
            {
                throw ExHelper.RequiredNotConnected(port.Name);
            }
            // Each extra map is committed under its port name after a table substitution and keeps
            // its own render intent.
            Commit(port.Name.Replace(StringTable.Get(10991), StringTable.Get(13647)), map2, map2.Info.RenderIntent);
        }
    }

    // The incoming filename is always replaced by a derived one. The main output writes per-level
    // normal maps only when GenerateNormals is set. Every other port writes per-level re-samples
    // of its map, named the same way UpdateUI lists them.
    internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
    {
        if (port == base.Out)
        {
            if (!GenerateNormals)
            {
                return;
            }
            List<Map> normals = GetNormals(map);
            filename = base.Name + StringTable.Get(13630) + FileFormatEnum.Extensions[base.SaveDefinition.Format];
            string extension = Path.GetExtension(filename);
            for (int i = IntTable.Get(0); i < normals.Count; i += IntTable.Get(1))
            {
                string text = ((i > IntTable.Get(0)) ? filename.Replace(extension, $"{StringTable.Get(14283)}{i}{extension}") : filename);
                string text2 = text;
                text2 = text2.FilterToken(null);
                // For each level the directory is created, the map is saved in the SaveDefinition
                // format, and the path is registered as exported.
                SyclFunctions.SaveCreateDirectoryForFilename(this, text2);
                base.SaveDefinition.Save(text2, normals[i]);
                SyclFunctions.AddExportedFile(this, text2);
            }
            return;
        }
        List<Map> lODs = GetLODs(map);
        // The base name comes from the node feeding the matching mesher port, so a renamed source
        // node changes the output names.
        filename = base.In.GetSafeNode().GetPort(port.Name.Replace(StringTable.Get(13948), StringTable.Get(13824))).Connection.Target.Parent.Name + FileFormatEnum.Extensions[base.SaveDefinition.Format];
        string extension2 = Path.GetExtension(filename);
        for (int j = IntTable.Get(0); j < lODs.Count; j += IntTable.Get(1))
        {
            string text3 = ((j > IntTable.Get(0)) ? filename.Replace(extension2, $"{StringTable.Get(14283)}{j}{extension2}") : filename);
            string text4 = text3;
            text4 = text4.FilterToken(null);
            SyclFunctions.SaveCreateDirectoryForFilename(this, text4);
            base.SaveDefinition.Save(text4, lODs[j]);
            SyclFunctions.AddExportedFile(this, text4);
        }
    }

    // Returns one re-sampled map per level, or an empty list when the main input is not a Mesher.
    // Level i meshes the heightmap at VerticesPerSide divided i times by the table step, using
    // integer division. For a step s and V vertices, the levels use V, V/s, V/s², and so on.
    private List<Map> GetLODs(Map map)
    {
        List<Map> list = new List<Map>();
        Mesher mesher;
        if ((mesher = base.In.GetSafeNode() as Mesher) == null)
        {
            return list;
        }
        Map map2 = base.In.Input?.Copy();
        if (map2 == null)
        {
            throw ExHelper.RequiredNotConnected(StringTable.Get(12676));
        }
        int num = mesher.LODs + IntTable.Get(1);
        int num2 = mesher.VerticesPerSide;
        // uvs starts at default and is passed by ref. Each rasterization fills it from the current
        // mesh, and the next line samples with it.
        Map<Vector2> uvs = default;
        for (int i = IntTable.Get(0); i < num; i += IntTable.Get(1))
        {
            using Map map3 = Transformer.Resize(map2, Resolution.Square(num2), Transformer.ResizeMethod.Smart);
            using MeshBuilder.MeshData mesh = MeshBuilder.FromHeightmap(map3, IntTable.Get(0) != 0, IntTable.Get(0));
            // Called for the uvs it writes; its returned map is not kept.
            using Map rasterized = MeshRasterizer.Rasterize(map2, ref uvs, mesh);
            // Samples the given map through this level's uvs, so every output level lines up with
            // that level's mesh.
            Map item = MeshRasterizer.Rasterize(map, uvs);
            list.Add(item);
            num2 /= IntTable.Get(3);
        }
        return list;
    }

    // Runs the same level loop as GetLODs, but the heightmap is the map passed in. For each level
    // it stores a copy of the rasterized result itself instead of sampling a second map.
    private List<Map> GetNormals(Map map)
    {
        List<Map> list = new List<Map>();
        Mesher mesher;
        if ((mesher = base.In.GetSafeNode() as Mesher) == null)
        {
            return list;
        }
        // The passed map is copied so that the resizing inside the loop works on the copy.
        Map map2 = map.Copy();
        if (map2 == null)
        {
            throw ExHelper.RequiredNotConnected(StringTable.Get(12574));
        }
        int num = mesher.LODs + IntTable.Get(1);
        int num2 = mesher.VerticesPerSide;
        Map<Vector2> uvs = default;
        for (int i = IntTable.Get(0); i < num; i += IntTable.Get(1))
        {
            using Map map3 = Transformer.Resize(map2, Resolution.Square(num2), Transformer.ResizeMethod.Smart);
            using MeshBuilder.MeshData mesh = MeshBuilder.FromHeightmap(map3, IntTable.Get(0) != 0, IntTable.Get(0));
            list.Add(MeshRasterizer.Rasterize(map2, ref uvs, mesh));
            // The vertex count shrinks by the table step exactly as in GetLODs, so normal levels
            // match the other exported levels.
            num2 /= IntTable.Get(3);
        }
        return list;
    }
}
