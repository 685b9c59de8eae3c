/*
 * Builds one of three channel products from grayscale and colour maps, picked by Mode: split
 * breaks a colour input into its first three channels plus a grayscale conversion; merge packs up
 * to three grayscale inputs into a colour map; splat weights up to four inputs into a colour map
 * whose channels can be held to a total of one. UpdateUI shows only the settings of the active
 * mode and marks which input port is the macro port. Build then sends control to the one Build
 * method for that mode, and each of them commits its result through the Node base class.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Only the value of Mode decides which inputs Build reads and which of the settings below have
    /// any effect.
    /// </summary>
    [New(NewNodeType.ContextMenu)]
    [Name("RGB")]
    [Family("Utilities")]
    [Toolbox(NodeCategory.Channel)]
    [ShortCode("rsp")]
    [Keywords("split splat merge mix gray grayscale greyscale monochrome")]
    [Classification(Classification.Fast)]
    public class RGB : Node
    {
        private RGBOperation mMode = RGBOperation.Merge;

        private GrayscaleConversion mMethod = GrayscaleConversion.None;

        /// <summary>
        /// Splat weights: each channel is multiplied by its weight after any autolevel and before
        /// clamping, so the default of 1 leaves values unchanged.
        /// </summary>
        private float mR = 1f;

        private float mG = 1f;

        private float mB = 1f;

        private float mA = 1f;

        private bool mAutolevelChannels;

        /// <summary>
        /// Merge-only enhancement per input: None skips processing, Autolevel calls Autolevel, and
        /// any other value falls through to Normalize in Enhance.
        /// </summary>
        private ProcessInput mEnhanceR;

        private ProcessInput mEnhanceG;

        private ProcessInput mEnhanceB;

        private bool mAutolevel;

        /// <summary>
        /// Splat-only switch that rescales any pixel whose channel values sum to more than 1 so the
        /// sum becomes exactly 1.
        /// </summary>
        private bool mClampProduct;

        [IsPrime]
        [Parameter(Parameters.List, RGBOperation.Merge)]
        public RGBOperation Mode
        {
            get
            {
                return mMode;
            }
            set
            {
                mMode = value;
            }
        }

        [Parameter(Parameters.Dropdown, GrayscaleConversion.None)]
        public GrayscaleConversion Method
        {
            get
            {
                return mMethod;
            }
            set
            {
                mMethod = value;
            }
        }

        [Parameter(false)]
        public bool AutolevelChannels
        {
            get
            {
                return mAutolevelChannels;
            }
            set
            {
                mAutolevelChannels = value;
            }
        }

        [Parameter(Parameters.List, ProcessInput.None, 0f, 1f)]
        public ProcessInput EnhanceR
        {
            get
            {
                return mEnhanceR;
            }
            set
            {
                mEnhanceR = value;
            }
        }

        [Parameter(Parameters.List, ProcessInput.None, 0f, 1f)]
        public ProcessInput EnhanceG
        {
            get
            {
                return mEnhanceG;
            }
            set
            {
                mEnhanceG = value;
            }
        }

        [Parameter(Parameters.List, ProcessInput.None, 0f, 1f)]
        public ProcessInput EnhanceB
        {
            get
            {
                return mEnhanceB;
            }
            set
            {
                mEnhanceB = value;
            }
        }

        [Parameter(1f)]
        public float R
        {
            get
            {
                return mR;
            }
            set
            {
                mR = value;
            }
        }

        [Parameter(1f)]
        public float G
        {
            get
            {
                return mG;
            }
            set
            {
                mG = value;
            }
        }

        [Parameter(1f)]
        public float B
        {
            get
            {
                return mB;
            }
            set
            {
                mB = value;
            }
        }

        [Parameter(1f)]
        public float A
        {
            get
            {
                return mA;
            }
            set
            {
                mA = value;
            }
        }

        [Parameter(false)]
        public bool Autolevel
        {
            get
            {
                return mAutolevel;
            }
            set
            {
                mAutolevel = value;
            }
        }

        [Parameter(false)]
        public bool ClampProduct
        {
            get
            {
                return mClampProduct;
            }
            set
            {
                mClampProduct = value;
            }
        }

        /// <summary>
        /// Build reads inputs by position in Ins (1, 2, 3, 4), so changing the order of these Add
        /// calls changes which port feeds which channel.
        /// </summary>
        public RGB()
        {
            base.Name = "RGB";
            base.Ports.Add(new Port("In", PortType.In)
            {
                DisplayName = "Source"
            });
            base.Ports.Add(new Port("R", PortType.In)
            {
                DisplayName = "Red"
            });
            base.Ports.Add(new Port("G", PortType.In)
            {
                DisplayName = "Green"
            });
            base.Ports.Add(new Port("B", PortType.In)
            {
                DisplayName = "Blue"
            });
            base.Ports.Add(new Port("A", PortType.In)
            {
                DisplayName = "Alpha"
            });
            base.Ports.Add(new Port("Out", PortType.Fixed));
            base.Ports.Add(new Port("Mask", PortType.Fixed));
            base.Ports.Add(new Port("Map", PortType.Fixed));
        }

        /// <summary>
        /// Shows split, merge and splat settings only for their own mode, then resets the port
        /// flags so that a single input carries the Macro flag.
        /// </summary>
        internal override void UpdateUI()
        {
            bool merge = Mode == RGBOperation.Merge;
            bool split = Mode == RGBOperation.Split;
            bool splat = Mode == RGBOperation.Splat;
            this.VisibilityTable["Method"] = split;
            this.VisibilityTable["AutolevelChannels"] = split;
            this.VisibilityTable["EnhanceR"] = merge;
            this.VisibilityTable["EnhanceG"] = merge;
            this.VisibilityTable["EnhanceB"] = merge;
            this.VisibilityTable["Autolevel"] = splat;
            this.VisibilityTable["ClampProduct"] = splat;
            this.VisibilityTable["R"] = splat;
            this.VisibilityTable["G"] = splat;
            this.VisibilityTable["B"] = splat;
            this.VisibilityTable["A"] = splat;
            // The Mask flag is cleared from all five inputs every time, so a flag left over from
            // an earlier mode never stays on.
            base.In.Type &= ~PortType.Mask;
            base.Ins[1].Type &= ~PortType.Mask;
            base.Ins[2].Type &= ~PortType.Mask;
            base.Ins[3].Type &= ~PortType.Mask;
            base.Ins[4].Type &= ~PortType.Mask;
            // In split mode the source port is the macro input; merge and splat build on the first
            // channel input instead.
            if (split)
            {
                base.In.Type |= PortType.Macro;
            }
            else
            {
                base.Ins[1].Type |= PortType.Macro;
            }
        }

        /// <summary>
        /// A Mode value other than these three builds nothing and commits nothing.
        /// </summary>
        internal override void Build()
        {
            switch (Mode)
            {
                case RGBOperation.Merge:
                    BuildMerge();
                    break;
                case RGBOperation.Split:
                    BuildSplit();
                    break;
                case RGBOperation.Splat:
                    BuildSplat();
                    break;
            }
        }

        private void BuildSplit()
        {
            RenderAsMask(true);
            Port @in = base.In;
            Map source = ((@in != null) ? @in.GetMap()?.Copy() : null);
            // A missing input, or one with fewer than three channels, returns before any Commit,
            // so split mode then has no output at all.
            if (source == null || source.NumberOfChannels < 3)
            {
                return;
            }
            // Channels 0, 1 and 2 are each converted on their own and become the separate
            // grayscale outputs.
            Map red = source[0].Magick();
            Map green = source[1].Magick();
            Map blue = source[2].Magick();
            if (AutolevelChannels)
            {
                red = red.Autolevel();
                green = green.Autolevel();
                blue = blue.Autolevel();
            }
            // The per-channel maps are committed under fixed names, apart from the main result
            // committed at the end.
            Commit("Map_R", red);
            Commit("Map_G", green);
            Commit("Map_B", blue);
            // The main output is the whole colour source reduced to one map by the chosen
            // GrayscaleConversion, autoleveled the same way as the channels.
            Map commitMap = source.Magick(Method);
            if (AutolevelChannels)
            {
                commitMap = commitMap.Autolevel();
            }
            Commit(commitMap, true, true);
        }

        private void BuildMerge()
        {
            RenderAsColor(true);
            Port redPort = base.Ins[1];
            Map red = ((redPort != null) ? redPort.GetMap()?.Copy() : null);
            Port greenPort = base.Ins[2];
            Map green = ((greenPort != null) ? greenPort.GetMap()?.Copy() : null);
            Port bluePort = base.Ins[3];
            Map blue = ((bluePort != null) ? bluePort.GetMap()?.Copy() : null);
            // Red is the only required input; without it nothing is committed, while green and
            // blue may be missing.
            if (red == null)
            {
                return;
            }
            if (red != null && EnhanceR != ProcessInput.None)
            {
                red = Enhance(red, EnhanceR);
            }
            if (green != null && EnhanceG != ProcessInput.None)
            {
                green = Enhance(green, EnhanceG);
            }
            if (blue != null && EnhanceB != ProcessInput.None)
            {
                blue = Enhance(blue, EnhanceB);
            }
            // A missing green or blue input is replaced by a map from Others.Constant, so the
            // result always has three channels in red, green, blue order.
            Map greenChannel = green ?? Others.Constant(value: true);
            Map blueChannel = blue ?? Others.Constant(value: true);
            Map result = new Map(new Map[] { red, greenChannel, blueChannel });
            result.Info.RenderIntent = RenderIntent.Color;
            Commit(result, true, true);
        }

        private void BuildSplat()
        {
            RenderAsColor(true);
            Port redPort = base.Ins[1];
            Map red = ((redPort != null) ? redPort.GetMap()?.Copy() : null);
            Port greenPort = base.Ins[2];
            Map green = ((greenPort != null) ? greenPort.GetMap()?.Copy() : null);
            Port bluePort = base.Ins[3];
            Map blue = ((bluePort != null) ? bluePort.GetMap()?.Copy() : null);
            Port alphaPort = base.Ins[4];
            Map alpha = ((alphaPort != null) ? alphaPort.GetMap()?.Copy() : null);
            if (red == null)
            {
                return;
            }
            // These flags are taken before missing channels are filled in, so later steps can
            // leave the constant fill-ins out of autolevel, and alpha out entirely.
            bool hasGreen = green != null;
            bool hasBlue = blue != null;
            bool hasAlpha = alpha != null;
            if (green == null)
            {
                green = Others.Constant(value: true);
            }
            if (blue == null)
            {
                blue = Others.Constant(value: true);
            }
            if (Autolevel)
            {
                // Red is always connected at this point, so it is autoleveled with no flag check.
                red = red.Autolevel();
                if (hasGreen)
                {
                    green = green.Autolevel();
                }
                if (hasBlue)
                {
                    blue = blue.Autolevel();
                }
                if (hasAlpha)
                {
                    alpha = alpha.Autolevel();
                }
            }
            // Weights apply to the constant fill-ins too, so an unconnected green with weight G
            // gives a flat channel scaled by G.
            red *= R;
            green *= G;
            blue *= B;
            if (hasAlpha)
            {
                alpha *= A;
            }
            // Alpha becomes a fourth channel only when connected; otherwise the splat map has
            // three channels.
            Map result = ((!hasAlpha) ? new Map(new Map[] { red, green, blue }) : new Map(new Map[] { red, green, blue, alpha }));
            // Clamping runs after weighting, so weights above 1 can push a sum over 1 and then be
            // scaled back here.
            if (ClampProduct)
            {
                ClampChannelSum(result, hasAlpha);
            }
            result.Info.RenderIntent = RenderIntent.Color;
            Commit(result, true, true);
        }

        /// <summary>
        /// Only Autolevel is tested by name; every other non-None value normalizes the map.
        /// </summary>
        private static Map Enhance(Map map, ProcessInput enhancement)
        {
            if (enhancement == ProcessInput.Autolevel)
            {
                return map.Autolevel();
            }
            return map.Normalize();
        }

        /// <summary>
        /// Works on each pixel index separately, so the parallel writes never overlap. Example:
        /// r=0.6, g=0.6, b=0.3 sum to 1.5, scale is 1/1.5≈0.667, giving 0.4, 0.4, 0.2, which sum to
        /// 1. Pixels whose sum is 1 or less are left untouched.
        /// </summary>
        private static void ClampChannelSum(Map map, bool alpha)
        {
            if (alpha)
            {
                Parallel.For(0, map.R.Data.Length, delegate (int i)
                {
                    float r = map.R.Data[i];
                    float g = map.G.Data[i];
                    float b = map.B.Data[i];
                    // Alpha is reached by index 3 because map has named accessors only for R, G
                    // and B.
                    float a = map[3].Data[i];
                    float sum = r + g + b + a;
                    if (!(sum <= 1f))
                    {
                        float scale = 1f / sum;
                        map.R.Data[i] = r * scale;
                        map.G.Data[i] = g * scale;
                        map.B.Data[i] = b * scale;
                        map[3].Data[i] = a * scale;
                    }
                });
            }
            else
            {
                Parallel.For(0, map.R.Data.Length, delegate (int i)
                {
                    float r = map.R.Data[i];
                    float g = map.G.Data[i];
                    float b = map.B.Data[i];
                    float sum = r + g + b;
                    if (!(sum <= 1f))
                    {
                        float scale = 1f / sum;
                        map.R.Data[i] = r * scale;
                        map.G.Data[i] = g * scale;
                        map.B.Data[i] = b * scale;
                    }
                });
            }
        }
    }
}
