/*
 * Two scene objects that share one TerrainData and differ in where they show. TerrainGridObject's
 * visibility mask is View3D and TerrainQuadObject's is View2D, and each creates its own renderer
 * type. Both are assigned to the depth prepass stage, so RenderScene draws them before updating
 * the scene depth cache and they contribute to that depth.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering.Terrain
{    
    public sealed class TerrainGridObject : SceneObject
    {
        private readonly TerrainData _data;
        
        public TerrainData Data => _data;

        public TerrainGridObject(string name, TerrainData data) : base(name)
        {
            _data = data;
            
            VisibilityMask = ViewportVisibility.View3D;
            RenderStage = WorldStage.DepthPrepass;
        }
        
        internal override GizmoRenderable CreateGpuResources(RenderDevice device)
            => new TerrainGridRenderer(device, this);
    }
    
    public sealed class TerrainQuadObject : SceneObject
    {
        private readonly TerrainData _data;
        
        public TerrainData Data => _data;

        public TerrainQuadObject(string name, TerrainData data) : base(name)
        {
            _data = data;

            VisibilityMask = ViewportVisibility.View2D;
            RenderStage = WorldStage.DepthPrepass;
        }
    
        internal override GizmoRenderable CreateGpuResources(RenderDevice device)
            => new TerrainQuadRenderer(device, this);
    }
}
