/*
 * Wraps a map filter as a graph node. Build reads the input map, hands Frequency, Gain, Q, Mode
 * and KeepDC to map.Filter, and commits what it returns. Each property only reads and writes its
 * private field, and UpdateUI shows or hides Q and Gain based on Mode's integer value.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Name(nameof(Filter))]
    [Family("Profile")]
    [Classification(Classification.Abstract)]
    [Toolbox(NodeCategory.Advanced)]
    [ShortCode("fi")]
    public class Filter : Node
    {
        /// <summary>
        /// The field initializers set the starting values to LowPass, 0.5, 1.0 and 0.5. KeepDC
        /// keeps the bool default of false.
        /// </summary>
        private FilterMode mPassMode = FilterMode.LowPass;
        private bool mKeepDC;

        private float mFrequency = 0.5f;
        private float mGain = 1.0f;
        private float mQ = 0.5f;


        public Filter()
        {
            Name = nameof(Filter);
        }




        [IsPrime]
        [Parameter(Parameters.ValueList, FilterMode.LowPass, DefaultValues.Zero, DefaultValues.One)]
        public FilterMode Mode
        {
            get => mPassMode;
            set => mPassMode = value;
        }

        [Parameter((DefaultValues.Half))]
        public float Frequency
        {
            get => mFrequency;
            set => mFrequency = value;
        }

        [Parameter(DefaultValues.One, (DefaultValues.Zero), (DefaultValues.Five))]
        [Curve((DefaultValues.Three))]
        public float Gain
        {
            get => mGain;
            set => mGain = value;
        }

        [Parameter((DefaultValues.Half))]
        public float Q
        {
            get => mQ;
            set => mQ = value;
        }

        [Parameter((DefaultValues.False), DefaultValues.Zero, DefaultValues.One)]
        public bool KeepDC
        {
            get => mKeepDC;
            set => mKeepDC = value;
        }



        internal override void UpdateUI()
        {
            // The checks use the enum's numeric value, so reordering FilterMode members changes
            // which controls appear.
            var passMode = (int)Mode;

            // Q shows for values 2, 3 and 6, and Gain shows for 4 to 6. So 6 is the only value
            // showing both, and 0, 1 or anything above 6 shows neither.
            VisibilityTable["Q"] =
                (passMode >= 2 && passMode <= 3) ||
                (passMode == 6);

            VisibilityTable["Gain"] =
                (passMode >= 4 && passMode <= 6);
        }






        /// <summary>
        /// Frequency and Q have no range in their Parameter attributes, so values reach
        /// Profiles.Filter as entered.
        /// </summary>
        internal override void Build()
        {
            var map = In.ReadMap();

            // Filter's result goes to Commit unchanged, so any limiting of Frequency or Q happens
            // inside Filter or not at all.
            Commit(map.Filter(Frequency, Gain, Q, Mode, KeepDC));
        }
    }
}
