/*
 * Turns a node's port output into a heightfield map plus a pixel byte array for display. Render
 * does nothing while suspended; otherwise it calls GetRender and passes the tuple to
 * RenderCompleted subscribers. GetRender picks the render intent and resolves the heightfield from
 * the port owner's cache. For a building view with cached buildings it returns those bytes as they
 * are. Otherwise it resolves a colorfield and composes both through the ref overload, which hands
 * shading to the virtual Render that subclasses supply. Quality and Mode are only stored here,
 * while AutolevelMasks steers colour-intent processing.
 */
using Humanizer.Localisation;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Drivers;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Properties;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Editor;
using DalsaTec.Gaea.UI.MainNav;
using DalsaTec.Gaea.UI.Output;
using DalsaTec.Gaea.UI.Tasks;
using DalsaTec.Gaea.UI.Viewport;
using DalsaTec.Gaea.UI.Viewport.Hardware;
using DalsaTec.Gaea.UI.Viewport.Software;
using DalsaTec.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static DalsaTec.Gaea.UI.Viewport.Software.Viewport3D;

namespace DalsaTec.Gaea.Logic
{
    public class RendererBase
    {
        private RendererQuality quality;
        private RenderMode mode = RenderMode.Shaded;
        private ProcessInput autolevelMasks;

        /// <summary>
        /// Subscribers receive the same tuple GetRender returns: the heightfield map and the ARGB
        /// pixel bytes.
        /// </summary>
        public delegate void RenderCompletedHandler((Map heightfield, byte[] colorfield) output);
        /// <summary>
        /// When true, Render returns before any cache lookup or event, so nothing is produced or
        /// raised.
        /// </summary>
        public bool IsSuspended { get; set; }
        public RendererQuality Quality
        {
            get => quality; set => quality = value;
        }

        internal virtual void RefreshLighting(Resolution resolution, float azimuth = -33, float altitude = 25)
        {
        }

        public RenderMode Mode
        {
            get => mode; set => mode = value;
        }
        public ProcessInput AutolevelMasks
        {
            get => autolevelMasks; set => autolevelMasks = value;
        }

        public void Render(Node node, Port port)
        {
            if (IsSuspended) return;

            // GetOutput
            var output = GetRender(node, port);

            // RaiseRenderCompleted
            RaiseRenderCompleted(output);
        }

        /// <summary>
        /// Retrieves the rendered output of a node and port, including the heightfield and colorfield maps.
        /// </summary>
        /// <param name="node">The node to retrieve the rendered output from.</param>
        /// <param name="port">The port to retrieve the rendered output from.</param>
        /// <returns>A tuple containing the heightfield map and colorfield map.</returns>
        public (Map heightfield, byte[] colorfield) GetRender(Node node, Port port)
        {
            (Map heightfield, byte[] colorfield) output = new();
            var Intent = port.Intent;
            // A node-level intent overrides the port's intent unless it is Unset: a port with
            // Color on a node set to Final renders as Final.
            if (node.Intent != RenderIntent.Unset) Intent = node.Intent;
            var heightfield = ResolveHeightfield(node, port, Intent);

            // This shortcut applies only when the building view is shown and StaticXYZ is null; if
            // CachedBuildings is also null, the normal colorfield path runs.
            if(node is Gaea.Nodes.Building building && building.ShowBuildingView && building.StaticXYZ == null)
            {
                var buildingColorfield = building.CachedBuildings;
                if (buildingColorfield != null)
                {
                    output.heightfield = heightfield;
                    output.colorfield = buildingColorfield;
                    return output;
                }
            }

            var colorfield = ResolveColorfield(node, port, Intent);
            output = GetRender(ref heightfield, colorfield, Intent);
            return output;
        }

