/*
 * Holds the preset levels an erosion wizard node shows and turns them into simulation numbers.
 * Type picks one of three parameter groups, and UpdateUI shows or hides the matching properties by
 * writing to VisibilityTable under each property's name. Each setting is a Generic4 level rather
 * than a raw number. GetRecipeStandard reads the first group's levels and writes seven values back
 * through ref arguments, leaving an argument untouched when its level is not one of the four named
 * members. The node takes three fixed composite ports and keeps its own random seed.
 */
using Newtonsoft.Json;
using DalsaTec.Engine.IntelliSense;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using System;

namespace DalsaTec.Gaea.Nodes
{
    [New(NewNodeType.Wizard)]
    [Name("Wizard")]
    [Family("Erosion")]
    [ShortCode("wiz")]
    [Classification(Classification.Terrain)]
    [Toolbox(NodeCategory.Erosion)]
    public class Wizard : Node
    {
        /// <summary>
        /// Selects which parameter group UpdateUI shows; Erosion2 is the default here, matching the
        /// default named in the attribute on Type.
        /// </summary>
        private WizardType type = WizardType.Erosion2;
        private Generic4 strength = Generic4.Low;
        private Generic4 density = Generic4.Med;
        private Generic4 material = Generic4.High;
        private Generic4 channelDepth = Generic4.Med;
        private Generic4 channelWidth = Generic4.Low;
        private Generic4 deposits = Generic4.Med;
        private Generic4 removal = Generic4.High;
        private Generic4 bulk = Generic4.High;
        /// <summary>
        /// Unlike the other levels this field has no initializer, so a new node starts at the
        /// enum's default value; the Parameter attribute on Power names Low separately.
        /// </summary>
        private Generic4 power;
        private Generic4 depth = Generic4.Med;
        private Generic4 scale = Generic4.High;
        private Generic4 deposits2 = Generic4.Med;
        private Generic4 flow = Generic4.Low;
        private Generic4 shape = Generic4.Med;
        private Generic4 detail = Generic4.High;
        /// <summary>
        /// UpdateUI shows this only for Thermal, and then only while it is Basic or Fractured.
        /// </summary>
        private QuickErosion style = QuickErosion.None;
        private float influence = 0.5f;
        /// <summary>
        /// Stored as whole degrees; the Parameter attribute gives 0 to 360 as its range.
        /// </summary>
        private int direction = 0;
        private GradientDirection biasAngle = GradientDirection.X;
        /// <summary>
        /// Each new node draws its own seed from Global.GetRandomSeed when it is created; setting
        /// Seed replaces it.
        /// </summary>
        private int seed = Global.GetRandomSeed();

        public Wizard()
        {
            Name = "Wizard";

            // Ports are added in this order, so Input, Source and Mask take their positions in
            // Ports as listed, and all three render as composites.
            Ports.Add(new Port("Input", PortType.Fixed) { RenderIntent = RenderIntent.Composite });
            Ports.Add(new Port("Source", PortType.Fixed) { RenderIntent = RenderIntent.Composite });
            Ports.Add(new Port("Mask", PortType.Fixed) { RenderIntent = RenderIntent.Composite });
        }

        /// <summary>
        /// Type of wizard
        /// </summary>
        [Group("Erosion")]
        [Parameter(Parameters.DropDown, WizardType.Erosion2)]
        [IsPrime]
        public WizardType Type
        {
            get { return type; }
            set { type = value; }
        }

        [Separator]
        [Parameter(Parameters.SetGeneric4, Generic4.Low)]
        public Generic4 Strength
        {
            get { return strength; }
            set { strength = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.Med)]
        public Generic4 Density
        {
            get { return density; }
            set { density = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.High)]
        public Generic4 Material
        {
            get { return material; }
            set { material = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.Med)]
        public Generic4 ChannelDepth
        {
            get { return channelDepth; }
            set { channelDepth = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.Low)]
        public Generic4 ChannelWidth
        {
            get { return channelWidth; }
            set { channelWidth = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.Med)]
        public Generic4 Deposits
        {
            get { return deposits; }
            set { deposits = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.High)]
        public Generic4 Removal
        {
            get { return removal; }
            set { removal = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.High)]
        public Generic4 Bulk
        {
            get { return bulk; }
            set { bulk = value; }
        }

        [Separator]
        [Parameter(Parameters.SetGeneric4, Generic4.Low)]
        public Generic4 Power
        {
            get { return power; }
            set { power = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.Med)]
        public Generic4 Depth
        {
            get { return depth; }
            set { depth = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.High)]
        public Generic4 Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        /// <summary>
        /// Shown as Deposits in the editor but stored apart from the first group's Deposits, so the
        /// Erosion and Erosion2 groups keep independent values.
        /// </summary>
        [Name("Deposits")]
        [Parameter(Parameters.SetGeneric4, Generic4.Med)]
        public Generic4 Deposits2
        {
            get { return deposits2; }
            set { deposits2 = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.Low)]
        public Generic4 Flow
        {
            get { return flow; }
            set { flow = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.Med)]
        public Generic4 Shape
        {
            get { return shape; }
            set { shape = value; }
        }

