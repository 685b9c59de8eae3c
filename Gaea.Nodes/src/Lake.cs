/*
 * Floods terrain into water masks in one of two modes chosen by Type. Realistic mode runs a
 * rainfall-driven lake solver over the input height map and a second input. The other mode fills
 * from a single picked point up to WaterLevel. Build writes the height result to the main output
 * and fills the Lakes, Ocean, River and Flow ports, and GetCustomColorMap reads those committed
 * ports back by name, so its colouring follows the last Build. The gizmo methods convert between
 * the stored X/Y and gizmo positions, and the 3D pair inverts Y through 1 minus the value.
 */
using System;
using System.Linq;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes {
    // Lake
    [Name("Lake")]
    [Family("Water")]
    [Toolbox(NodeCategory.Tools)]
    [Classification(Classification.Generator)]
    [CustomColorization]
    [Gizmo(GizmoType.Polar)]
    [Accumulator(AccummulationType.Island)]
    public class Lake : Node {
        #region Fields
        /// <summary>
        /// Chooses which Build path runs and which colouring branch GetCustomColorMap takes.
        /// </summary>
        private LakeType type;
        /// <summary>
        /// Picked flood point, -1..1 per axis, read only by the non-Realistic path, where Build
        /// turns it into a pixel index.
        /// </summary>
        private float x;
        private float y;
        /// <summary>
        /// Read by the non-Realistic path and written by the 2D gizmo's scale handle.
        /// </summary>
        private float waterLevel;
        /// <summary>
        /// These settings through sizeBias are read only by the Realistic path and go unchanged to
        /// Waters.Lakes.
        /// </summary>
        private float precipitation;
        private float smallLakes;
        private bool floodControl;
        private float waterFloor;
        private float shoreSize;
        private float altitudeBias;
        private float sizeBias;

        private Engine.Color darkBlue;
        private Engine.Color lightBlue;
        #endregion

        #region Properties
        [Group("Lake Formation", GroupType.Main)]
        [Parameter(parameterType: Parameters.SelectorList, defaultValue: LakeType.Simple, min: 0f, max: 1f)]
        public LakeType Type { get => type; set => type = value; }

        [Parameter(defaultValue: 0f, min: -1f, max: 1f)]
        public float X { get => x; set => x = value; }

        [Parameter(defaultValue: 0f, min: -1f, max: 1f)]
        public float Y { get => y; set => y = value; }

        [Parameter(defaultValue: 0.01f, min: 0f, max: 1f)]
        [Curve(4)]
        public float WaterLevel { get => waterLevel; set => waterLevel = value; }

        [Parameter(defaultValue: 10f, min: 0f, max: 300f)]
        public float Precipitation { get => precipitation; set => precipitation = value; }

        [Parameter(defaultValue: 0f, min: 0f, max: 1f)]
        public float SmallLakes { get => smallLakes; set => smallLakes = value; }

        [Parameter(defaultValue: false, min: 0f, max: 1f)]
        public bool FloodControl { get => floodControl; set => floodControl = value; }

        [Parameter(defaultValue: 0f, min: 0f, max: 1f)]
        public float WaterFloor { get => waterFloor; set => waterFloor = value; }

        [Separator]
        [Parameter(defaultValue: 0.25f, min: 0f, max: 1f)]
        public float ShoreSize { get => shoreSize; set => shoreSize = value; }

        [Parameter(defaultValue: 0.5f, min: 0f, max: 1f)]
        public float AltitudeBias { get => altitudeBias; set => altitudeBias = value; }

        [Parameter(defaultValue: 0f, min: 0f, max: 1f)]
        public float SizeBias { get => sizeBias; set => sizeBias = value; }
        #endregion

        // CTORs
        public Lake() {
            // Starting values for a new node; float fields not set here start at 0.
            waterLevel = 0.01f;
            precipitation = 10f;
            floodControl = true;
            shoreSize = 0.25f;
            altitudeBias = 0.5f;

            darkBlue = new Engine.Color(51, 51, 72);
            lightBlue = new Engine.Color(212, 13, 5);
            
            Name = "Lake";
            // Lakes, Ocean and River are exported, and Flow is preview-only; GetCustomColorMap
            // looks these ports up by the same names.
            Ports.Add(new Port("Input", PortType.In));
            Ports.Add(new Port("Precipitation", PortType.In));
            Ports.Add(new Port("Lakes", PortType.BitMask) { RenderIntent = RenderIntent.Export });
            Ports.Add(new Port("Ocean", PortType.BitMask) { RenderIntent = RenderIntent.Export });
            Ports.Add(new Port("River", PortType.BitMask) { RenderIntent = RenderIntent.Export });
            Ports.Add(new Port("Flow", PortType.BitMask) { RenderIntent = RenderIntent.Preview });
        }

        #region Gizmo

        internal override void GizmoHit(Vector3 hit) {
            // The 3D hit's Y is inverted before storing, and GetGizmoPosition applies the matching
            // 1 minus inversion when placing the gizmo.
            X = hit.X.Saturate2();
            Y = (1 - hit.Y).Saturate2();
        }

        internal override void Gizmo2DHit(Vector3 hit, float rotate = 0, float scale = 1) {
            X = hit.X.Saturate2();
            Y = hit.Y.Saturate2();
            // The 2D gizmo scale handle sets WaterLevel, so dragging it changes the flood height
            // of the simple mode.
            WaterLevel = scale.ExSaturate();
        }

        internal override Vector3 GetGizmoPosition() {
            return new Vector3(X.GetScaled(), 1 - Y.GetScaled(), 0);
        }

        internal override Vector3 Gizmo2DPosition() {
            return new Vector3(X.GetScaled(), Y.GetScaled(), 0);
        }

        internal override Vector2 GizmoRotateScale() {
            return new Vector2(0f, WaterLevel);
        }

        #endregion

        #region Custom Colorization

        internal override Map GetCustomColorMap() {
            // Optional user colouring of the input height; it is null when no CustomColor callback
            // is set, and each branch then falls back to its own base layer.
            var colors = Colorizer.CustomColor?.Invoke(In.GetMap());

            if (Type == LakeType.Realistic) {
                var lakeMap = Id.GetInput("Lakes").Data;
                
                
                // If every Lakes value is below 0.18 there is no visible lake, so a blank map is
                // returned and no colouring is done. An empty Lakes map also passes All and
                // returns blank.
                if (lakeMap.Data.All(x => x < 0.18f)) return MapFactory.CreateBlank(true, true);
                var lakeCanvas = Id.GetInput("Ocean").Data.Copy();
                var baseLayer = colors ?? Cluter.Colorize(Id.GetInput("Lakes").Data, new[] { new Engine.Color(106), new Engine.Color(212, 13, 5) });
                // One lightBlue stop followed by six darkBlue stops.
                var lakeLayer = Cluter.Colorize(lakeCanvas, new[] { lightBlue, darkBlue, darkBlue, darkBlue, darkBlue, darkBlue, darkBlue });
                // Wave shine noise is added over the water colour at the map's X resolution. The
                // simple branch uses the same arguments, so both modes share the look.
                lakeLayer += Noises.WaveShine(lakeCanvas.Resolution.X, 0, 4, 0, 1f, 119f, 0.5f, 0f, 0.1f, 0.1f, 1f, 122f, 0.1f, 1f, 236f, 122f);
                var fin = lakeLayer;
                // The water layer is combined with the base layer through the Lakes mask.
                return baseLayer.WithBitMask(fin, lakeMap);
            }

            var lakeBitmask = Id.GetInput("Lakes").Data;
            var oceansMap = Id.GetInput("Ocean").Data.Copy().Multiply(1f);
            // Without custom colours the simple mode uses a blank base, not the two-colour ramp
            // that Realistic mode falls back to.
            var oceanTest = colors ?? MapFactory.CreateBlank(true, true);
            var layer = Cluter.Colorize(oceansMap, new[] { lightBlue, darkBlue, darkBlue, darkBlue, darkBlue, darkBlue, darkBlue });

            layer += Noises.WaveShine(oceansMap.Resolution.X, 0, 4, 0, 1f, 119f, 0.5f, 0f, 0.1f, 0.1f, 1f, 122f, 0.1f, 1f, 236f, 122f);

            return oceanTest.WithBitMask(layer, lakeBitmask);
        }

        #endregion

        #region Build

        internal override void Build() {
            RenderAsMask(false);
            if (Type == LakeType.Realistic) {
                // Result indices: 0 is the main height output, 1 lakes, 2 ocean, 3 river and 4
                // flow.
                var result = Waters.Lakes(In.GetMap(), Ins[1].GetMap(), Precipitation, smallLakes, floodControl, waterFloor, shoreSize, altitudeBias, sizeBias);
                Commit(result[0], true, true);
                Commit("Lakes", result[1]);
                // Flow is subtracted from ocean and clamped to 0..1, which cuts flow paths out of
                // the Ocean output. For example, ocean 1 with flow 0.3 gives 0.7, and ocean 0.2
                // with flow 0.5 gives 0 rather than -0.3.
                Commit("Ocean", (result[2] - result[4]).Clamp(0f, 1f));
                Commit("River", result[3]);
                Commit("Flow", result[4], RenderIntent.Preview);
                return;
            }
            RenderAsMask(false);
            // Maps X from -1..1 to a pixel column. With a width of 1024, X=-1 gives 0, X=0 gives
            // (int)(0.5*1023.99)=511, and X=1 gives (int)1023.99=1023; subtracting 0.01 keeps X=1
            // in the last column instead of landing on 1024.
            var plotX = (int)((X * 0.5f + 0.5f) * (context.Resolution.X - 0.01f));
            var plotY = (int)((Y * 0.5f + 0.5f) * (context.Resolution.Y - 0.01f));

            (Map, Map, Map, Map) waters = default;
            // The wrapper fills the waters tuple through ref, and default leaves all four maps
            // unset until it runs.
            WaterSim.Wrappers.SimpleOceanLake(new WaterSim.Wrappers.SimpleOceanLakeOptions {
                Resolution = context.Resolution,
                X = plotX,
                Y = plotY,
                WaterLevel = WaterLevel,
                Enabled = true
            }, In.GetMap(), ref waters);
            var (ocean, lakes, rivers, flow) = waters;
            Commit(ocean, true, true);
            Commit("Lakes", lakes);
            // This path has no separate ocean mask, so Ocean gets an empty map while the filled
            // result goes to the main output.
            Commit("Ocean", MapFactory.CreateEmpty(true));
            Commit("River", rivers);
            Commit("Flow", flow, RenderIntent.Preview);
        }
        #endregion
    }
}
