/*
 * Turns a connected height map into exported terrain mesh files, one per level of detail and
 * optionally one per split tile. Build copies the input, applies artifact reduction under legacy
 * topology and commits the result. StartExport names the output file and hands the input to
 * ExportMap. ExportMap sends legacy topology to ExportLegacy; otherwise it resolves the
 * unit-specific offsets, validates every level, and writes each level through the adaptive
 * exporter or through Write and WriteTile. UpdateUI reads the same settings to toggle parameter
 * visibility and to precompute the vertex and face counts shown in MeshInfo or LODInfo.
 */
using System.Numerics;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes
{
	[Name("Mesher")]
	[Family("Assets")]
	[Toolbox(NodeCategory.Export)]
	[ShortCode("me")]
	[Classification(Classification.Export)]
	[Icon("x-mesher")]
    public class Mesher : Node
    {
        public Mesher()
        {
            Name = "Mesher";
            // Masking is switched off for this node.
            CanMask = false;
        }

		/// <summary>
		/// Selects the file extension through Extension, and with it the exporter's output format.
		/// </summary>
		[IsPrime]
		[Parameter(Parameters.Behavior, MesherFormats.OBJ, 0f, 1f)]
        public MesherFormats Format { get; set; } = MesherFormats.OBJ;

		[Parameter(Parameters.Behavior, Topology.Structured, 0f, 1f)]
		[ForceRegenerate(false)]
        public Topology Topology { get; set; }

		/// <summary>
		/// Hint text filled by UpdateUI from the chosen topology. It is not serialized.
		/// </summary>
		[Parameter(Parameters.Hints)]
		[JsonIgnore]
        public string TopologyWarning { get; set; } = "";

		/// <summary>
		/// Read only under legacy topology, where Build runs the map through Profiles.GraphicEQ.
		/// Increase and Reduce differ only in the sixth band argument.
		/// </summary>
		[Parameter(Parameters.Behavior, Generic3.None, 0f, 1f)]
        public Generic3 ArtifactReduction { get; set; } = Generic3.None;
		
		[Parameter(false, 0f, 1f)]
		[Name("Create UVs")]
        public bool CreateUVs
		{
			get;
			set;
		} = false;
		
		[Parameter(false, 0f, 1f)]
        public bool CreateWalls
		{
			get;
			set;
		} = false;

		[Parameter(Parameters.Framework, LOD.None, 0f, 1f)]
		[ForceRegenerate(true)]
        public LOD LevelOfDetail { get; set; } = LOD.None;

		[Parameter(Parameters.Behavior, MeshScale.Normalized, 0f, 1f)]
        public MeshScale Scale { get; set; }

		[Separator]
		[Parameter(false, 0f, 1f)]
        public bool CreateNormals
		{
			get;
			set;
		} = false;

		[Parameter(Parameters.Behavior, TextureCoordinateMode.Gaea, 0f, 1f)]
        public TextureCoordinateMode UVMode { get; set; } = TextureCoordinateMode.Gaea;

		[Parameter(Parameters.Behavior, TextureVOrigin.BottomLeft, 0f, 1f)]
		[Name("UV Origin")]
        public TextureVOrigin UVOrigin { get; set; } = TextureVOrigin.BottomLeft;

		/// <summary>
		/// Not a parameter and not serialized. It is passed as is into TerrainMeshOptions.FlipV.
		/// </summary>
		[JsonIgnore]
        public bool FlipV { get; set; } = false;

		[Separator]
		[Parameter(true, 0f, 1f)]
        public bool CenterPivot
		{
			get;
			set;
		} = true;

		[Parameter(Parameters.Behavior, TerrainUpAxis.Y, 0f, 1f)]
        public TerrainUpAxis UpAxis { get; set; } = TerrainUpAxis.Y;

		[Parameter(Parameters.Behavior, ObjEdgeGeometry.None, 0f, 1f)]
        public ObjEdgeGeometry Edge { get; set; } = ObjEdgeGeometry.None;

		/// <summary>
		/// The three HeightOffset properties are unit variants of one setting. UpdateUI shows only
		/// the one matching Scale, and ExportMap reads only that one; Normalized is also the
		/// fallback for any other Scale value.
		/// </summary>
		[Parameter(0f, 0f, 1f)]
		[Name("Height Offset")]
        public float HeightOffsetNormalized { get; set; } = 0.0f;
		[Parameter(0f, 0f, 1f)]
		[Name("Height Offset")]
        public float HeightOffsetMeters { get; set; } = 0.0f;
		[Parameter(0f, 0f, 1f)]
		[Name("Height Offset")]
        public float HeightOffsetKilometers { get; set; } = 0.0f;

		/// <summary>
		/// Used only when Edge is SolidWalls. The unit variant is picked by Scale, as with
		/// HeightOffset.
		/// </summary>
		[Parameter(0f, 0f, 1f)]
		[Name("Base Elevation")]
        public float BaseHeightNormalized { get; set; } = 0.0f;
		[Parameter(0f, 0f, 1f)]
		[Name("Base Elevation")]
        public float BaseHeightMeters { get; set; } = 0.0f;
		[Parameter(0f, 0f, 1f)]
		[Name("Base Elevation")]
        public float BaseHeightKilometers { get; set; } = 0.0f;

		/// <summary>
		/// Used only when Edge is EdgeSkirt. ExportMap rejects a selected value that is not finite
		/// or is zero or below.
		/// </summary>
		[Parameter(0.1f, 0f, 1f)]
		[Name("Skirt Depth")]
        public float SkirtDepthNormalized { get; set; } = 0.1f;
		[Parameter(10f, 0f, 1f)]
		[Name("Skirt Depth")]
        public float SkirtDepthMeters { get; set; } = 10.0f;
		[Parameter(0.01f, 0f, 1f)]
		[Name("Skirt Depth")]
        public float SkirtDepthKilometers { get; set; } = 0.01f;

		[Separator]
		[Parameter(false, 0f, 1f)]
		public bool SplitToTiles { get; set; } = false;

		/// <summary>
		/// Honoured only when SplitToTiles is set. ExportMap also requires it to stay below
		/// VerticesPerSide at every LOD, because each tile needs at least one cell per axis.
		/// </summary>
		[Parameter(1f, 1f, 64f)]
        public int TilesPerAxis { get; set; } = 1;

		[Separator]
		[Parameter(2049f, 2f, 16385f)]
		[Name("Vertices Per Side")]
		[ForceRegenerate(true)]
        public int VerticesPerSide { get; set; } = 2049;

		[Parameter(50000f, 4f, 1e+07f)]
		[Name("Adaptive Target Vertices")]
        public int AdaptiveTargetVertices { get; set; } = 50000;

		/// <summary>
		/// Number of extra levels after LOD 0. Each level uses (n + 1) / 2 vertices per side of the
		/// previous one, with a floor of 2.
		/// </summary>
		[Parameter(0f, 0f, 8f)]
		[Name("Generate LODs")]
        public int LODs { get; set; } = 0;

		/// <summary>
		/// Filled by UpdateUI for non-legacy topology and cleared under legacy. LODInfo below is
		/// the legacy counterpart.
		/// </summary>
		[Parameter(Parameters.Hints)]
		[TextFormat(false, true, "")]
		[JsonIgnore]
        public string MeshInfo { get; set; } = "";

		[Parameter(Parameters.Hints)]
		[TextFormat(false, true, "")]
		[JsonIgnore]
        public string LODInfo { get; set; } = "";

        /// <summary>
        /// Recomputes which parameters are visible and rebuilds the preview text. isObj is true
        /// only for legacy topology, so every legacy-only control is keyed to it and the newer
        /// exporter controls to its negation.
        /// </summary>
        internal override void UpdateUI()
        {
			var isLegacyUI = IsLegacyTopology;
			var split = SplitToTiles;
			
			bool isObj = isLegacyUI;
			VisibilityTable[nameof(ArtifactReduction)] = isObj;
			
			TopologyWarning = Topology switch
			{
				Topology.Legacy => "Structured topology resamples the exact selected tile with jittered structured samples. Height detail is expected; face count stays stable.",
				Topology.Adaptive => "Adaptive topology resamples the exact selected tile per level. Generated vertices are clamped inside the selected tile, so hidden tile overlap/psd offsets do not shift the mesh.",
				_ => ""
			};
			
			VisibilityTable[nameof(TopologyWarning)] = isObj;
			VisibilityTable[nameof(CreateUVs)] = isObj;
			VisibilityTable[nameof(CreateWalls)] = isObj;
			VisibilityTable[nameof(LevelOfDetail)] = isObj;
			VisibilityTable[nameof(UVMode)] = !isObj;
			VisibilityTable[nameof(UpAxis)] = !isObj;
			VisibilityTable[nameof(Edge)] = !isObj;
			VisibilityTable[nameof(LODs)] = !isObj;
			VisibilityTable[nameof(MeshInfo)] = !isObj;
			VisibilityTable[nameof(AdaptiveTargetVertices)] = Topology == Topology.Adaptive;
			VisibilityTable[nameof(SplitToTiles)] = !isObj;
			VisibilityTable[nameof(LODInfo)] = isObj;
			
			// Exactly one unit variant of each offset is visible, chosen by Scale. Base elevation
			// additionally needs SolidWalls and skirt depth needs EdgeSkirt.
			VisibilityTable[nameof(HeightOffsetNormalized)] = !isObj && Scale == MeshScale.Normalized;
			VisibilityTable[nameof(HeightOffsetMeters)] = !isObj && Scale == MeshScale.Meter;
			VisibilityTable[nameof(HeightOffsetKilometers)] = !isObj && Scale == MeshScale.Kilometer;
			
			VisibilityTable[nameof(BaseHeightNormalized)] = !isObj && Edge == ObjEdgeGeometry.SolidWalls && Scale == MeshScale.Normalized;
			VisibilityTable[nameof(BaseHeightMeters)] = !isObj && Edge == ObjEdgeGeometry.SolidWalls && Scale == MeshScale.Meter;
			VisibilityTable[nameof(BaseHeightKilometers)] = !isObj && Edge == ObjEdgeGeometry.SolidWalls && Scale == MeshScale.Kilometer;
			VisibilityTable[nameof(SkirtDepthNormalized)] = !isObj && Edge == ObjEdgeGeometry.EdgeSkirt && Scale == MeshScale.Normalized;
			VisibilityTable[nameof(SkirtDepthMeters)] = !isObj && Edge == ObjEdgeGeometry.EdgeSkirt && Scale == MeshScale.Meter;
			VisibilityTable[nameof(SkirtDepthKilometers)] = !isObj && Edge == ObjEdgeGeometry.EdgeSkirt && Scale == MeshScale.Kilometer;
			
			bool solidWalls = Edge == ObjEdgeGeometry.SolidWalls;
			bool edgeSkirt = Edge == ObjEdgeGeometry.EdgeSkirt;
			
			VisibilityTable[nameof(UVOrigin)] = isObj ? CreateUVs : UVMode != TextureCoordinateMode.None;
			VisibilityTable[nameof(VerticesPerSide)] = true;
			VisibilityTable[nameof(TilesPerAxis)] = !isObj && split;
			
			if (isObj)
			{
				MeshInfo = "";
				
				// Legacy preview halves with plain integer division. For example, 2049 gives 2049,
				// then 1024, then 512 vertices per side, and LOD 0 shows 4,198,401 vertices and
				// 2048 x 2048 = 4,194,304 faces.
				int previewVertices = Math.Max(2, VerticesPerSide);
				
				var lodSb = new System.Text.StringBuilder();

				for (int lod = 0; lod <= (int)LevelOfDetail; lod++)
				{
					long lodFaces =
						(long)(previewVertices - 1) *
						(long)(previewVertices - 1) *
						(Topology == Topology.Legacy ? 1L : 2L);

					lodSb.AppendLine($"{(lod != 0 ? $"LOD {lod}" : "LOD 0")}: {previewVertices:N0}x{previewVertices:N0}, {((long)previewVertices * previewVertices):N0} vertices, faces {lodFaces:N0}");

					previewVertices = Math.Max(2, previewVertices / 2);
				}
				
				LODInfo = lodSb.ToString();
				return;
			}
			
			// Tile count per axis for the preview, never below 1 even if TilesPerAxis is 0.
			int tiles = SplitToTiles ? Math.Max(1, TilesPerAxis) : 1;
			
			if (Topology == Topology.Adaptive)
			{
				var asb = new System.Text.StringBuilder();

				asb.AppendLine($"Adaptive target {AdaptiveTargetVertices:N0} vertices");

				int adaptiveSize = Math.Max(2, VerticesPerSide);

				// The adaptive preview only gives upper bounds, because the real count depends on
				// the adaptive target per tile. The size halves as (n + 1) / 2, so 2049 becomes
				// 1025, then 513.
				for (int lod = 0; lod <= LODs; lod++)
				{
					asb.AppendLine($"{(lod != 0 ? $"LOD {lod}" : "LOD 0")}: up to {adaptiveSize:N0} vertices per side, up to {(tiles * tiles):N0} tile(s), adaptive target per tile");

					adaptiveSize = Math.Max(2, (adaptiveSize + 1) / 2);
				}
				if (tiles > 1)
				{
					asb.AppendLine("Adaptive PSD tile fetches are read windows; generated vertices are clamped to exact seam-safe tile bounds.");
				}
				MeshInfo = asb.ToString();
				return;
			}
			
			var sb = new System.Text.StringBuilder();
			sb.AppendLine(Topology.ToString());
			int s0 = Math.Max(2, VerticesPerSide);
			int generated = Math.Max(1, LODs + 1);

			for (int lod = 0; lod < generated; lod++)
			{
				// When a level has fewer cells than tiles per axis, it gets a note instead of
				// counts. The size still halves, so later levels keep the same sequence.
				if (s0 - 1 < tiles)
				{
					sb.AppendLine($"LOD {lod}: current tile tessellation is clamped to {tiles} tiles per axis because SamplesPerSide must be greater than TilesPerAxis.");
					s0 = Math.Max(2, (s0 + 1) / 2);

					continue;
				}

				long vertices = 0;
				long faces = 0;
				long tilesTotal = 0;

				for (int y = 0; y < tiles; y++)
				{
					for (int x = 0; x < tiles; x++)
					{
						// Splits s0 - 1 cells into tiles nearly equal runs, and the + 1 adds the
						// seam vertex that neighbouring tiles share. With s0 = 2049 and 3 tiles,
						// the boundaries 0, 682, 1365 and 2048 give 683, 684 and 684 vertices.
						int localX = (int)((long)(x + 1) * (s0 - 1) / tiles)
								   - (int)((long)x * (s0 - 1) / tiles) + 1;

						int localY = (int)((long)(y + 1) * (s0 - 1) / tiles)
								   - (int)((long)y * (s0 - 1) / tiles) + 1;

						bool hasWalls = solidWalls || edgeSkirt;

						// Number of boundary cells around the tile, which is the number of wall
						// quads when walls or skirts are on.
						long wallVertices = 2L * (localX - 1) + 2L * (localY - 1);

						// Adds a duplicated ring of perimeter vertices plus four corners for
						// walls, and four more base vertices for solid walls. A 3x3 tile gives 9
						// vertices bare, 33 with a skirt and 37 with solid walls.
						long tileVertices =
							(long)localX * localY +
							(hasWalls ? 2L * (wallVertices + 4L) : 0L) +
							(solidWalls ? 4L : 0L);

						// Counts quads: grid cells, plus wall quads, plus one base quad for solid
						// walls. Doubling below turns them into triangles, so a 3x3 tile gives 8,
						// 24 or 26 faces.
						long tileFaces =
							(long)(localX - 1) * (localY - 1) +
							(hasWalls ? wallVertices : 0L) +
							(solidWalls ? 1 : 0);

						vertices += tileVertices;
						faces += tileFaces * 2L;
						tilesTotal++;
					}
				}

				sb.AppendLine($"{(lod != 0 ? $"LOD {lod}" : "LOD 0")}: source {s0:N0}x{s0:N0}, generated total {vertices:N0} vertices, {faces:N0} faces, tile meshes: {tilesTotal:N0}");

				s0 = Math.Max(2, (s0 + 1) / 2);
			}
			
			
			if (tiles > 1)
			{
				sb.AppendLine($"Each of the {tiles}x{tiles} tiles rebuilds its own topology; the smallest tiles are limited by seam sharing requirements.");
			}

			if (UVMode == TextureCoordinateMode.UDIM)
			{
				sb.AppendLine("VarianceSplit UDIM export enabled: per-LOD mesh exports are generated and loaded as a Maya-compatible .udim source set.");
			}

			if (UVMode != TextureCoordinateMode.None)
			{
				sb.AppendLine($"UV origin: {UVOrigin} (built-in UV layers)");
			}

			MeshInfo = sb.ToString();
		}

        internal override void Build()
        {
            // Width is cast to int before the power-of-two test. The same rule is checked again in
            // ExportMap, so export fails on its own as well.
            if (Topology == Topology.Adaptive && !System.Numerics.BitOperations.IsPow2((int)Session.Terrain.Width))
            {
                throw ExHelper.NodeFailed("Adaptive topology currently requires a power-of-2 map size");
            }

            // The upstream map is copied so that the artifact-reduction filter does not alter the
            // connected node's map.
            Map map = In?.GetMap()?.Copy();

            if (map is null)
            {
                throw ExHelper.RequiredNotConnected("Mesher");
            }

            if (IsLegacyTopology)
            {
                map = ArtifactReduction switch
                {
                    Generic3.Increase => Profiles.GraphicEQ(map, 1f, 1f, 1f, 1f, 1f, 1f, 0),
                    Generic3.Reduce => Profiles.GraphicEQ(map, 1f, 1f, 1f, 1f, 1f, 0, 0),
                    _ => map,
                };
            }

            Commit(map, true, true);
        }


        /// <summary>
        /// The file goes to the build's output folder with the node's name and id, so two nodes
        /// named alike do not collide. The finishing message runs in finally, so it is raised even
        /// when the export throws.
        /// </summary>
        internal override void StartExport()
        {
            // Id is appended to the file name; Extension throws here if Format has no mapping.
            string file = BuildOrchestrator.BuildFileName(this, "_" + Id, string.Empty, Extension);
            BuildOrchestrator.RaiseNodeMessage(this, file);

            try
            {
                // The map is read again from the input port at export time rather than reused from
                // Build.
                Map map= In?.GetMap()?.Copy();

                if (map is null)
                {
                    throw ExHelper.RequiredNotConnected("Map export");
                }

                ExportMap(map, file);
            }
            finally
            {
                BuildOrchestrator.RaiseNodeWarning(this, file);
            }
        }
		
        /// <summary>
        /// Validates all settings and levels before any file is written, then writes one file per
        /// LOD, or one per tile per LOD. LOD 0 keeps the stem, and later levels add _lod1, _lod2
        /// and so on.
        /// </summary>
        internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
        {
            ArgumentNullException.ThrowIfNull(map, "map");

            if (Topology == Topology.Adaptive && !System.Numerics.BitOperations.IsPow2((int)Session.Terrain.Width))
            {
                throw ExHelper.NodeFailed("Adaptive topology export currently requires a power-of-2 map size");
            }

            // Forces the extension to match Format, whatever extension the caller supplied.
            filename = Path.ChangeExtension(filename, Extension);

            if (IsLegacyTopology)
            {
                ExportLegacy(map, filename, extraObjects);
                return;
            }

            bool solidWalls = Edge == ObjEdgeGeometry.SolidWalls;
            bool edgeSkirt = Edge == ObjEdgeGeometry.EdgeSkirt;

            float heightOffset = Scale switch
            {
                MeshScale.Meter => HeightOffsetMeters,
                MeshScale.Kilometer => HeightOffsetKilometers,
                _ => HeightOffsetNormalized,
            };

            float baseHeight = Scale switch
            {
                MeshScale.Meter => BaseHeightMeters,
                MeshScale.Kilometer => BaseHeightKilometers,
                _ => BaseHeightNormalized,
            };

            float skirtDepth = Scale switch
            {
                MeshScale.Meter => SkirtDepthMeters,
                MeshScale.Kilometer => SkirtDepthKilometers,
                _ => SkirtDepthNormalized,
            };

            // The exceptions below always report the Normalized property name, whichever unit
            // variant was actually checked.
            if (!float.IsFinite(heightOffset))
            {
                throw new ArgumentOutOfRangeException(nameof(HeightOffsetNormalized));
            }

            if (solidWalls && !float.IsFinite(baseHeight))
            {
                throw new ArgumentOutOfRangeException(nameof(BaseHeightNormalized));
            }

            if (edgeSkirt && (!float.IsFinite(skirtDepth) || skirtDepth <= 0f))
            {
                throw new ArgumentOutOfRangeException(nameof(SkirtDepthNormalized));
            }

            int selectedTiles = SplitToTiles ? TilesPerAxis : 1;
            // Checks the LOD 0 tile count; the loop further down repeats the check for every
            // smaller level.
            if (selectedTiles < 1 || selectedTiles > VerticesPerSide - 1)
            {
                throw new ArgumentOutOfRangeException(nameof(TilesPerAxis));
            }

            map = map.Copy().TransformStructuredColor().Channels();
            map = Profiles.PeakPreserve(map);

            // Meter and normalized keep map units and kilometer divides by 1000. The first two
            // components of TerrainSize both come from the terrain width and the third from its
            // height.
            float scale = Scale switch
            {
                MeshScale.Meter => 1f,
                MeshScale.Kilometer => 0.001f,
                _ => 1f,
            };

            bool useWorldScale = Scale is MeshScale.Meter or MeshScale.Kilometer;

            var opt = new TerrainMeshOptions
            {
                TerrainSize = new Vector3(
                    Session.Terrain.Width * scale,
                    Session.Terrain.Width * scale,
                    Session.Terrain.Height * scale),
                UseWorldScale = useWorldScale,
                CenterMesh = CenterPivot,
                Topology = MeshTopology.Grid,
                UVMode = UVMode,
                FlipV = FlipV,
                VOrigin = UVOrigin,
                GenerateNormals = CreateNormals,
                UpAxis = UpAxis,
                SolidBase = solidWalls,
                HeightOffset = heightOffset,
                BaseHeight = baseHeight,
                SkirtDepth = edgeSkirt ? skirtDepth : 0f,
            };
			
			// A Tile passed as the first extra object is rejected here. The legacy path above
			// instead reads its position as the mesh's top-left.
			if (extraObjects is not null && extraObjects.Length > 0 && extraObjects[0] is Tile)
			{
				throw new NotSupportedException("The high-quality TerrainMeshExporter path is map-level. Raw tile-window export is intentionally not used here because it can distort world scale/topology. Disable split mode or refactor the PSD + tile information into the mesher before re-enabling this path.");
			}

			string directory = Path.GetDirectoryName(filename) ?? "";
			string stem = Path.GetFileNameWithoutExtension(filename);
			string extension = Extension;
			int baseVertices = VerticesPerSide;

			if (baseVertices < 2 || baseVertices > 16385)
			{
				throw new ArgumentOutOfRangeException(nameof(VerticesPerSide));
			}

			if (LODs < 0 || LODs > 8)
			{
				throw new ArgumentOutOfRangeException(nameof(LODs));
			}

			if (Topology == Topology.Adaptive && baseVertices < 3)
			{
				throw new ArgumentOutOfRangeException(
					nameof(VerticesPerSide),
					"VerticesPerSide is too small for adaptive topology");
			}

			// An empty directory part means the current folder, so "." is created in place of an
			// empty path.
			Directory.CreateDirectory(string.IsNullOrEmpty(directory) ? "." : directory);

			int levelCount = Math.Max(1, LODs + 1);
			
			int levelVertices = baseVertices;

			// Dry run of the LOD halving so that a failing level aborts before LOD 0 is written.
			// For example, VerticesPerSide 3 with LODs 2 goes from 3 to 2, and the next step stays
			// at 2 and throws.
			for (int lod = 0; lod < levelCount; lod++)
			{
				if (selectedTiles > levelVertices - 1)
				{
					throw new InvalidOperationException(
						$"LOD {lod} has too few vertices for {selectedTiles} split tiles per axis. " +
						"Increase Vertices Per Side or disable Split To Tiles.");
				}

				if (Topology == Topology.Adaptive && levelVertices < 3)
				{
					throw new InvalidOperationException($"LOD {lod} has too few vertices for adaptive topology.");
				}

				if (lod < levelCount - 1)
				{
					int nextLevelVertices = Math.Max(2, (levelVertices + 1) / 2);

					if (nextLevelVertices >= levelVertices)
					{
						throw new InvalidOperationException("The next LOD does not reduce detail.");
					}

					levelVertices = nextLevelVertices;
				}
			}

			for (int lod = 0; lod < levelCount; lod++)
			{
				if (selectedTiles > baseVertices - 1)
				{
					throw new InvalidOperationException(
						$"LOD {lod} has too few vertices for {selectedTiles} split tiles per axis. " +
						"Increase Vertices Per Side or disable Split To Tiles.");
				}

				// The same options object is reused by every level; only SamplesPerSide changes
				// per level.
				opt.SamplesPerSide = baseVertices;

				string levelStem =
					stem +
					(lod == 0 ? "" : $"_lod{lod}");

				if (Topology == Topology.Adaptive)
				{
					// A single adaptive tile is exported as tile 0,0 of 1 at the current level
					// size.
					if (selectedTiles == 1)
					{
						AdaptiveTerrainExporter.Export(
							map,
							Path.Combine(directory, levelStem + extension),
							opt,
							AdaptiveTargetVertices,
							0,0,1, baseVertices);
					}
					else
					{
						AdaptiveTerrainExporter.ExportGrid(
							map,
							(x, y) => Path.Combine(directory, levelStem + TileSuffix(opt, x, y, selectedTiles) + extension),
							opt,
							AdaptiveTargetVertices,
							selectedTiles,
							baseVertices,
							50f);
					}
				}
				else if (!SplitToTiles)
				{
					Write(map, opt, Path.Combine(directory, levelStem + extension), 0, 0, 1);
				}
				else
				{
					for (int y = 0; y < selectedTiles; y++)
					{
						for (int x = 0; x < selectedTiles; x++)
						{
							WriteTile(map, opt, directory, levelStem, extension, x, y, selectedTiles);
						}
					}
				}

				if (lod < levelCount - 1)
				{
					// (n + 1) / 2 with a floor of 2, e.g. 2049 -> 1025. The check is always false
					// after the pre-check above; kept as the same guard.
					int nextVertices = Math.Max(2, (baseVertices + 1) / 2);

					if (nextVertices >= baseVertices)
					{
						throw new InvalidOperationException("The next LOD does not reduce detail.");
					}

					baseVertices = nextVertices;
				}
			}
        }
		
		private void WriteTile(
			Map source,
			TerrainMeshOptions opt,
			string directory,
			string stem,
			string extension,
			int x,
			int y,
			int n)
		{
			Write(
				source,
				opt,
				Path.Combine(directory, stem + TileSuffix(opt, x, y, n) + extension),
				x,
				y,
				n);
		}

		/// <summary>
		/// A count of 1 exports the whole map. Otherwise only tile x, y of an n by n grid is
		/// exported.
		/// </summary>
		private void Write(
			Map source,
			TerrainMeshOptions opt,
			string path,
			int x,
			int y,
			int n)
		{
			if (n == 1)
			{
				TerrainMeshExporter.Export(source, path, opt);
				return;
			}

			TerrainMeshExporter.ExportTile(
				source,
				x,
				y,
				n,
				path,
				opt);
		}

		/// <summary>
		/// Builds a zero-padded tile suffix such as _x02_y03. In UDIM mode it appends the tile's
		/// UDIM number from TerrainMeshExporter.GetUdim.
		/// </summary>
		private static string TileSuffix(
			TerrainMeshOptions opt,
			int x,
			int y,
			int n)
		{
			string suffix = $"_x{x:D2}_y{y:D2}";

			if (opt.UVMode == TextureCoordinateMode.UDIM)
			{
				suffix += $"_{TerrainMeshExporter.GetUdim(x, y, n)}";
			}

			return suffix;
		}

        private bool IsLegacyTopology
        {
            get
            {
                return Topology == Topology.Legacy;
            }
        }

        /// <summary>
        /// The only place Format maps to a file extension. An unmapped value throws
        /// ArgumentOutOfRangeException in both StartExport and ExportMap.
        /// </summary>
        private string Extension =>
            Format switch
            {
                MesherFormats.OBJ => ".obj",
                MesherFormats.FBX => ".fbx",
                MesherFormats.DAE => ".dae",
                MesherFormats.GLTF => ".gltf",
                MesherFormats.GLB => ".glb",
                _ => throw new ArgumentOutOfRangeException(nameof(Format)),
            };


        /// <summary>
        /// Converts between two enum types by member name. The first argument only fixes T, and
        /// Enum.Parse throws if the name is not a member of T.
        /// </summary>
        static T ParseEnum<T>(T _, string name) where T : struct, Enum => Enum.Parse<T>(name);
		/// <summary>
		/// Legacy export: copies and prepares the map, upsamples it when it is narrower than
		/// VerticesPerSide, then hands all LOD generation to MeshExporter.ExportLods.
		/// </summary>
		private void ExportLegacy(Map source, string filename, object[] extraObjects)
        {
            // GLTF and GLB are refused here. Only the remaining formats reach the legacy exporter.
            if (Topology == Topology.Legacy && Format is MesherFormats.GLTF or MesherFormats.GLB)
            {
                throw new NotSupportedException("Adaptive topology currently supports OBJ and FBX export only. The legacy exporter can only write structured maximum-resolution meshes.");
            }

            Map map = source.Copy().TransformStructuredColor().Channels();

            // Only the X resolution is compared. Maps at or above VerticesPerSide are left at
            // their own size.
            if (map.Resolution.X < VerticesPerSide)
            {
                map = Transformer.Resize(map, VerticesPerSide.ToResolution());
            }

            map = Profiles.PeakPreserve(map);

            Vector2 topleft = Vector2.Zero;

            if (extraObjects is not null && extraObjects.Length > 0 && extraObjects[0] is Tile tile)
            {
                topleft = new Vector2(tile.Position.X, tile.Position.Y);
            }

            var options = new MeshExportOptions
            {
                Scale = Scale,
                Centered = CenterPivot,
                CreateTextureCoordinates = CreateUVs,
                CreateWalls = CreateWalls,
                LODCount = (int)LevelOfDetail + 1,
                Vertices = VerticesPerSide,
                TopLeft = topleft,
                CreateNormals = CreateNormals,
            };

            // UVOrigin is a TextureVOrigin, so it is matched by name into whatever enum type
            // MeshExportOptions.UVOrigin uses.
            options.UVOrigin = ParseEnum(options.UVOrigin, UVOrigin.ToString());
            MeshExporter.ExportLods(filename, map, Topology, options);
        }
    }
}
