/*
 * Passes its input terrain through unchanged and, on export, writes it as a point cloud file.
 * Build commits a copy of In and, when the upstream node is a Debris or Rivers node flagged to
 * export points, keeps that node's points in the pointCloud field. ExportMap first writes the map
 * through the base exporter and then builds points from the map if none were kept. It then hands
 * them to the PLY exporter or to the XYZ exporter, which also covers LAS. UpdateUI creates the
 * save definition that marks this node as a point-cloud export.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes
{
    [Name("PointCloud")]
    [Family("Assets")]
    [Toolbox(NodeCategory.Render)]
    [Classification(Classification.HeightErosion)]
    [ShortCode("pc")]
    class PointCloud : Node
    {
        private Engine.Services.Export.PointCloudFormats format;
        private MeshScale scale;
        private bool centerPivot;
        private bool ignoreZero;

        #region Constructor

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public PointCloud() : base()
        {
            // Pivot centring and skipping zero heights both start on, matching their parameter
            // defaults.
            centerPivot = true;
            ignoreZero = true;

            Name = "PointCloud";
            CanMask = false;
        }
        #endregion

        #region Parameters
        /// <summary>
        /// Gets or sets the file format of the exported point cloud.
        /// </summary>
        [Parameter(Parameters.Packed, Engine.Services.Export.PointCloudFormats.XYZ, 0, 1)]
        public Engine.Services.Export.PointCloudFormats Format
        {
            get { return format; }
            set { format = value; }
        }
        [Parameter(Parameters.Packed, MeshScale.Meter, 0, 1)]
        public MeshScale Scale
        {
            get { return scale; }
            set { scale = value; }
        }
        [Parameter(true, 0, 1)]
        public bool CenterPivot
        {
            get { return centerPivot; }
            set { centerPivot = value; }
        }
        [Parameter(true, 0, 1)]
        public bool IgnoreZeroValues
        {
            get { return ignoreZero; }
            set { ignoreZero = value; }
        }
        #endregion

        #region Methods

        internal override void UpdateUI()
        {
            VisibilityTable["Scale"] = Format == Engine.Services.Export.PointCloudFormats.PLY;

            // The ??= operator creates the save definition only on the first refresh and keeps the
            // same instance afterwards.
            SaveDefinition ??= new(Id, Name, Engine.Services.Export.FileFormats.PointCloud, true, false);
        }

        internal override string GetExportFilename(string portName, string suffix = "", Dictionary<string, object> criteria = null)
        {
            // Any format other than PLY, including CSV and LAS, is named with the .xyz extension.
            string ext = Format == Engine.Services.Export.PointCloudFormats.PLY ? ".ply" : ".xyz";
            return BuildOrchestrator.BuildFileName(this, portName, suffix, ext);
        }

        /// <summary>
        /// Assigned only in the Debris and Rivers branches of Build or by ExportMap, so a value set
        /// by an earlier build or export remains until one of those replaces it.
        /// </summary>
        private Vector3[]? pointCloud;
        #nullable disable
        internal override void Build()
        {
            // Pattern matching on the upstream node: a Debris with ExportPointCloud set supplies
            // its points as an array, and a Rivers with ExportHeadwaters set supplies
            // pointCloud.Data, or null when its point cloud is absent.
            if (In.GetConnectedNode() is Debris debris && debris.ExportPointCloud)
            {
                pointCloud = debris.pointCloud.ToArray();
            }
            else if (In.GetConnectedNode() is Rivers rivers && rivers.ExportHeadwaters)
            {
                pointCloud = rivers.pointCloud?.Data;
            }

            var map = In.Copy();
            if (map == null)
                ExHelper.RequiredNotConnected("In");

            Commit(map);
        }

        internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
        {
            // The base exporter receives only the map and filename, and it runs before any
            // point-cloud output.
            base.ExportMap(map, filename);

            if (pointCloud == null)
            {
                // We need to re-generate the point cloud. Make sure a network export doesn't mess up the actual node data.
                map = map.Clean();
                pointCloud = map.ToPointCloud(true, IgnoreZeroValues);
            }
            else
            {
                // Need to deal with larger than allowed exports using point cloud.
                int maxSize = ProjectSession.GetMaxResolution();
                // Trimming applies only when the map is wider than the untiled maximum and the
                // license is FloatingLicense.None. For example, with a maximum of 1024 and a
                // 2048-wide map, the points are cut to the first 1024 and the map is resized
                // bicubically to Resolution(1024).
                if (map.Resolution.X > maxSize && ProjectSession.FloatingLicenseState == FloatingLicense.None)
                {
                    if (pointCloud.Length >= maxSize)
                        pointCloud = pointCloud.Take(maxSize).ToArray();
                    map = Transformer.Resize(map, new Resolution(maxSize), Transformer.ResizeMethod.Bicubic);
                }
            }

            // PLY also passes the map's area as the vertex count. LAS output is written by the XYZ
            // writer (there is no LAS writer), and neither branch runs for CSV.
            if (Format == Engine.Services.Export.PointCloudFormats.PLY)
            {
                MapExport.SavePointCloudPly(filename, pointCloud.ToArray(), new Engine.Services.Export.MeshExportOptions { Scale = Scale, Centered = CenterPivot, Vertices = map.Resolution.Area });
            }
            else if (Format != Engine.Services.Export.PointCloudFormats.CSV)
            {
                // Export an XYZ file.
                new Engine.Services.Export.Formats.XYZ().WritePointCloud(filename, pointCloud.ToArray(), new Engine.Services.Export.MeshExportOptions { Scale = this.Scale, Centered = CenterPivot });
            }
        }
        #endregion
    }
}
