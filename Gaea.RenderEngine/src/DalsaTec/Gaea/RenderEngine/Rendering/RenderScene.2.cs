/*
 * Draws a SceneModel through a RenderDevice and caches one GizmoRenderable per scene object,
 * created by the object itself on first need. Render runs world passes for the depth prepass,
 * opaque and overlay stages, snapshotting scene depth after the prepass, then a HUD pass. Objects
 * drawn during a frame are recorded, so the renderers of objects not drawn are disposed at the
 * end. RenderPick redraws pickable objects into the device's pick pass, tagging each with its Id,
 * then reads the id and depth under one pixel.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public sealed class RenderScene
{
    private readonly RenderDevice _device;
    /// <summary>
    /// Renderer cache keyed by the scene object itself. An entry lives until a Render call in which
    /// its object is not drawn.
    /// </summary>
    readonly Dictionary<SceneObject, GizmoRenderable> _nodes = new();
    /// <summary>
    /// Cleared at the start of each Render, filled as objects draw, and compared against _nodes in
    /// RemoveUnused.
    /// </summary>
    private readonly HashSet<SceneObject> _seenThisFrame = new();

    public RenderScene(RenderDevice device)
    {
        _device = device;
    }

    public void Render(SceneModel scene, RenderContext context)
    {
        _seenThisFrame.Clear();

        DrawContext dc = context.CreateDrawContext();

        /* --- World: depth prepass (full-depth world geometry) --- */
        RenderWorldPass(scene, in dc, WorldStage.DepthPrepass);

        /* Snapshot all rendered depthworld */
        _device.UpdateSceneDepthCache(context);

        /* --- World: opaque geometry --- */
        RenderWorldPass(scene, in dc, WorldStage.Opaque);

        /* --- World: overlays and highlights --- */
        RenderWorldPass(scene, in dc, WorldStage.Overlay);
        
        /* --- HUD: overlays and highlights --- */
        RenderHudPass(scene, in dc);

        // This must run after every pass has recorded its objects. An object skipped this frame,
        // for example because Visible is false, loses its renderer and gets a new one from
        // CreateGpuResources when it is drawn again.
        RemoveUnused();
    }
    
    void RenderWorldPass(SceneModel scene, in DrawContext dc, WorldStage stage)
        => RenderLayerPass(scene, in dc, RenderLayer.World, stage, useStage:true);
    
    /// <summary>
    /// The HUD pass ignores stages. The DepthPrepass value only reaches ApplyWorldStage.
    /// </summary>
    void RenderHudPass(SceneModel scene, in DrawContext dc)
        => RenderLayerPass(scene, in dc, RenderLayer.Hud, WorldStage.DepthPrepass, useStage:false);

    void RenderLayerPass(SceneModel scene, in DrawContext dc, RenderLayer layer, WorldStage stage, bool useStage)
    {
        dc.ApplyLayer(layer);
        // The stage is applied once for the whole pass, before any object draws.
        dc.ApplyWorldStage(stage);

        foreach (var obj in scene.Objects)
        {
            if (!obj.Visible || obj.Layer != layer)
                continue;
            
            if (useStage && obj.RenderStage != stage)
                continue;

            // Marks the object as drawn, so RemoveUnused keeps its renderer.
            _seenThisFrame.Add(obj);
            
            var node = GetOrCreateRenderNode(obj);
            node.Draw(in dc);
        }
    }

    /// <summary>
    /// Creation goes through the object's CreateGpuResources, so each SceneObject subclass picks
    /// its own renderer type. One cached renderer serves later frames and pick passes alike.
    /// </summary>
    GizmoRenderable GetOrCreateRenderNode(SceneObject obj)
    {
        if (_nodes.TryGetValue(obj, out var node))
            return node;

        node = obj.CreateGpuResources(_device);
        _nodes.Add(obj, node);
        return node;
    }

    void RemoveUnused()
    {
        if (_nodes.Count == 0) 
            return;

        // Keys are collected first because removing entries from a Dictionary while enumerating it
        // would throw. The list is allocated only when at least one entry is stale.
        List<SceneObject>? toRemove = null;

        foreach (var kv in _nodes)
        {
            if (_seenThisFrame.Contains(kv.Key)) 
                continue;
            
            toRemove ??= new List<SceneObject>();
            toRemove.Add(kv.Key);
        }

        if (toRemove is null) 
            return;

        foreach (var sceneObject in toRemove)
        {
            // The renderer is disposed before its entry is dropped, so the GPU resources it holds
            // are released.
            _nodes[sceneObject].Dispose();
            _nodes.Remove(sceneObject);
        }
    }

    /// <summary>
    /// Perspective viewports test the View3D bit, and every other viewport type tests the View2D
    /// bit.
    /// </summary>
    private static bool IsVisibleInViewport(ViewportVisibility mask, ViewportType vt)
    {
        if (vt == ViewportType.View3DPerspective)
            return (mask & ViewportVisibility.View3D) != 0;
        else
            return (mask & ViewportVisibility.View2D) != 0;
    }
    
    public PickHit RenderPick(SceneModel scene, RenderContext context, Vector2 screenPx, out SceneObject? pickedObj)
    {
        pickedObj = null;

        DrawContext dc = context.CreateDrawContext();

        _device.BeginPickPass(context.Viewport.Width, context.Viewport.Height);

        // Overlay objects are drawn before opaque ones in the pick pass; prepass and HUD objects
        // are picked too.
        RenderPickWorldPass(scene, dc, WorldStage.DepthPrepass);
        RenderPickWorldPass(scene, dc, WorldStage.Overlay);
        RenderPickWorldPass(scene, dc, WorldStage.Opaque);
        RenderPickHudPass(scene, dc);

        // Rounds the cursor position and clamps it to the viewport. For example, x = 799.6 in an
        // 800-wide viewport rounds to 800 and clamps to 799, so the read stays in bounds.
        int px = (int)MathF.Round(screenPx.X);
        int py = (int)MathF.Round(screenPx.Y);
        px = Math.Clamp(px, 0, context.Viewport.Width - 1);
        py = Math.Clamp(py, 0, context.Viewport.Height - 1);

        uint id;
        float depth01;
        bool ok = _device.TryReadPickPixel(px, py, out id, out depth01);

        // The pass ends before the results are examined, so every return path below leaves the
        // pick pass closed.
        _device.EndPickPass();

        // A failed read reports id 0 at depth 1. An id of 0 from a successful read also means
        // nothing was hit, and neither case does an object lookup.
        if (!ok)
            return new PickHit(0, 1.0f);

        if (id == 0)
            return new PickHit(0, depth01);

        // Maps the id back to its scene object. The returned PickHit carries the id whatever the
        // lookup finds.
        scene.TryGetPickable(id, out pickedObj);

        // Depth NOT reconstructed here:
        // true 3D depth/world position should come from a dedicated depth (or ID-depth) pick buffer
        return new PickHit(id, depth01);
    }
    
    private void RenderPickWorldPass(SceneModel scene, DrawContext dc, WorldStage stage)
        => RenderPickLayerPass(scene, dc, RenderLayer.World, stage, useStage: true);

    private void RenderPickHudPass(SceneModel scene, DrawContext dc)
        => RenderPickLayerPass(scene, dc, RenderLayer.Hud, WorldStage.DepthPrepass, useStage: false);

    /// <summary>
    /// Unlike normal rendering, picking also skips objects whose visibility mask excludes this
    /// viewport type and objects that are not IsPickable. Renderers come from the same cache as
    /// normal rendering.
    /// </summary>
    private void RenderPickLayerPass(SceneModel scene, DrawContext dc, RenderLayer layer, WorldStage stage, bool useStage)
    {
        dc.ApplyLayer(layer);

        foreach (var obj in scene.Objects)
        {
            if (!obj.Visible || obj.Layer != layer)
                continue;

            if (obj.RenderStage != stage)
                continue;

            if (!IsVisibleInViewport(obj.VisibilityMask, dc.ViewportType))
                continue;

            if (!obj.IsPickable)
                continue;

            var node = GetOrCreateRenderNode(obj);

            // Brackets the draw, so the renderer sees IsPicking and this object's Id only while
            // drawing it.
            dc.BeginPicking(obj.Id);
            node.Draw(in dc);
            dc.EndPicking();
        }
    }
}
