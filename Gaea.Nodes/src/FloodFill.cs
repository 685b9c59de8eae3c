/*
 * Fills connected regions of the input map along one of three paths chosen by Type. The Color path
 * and the default path call Functions.FloodFill.Process and commit a profile, scaled when Gain is
 * below 1, to the main output and a map to the Out port. The Solid path calls
 * SolidFloodFill.Process with the colour settings and commits one colour result. UpdateUI sets
 * VisibilityTable entries from the current Type and ColorSource. Build reads every property at the
 * moment it runs.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.CompoundMath;
using DalsaTec.Gaea.Engine.FlowFX;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Functions;

namespace DalsaTec.Gaea.Nodes
{
    [DalsaTec.Gaea.Engine.Fx.NewAttribute(DalsaTec.Gaea.Engine.Fx.NewNodeType.New)]
    [DalsaTec.Gaea.Engine.Fx.NameAttribute("FloodFill")]
    [DalsaTec.Gaea.Engine.Fx.FamilyAttribute("Profile")]
    [DalsaTec.Gaea.Engine.Fx.ClassificationAttribute(DalsaTec.Gaea.Engine.Fx.Classification.UseCasePreferred)]
    [DalsaTec.Gaea.Engine.Fx.ToolboxAttribute(DalsaTec.Gaea.Engine.Fx.NodeCategory.Video)]
    [DalsaTec.Gaea.Engine.Fx.ShortCodeAttribute("ff")]
    public class FloodFill : DalsaTec.Gaea.Engine.Fx.Node 
    {
        #region Public

        /// <summary>
        /// Selects the branch in Build and drives visibility in UpdateUI. It starts at the enum's
        /// zero value.
        /// </summary>
        private FloodFillType _type = 0;
        [DalsaTec.Gaea.Engine.Fx.IsPrime]
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(DalsaTec.Gaea.Engine.Fx.Parameters.Enumeration)]
        [DalsaTec.Gaea.Engine.Fx.Group("Selection", GroupType.Header)]
        public FloodFillType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Passed as a Vector2 (X, Y) to all three fill calls, and defaults to X = 0, Y = 1.
        /// </summary>
        private DalsaTec.Gaea.Engine.Fx.Float2 _range = new DalsaTec.Gaea.Engine.Fx.Float2(0, 1f);
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0, 1, 0, 1)]
        public DalsaTec.Gaea.Engine.Fx.Float2 Range
        {
            get { return _range; }
            set { _range = value; }
        }

        /// <summary>
        /// Read by the Color and default branches only. The Solid branch sends ToleranceColor
        /// instead.
        /// </summary>
        private float _tolerance = 0.25f;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0.01, 0, 1)]
        [DalsaTec.Gaea.Engine.Fx.CurveAttribute(3f)]
        public float Tolerance
        {
            get { return _tolerance; }
            set { _tolerance = value; }
        }

        /// <summary>
        /// Shares the display name "Tolerance" with the property above, but only the Solid branch
        /// sends it, as SolidFloodFillParameters.Tolerance.
        /// </summary>
        private float _toleranceColor = 0;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0, 0, 1)]
        [DalsaTec.Gaea.Engine.Fx.CurveAttribute(3f)]
        [DalsaTec.Gaea.Engine.Fx.NameAttribute("Tolerance")]
        public float ToleranceColor
        {
            get { return _toleranceColor; }
            set { _toleranceColor = value; }
        }

        /// <summary>
        /// Read only by the Solid branch, where it is passed straight into
        /// SolidFloodFillParameters.
        /// </summary>
        private ColorSource _colorSource = ColorSource.Solid;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(DalsaTec.Gaea.Engine.Fx.Parameters.Enumeration), DalsaTec.Gaea.Engine.Fx.Group("Color Source", GroupType.Header)]
        public ColorSource ColorSource
        {
            get { return _colorSource; }
            set { _colorSource = value; }
        }

        /// <summary>
        /// Converted with ToVector3(false) and passed as the base Color of the Solid branch.
        /// </summary>
        private Color _solidColor = new Color(0.5f, 0.5f, 0.45f);
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0.5, 0, 1)]
        public Color SolidColor
        {
            get { return _solidColor; }
            set { _solidColor = value; }
        }

        /// <summary>
        /// Hue, Saturation and Value reach only the Solid branch, as HueVariation,
        /// SaturationVariation and ValueVariation. All three default to 0.
        /// </summary>
        private float _hue = 0;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0, 0, 1)]
        [DalsaTec.Gaea.Engine.Fx.CurveAttribute(5f)]
        [DalsaTec.Gaea.Engine.Fx.Group("Color Variation", GroupType.Header)]
        public float Hue
        {
            get { return _hue; }
            set { _hue = value; }
        }

        private float _saturation = 0;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0, 0, 1)]
        public float Saturation
        {
            get { return _saturation; }
            set { _saturation = value; }
        }

        private float _value = 0;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0, 0, 1)]
        public float Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Sent as Angle only in the Color branch. The default branch leaves Angle unset.
        /// </summary>
        private float _direction = 0;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0,0,360)]
        [DalsaTec.Gaea.Engine.Fx.Group("Gradient", GroupType.Header)]
        public float Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }

        /// <summary>
        /// Scales the committed profile only when below 1. With Gain 0.5 every profile value is
        /// halved, while the map sent to Out keeps its full values. At the default 1 the results
        /// pass through untouched.
        /// </summary>
        private float _gain = 1;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(1, 0, 1)]
        public float Gain
        {
            get { return _gain; }
            set { _gain = value; }
        }

        /// <summary>
        /// Sent as IrregularEdgeSeed, and only in the Color branch.
        /// </summary>
        private float _angularJitter = 0;
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(0,0,360)]
        public float AngularJitter
        {
            get { return _angularJitter; }
            set { _angularJitter = value; }
        }


        /// <summary>
        /// Drawn from Global.GetRandomSeed when the node is created. The Solid branch casts it to
        /// uint, so -1 becomes 4294967295 there.
        /// </summary>
        private int _seed = Global.GetRandomSeed();
        [DalsaTec.Gaea.Engine.Fx.ParameterAttribute(DalsaTec.Gaea.Engine.Fx.Parameters.Seed)]
        public int Seed
        {
            get { return _seed; }
            set { _seed = value; }
        }


        #endregion

        public FloodFill()
        {
            Name = "FloodFill";
            // Ports are added in the order In, Constrain, Out. The Color branch reads its
            // constraint from Ins[1].
            Ports.Add(new DalsaTec.Gaea.Engine.Fx.Port("In", DalsaTec.Gaea.Engine.Fx.PortType.In));
            Ports.Add(new DalsaTec.Gaea.Engine.Fx.Port("Constrain", DalsaTec.Gaea.Engine.Fx.PortType.FixedInput));
            Ports.Add(new DalsaTec.Gaea.Engine.Fx.Port("Out", DalsaTec.Gaea.Engine.Fx.PortType.In));
        }

        /// <summary>
        /// Range through AngularJitter are shown only for Solid, Seed is shown for every other
        /// Type, and Hue and Saturation only for Color. ColorSource is shown while its own value is
        /// Solid.
        /// </summary>
        internal override void UpdateUI()
        {
            var isColorMode = Type == FloodFillType.Color;

            var isSolidMode = Type == FloodFillType.Solid;
            VisibilityTable[nameof(ToleranceColor)] = isSolidMode;
            VisibilityTable[nameof(Range)] = isSolidMode;
            VisibilityTable[nameof(Tolerance)] = isSolidMode;
            VisibilityTable[nameof(Direction)] = isSolidMode;
            VisibilityTable[nameof(Gain)] = isSolidMode;
            VisibilityTable[nameof(AngularJitter)] = isSolidMode;
            
            VisibilityTable[nameof(Seed)] = (isSolidMode == false);
            VisibilityTable[nameof(ColorSource)] = (ColorSource == ColorSource.Solid);
            VisibilityTable[nameof(Hue)] = isColorMode;
            VisibilityTable[nameof(Saturation)] = isColorMode;
            VisibilityTable[nameof(Seed)] = (isSolidMode == false);
        }

        internal override void Build()
        {
            // The single input map is shared by whichever branch runs.
            Map input = In;
            switch (Type)
            {
                case FloodFillType.Color:
                    {
                        // 1. Ins 
                        RenderAsMask(true);
                        // The map stays null when the Constrain input is unconnected, and that
                        // null travels on inside the tuple passed to Process.
                        Map constrainMap = null;
                        if (Ins[1].IsConnected==true)
                        {
                            constrainMap = Ins[1].GetMap();
                        }

                        // 2. Call Function 
                        var mp = new FloodFillParameters()
                        {
                            Angle = Direction,
                            Range = new Vector2(Range.X, Range.Y),
                            Tolerance = Tolerance,
                            IrregularEdgeSeed = AngularJitter,
                            Seed = Seed
                        };
                        // Returns both a Profile and an Out map. The profile becomes the main
                        // output and Out goes to the named port.
                        var results = Functions.FloodFill.Process(mp, (input, constrainMap));

                        // Fill the Profile Map 
                        Commit(Gain < 1 ? results.Profile * Gain : results.Profile, true, true);

                        // Fill the Out Map
                        Commit(nameof(Out), results.Out, null);
                        break;
                    }
                // As in the Color branch, the constraint comes from Ins[1] and stays null while
                // that port is unconnected.
                case FloodFillType.Solid:
                    {

                        // 1. Ins 
                        Map constrainMap = Ins[1].IsConnected ? Ins[1].GetMap() : null;

                        // 2. Call Function 
                        var mp = new SolidFloodFillParameters()
                        {
                            Range = new Vector2(Range.X, Range.Y),
                            Tolerance = ToleranceColor,
                            ColorSource = ColorSource,
                            HueVariation = Hue,
                            SaturationVariation = Saturation,
                            ValueVariation = Value,
                            Color = SolidColor.ToVector3(false),
                            Seed = (uint)Seed,
                        };
 
                        // Returns a single map, which is committed as the main output.
                        var results = SolidFloodFill.Process(mp, (input, constrainMap));

                        // Fill the Profile Map 
                        Commit(results, true, true);

                        // Switches the preview to colour and turns mask rendering off after the
                        // commit, whereas the other branches turn mask rendering on before
                        // processing.
                        RenderAsColor(true);
                        RenderAsMask(false);

                        break;
                    }

                // Covers every Type other than Color and Solid. It passes the input without a
                // constraint map and leaves Angle and IrregularEdgeSeed at their defaults.
                default:
                    {
                        RenderAsMask(true);

                        // 1. Call Function 
                        var mp = new FloodFillParameters()
                        {
                            Range = new Vector2(Range.X, Range.Y),
                            Tolerance = Tolerance,
                            Seed = Seed
                        };
                        var results = Functions.FloodFill.Process(mp, input);

                        // The same unscaled results are committed to "Out" below, so Gain changes
                        // only the main output.
                        Commit(Gain < 1 ? results * Gain : results, true, true);
                         
                        Commit("Out", results, null);

                        break;
                    }
            }
        }
 
    }
}
