using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;
using MP = DalsaTec.Gaea.Engine.DefinitionHelper.MeshProcessor;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Unity Class
    /// </summary>
    [Name("Unity")]
    [Family("Assets")]
    [Toolbox(NodeCategory.Output)]
    [Classification(Classification.Asset)]
    [Icon("x-Unity")]
    [ShortCode("un")]
    [CanCreatePorts(20)]
    public class Unity : Node
    {
        #region Constructor & Methods
        /// <summary>
        /// Create a new Unity node
        /// </summary>
        public Unity()
        {
            PortCount = 1;
            TargetSize = UnitySizes.x2049;

            Name = "Unity";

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
        /// User definable size for unity export
        /// </summary>
        [Parameter(Parameters.Dropdown, UnitySizes.x2049)]
        public UnitySizes TargetSize { get; set; }

        /// <summary>
        /// Whether or not we will add an input port
        /// </summary>
        [Parameter(Parameters.PortConnect, "port-connect")]
        [Name("Add Input")]
        public bool AddInput { get; set; }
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
            SaveDefinition ??= new SaveDefinition(Id, Name, FileFormats.PNG, true, false);
        }

        /// <summary>
        /// Perform the build process for this node. This involves calculating height information,
        /// processing any masking requirements and more. Nodes should override the abstract methods
        /// you see here to provide their own functionality
        /// </summary>
        internal override void Build()
        {
            if (!In.IsConnected)
            {
                return;
            }

            foreach (Port inPort in Ins)
            {
                // Unconnected ports in Ins are skipped.
                if (!inPort.IsConnected)
                {
                    continue;
                }

                Map inMap = inPort.Input.Copy();

                // The key comes from inPort, so each port commits under its own name.
                Commit(inPort.Name.Replace("_In", String.Empty), inMap, inMap.Info.RenderIntent);
            }

            // When Session.Mode has its default value, the maps are committed but the header file
            // is not written.
            if (Session.Mode == default)
            {
                return;
            }

            float scaleFactor;
            float totalHeight;

            // Measure gives scaleFactor, and the header height is scaleFactor times the terrain
            // height, with the raw terrain height also passed.
            MapStatistics.Measure(MapStatistics.Reduce(MapStatistics.Measure(In.Input.Copy())), out scaleFactor, out totalHeight);

            File.WriteAllText(DefinitionFile, MP.MeshSettingsTextTemplate(Session.Terrain.Id.ToString(), GetUnitySize(TargetSize), Session.Terrain.Width, scaleFactor * Session.Terrain.Height, Session.Terrain.Height));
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
                // Create two new ports, an input port and its matching name port
                Port p = new(this, "In_" + ((PortCount / 3) + 1))
                {
                    Type = PortType.Readonly
                };
                Port pName = new(this, "Name_" + ((PortCount / 3) + 1))
                {
                    Type = PortType.Name
                };

                // Add the new ports
                Ports.Add(p);
                Ports.Add(pName);

                // Increase our port counter
                PortCount += 3;

                RaisePortCountChanged();

                // Return the port so the GUI has it
                return p;
            }

            // No dice
            return null;
        }

        /// <summary>
        /// The header is always written as header.definition in the export base folder, joined with
        /// a backslash.
        /// </summary>
        internal string DefinitionFile => BuildOrchestrator.OutputFolder + "\\header.definition";

        internal override void ExportBucket()
        {
            foreach (Port p in Ins)
            {
                if (!p.IsConnected)
                {
                    continue;
                }

                Map inMap = p.Input?.Copy() ?? throw ExHelper.NodeFailed("No input connected");
                // Each record is "Id:Name:port:Y:X", taken from the terrain bucket position, and
                // is added after the bucket manifest.
                string b64input = $"{Id}:{Name}:{p.Name.Replace("Color_", "")}:{BuildOrchestrator.currentBucket.Position.Y}:{BuildOrchestrator.currentBucket.Position.X}";
                b64input = $"{ExportBucketManifest}\n{b64input}";
                Map.ExportMap<float>(b64input, inMap);
            }
        }

        internal override string GetExportFilename(string portName, string suffix = "",
            Dictionary<string, object> criteria = null)
        {
            // Only the suffix is returned, so ExportMap builds the real name from the node and
            // port names.
            return suffix;
        }

        /// <summary>
        /// Export the map that was passed through to us
        /// </summary>
        /// <param name="map">Map to export</param>
        /// <param name="filename">filename to export map to</param>
        /// <param name="port">Port (this can be null)</param>
        /// <param name="extraObjects">List of objects that can be passed in to assist with export</param>
        internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
        {
            // Get the index of the port that was passed in
            int index = Outs.ToList().IndexOf(port);

            string name = Path.GetFileNameWithoutExtension(filename);
            string format = FileUtilities.ExportFormatNames[FileFormats.R16];

            if (map != null)
            {
                // Raw files are always written as R16, at the chosen engine size after the primary
                // map is removed. Resize Fit scales, for example, 4096 down to 2049.
                map = MP.RemovePrimaryMap(map);
                map = Transformer.Resize(map, new Resolution(GetUnitySize(TargetSize)), Transformer.ResizeMethod.Fit);
                Port ins = Ins[index];
                // Find the connected port name; the primary port name is left out when the output settings ask for it
                string nodeName = ins.Connection?.Target?.Name ?? string.Empty;
                // For a connected port named "In", the delimiter and port name are left out when
                // the output settings say so; other ports keep them.
                nodeName = nodeName == "In" && Session.Settings.Output.RemovePrimaryPortName ? string.Empty : Preferences.Current.Defaults.FilenameDelimiter + nodeName;

                MP.SaveRaw(FileUtilities.SanitizeFilename($"{ins.GetConnectedNode().Name}{nodeName}{name}{format}"), map);
            }
        }

        internal static int GetUnitySize(UnitySizes size)
        {
            // All sizes are a power of two plus one. Any value not listed gives 0.
            return size switch
            {
                UnitySizes.x8193 => 8193,
                UnitySizes.x4097 => 4097,
                UnitySizes.x2049 => 2049,
                UnitySizes.x1025 => 1025,
                UnitySizes.x513 => 513,
                _ => 0,
            };
        }

        #endregion
    }
}
