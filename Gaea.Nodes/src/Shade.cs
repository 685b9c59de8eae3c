/*
 * Produces a colour render of a terrain by computing lighting passes with BasicRender and applying
 * one of them to the input, chosen by RenderStyle. Build takes In as the layer to colour and Mask,
 * or else a fresh copy of In, as the surface to light. It then sets up the renderer for the style
 * and replaces or multiplies the layer with the selected pass before committing it. UpdateUI
 * follows the same style switch, so only the parameters that matter for the current style are
 * shown.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
	[Name("Shade")]
	[Family("Render")]
    [Toolbox(NodeCategory.Render)]
    [Classification(Classification.Stylize)]
	public class Shade : Node
	{
        private ShadeStyle renderStyle;
        private float sunAz;
        private float sunEl;
        private float sunlight;
        private float shadeBias;
        private float softShadow;
        private const float ReliefDegToRad = SafeMath.kDegToRad;
        private bool reflectedLight;
        private bool hq;

        /// <summary>
        /// Only the non-zero defaults are set here, and they match the first argument of each
        /// Parameter attribute below; the other fields keep their zero or false defaults.
        /// </summary>
        public Shade() : base()
        {
            sunEl = 30;
            sunlight = 1;
            softShadow = 0.5f;
            reflectedLight = true;

            Name = "Shade";
            // Only In is declared as a port; Build still reads Ins["Mask"] and substitutes a copy
            // of In when that yields null.
            Ports.Add(new Port("In", PortType.In));
        }

        [Parameter(Parameters.Packed, ShadeStyle.TableTop, 0, 1)]
        public ShadeStyle RenderStyle
        {
            get { return renderStyle; }
            set { renderStyle = value; }
        }
        [Parameter(0, 0, 360)]
        public float SunAzimuth
        {
            get { return sunAz; }
            set { sunAz = value; }
        }
        [Parameter(30, 0, 90)]
        public float SunElevation
        {
            get { return sunEl; }
            set { sunEl = value; }
        }
        [Parameter(1, 0, 4)]
        public float Sunlight
        {
            get { return sunlight; }
            set { sunlight = value; }
        }
        [Parameter(0, -1, 1)]
        public float ShadeBias
        {
            get { return shadeBias; }
            set { shadeBias = value; }
        }
        [Parameter(0.5f, 0, 1)]
        public float SoftShadows
        {
            get { return softShadow; }
            set { softShadow = value; }
        }
        [Parameter(true, 0, 1)]
        public bool ReflectedLight
        {
            get { return reflectedLight; }
            set { reflectedLight = value; }
        }
        [Parameter(false, 0, 1)]
        public bool HighQuality
        {
            get { return hq; }
            set { hq = value; }
        }

        /// <summary>
        /// VisibilityTable is keyed by property name, and every entry is recomputed from
        /// RenderStyle on each call.
        /// </summary>
        internal override void UpdateUI()
        {
            VisibilityTable["SunAzimuth"] = RenderStyle == ShadeStyle.TableTop || RenderStyle == ShadeStyle.SoftLight;
            VisibilityTable["SunElevation"] = RenderStyle == ShadeStyle.TableTop || RenderStyle == ShadeStyle.SoftLight;
            VisibilityTable["Sunlight"] = RenderStyle != ShadeStyle.Occlusion ? true : false;
            VisibilityTable["ShadeBias"] = RenderStyle == ShadeStyle.TableTop || RenderStyle == ShadeStyle.SoftLight ? true : false;
            VisibilityTable["SoftShadows"] = RenderStyle == ShadeStyle.TableTop || RenderStyle == ShadeStyle.SoftLight ? true : false;
            VisibilityTable["ReflectedLight"] = RenderStyle == ShadeStyle.TableTop ? true : false;
            // HighQuality shows for the styles whose occlusion model it selects, TableTop and
            // Occlusion.
            VisibilityTable["HighQuality"] = RenderStyle == ShadeStyle.TableTop || RenderStyle == ShadeStyle.Occlusion ? true : false;
        }

        internal override void Build()
        {
            // baseLayer is the colour that gets shaded, and shades is the height source handed to
            // the renderer as the surface to light.
            var baseLayer = GetPort("In")?.Copy();
            var shades = GetPort("Mask")?.Copy();

            if (baseLayer == null)
                throw ExHelper.RequiredNotConnected("In");

            if (shades == null)
                shades = In.Copy();

            if (shades == null)
                throw ExHelper.RequiredNotConnected("Mask");

            RenderAsColor(true);
            RenderAsMask(false);

            var renderStyle = RenderStyle;

            switch (renderStyle)
            {
                case ShadeStyle.TableTop:
                    {
                        // HighQuality selects the accumulation ambient-occlusion model, and
                        // otherwise the renderer's soft shadows are used. The remaining settings
                        // are fixed tuning, with cast shadows on and sky reflection off.
                        var shade = new BasicRender(context.Resolution);
                        if (HighQuality)
                            shade.AoModel = LightingAmbientOcclusionModel.Accumulation;
                        else
                            shade.SoftShadows = true;

                        shade.AoQuality = 10;
                        shade.AoDispersion = 0.5f;
                        shade.Bump = 1;
                        shade.Sunlight = false;
                        shade.AoStrength = softShadow * 20;
                        shade.Smooth = true;
                        shade.Shadows = true;
                        shade.ReflectSky = 0;
                        shade.ShadowsHardness = 1;
                        shade.Sunlight = false;

                        // This style and SoftLight are the ones that aim the light with SunAzimuth
                        // and SunElevation.
                        shade.AmbientLighting(SunAzimuth, SunElevation);

                        shade.MakeRenders(shades, baseLayer);

                        // Here baseLayer is replaced rather than multiplied. The reflective pass
                        // is raised to the fifth power, which suppresses mid values, and then
                        // scaled by 20, so a pixel at 0.5 becomes 0.03125 and then 0.625 before
                        // being hard-light blended with the shade pass.
                        if (ReflectedLight)
                            baseLayer = MapBlends.CombineLighting(BlendMode.HardLight, shade.ShadesOut.Copy(), shade.ReflectiveOut.Copy()
                                .Pow(5 / 1) * 20); // 5 and 20 are arbitrary scales
                        else
                            baseLayer = shade.ShadesOut.Copy();

                        break;
                    }

                case ShadeStyle.HillShade:
                case ShadeStyle.Occlusion:
                    {
                        var shade = new BasicRender(context.Resolution) { Sunlight = false };

                        if (RenderStyle == ShadeStyle.Occlusion && HighQuality)
                            shade.AoModel = LightingAmbientOcclusionModel.Accumulation;

                        shade.AoQuality = 8;
                        shade.AoDispersion = 0.3f;
                        shade.Bump = 1;
                        shade.Sunlight = false;
                        shade.Smooth = true;
                        // Sunlight only acts as a switch here: any non-zero value, from 0.01 to 4,
                        // turns floor reflection fully on, and 0 turns it off.
                        shade.ReflectFloor = Sunlight != 0 ? 1 : 0;

                        shade.Shadows = false;
                        shade.ReflectSky = RenderStyle == ShadeStyle.HillShade ? 1 : 0;

                        // The light direction is fixed and ignores the sun parameters, which
                        // UpdateUI hides for these styles.
                        shade.AmbientLighting(0, 135);

                        shade.MakeRenders(shades, baseLayer);

                        // The chosen pass multiplies into the colour layer. A non-zero ShadeBias
                        // first sharpens a copy of the pass by that amount, and at zero the pass
                        // is used directly.
                        if (RenderStyle == ShadeStyle.HillShade)
                            baseLayer *= ShadeBias != 0 ? gm.Sharpen(shade.HillOut.Copy(), ShadeBias) : shade.HillOut;
                        else if (RenderStyle == ShadeStyle.Occlusion)
                            baseLayer *= ShadeBias != 0 ? gm.Sharpen(shade.OcclusionOut.Copy(), ShadeBias) : shade.OcclusionOut;
                        break;
                    }

                case ShadeStyle.SoftLight:
                    {
                        var shade = new BasicRender(context.Resolution);
                        // SoftLight calls SoftLighting on the shape source instead of MakeRenders.
                        // Its first two angle arguments evaluate to zero, and the sun elevation
                        // and azimuth are passed last.
                        shade.SoftLighting(shades, 0 * ReliefDegToRad, 0 * ReliefDegToRad, SunElevation, SunAzimuth);
                        baseLayer *= ShadeBias != 0 ? gm.Sharpen(shade.SoftOut.Copy(), ShadeBias) : shade.SoftOut;
                        break;
                    }
            }

            RenderAsColor(true);

            // The output is tagged as a render before Commit publishes baseLayer as the node's
            // result.
            Out.RenderIntent = RenderIntent.Render;
            Commit(baseLayer);
        }
    }
}
