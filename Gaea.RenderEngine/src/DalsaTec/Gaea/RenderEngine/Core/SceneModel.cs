/*
 * Owns the object list, the optional terrain, lighting settings and the IsInteracting flag that
 * gizmos set while dragging. AddObject assigns an Id, registers pickable objects for lookup and
 * gives context-aware objects the current scene. Terrain changes made through SetTerrain,
 * UpdateHeightmap or UpdateTerrain then call OnSceneContextChanged on every context-aware object,
 * which makes the gizmos snap to the new surface.
 */
namespace DalsaTec.Gaea.RenderEngine.Core;

using System.Collections.Generic;
using Engine;

public sealed class SceneModel
{
    public IReadOnlyList<SceneObject> Objects => objects;

    public TerrainData? Terrain
    {
        get => terrain;
        private set => terrain = value;
    }

    public LightingSettings LightingSettings = new();
    public bool IsInteracting
    {
        get => isInteracting;
        set => isInteracting = value;
    }

    private uint nextId = 1;

    private readonly List<SceneObject> objects = new();
    private readonly Dictionary<uint, SceneObject> pickableById = new();

    private TerrainData? terrain;
    private bool isInteracting;

    public void UpdateHeightmap(Map heightmap, bool disposeOld)
    {
        // Without terrain the call does nothing, and no object is notified.
        if (Terrain == null) return;
        Terrain.SetHeightmap(heightmap, disposeOld);
        NotifyContextChanged();
    }

    public void SetTerrain(TerrainData terrain)
    {
        this.Terrain = terrain;
        NotifyContextChanged();
    }

    public void UpdateTerrain(Map heightmap, RgbTextureData albedo, bool disposeOld)
    {
        if (Terrain == null) return;
        Terrain.SetHeightmap(heightmap, disposeOld);
        Terrain.SetAlbedo(albedo, disposeOld);
        NotifyContextChanged();
    }

    public T AddObject<T>(T obj) where T : SceneObject
    {
        objects.Add(obj);
        // Ids start at 1 and only replace 0, so an object added with a nonzero Id keeps it.
        if (obj.Id == 0) obj.Id = nextId++;
        // An object added with an Id already in the table replaces the earlier entry for lookups.
        if (obj.IsPickable) pickableById[obj.Id] = obj;
        if (obj is ISceneContextAware s) s.OnSceneContextChanged(this);
        return obj;
    }

    public void RemoveObject(SceneObject obj)
    {
        objects.Remove(obj);
        if (pickableById.TryGetValue(obj.Id, out var picked) && ReferenceEquals(picked, obj)) pickableById.Remove(obj.Id);
    }

    public void Update(UpdateContext context)
    {
        foreach (var obj in objects)
        {
            if (!obj.Visible) continue;
            obj.Update(context);
        }
    }

    /// <summary>
    /// This walks every object in the list in insertion order, whether visible or not.
    /// </summary>
    private void NotifyContextChanged()
    {
        foreach (var obj in objects)
        {
            if (obj is ISceneContextAware a) a.OnSceneContextChanged(this);
        }
    }

    public bool TryGetPickable(uint pickId, out SceneObject? obj)
    {
        return pickableById.TryGetValue(pickId, out obj);
    }
}
