using System.ComponentModel;
using System.Numerics;
using System.Text;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using SyclMesh = NativeBindings.MeshPort.MeshHandle;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Texture Baker Class
    /// </summary>
    [Family("Utilities")]
    [Name("TextureBaker")]
    [Toolbox(NodeCategory.Output)]
    [ShortCode("txb")]
    [Classification(Classification.Utility)]
    [CanCreatePorts(20)]
    [Directives("IgnoreColorSpace")]
    public class TextureBaker : Node
    {
        #region Constructor & Methods
        /// <summary>
        /// Create a new TextureBaker node
        /// </summary>
        public TextureBaker()
        {
            PortCount = 3;
            GenerateNormals = true;

            Name = "Texture Baker";

            In.DisplayName = "Mesher";

            CanMask = false;
        }
        #endregion

        #region Node Properties
        /// <summary>
        /// Gets or Sets the number of ports that this node contains
        /// </summary>
        public int PortCount { get; set; }
        #endregion

        #region User Parameters
        /// <summary>
        /// Whether or not we will create normal maps from height-based maps using their LOD from the mesher
        /// </summary>
        [Parameter(true)]
        public bool GenerateNormals { get; set; }

        /// <summary>
        /// Information about what this node does and how
        /// </summary>
        [Parameter]
        [Description(
            @"TextureBaker fits your maps to the mesh perfectly at any LOD.

Connect Mesher/In port to a Mesher node that will be used to make a Mesh.

Add additional ports to connect to masks or color maps. To generate Tangent-space normal maps, check ""General Normal Map"".

An LOD will be generated for each input map corresponding to the number of LODs set in the Mesher node.")]
        [JsonIgnore]
        public byte Information { get; set; }

        /// <summary>
        /// Whether or not we will add an input port
        /// </summary>
        [Parameter(Parameters.PortConnect, "port-connect")]
        [Name("Add Input")]
        public bool AddInput { get; set; }

        /// <summary>
        /// Node summary.
        /// Shows all exportable maps for quick reference
        /// </summary>
        [Separator]
        [Parameter(Parameters.TextDisplay)]
        [TextFormat(false, true)]
        [JsonIgnore]
        public string LODInfo { get; set; }
        #endregion

        #region Node Processing
        /// <summary>
        /// Interface-level updates to the node that do not subject the node to a re-render
        /// Useful for UI updates based on changes that occur from parameters or ports. Works
        /// silently in the background and can modify any of the visible interface properties
        /// of the node, including hiding/showing parameters or ports and changes any text
        /// based on relationships to this or other nodes
        /// </summary>
        internal override void UpdateUI()
        {
            StringBuilder s = new();

            // Without a Mesher and a map on In there are no levels to list, so the summary is
            // cleared rather than left stale.
            if (In.GetConnectedNode() is not Mesher mesher || In.Input?.Copy() == null)
            {
                LODInfo = s.ToString();

                return;
            }

            // LevelOfDetail counts extra levels past the full-detail mesh, so a setting of 2 lists
            // three files per map: base, _LOD1 and _LOD2.
            int lodCount = (int)mesher.LevelOfDetail + 1;

            if (SaveDefinition == null)
            {
                this.EnableSaveDefinition();
            }

            foreach (Port p in Exportables)
            {
                // The output port carries no map of its own here; it only stands for the generated
                // normal maps, listed when GenerateNormals is set.
                if (p == Out)
                {
                    if (GenerateNormals)
                    {
                        string output = Name + "_Normal" + FileUtilities.ExportFormatNames[SaveDefinition.Format];
                        string normalExt = Path.GetExtension(output);

                        for (int lod = 0; lod < lodCount; lod++)
                        {
                            // Level 0 keeps the plain name and later levels put _LODn before the
                            // extension, so "Hills.png" becomes "Hills_LOD1.png". These rules must
                            // stay the same as in ExportMap so the summary names the files that
                            // are written.
                            string normalFilename = lod > 0
                                ? output.Replace(normalExt, "_LOD" + lod + normalExt)
                                : output;

                            normalFilename = FileUtilities.SanitizeFilename(normalFilename);

                            s.AppendLine(normalFilename);
                        }

                        s.AppendLine();
                    }

                    continue;
                }

                // The file is named after the node feeding the matching port, found by dropping
                // "Color_" from the port name.
                string filename = this.FindInputPort(p.Name.Replace("Color_", "")).Connection.Target.Parent.Name + FileUtilities.ExportFormatNames[SaveDefinition.Format];
                string ext = Path.GetExtension(filename);

                for (int lod = 0; lod < lodCount; lod++)
                {
                    string output = lod > 0
                        ? filename.Replace(ext, "_LOD" + lod + ext)
                        : filename;

                    output = FileUtilities.SanitizeFilename(output);

                    s.AppendLine(output);
                }

                s.AppendLine();
            }

            LODInfo = $"{s}";

            // SaveDefinition was already created above when a Mesher is connected; this covers the
            // early-return path on later calls.
            SaveDefinition ??= new SaveDefinition(Id, Name, FileFormats.PNG, true, false);
        }

        /// <summary>
        /// Add a new port to this node
        /// </summary>
        /// <returns>The new Port</returns>
        internal override Port AddNewPort()
        {
            // If we havent reached the port cap
            if (PortCount < Metadata.MaxPorts)
            {
                // Create two new ports, a color port and its matching name port
                Port p = new(this, $"Color_{PortCount / 3}")
                {
                    Type = PortType.Readonly
                };

                // Each added input comes with a name port. PortCount grows by three per pair, so
                // PortCount / 3 gives each pair its index, and the cap is checked against
                // MaxPorts.
                Port pName = new(this, $"Name_{PortCount / 3}")
                {
                    Type = PortType.Name
                };

                // Add the new ports
                Ports.Add(p);
                Ports.Add(pName);

                // Increase our port counter
                PortCount += 3;

                // Raising the event after both ports are added lets listeners see the full pair.
                RaisePortCountChanged();

                // Return the port so the GUI has it
                return p;
            }

            // No dice
            return null;
        }

        /// <summary>
        /// Check if this node has any data validity issues before rendering
        /// </summary>
        /// <returns>The list of issues found</returns>
        internal override string[] CheckValidity()
        {
            List<string> errors = [];

            // The first port is the Mesher input; only the added map ports are checked.
            if (Ins.Length <= 1)
            {
                return [];
            }

            foreach (Port p in Ins.Skip(1))
            {
                Node n = p.GetConnectedNode();

                if (n == null)
                {
                    continue;
                }

                // A connected node is reported unless its SaveDefinition is enabled; a node with no
                // SaveDefinition is not exported either, so it is reported too.
                if (n.SaveDefinition?.IsEnabled == true)
                {
                    continue;
                }

                errors.Add((n.Name ?? "Node") + " is disabled. File will not be exported.");
            }

            return [.. errors];
        }

        /// <summary>
        /// We override Build so that we can process each inMap on the port without the user
        /// having to worry about it
        /// </summary>
        internal override void Build()
        {
            if (In.GetConnectedNode() is not Mesher)
            {
                throw ExHelper.NodeFailed("No Mesher node connected.");
            }

            Map input = In.Input?.Copy();
            if (input == null)
            {
                throw ExHelper.RequiredNotConnected("In");
            }
            // The Mesher map is committed first, then each extra port, and a port with no map
            // stops the build.
            Commit(input, true, true);
            if (Ins.Length <= 1)
            {
                return;
            }

            foreach (Port p in Ins.Skip(1))
            {
                Map i = p.Input?.Copy();
                if (i == null)
                {
                    throw ExHelper.RequiredNotConnected(p.Name);
                }

                // The map's own render intent is kept, so colour and mask maps stay as they came.
                Commit(
                    p.Name.Replace("In", ""),
                    i,
                    i.Info.RenderIntent);
            }
        }

        /// <summary>
        /// Export a map to a file
        /// </summary>
        /// <param name="map">Map to export</param>
        /// <param name="filename">filename to export map to</param>
        /// <param name="port">Port (this can be null)</param>
        /// <param name="extraObjects">List of objects that can be passed in to assist with export</param>
        internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
        {
            if (port == Out)
            {
                // Generate our normal map
                if (GenerateNormals)
                {
                    // The normals are built from the map on the output port, one for each mesh
                    // level, and use the same _LODn naming as the colour maps.
                    List<Map> normals = GetNormals(map);

                    filename = Name + "_Normal" + FileUtilities.ExportFormatNames[SaveDefinition.Format];

                    string ext = Path.GetExtension(filename);

                    for (int n = 0; n < normals.Count; n++)
                    {
                        string filenameN = n > 0
                            ? filename.Replace(ext, "_LOD" + n + ext)
                            : filename;
                        filenameN = FileUtilities.SanitizeFilename(filenameN);

                        BeginFileExport(filenameN);

                        Map normal = normals[n];

                        SaveDefinition.SaveMap(filenameN, normal);

                        EndFileExport(filenameN);
                    }
                }
                return;
            }

            List<Map> lods = GetLODs(map);

            // The name port is used here ("Color_" becomes "Name_"), while UpdateUI looks up the
            // Color port, so the two lists can differ.
            filename = this.FindInputPort(port.Name.Replace("Color_", "Name_")).Connection.Target.Parent.Name + FileUtilities.ExportFormatNames[SaveDefinition.Format];
            string e = Path.GetExtension(filename);

            for (int i = 0; i < lods.Count; i++)
            {
                string f = i > 0
                    ? filename.Replace(e, "_LOD" + i + e)
                    : filename;
                f = FileUtilities.SanitizeFilename(f);

                BeginFileExport(f);

                Map l = lods[i];

                SaveDefinition.SaveMap(f, l);

                EndFileExport(f);
            }
        }

        private List<Map> GetLODs(Map map)
        {
            List<Map> lods = [];

            // With no Mesher there is no mesh, so an empty list is returned and nothing is
            // written.
            if (In.GetConnectedNode() is not Mesher mesher)
            {
                return lods;
            }

            Map inMap = In.Input?.Copy();
            if (inMap == null)
            {
                throw ExHelper.RequiredNotConnected("In");
            }

            int lodCount = (int)mesher.LevelOfDetail + 1;
            int vertices = mesher.VerticesPerSide;
            // textureCoords is filled by the first Rasterize call of each level and then used to
            // sample the user map, so both maps line up on the same mesh.
            Map<Vector2> textureCoords = default;

            for (int lod = 0; lod < lodCount; lod++)
            {
                // Each level resizes the Mesher input to the vertex count per side and turns it
                // into a mesh.
                using (Map resized = Transformer.Resize(inMap, new Resolution(vertices), Transformer.ResizeMethod.Fit))
                {
                    using (SyclMesh mesh = resized.ToMesh())
                    {
                        using Map rasterized = MeshRasterizer.Rasterize(inMap, ref textureCoords, mesh);

                        Map result = MeshRasterizer.Rasterize(map, textureCoords);
                        lods.Add(result);
                    }
                }

                // Each level has a third as many vertices per side, for example 1024, 341, 113,
                // using integer division.
                vertices /= 3;
            }

            return lods;
        }

        private List<Map> GetNormals(Map map)
        {
            List<Map> normals = [];

            if (In.GetConnectedNode() is Mesher mesher)
            {
                // Unlike GetLODs, this meshes the passed map itself and not the Mesher input.
                Map inMap = map.Copy();
                if (inMap == null)
                {
                    throw ExHelper.RequiredNotConnected("In");
                }

                int lodCount = (int)mesher.LevelOfDetail + 1;
                int vertices = mesher.VerticesPerSide;
                Map<Vector2> textureCoordinates = default;
                for (int lod = 0; lod < lodCount; lod++)
                {
                    using (Map resized = Transformer.Resize(inMap, new Resolution(vertices), Transformer.ResizeMethod.Fit))
                    {
                        using (SyclMesh mesh = resized.ToMesh())
                        {
                            // The rasterized result, a new map each call, is stored as the
                            // normal map.
                            normals.Add(MeshRasterizer.Rasterize(inMap, ref textureCoordinates, mesh));

                            // Reduced inside the using block, with the same one-third step per
                            // level as GetLODs.
                            vertices /= 3;
                        }
                    }
                }
            }

            return normals;
        }
        #endregion
    }
}
