/*
 * Exports the connected map as a set of points, written either as an Obj file or through
 * PointCloudExporter, using the node's format, scale, pivot-centering and zero-height options.
 * Build copies the input map for Commit. When the parent is a Debris node with ExportPointCloud
 * set, or a Rivers node whose ExportHeadwaters is not false, Build also takes that node's points.
 * ExportMap uses those points, or converts the map into points itself when none were taken, and
 * writes the file between ExportBackThisNode and FinishExportBackThisNode. UpdateUI and
 * GetExportFilename use the same Format test that ExportMap uses to pick the Obj writer.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Exports a map as a PointCloud or an Obj (.Obj) file where each vertex translates to a point.[newline]If a Debris node is connected to the input, or a Rivers node has been set to export its Headwaters, then only those points are used.
    /// </summary>
    /// <name>PointCloud</name>
    /// <category>AddPoint.Assets</category>
    /// <classification>Internal</classification>
    [Name("PointCloud")]
    [Family("Assets")]
    [Toolbox(NodeCategory.Common)]
    [Classification(Classification.Internal)]
    [ShortCode("pc")]
    internal class PointCloud : Node
    {
        private PointCloudFormats format;
        private MeshScale scale;
        private bool centerPivot = oa.edr(1) != 0;
        private bool ignoreZeroValues = oa.edr(1) != 0;

        /// <summary>
        /// Points to export. Build sets this from a qualifying Debris or Rivers parent, and
        /// ExportMap sets it from the map while it is still null. Whether it is null decides which
        /// ExportMap branch runs.
        /// </summary>
        private Vector3[] pointCloud;

        /// <summary>
        /// Initialize a new instance and set defaults.
        /// </summary>
        public PointCloud()
        {
            base.Name = nv.edl(9430);
            base.CanMask = oa.edr(0) != 0;
        }

        /// <summary>
        /// Format of the Point Cloud to export.
        /// </summary>
        [Parameter(Engine.Fx.Parameters.ListOrEnum, default(PointCloudFormats))]
        public PointCloudFormats Format
        {
            get
            {
                return format;
            }
            set
            {
                format = value;
            }
        }

        /// <summary>
        /// The scale at which to export the point cloud.
        /// </summary>
        [Parameter(Engine.Fx.Parameters.ListOrEnum, default(MeshScale))]
        public MeshScale Scale
        {
            get
            {
                return scale;
            }
            set
            {
                scale = value;
            }
        }

        /// <summary>
        /// Centers the pivot point of the result.
        /// </summary>
        [Parameter(true, 0f, 1f)]
        public bool CenterPivot
        {
            get
            {
                return centerPivot;
            }
            set
            {
                centerPivot = value;
            }
        }

        /// <summary>
        /// Ignores points that are set to zero height.
        /// </summary>
        [Parameter(true, 0f, 1f)]
        public bool IgnoreZeroValues
        {
            get
            {
                return ignoreZeroValues;
            }
            set
            {
                ignoreZeroValues = value;
            }
        }

        internal override void UpdateUI()
        {
            // Uses the same Format test that routes export to ExportObj. The 0/1 result of that
            // test is compared with oa.edr(0).
            base.VisibilityTable[nv.edl(9217)] = ((Format == (PointCloudFormats)oa.edr(3)) ? 1 : 0) == oa.edr(0);
            // Created once; later calls keep the existing definition.
            if (base.SaveDefinition == null)
            {
                base.SaveDefinition = new SaveDefinition(base.Id, base.Name, (FileFormats)oa.edr(10), oa.edr(1) != 0, oa.edr(0) != 0);
            }
        }

        internal override string GetExportFilename(string portName, string suffix = "", Dictionary<string, object> criteria = null)
        {
            // Picks the extension with the same test that selects ExportObj, so the file name
            // matches the writer used.
            string fileExtension = ((Format == (PointCloudFormats)oa.edr(3)) ? nv.edl(8690) : nv.edl(9251));
            return this.GetExportFilename(portName, suffix, fileExtension);
        }

        internal override void Build()
        {
            Debris debris = base.In.GetParentNode() as Debris;
            // Debris is checked first, so the Rivers branch is tried only when this test fails.
            if (debris != null && debris.ExportPointCloud)
            {
                // ToArray gives a separate array, so later changes to the Debris collection do not
                // reach this export.
                pointCloud = debris.pointCloud.ToArray();
            }
            else if (base.In.GetParentNode() is Rivers { ExportHeadwaters: not false } rivers)
            {
                // Data may be null, which leaves ExportMap to derive the points from the map.
                pointCloud = rivers.pointCloud?.Data;
            }
            Map map = base.In.GetMap()?.Copy();
            if (map == null)
            {
                ExHelper.RequiredNotConnected(nv.edl(9112));
            }
            base.Commit(map, oa.edr(1) != 0, oa.edr(1) != 0);
        }

        internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
        {
            this.ExportBackThisNode(filename);
            if (pointCloud == null)
            {
                map = NodeExtensions.TransformForExport(map);
                // Runs when no points came from Build: the map is transformed for export and
                // converted to points, with IgnoreZeroValues passed to that conversion.
                pointCloud = SerializableMap.ConvertToPointCloud(map, oa.edr(1) != 0, IgnoreZeroValues);
            }
            else
            {
                int maximumResolution = NodeGlobals.GetMaximumResolution();
                // Supplied points are capped only when the map is wider than the maximum and
                // LicenseType equals the default FloatingLicense. For example, with a maximum of
                // 1024 and a 2048-wide map, a 5000-point array keeps its first 1024 points and the
                // map is resized to 1024.
                if (map.Resolution.X > maximumResolution && NodeGlobals.LicenseType == default(FloatingLicense))
                {
                    if (pointCloud.Length >= maximumResolution)
                    {
                        pointCloud = pointCloud.Take(maximumResolution).ToArray();
                    }
                    map = Transformer.Resize(map, new Resolution(maximumResolution), (Transformer.ResizeMethod)oa.edr(1));
                }
            }
            if (Format == (PointCloudFormats)oa.edr(3))
            {
                MeshExportOptions options = new MeshExportOptions
                {
                    Scale = Scale,
                    Centered = CenterPivot,
                    Vertices = map.Resolution.Area
                };
                // Vertices comes from the map's area, not from the number of points.
                NodeExtensions.ExportObj(filename, pointCloud.ToArray(), options);
            }
            else if (Format != (PointCloudFormats)oa.edr(2))
            {
                // Reached when Format is neither the Obj value nor oa.edr(2). For oa.edr(2) no
                // file is written, but FinishExportBackThisNode still runs. The last argument is
                // true only when Format equals oa.edr(1).
                PointCloudExporter.Export(filename, pointCloud.ToArray(), new MeshExportOptions
                {
                    Scale = Scale,
                    Centered = CenterPivot
                }, Format == (PointCloudFormats)oa.edr(1));
            }
            this.FinishExportBackThisNode(filename);
        }
    }
}
