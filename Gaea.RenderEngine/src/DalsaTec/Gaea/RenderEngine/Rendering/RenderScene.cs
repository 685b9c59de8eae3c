/*
 * Draws a SceneModel through a RenderDevice and answers mouse picks. Render walks the objects once
 * for each world stage (DepthPrepass, Opaque, Overlay) and then for the HUD layer. It creates one
 * renderer per object on demand and disposes the renderers of objects it didn't draw. RenderPick
 * draws pickable objects with their ids, reads one pixel and maps the id back to an object; it
 * shares the same renderer cache.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering
{
    public sealed class RenderScene(RenderDevice device)
    {
        private readonly RenderDevice _device = device;

        /// <summary>
        /// One renderer per scene object, created on the object's first draw and disposed only by
        /// RenderRemoveStale.
        /// </summary>
        private readonly Dictionary<SceneObject, global::ObjectRenderer> _renderers = new Dictionary<SceneObject, global::ObjectRenderer>();

        private readonly HashSet<SceneObject> _visitedThisFrame = new HashSet<SceneObject>();

        public void Render(SceneModel scene, RenderContext context)
        {
            _visitedThisFrame.Clear();
            DrawContext dc = context.CreateDrawContext();

            EnsureRenderers(scene, dc, WorldStage.DepthPrepass);

            // The call sits between the prepass and the opaque stage, so the cache holds depth
            // only from the DepthPrepass objects drawn so far, such as the terrain objects.
            _device.UpdateSceneDepthCache(context);

            EnsureRenderers(scene, dc, WorldStage.Opaque);
            EnsureRenderers(scene, dc, WorldStage.Overlay);

            RenderHud(scene, dc);
            // This must run last, after every stage and the HUD have marked what they drew; run
            // earlier, it would dispose renderers that later stages then have to recreate.
            RenderRemoveStale();
        }

        private void EnsureRenderers(SceneModel scene, in DrawContext dc, WorldStage stage)
        {
            RenderLayerForLayer(scene, dc, RenderLayer.World, stage, useStages: true);
        }

        private void RenderHud(SceneModel scene, in DrawContext dc)
        {
            // With useStages false, RenderStage is ignored, but the device is still switched to
            // DepthPrepass state for the HUD objects.
            RenderLayerForLayer(scene, dc, RenderLayer.Hud, WorldStage.DepthPrepass, useStages: false);
        }

        private void RenderLayerForLayer(SceneModel scene, in DrawContext dc, RenderLayer layer, WorldStage stage, bool useStages)
        {
            dc.ApplyLayer(layer);
            dc.ApplyWorldStage(stage);

            foreach (SceneObject obj in scene.Objects)
            {
                if (!obj.Visible || obj.Layer != layer)
                    continue;

                if (useStages && obj.RenderStage != stage)
                    continue;

                _visitedThisFrame.Add(obj);

                global::ObjectRenderer renderer = EnsureRenderer(obj);
                renderer.Draw(in dc);
            }
        }

        private global::ObjectRenderer EnsureRenderer(SceneObject obj)
        {
            if (_renderers.TryGetValue(obj, out global::ObjectRenderer? r))
                return r;

            r = obj.CreateRenderer(_device);
            _renderers.Add(obj, r);
            return r;
        }

        private void RenderRemoveStale()
        {
            // stale is allocated only when a renderer has to go, so a scene that doesn't change
            // allocates nothing here.
            if (_renderers.Count == 0) return;

            List<SceneObject>? stale = null;
            foreach (KeyValuePair<SceneObject, global::ObjectRenderer> kvp in _renderers)
            {
                if (_visitedThisFrame.Contains(kvp.Key)) continue;
                stale ??= [];
                stale.Add(kvp.Key);
            }

            if (stale == null) return;

            // A second loop does the removal because a Dictionary can't be changed while it is
            // being enumerated.
            foreach (SceneObject obj in stale)
            {
                _renderers[obj].Dispose();
                _renderers.Remove(obj);
            }
        }

        /// <summary>
        /// Any viewport type other than View3D is tested against the View2D bit. For example, a
        /// View3D-only GridObject is skipped when picking in View2DTopDown.
        /// </summary>
        private static bool VisibleIn(ViewportVisibility v, ViewportType vt)
        {
            if (vt == ViewportType.View3D)
                return (v & ViewportVisibility.View3D) != 0;

            return (v & ViewportVisibility.View2D) != 0;
        }

        /// <summary>
        /// pickedObj starts as null and is set only by TryGetPickable. The returned hit carries the
        /// raw id even when no pickable matches it.
        /// </summary>
        public PickHit RenderPick(SceneModel scene, RenderContext context, Vector2 screenPx, out SceneObject? pickedObj)
        {
            pickedObj = null;

            DrawContext dc = context.CreateDrawContext();

            _device.BeginPickPass(context.Viewport.Width, context.Viewport.Height);

            RenderPickPassForLayer(scene, dc, WorldStage.DepthPrepass);
            RenderPickPassForLayer(scene, dc, WorldStage.Overlay);
            RenderPickPassForLayer(scene, dc, WorldStage.Opaque);
            RenderPickHud(scene, dc);

            // MathF.Round rounds halves to even. For example, in an 800x600 viewport (812.6, -3.2)
            // rounds to (813, -3) and then clamps to (799, 0).
            int x = (int)MathF.Round(screenPx.X);
            int yTopLeft = (int)MathF.Round(screenPx.Y);

            x = Math.Clamp(x, 0, context.Viewport.Width - 1);
            yTopLeft = Math.Clamp(yTopLeft, 0, context.Viewport.Height - 1);

            bool ok = _device.TryReadPickPixel(x, yTopLeft, out uint pickId, out float depth01);
            // EndPickPass runs after the read and before any return, so every exit leaves the pick
            // pass closed.
            _device.EndPickPass();

            if (!ok)
                return new PickHit(0, 1f);

            if (pickId == 0)
                return new PickHit(0, depth01);

            scene.TryGetPickable(pickId, out pickedObj);

            return new PickHit(pickId, depth01);
        }

        private void RenderPickPassForLayer(SceneModel scene, DrawContext dc, WorldStage stage)
        {
            RenderPickPassForLayer(scene, dc, RenderLayer.World, stage, useStages: true);
        }

        private void RenderPickHud(SceneModel scene, DrawContext dc)
        {
            RenderPickPassForLayer(scene, dc, RenderLayer.Hud, WorldStage.DepthPrepass, useStages: false);
        }

        private void RenderPickPassForLayer(SceneModel scene, DrawContext dc, RenderLayer layer, WorldStage stage, bool useStages)
        {
            dc.ApplyLayer(layer);

            foreach (SceneObject obj in scene.Objects)
            {
                if (!obj.Visible || obj.Layer != layer)
                    continue;

                if (useStages && obj.RenderStage != stage)
                    continue;

                if (!VisibleIn(obj.VisibilityMask, dc.ViewportType))
                    continue;

                if (!obj.IsPickable)
                    continue;

                global::ObjectRenderer renderer = EnsureRenderer(obj);

                // BeginPicking puts the object's Id on dc for its renderer to output, and
                // EndPicking resets it to 0 before the next object.
                dc.BeginPicking(obj.Id);
                renderer.Draw(in dc);
                dc.EndPicking();
            }
        }
    }
}
