/*
 * Pairs a grid scene object with the renderer the scene creates for it. GridRenderer builds its
 * shader program from the grid vertex and fragment sources, and a 2x2 grid mesh, on the first
 * Draw. It then sets the matrix, camera and sun lighting uniforms and draws with culling turned
 * off, so the grid shows from both sides.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Rendering
{
    public sealed class GridObject : SceneObject
    {
        internal bool GridEnabled = true;
        public float CellSize = 1.0f;
        public int LineCount = 100;
        
        public GridObject(string name) : base(name)
        {
            VisibilityMask = ViewportVisibility.View3D;
        }

        internal override GizmoRenderable CreateGpuResources(RenderDevice device)
            => new GridRenderer(device, this);
    }
}

internal sealed class GridRenderer : ObjectRendererBase<GridObject>
{
    private ShaderProgram? _program;
    private Mesh? _mesh;
    
    public GridRenderer(RenderDevice device, GridObject obj) : base(device, obj) { }
    
    public override void Draw(in DrawContext dc)
    {
        // Resources are created lazily on the first draw. If either one is still null afterwards,
        // the method returns without drawing.
        EnsureResources();

        if (_program is null || _mesh is null)
            return;

        _program.Bind();

        _program.SetUniform("_Orthographic", sceneObject.GridEnabled? 1 : 0);
        _program.SetUniform("uMvp", dc.ClipToWorldMatrix);
        _program.SetUniform("clipToWorld", dc.ClipToWorldMatrix);
        _program.SetUniform("uCameraPos", dc.Camera.Position);
        _program.SetUniform("uSunDirection", dc.LightingSettings.SunDirection);
        _program.SetUniform("uSunColor", dc.LightingSettings.SunColor);

        // Back-face culling is restored right after the draw, so later draws keep the back-cull
        // state they expect.
        dc.SetCullMode(CullMode.None);
        dc.DrawMesh(_program, _mesh);
        dc.SetCullMode(CullMode.Back);
    }

    public override void Dispose()
    {
        _program?.Dispose();
        // Each field is nulled after disposal, so a later EnsureResources call recreates it
        // through ??= instead of reusing a disposed object.
        _program = null;

        _mesh?.Dispose();
        _mesh = null;
    }
    
    private void EnsureResources()
    {
        _program ??= device.CreateProgram(ShaderIncluder.ExpandIncludes("Viewport/Grid/grid.vert"), 
            ShaderIncluder.ExpandIncludes("Viewport/Grid/grid.frag"));
        
        _mesh ??= device.CreateGridMesh(new Resolution(2, 2));
    }
}