        [Parameter(Parameters.SetGeneric4, Generic4.High)]
        public Generic4 Detail
        {
            get { return detail; }
            set { detail = value; }
        }

        [Separator]
        [Parameter(Parameters.EditButton)]
        public QuickErosion Style
        {
            get { return style; }
            set { style = value; }
        }

        [Parameter(0.5f, 0.0f, 1.0f)]
        public float Influence
        {
            get { return influence; }
            set { influence = value; }
        }

        [Parameter(0f, 0.0f, 360.0f)]
        public int Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        [Parameter(Parameters.SetGeneric4, GradientDirection.X)]
        public GradientDirection BiasAngle
        {
            get { return biasAngle; }
            set { biasAngle = value; }
        }

        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get { return seed; }
            set { seed = value; }
        }

        /// <summary>
        /// The three flags are exclusive because Type holds one value. Visibility is keyed by
        /// property name, so a later write for the same key replaces an earlier one. Detail
        /// therefore ends up visible only when Type is Thermal, even though an earlier line ties it
        /// to Erosion; Material and ChannelWidth are visible for both Erosion2 and Thermal.
        /// </summary>
        internal override void UpdateUI()
        {
            bool flag = Type == WizardType.Erosion2;
            bool flag2 = Type == WizardType.Erosion;
            bool flag3 = Type == WizardType.Thermal;
            VisibilityTable["Strength"] = flag;
            VisibilityTable[nameof(Density)] = flag;
            VisibilityTable[nameof(Material)] = flag;
            VisibilityTable[nameof(ChannelDepth)] = flag;
            VisibilityTable[nameof(ChannelWidth)] = flag;
            VisibilityTable[nameof(Deposits)] = flag;
            VisibilityTable[nameof(Removal)] = flag;
            VisibilityTable[nameof(Bulk)] = flag;
            VisibilityTable[nameof(Power)] = flag2;
            VisibilityTable[nameof(Depth)] = flag2;
            VisibilityTable[nameof(Scale)] = flag2;
            VisibilityTable[nameof(Deposits2)] = flag2;
            VisibilityTable[nameof(Flow)] = flag2;
            VisibilityTable[nameof(Shape)] = flag2;
            VisibilityTable[nameof(Detail)] = flag2;
            VisibilityTable[nameof(Material)] = flag || flag3;
            VisibilityTable[nameof(ChannelWidth)] = flag || flag3;
            // Style needs both Thermal and a Style of Basic or Fractured; for example, Thermal
            // with Style None hides it.
            VisibilityTable[nameof(Style)] = flag3 && (Style == QuickErosion.Basic || Style == QuickErosion.Fractured);
            VisibilityTable[nameof(Detail)] = flag3;
        }

        /// <summary>
        /// Picks the entry at the enum's underlying integer, so GetValue(option, a, b, c, d)
        /// returns c when (int)option is 2; passing fewer entries than that index throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static float GetValue(Generic4 option, params float[] floats)
        {
            return floats[(int)option];
        }

        /// <summary>
        /// Each output depends on one level: Strength sets duration, Material sets randomness,
        /// ChannelDepth sets downcutting, Deposits sets inhibition, Density sets softness,
        /// ChannelWidth sets baselevel and Removal sets sediments. The arguments are ref because
        /// the discard arm of each switch returns the current value, so the caller's starting value
        /// survives as a fallback. For example, Strength Med gives duration 93, while a Strength
        /// outside the four members leaves duration as passed in.
        /// </summary>
        internal void GetRecipeStandard(ref float duration, ref float randomness, ref float downcutting, ref float inhibition, ref float softness, ref float baselevel, ref float sediments)
        {
            duration = Strength switch
            {
                Generic4.Low => 235.0f,
                Generic4.Med => 93.0f,
                Generic4.High => 82.0f,
                Generic4.Ultra => 104.0f,
                _ => duration
            };
            randomness = Material switch
            {
                Generic4.Low => 0.0f,
                Generic4.Med => 114.0f,
                Generic4.High => 187.0f,
                Generic4.Ultra => 70.0f,
                _ => randomness
            };
            downcutting = ChannelDepth switch
            {
                Generic4.Low => 0.0f,
                Generic4.Med => 93.0f,
                Generic4.High => 74.0f,
                Generic4.Ultra => 114.0f,
                _ => downcutting
            };
            inhibition = Deposits switch
            {
                Generic4.Low => 0.0f,
                Generic4.Med => 113.0f,
                Generic4.High => 69.0f,
                Generic4.Ultra => 5.0f,
                _ => inhibition
            };
            softness = Density switch
            {
                Generic4.Low => 93.0f,
                Generic4.Med => 104.0f,
                Generic4.High => 72.0f,
                Generic4.Ultra => 5.0f,
                _ => softness
            };
            baselevel = ChannelWidth switch
            {
                Generic4.Low => 0.0f,
                Generic4.Med => 5.0f,
                Generic4.High => 1.0f,
                Generic4.Ultra => 166.0f,
                _ => baselevel
            };
            sediments = Removal switch
            {
                Generic4.Low => 0.0f,
                Generic4.Med => 107.0f,
                Generic4.High => 74.0f,
                Generic4.Ultra => 5.0f,
                _ => sediments
            };
        }
    }
}
