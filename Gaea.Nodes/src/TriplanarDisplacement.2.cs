/*
 * Rasterizes a mesh built from the main height input, passing three directional maps and the
 * strength and offset settings to MeshRasterizer.Run, and commits the resulting map. Build first
 * gathers the X, Y and Z maps, filling any missing one from a connected one. It then optionally
 * enhances them and optionally filters the height input. The mesh is cached in a field between
 * builds and is rebuilt only when the thumbprint of the node on the main input or a hash of
 * certain settings changes. WhenInvalidated resets those keys, and outside Normal mode the mesh is
 * released after every build.
 */
using System;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [New(NewNodeType.New)]
    [Name("TriplanarDisplacement")]
    [Family("Warp")]
    [Toolbox(NodeCategory.Warp)]
    [ShortCode("3pd")]
    [Classification(Classification.New)]
    [GizmoAttribute(GizmoType.None)]
    public class TriplanarDisplacement : Node
    {
        /// <summary>
        /// Names of the three extra input ports added in the constructor; at least one of them must
        /// be connected for Build to run.
        /// </summary>
        private const string PORT_X = "X";
        private const string PORT_Y = "Y";
        private const string PORT_Z = "Z";

        /// <summary>
        /// Cache keys recorded when the mesh was last created: the thumbprint of the node feeding
        /// the main input, and the settings hash.
        /// </summary>
        private Guid OldGuid;
        private uint oldParametersHash;

        #region Main Parameters
        [Group("Displacement")]
        [Parameter(0f, 0f, 1f)]
        [Curve(3)]
        public float Strength { get => _strength; set => _strength = value; }
        private float _strength = 0.07f;

        [Separator]
        [Parameter(1f, -1f, 1f)]
        public float XStrength { get => _xStrength; set => _xStrength = value; }
        private float _xStrength = 1f;

        [Parameter(1f, -1f, 1f)]
        public float YStrength { get => _yStrength; set => _yStrength = value; }
        private float _yStrength = 1f;

        [Parameter(1f, -1f, 1f)]
        public float ZStrength { get => _zStrength; set => _zStrength = value; }
        private float _zStrength = 1f;

        [Group("Offsets")]
        [Parameter(-0.4f, -1f, 1f)]
        public float Offset { get => _offset; set => _offset = value; }
        private float _offset = -0.94f;

        [Separator]
        [Parameter(0f, -1f, 1f)]
        public float XOffset { get => _xOffset; set => _xOffset = value; }
        private float _xOffset = 0f;

        [Parameter(0f, -1f, 1f)]
        public float YOffset { get => _yOffset; set => _yOffset = value; }
        private float _yOffset = 0f;

        [Parameter(0f, -1f, 1f)]
        public float ZOffset { get => _zOffset; set => _zOffset = value; }
        private float _zOffset = 0f;

        [Group("Options")]
        [Parameter(0f, 0f, 1f)]
        public float Horizontal { get => _horizontal; set => _horizontal = value; }
        /// <summary>
        /// Besides reaching the rasterizer, this drives UpdateUI, which shows SlopeCompensation
        /// only when Horizontal is at least 0.99.
        /// </summary>
        private float _horizontal = 0f;

        [Parameter(0f, 0f, 1f)]
        public float SlopeCompensation { get => _slopeCompensation; set => _slopeCompensation = value; }
        private float _slopeCompensation = 0f;

        [Parameter(Parameters.Conditional, ProcessInput.Autolevel, 0f, 1f)]
        public ProcessInput Enhance { get => enhance; set => enhance = value; }
        private ProcessInput
            enhance = ProcessInput.Autolevel;

        [Parameter(0f, 0f, 1f)]
        public float SimplifySurface { get => _simplify; set => _simplify = value; }
        float _simplify = 0f;

        /// <summary>
        /// High selects a GPU mesh and the extended rasterizer mode; any other value uses
        /// CreateDefsMesh with extended off.
        /// </summary>
        [Parameter(Parameters.Conditional, TriplanarDisplacementQuality.High, 0f, 1f)]
        public TriplanarDisplacementQuality Quality { get => _quality; set => _quality = value; }
        TriplanarDisplacementQuality _quality = TriplanarDisplacementQuality.High;
        #endregion

        public TriplanarDisplacement()
        {
            Name = "Triplanar Displacement";
            Ports.Add(new Port(PORT_X, PortType.In));
            Ports.Add(new Port(PORT_Y, PortType.In));
            Ports.Add(new Port(PORT_Z, PortType.In));
        }

        internal override void Build()
        {
            bool isMeshless = Quality == TriplanarDisplacementQuality.High;
            bool hasSlopeComp = Quality == TriplanarDisplacementQuality.High;

            Map heightMap = GetInputCopy(PORT_IN);
            // X falls back to Y and then Z, and a missing Y or Z reuses x. For example, with only
            // Z connected, x is a copy of Z, y refers to that same map, and z is a second copy of
            // Z.
            Map x = GetInputCopy(PORT_X) ?? GetInputCopy(PORT_Y) ?? GetInputCopy(PORT_Z);
            Map y = GetInputCopy(PORT_Y) ?? x;
            Map z = GetInputCopy(PORT_Z) ?? x;
            
            // Checked after the fallbacks, so this throws only when none of X, Y and Z is
            // connected.
            if (x == null)
                throw ExHelper.RequiredNotConnected(PORT_X);
            if (heightMap == null)
                throw ExHelper.RequiredNotConnected(PORT_IN);

            // Any Enhance value other than Autolevel or Linear leaves the three maps as they are.
            switch (Enhance)
            {
                case ProcessInput.Autolevel:
                    x = x.EnhanceAutolevel();
                    y = y.EnhanceAutolevel();
                    z = z.EnhanceAutolevel();
                    break;
                case ProcessInput.Linear:
                    x = x.EnhanceLinear();
                    y = y.EnhanceLinear();
                    z = z.EnhanceLinear();
                    break;
            }

            // The height input is filtered with an amount of 1 minus the eased slider value; at 0
            // the filter step is skipped entirely.
            if (SimplifySurface > 0f)
                heightMap = Profiles.Filter(heightMap, 1f - Map.Ease(SimplifySurface), 0, 0, FilterMode.Normal, false);

            // heightScale is terrain height divided by width, and extended follows the High
            // quality choice.
            var meshParams = new MeshRasterizer.Parameters
            {
                resolution = context.Resolution,
                heightScale = Project.Terrain.Height / Project.Terrain.Width,
                extended = hasSlopeComp,
                strength = Strength,
                verticalOffset = Offset,
                horizontal = Horizontal,
                slopeCompensation = SlopeCompensation,
                xDisplacementMod = XStrength,
                yDisplacementMod = YStrength,
                zDisplacementMod = ZStrength,
                xHorizontalOffset = XOffset,
                yHorizontalOffset = YOffset,
                zHorizontalOffset = ZOffset
            };

            /*
             * Reuse the mesh node if the settings and height node are the same.
             */
            Guid inputGuid = GetNodeInputNode(PORT_IN).Thumbprint;
            // Key built from quality, the meshless flag, the enhance mode and the simplify amount
            // in hundredths; for example, SimplifySurface 0.5 adds 50. Strengths and offsets are
            // not part of it, so changing them reuses the cached mesh.
            uint parametersHash = (uint)_quality + (uint)(isMeshless ? 1 : 0) +
                (uint)enhance +(uint)(SimplifySurface * 100f);
            // Rebuilds when no mesh is cached, the upstream thumbprint changed, or the hash
            // differs, disposing the previous mesh first.
            if (mesh == null || inputGuid != OldGuid || parametersHash != oldParametersHash)
            {
                mesh?.Dispose();
                if (isMeshless)
                    mesh = MeshNode.CreateGpuMesh(heightMap);
                else
                    mesh = MeshNode.CreateDefsMesh(heightMap);
                // Stored so the next build can compare against the settings this mesh was made
                // from.
                OldGuid = inputGuid;
                oldParametersHash = parametersHash;
            }

            // Run fills accumulator through the ref argument; it starts null, and whatever Run
            // leaves in it is committed.
            Map accumulator = null;
            var maps = (x, y, z);
            MeshRasterizer.Run(meshParams, mesh, ref maps, ref accumulator);

            // In any mode other than Normal, the mesh is disposed and cleared, so the next build
            // creates a fresh one.
            if (context.Mode != ApplicationMode.Normal)
            {
                mesh?.Dispose();
                mesh = null;
            }

            Commit(accumulator, true, true);
        }

        /// <summary>
        /// Invalidate the mesh to trigger re-calculation of the geometry the next time the node is built.
        /// </summary>
        public override void WhenInvalidated()
        {
            // Resetting both keys makes Build's comparison fail for any input whose thumbprint is
            // not Guid.Empty, so the mesh is recreated on the next build.
            oldParametersHash = 0;
            OldGuid = Guid.Empty;
        }

        /// <summary>
        /// Hide unused parameters in the UI.
        /// </summary>
        internal override void UpdateUI()
        {
            // Visible only at Horizontal 0.99 or above; for example, 0.98 hides it.
            VisibilityTable["SlopeCompensation"] = Horizontal < 0.99f ? false : true;
        }
        
        /// <summary>
        /// Subtract a stair-step band from the source, and return the result that also controls the amount of band
        /// to add to the ridge mask.
        /// </summary>
        /// <param name="band">The level of band to add.</param>
        /// <param name="f">Source value.</param>
        /// <param name="start">Point in which the stair step starts.</param>
        /// <param name="width">Width of the transition.</param>
        /// <returns>Band value.</returns>
        private float Attenuate(float band, float f, float start, float width = 1f)
        {
            /*
             * Calculate blend point. Positive steps only (though negative nominal values are possible if
             * band value is negative).
             */
            float blend = Math.Clamp((f - start) / width, 0, 1);

            /* Subtract band */
            return band * (1f - blend);
        }
    }
}
