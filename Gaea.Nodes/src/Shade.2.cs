/*
 * Produces a shaded version of the primary input by running a LightingAmbientOcclusionProcessor
 * over an additional map, with RenderStyle choosing which of its results is used. Build requires
 * the primary input and takes the additional map from Ins[oa.edr(1)], or from
 * GetPriorMapOrConstant when that input is empty. TableTop replaces the input with the lighting
 * map, blended with the shading map when ReflectedLight is set. HillShade, Occlusion and SoftLight
 * instead multiply the input by a shading, occlusion or soft-light map, gated by ShadeBias.
 * UpdateUI shows or hides parameter entries based on RenderStyle alone.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Combines a source map and an input map and applies shading and reflected light, if needed.<br />
    /// Ideal for creating shaded textures where the original appearance of the map is preserved to a certain degree.
    /// </summary>
    /// <name>Shade</name>
    /// <category>AddPoint.Color</category>
    /// <classification>PublicRelease</classification>
    [Name("Shade")]
    [Family("Render")]
    [Toolbox(NodeCategory.Common)]
    [Classification(Classification.PublicRelease)]
    public class Shade : Node
    {
        private ShadeStyle renderStyle;
        private float sunAzimuth;
        private float sunElevation;
        private float sunlight;
        private float shadeBias;
        private float softShadows;
        private bool reflectedLight;
        private bool highQuality;
        /// <summary>
        /// Initialize a new instance and set defaults.
        /// </summary>
        public Shade()
        {
            // Of the parameter fields, only sunElevation, sunlight, softShadows and reflectedLight
            // are set here. sunAzimuth and shadeBias start at 0, highQuality at false, and
            // renderStyle at the ShadeStyle member whose value is 0.
            sunElevation = oa.edt(122);
            sunlight = oa.edt(5);
            softShadows = oa.edt(2);
            reflectedLight = oa.edr(1) != 0;
            base.Name = nv.edl(9524);
            base.Ports.Add(new Port(nv.edl(10055), (PortType)oa.edr(1)));
        }

        /// <summary>
        /// Shaded render style.[newline]"Hill Shade" is a lighter shader type that does not include shadows and has less detail.
        /// </summary>
        [Parameter(Engine.Fx.Parameters.ImageList, ShadeStyle.TableTop)]
        public ShadeStyle RenderStyle
        {
            get
            {
                return renderStyle;
            }
            set
            {
                renderStyle = value;
            }
        }

        /// <summary>
        /// The rotation of the directional light source.
        /// </summary>
        [Parameter(0f, 0f, 360f)]
        public float SunAzimuth
        {
            get
            {
                return sunAzimuth;
            }
            set
            {
                sunAzimuth = value;
            }
        }

        /// <summary>
        /// The elevation of the directional light source, moving the light closer or farther from the ground.
        /// </summary>
        [Parameter(30f, 0f, 90f)]
        public float SunElevation
        {
            get
            {
                return sunElevation;
            }
            set
            {
                sunElevation = value;
            }
        }

        /// <summary>
        /// The amount of direct light, amplifying peaks and steep slopes facing towards the sun.
        /// </summary>
        [Parameter(1f, 0f, 4f)]
        public float Sunlight
        {
            get
            {
                return sunlight;
            }
            set
            {
                sunlight = value;
            }
        }

        /// <summary>
        /// Defines how much of the source appearance will be copied.[newline]Low values will copy less of the source.[newline]Negative values will invert the shading of the source.
        /// </summary>
        [Parameter(0f, -1f, 1f)]
        public float ShadeBias
        {
            get
            {
                return shadeBias;
            }
            set
            {
                shadeBias = value;
            }
        }

        /// <summary>
        /// Amount of ambient occlusion mixed in with the shading.
        /// </summary>
        [Parameter(0.5f, 0f, 1f)]
        public float SoftShadows
        {
            get
            {
                return softShadows;
            }
            set
            {
                softShadows = value;
            }
        }

        /// <summary>
        /// Includes the input in the shading effect.[newline]This lifts up harsh shadows and lighting artifacts in lighter and edge areas that would otherwise appear white.
        /// </summary>
        [Parameter(true, 0f, 1f)]
        public bool ReflectedLight
        {
            get
            {
                return reflectedLight;
            }
            set
            {
                reflectedLight = value;
            }
        }

        /// <summary>
        /// Improves the quality of the ambient occlusion.[newline]Greatly increases the time it takes to render the node and its children.
        /// </summary>
        [Parameter(false, 0f, 1f)]
        public bool HighQuality
        {
            get
            {
                return highQuality;
            }
            set
            {
                highQuality = value;
            }
        }

        internal override void UpdateUI()
        {
            // These first three entries are visible only while RenderStyle equals oa.edr(0).
            base.VisibilityTable[nv.edl(10071)] = RenderStyle == (ShadeStyle)oa.edr(0);
            base.VisibilityTable[nv.edl(8562)] = RenderStyle == (ShadeStyle)oa.edr(0);
            base.VisibilityTable[nv.edl(8449)] = RenderStyle == (ShadeStyle)oa.edr(0);
            // Each of these three entries gets oa.edr(1) != 0 for its matched styles and oa.edr(0)
            // != 0 otherwise. This entry matches oa.edr(0) or oa.edr(3); the next two match
            // oa.edr(0) or oa.edr(2).
            base.VisibilityTable[nv.edl(8821)] = (RenderStyle == (ShadeStyle)oa.edr(0) || RenderStyle == (ShadeStyle)oa.edr(3)) ? (oa.edr(1) != 0) : (oa.edr(0) != 0);
            base.VisibilityTable[nv.edl(11294)] = (RenderStyle == (ShadeStyle)oa.edr(0) || RenderStyle == (ShadeStyle)oa.edr(2)) ? (oa.edr(1) != 0) : (oa.edr(0) != 0);
            base.VisibilityTable[nv.edl(10657)] = (RenderStyle == (ShadeStyle)oa.edr(0) || RenderStyle == (ShadeStyle)oa.edr(2)) ? (oa.edr(1) != 0) : (oa.edr(0) != 0);
            // The inverse of the first three entries: shown for every style except oa.edr(0).
            base.VisibilityTable[nv.edl(10670)] = RenderStyle != (ShadeStyle)oa.edr(0);
        }

        internal override void Build()
        {
            // map is the first argument to Compute and the only map ComputeSoftLight receives.
            // map2, from In, is required and becomes the committed result.
            Map map = base.Ins[oa.edr(1)]?.GetMap()?.Copy();
            Map map2 = base.In.GetMap()?.Copy();
            if (map2 == null)
            {
                throw ExHelper.RequiredNotConnected(nv.edl(10570));
            }
            // A missing additional input is not fatal: GetPriorMapOrConstant supplies one, and
            // Build throws only if that also returns null.
            if (map == null)
            {
                map = this.GetPriorMapOrConstant();
                if (map == null)
                {
                    throw ExHelper.RequiredNotConnected(nv.edl(11165));
                }
            }
            RenderAsColor(oa.edr(1) != 0);
            RenderAsMask(oa.edr(0) != 0);
            // Each style builds its own processor at the context resolution. A RenderStyle outside
            // the four listed cases leaves map2 as the copied input.
            switch (RenderStyle)
            {
                case ShadeStyle.TableTop:
                {
                    // OcclusionStrength scales linearly with SoftShadows. For example, SoftShadows
                    // 0.5 gives half of oa.edt(118), and 0 gives zero strength.
                    LightingAmbientOcclusionProcessor lightingAmbientOcclusionProcessor = new LightingAmbientOcclusionProcessor(context.Resolution)
                    {
                        Model = (LightingAmbientOcclusionModel)oa.edr(1),
                        Normalize = oa.edr(1) != 0,
                        Samples = oa.edr(6),
                        Passes = oa.edr(3),
                        Radius = oa.edr(5),
                        OcclusionStrength = oa.edt(118) * SoftShadows,
                        Soften = oa.edr(1) != 0
                    };
                    lightingAmbientOcclusionProcessor.CastShadows = oa.edr(1) != 0;
                    lightingAmbientOcclusionProcessor.LightIntensity = Sunlight;
                    lightingAmbientOcclusionProcessor.Smooth = oa.edr(1) != 0;
                    lightingAmbientOcclusionProcessor.ComputeOcclusion = oa.edr(1) != 0;
                    lightingAmbientOcclusionProcessor.Invert = oa.edr(0) != 0;
                    LightingAmbientOcclusionProcessor lightingAmbientOcclusionProcessor2 = lightingAmbientOcclusionProcessor;
                    // HighQuality only swaps the Model; every other setting above stays the same.
                    if (HighQuality)
                    {
                        lightingAmbientOcclusionProcessor2.Model = (LightingAmbientOcclusionModel)oa.edr(0);
                    }
                    // Only this style feeds the user's SunAzimuth and SunElevation into SetSun, in
                    // that order.
                    lightingAmbientOcclusionProcessor2.SetSun(SunAzimuth, SunElevation);
                    lightingAmbientOcclusionProcessor2.Compute(map, map2);
                    // With ReflectedLight, the lighting map is blended with a clamped shading map
                    // using oa.edr(4) and oa.edt(82). Without it, the lighting map alone replaces
                    // map2. Blend and Clamp are given copies, not the processor's own maps.
                    map2 = ReflectedLight ? Blender.Blend((BlendMode)oa.edr(4), oa.edt(82), lightingAmbientOcclusionProcessor2.LightingMap.Copy(), calc.Clamp(lightingAmbientOcclusionProcessor2.ShadingMap.Copy(), oa.edt(74), oa.edt(5))) : lightingAmbientOcclusionProcessor2.LightingMap.Copy();
                    break;
                }
                case ShadeStyle.HillShade:
                case ShadeStyle.Occlusion:
                {
                    // HillShade and Occlusion share one setup. ComputeOcclusion and the
                    // HighQuality model switch apply only when RenderStyle equals oa.edr(3).
                    LightingAmbientOcclusionProcessor lightingAmbientOcclusionProcessor3 = new LightingAmbientOcclusionProcessor(base.context.Resolution)
                    {
                        Normalize = oa.edr(1) != 0
                    };
                    lightingAmbientOcclusionProcessor3.Samples = oa.edr(6);
                    lightingAmbientOcclusionProcessor3.Passes = oa.edr(3);
                    lightingAmbientOcclusionProcessor3.Radius = oa.edr(5);
                    // Fixed strength here, so SoftShadows has no effect on these two styles.
                    lightingAmbientOcclusionProcessor3.OcclusionStrength = oa.edt(5);
                    lightingAmbientOcclusionProcessor3.Soften = oa.edr(1) != 0;
                    lightingAmbientOcclusionProcessor3.LightIntensity = Sunlight;
                    lightingAmbientOcclusionProcessor3.CastShadows = oa.edr(0) != 0;
                    lightingAmbientOcclusionProcessor3.Smooth = oa.edr(1) != 0;
                    lightingAmbientOcclusionProcessor3.ComputeOcclusion = RenderStyle == (ShadeStyle)oa.edr(3);
                    lightingAmbientOcclusionProcessor3.Invert = oa.edr(0) != 0;
                    LightingAmbientOcclusionProcessor lightingAmbientOcclusionProcessor2 = lightingAmbientOcclusionProcessor3;
                    if (RenderStyle == (ShadeStyle)oa.edr(3) && HighQuality)
                    {
                        lightingAmbientOcclusionProcessor2.Model = (LightingAmbientOcclusionModel)oa.edr(0);
                    }
                    // The sun position is fixed for these styles, so SunAzimuth and SunElevation
                    // do not affect them.
                    lightingAmbientOcclusionProcessor2.SetSun(oa.edt(0), oa.edt(151));
                    lightingAmbientOcclusionProcessor2.Compute(map, map2);
                    switch (RenderStyle)
                    {
                        case ShadeStyle.HillShade:
                            // A ShadeBias equal to oa.edt(0) multiplies map2 by the raw shading
                            // map. Any other bias multiplies it by calc.Greater applied to a copy
                            // of that map, with ShadeBias as the second argument.
                            map2 *= ((ShadeBias == oa.edt(0)) ? lightingAmbientOcclusionProcessor2.ShadingMap : calc.Greater(lightingAmbientOcclusionProcessor2.ShadingMap.Copy(), ShadeBias));
                            break;
                        case ShadeStyle.Occlusion:
                            // Same ShadeBias rule, applied to OcclusionMap.
                            map2 *= ((ShadeBias == oa.edt(0)) ? lightingAmbientOcclusionProcessor2.OcclusionMap : calc.Greater(lightingAmbientOcclusionProcessor2.OcclusionMap.Copy(), ShadeBias));
                            break;
                    }
                    break;
                }
                case ShadeStyle.SoftLight:
                {
                    // Skips SetSun and Compute: ComputeSoftLight reads only map. It takes
                    // elevation before azimuth, which is the reverse of SetSun's order.
                    LightingAmbientOcclusionProcessor lightingAmbientOcclusionProcessor4 = new LightingAmbientOcclusionProcessor(base.context.Resolution);
                    lightingAmbientOcclusionProcessor4.ComputeSoftLight(map, oa.edr(54), oa.edr(55), SunElevation, SunAzimuth);
                    // Same ShadeBias rule as the other styles, applied to SoftLightMap.
                    map2 *= ((ShadeBias == oa.edt(0)) ? lightingAmbientOcclusionProcessor4.SoftLightMap : calc.Greater(lightingAmbientOcclusionProcessor4.SoftLightMap.Copy(), ShadeBias));
                    break;
                }
            }
            // Set after the switch, so every style path, including the fall-through, reaches
            // Commit with the same render settings.
            RenderAsColor(oa.edr(1) != 0);
            base.Out.RenderIntent = (RenderIntent)oa.edr(2);
            base.Commit(map2, oa.edr(1) != 0, oa.edr(1) != 0);
        }
    }
}
