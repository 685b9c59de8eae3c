using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using static DalsaTec.Gaea.Engine.Utilities.Transformer;
using DalsaTec.Gaea.Nodes.Core;
using static DalsaTec.Gaea.Nodes.DisplayText;

namespace DalsaTec.Gaea.Nodes
{
    ///<summary>
    ///Create a mountain range
    ///</summary>
    [Name("MountainRange"), ShortCode("mr"), Family("Landscape"), Toolbox(NodeCategory.Landscape), Classification(Classification.Generator), RequiresBaking]
    public class MountainRange : Node
    {
        ///<summary>
        ///Different types of mountain ranges. Ridged types are layered version of mountain range for an FBM scenario.
        ///</summary>
        [Parameter(Parameters.Choice, MountainRangeType.New, 0, 1), IsPrime]
        public MountainRangeType Type
        {
            get; set;
        }

        private float scale = 0.5f;

        /// <summary>
        /// Scale of the mountain range
        /// </summary>
        [Parameter(0.5f, 0, 1)]
        public float Scale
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

        private float sharpness = 0.5f;

        /// <summary>
        /// How sharp mountains are
        /// </summary>
        [Parameter(0.5f, 0f, 1f)]
        public float Sharpness
        {
            get
            {
                return sharpness;
            }
            set
            {
                sharpness = value;
            }
        }

        private float distribution = 0.5f;

        /// <summary>
        /// Changes distribution of generated features
        /// </summary>
        [Parameter(0.5f, 0, 1)]
        public float Distribution
        {
            get
            {
                return distribution;
            }
            set
            {
                distribution = value;
            }
        }

        private float stretch = 0.5f;

        /// <summary>
        /// Changes the stretch (and fragmentation) of the range
        /// </summary>
        [Parameter(0.5f, 0, 1)]
        public float Stretch
        {
            get
            {
                return stretch;
            }
            set
            {
                stretch = value;
            }
        }

        private float height = 0.5f;
        
        /// <summary>
        ///How tall the mountains should be
        /// </summary>
        [Parameter(0.5f, 0.25f, 3f), Curve(3)]
        public float Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
            }
        }
        private MountainRangeStyle style = MountainRangeStyle.Eroded;

        /// <summary>
        /// Apply an erosion filter to the mountains for a different look (using the options in the algorithm only seeds this)
        /// </summary>
        [Parameter(Parameters.Choice, MountainRangeStyle.Eroded, 0, 1)]
        public MountainRangeStyle Style
        {
            get
            {
                return style;
            }
            set
            {
                style = value;
            }
        }

        private MountainBulk _bulk = MountainBulk.Low;
        /// <summary>
        /// How fluffy the result of the eroded mountain is.
        /// </summary>
        [Parameter(Parameters.Choice, MountainBulk.Low, 0, 1)]
        public MountainBulk Bulk
        {
            get
            {
                return _bulk;
            }
            set
            {
                _bulk = value;

            }
        }

        private int seed = Global.GetRandomSeed();

        ///<summary>
        ///The noise will use this seed
        ///</summary>
        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get
            {
                return seed;
            }
            set
            {
                seed = value;
            }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public MountainRange()
        {
            Name = _("MountainRange");
        }

        /// <summary>
        /// Only the New type uses the erosion path in Build, so its settings and the noise settings
        /// are shown as opposite sets. Height and Seed stay visible for every type.
        /// </summary>
        internal override void UpdateUI()
        {
            bool iseroded = Type == MountainRangeType.New;
            VisibilityTable[_("Style")] = !iseroded;
            VisibilityTable[_("Bulk")] = !iseroded;
            VisibilityTable[_("Stretch")] = iseroded;
            VisibilityTable[_("Scale")] = !iseroded;
            VisibilityTable[_("Sharpness")] = !iseroded;
            VisibilityTable[_("Distribution")] = !iseroded;
        }

        internal override void Build()
        {
            // A 1K erosion is acceptable - also down sample the size of the base noise for efficiency                
            // Ensure that the final map is level aligned back to the final resolution

            if (Type == MountainRangeType.New)
            {
                // The base noise is built at a fixed 1024 (128 * 8) regardless of output
                // resolution. Scale * 8 + 8 maps Scale 0..1 to 8..16 (default 0.5 gives 12), and
                // Stretch * 1 * 2 maps Stretch 0..1 to 0..2.
                Map mfe = Algorithms.mf(128 * 8, Scale * 8 + 8, 1, 2f, 4, 2f, 2, 0.5f, Stretch * 1 * 2, 1, Seed);                

                // Shrinking to 512 (256 * 2) before the first erosion keeps that heavy pass cheap;
                // the result is scaled back up afterwards.
                Map mfebase = mfe;
                mfe = Transformer.Resize(mfe, 256 * 2, ResizeMethod.MidPoint);
                if (!ReferenceEquals(mfebase, mfe))
                    mfebase.Dispose();
                // PE returns several maps; only the first is kept.
                Map[] mfes = Erosions.PE(mfe, null, 100, 4, 0, 0.5f, 1f, 0.001f, 0, 0.025f, 0, 0.25f, 1f, 1f, 0.6f, Seed, 0, 0, false);
                // The kept map is copied before DisposeAll, because disposing the array would
                // otherwise release the map still in use.
                mfe = mfes[0].Copy();
                mfes.DisposeAll();
                // Scaling back to context.Resolution puts the final map on the output resolution,
                // so the second erosion works at full detail.
                Map mfecopy = mfe;
                mfe = Transformer.Resize(mfe, context.Resolution, ResizeMethod.BSpline);
                if (!ReferenceEquals(mfecopy, mfe))
                    mfecopy.Dispose();

                // This finer pass uses Seed + 4 so its randomness differs from the first pass
                // while staying reproducible from the same Seed.
                Map[] sfs = Erosions.PE(mfe, null, 3f, 75, 0, 0.31f, 0, 0.02f, 0, 0.025f, 0, 0.25f, 0.2f, 0.1f, 0.25f, Seed + 4, 0.4f, 0, false);
                // Same copy-then-dispose rule as the first pass.
                mfe = sfs[0].Copy();
                sfs.DisposeAll();

                Commit(mfe);
                // Returning here keeps the New type from also running the range generator below,
                // and its input is ignored.
                return;
            }

            Map mainrange = Landscapes.MountainRange(context.Resolution, Scale, Height, Style, Bulk, Seed);
            if (In.IsConnected)
            {
                // A connected input scales the generated range by multiplication, so input 0
                // flattens the range there and 1 leaves it unchanged.
                mainrange *= In.FastRead();
            }

            Commit(mainrange);
        }
    }
}