        private Map ResolveColorfield(Node node, Port port, RenderIntent Intent)
        {
            // Only these five colour intents read the colorfield from the cache, and only when the
            // node's own intent is not Final.
            var ColorfieldOnlyIntents = (Intent == RenderIntent.Color || Intent == RenderIntent.ColorHardness || Intent == RenderIntent.ColorWetness || Intent == RenderIntent.FullColor || Intent == RenderIntent.FullColorWetness);
            Map? colorfield = null;
            if (ColorfieldOnlyIntents && node.Intent != RenderIntent.Final)
            {
                // Get cached output
                var outCache = port.Owner.Identifier.GetCache(port.Name);
                colorfield = outCache?.CachedHeight?.ToMap()?.Copy();

                if (Intent == RenderIntent.Color)
                {
                    // Replace incoming masks
                    var colorfieldProcessed = AutolevelMasks switch
                    {
                        ProcessInput.None => colorfield,
                        ProcessInput.Apply => colorfield?.ApplyCurrentAuto(),
                        ProcessInput.Discard => colorfield?.DiscardCurrentEffects(),
                        _ => colorfield
                    };

                    colorfield = colorfieldProcessed;

                    // Map custom CLUTs
                    colorfield = Clut(colorfield, B.ClutMap);
                }
            }

            // Outside BiomeMap nodes, with SecondaryDataDisplay off, node.DataIn replaces whatever
            // was resolved above. The cache lookup therefore only survives for BiomeMap nodes or
            // when secondary display is on.
            if (!(node is BiomeMap) && !(B.SecondaryDataDisplay))
            {
                colorfield = node.DataIn;
            }

            return colorfield;
        }

        /// <summary>
        /// Lookups run in order, and later ones win: the port cache for intents at or below Final,
        /// then the "PO" cache under secondary display. A Previs intent returns early, then the
        /// fallbacks fill any null.
        /// </summary>
        private static Map ResolveHeightfield(Node node, Port port, RenderIntent Intent)
        {
            Map? heightfield = null;

            if (Intent <= RenderIntent.Final)
            {
                var cached = port.Owner.Identifier.GetCache(port.Name);
                heightfield = cached?.CachedHeight?.ToMap()?.Copy();
            }

            if (!(node is BiomeMap) && B.SecondaryDataDisplay)
            {
                var cached = port.Owner.Identifier.GetCache(nameof(BiomeMap.PO));
                heightfield = cached?.CachedHeight?.ToMap()?.Copy();
            }

            // For a non-"PO" port with Previs intent, the "PO" cache's preview is returned
            // directly, bypassing both fallbacks below.
            if (!(port.Name == nameof(BiomeMap.PO)))
            {
                if (Intent == RenderIntent.Previs)
                {
                    return port.Owner.Identifier.GetCache("PO")!.CachedPreview!.ToMap();
                }
            }

            // hack fix
            heightfield ??= node.OutPOPV;

            // hack
            heightfield ??= new Map(1);

            // Outside the Previs return, the result is never null: OutPOPV, then a one-unit Map,
            // fill the gap.
            return heightfield;
        }

        public (Map heightfield, byte[] colorfield) GetRender(ref Map? heightfield, Map? colorfield, RenderIntent intent)
        {
            // NOTE: Do not add conditional preview here.  Disables spline visuals.
            if(colorfield != null && (intent == RenderIntent.Color || intent == RenderIntent.Previs))
            {
                // A single-elevation colorfield goes through ApplyPreview before conversion;
                // multi-elevation maps are converted as they are.
                if(colorfield.ElevationCount() == 1)
                {
                    return (heightfield, colorfield.ApplyPreview().GetPixels());
                }
                else
                {
                    return (heightfield, colorfield.GetPixels());
                }
            }

            if(colorfield != null && colorfield.ElevationCount() == 1)
            {
                // Slots 0, 1 and 5 hold the single map and slots 2–4 stay null before Resize
                // builds the multi-elevation map.
                var colorfields = new Map[6];
                colorfields[0] = colorfield;
                colorfields[1] = colorfield;
                colorfields[5] = colorfield;
                colorfield = colorfields.Resize(); // resize to 2 elevations
            }


            // Shading comes from the overridable Render. Because heightfield is passed by ref, an
            // override may replace it, and the returned tuple carries the replaced map.
            var render = Render(ref heightfield, colorfield);

            // Color Overlay
            if (B.ShowOverlay)
            {
                // The overlay is applied to the shaded map before it is converted to pixels.
                render = B.ApplyOverlay(render);
            }

            // Returns pixel colored ARGB array
            return (heightfield, render.GetPixels());
        }

        /// <summary>
        /// Forwards to Map.Clut with the given colour table.
        /// </summary>
        internal Map Clut(Map map, params Vector3[] clut)
        {
            return map.Clut(clut);
        }

        public event RenderCompletedHandler RenderCompleted;

        /// <summary>
        /// The base returns null; shading output depends on a subclass overriding this.
        /// </summary>
        public virtual Map? Render(ref Map heightfield, Map? colorfield)
        {
            return null;
        }

        protected virtual void RaiseRenderCompleted((Map heightfield, byte[] colorfield) output)
        {
            // With no subscribers, the null-conditional invoke makes this a no-op.
            RenderCompleted?.Invoke(output);
        }
    }
}
