/*
 * Keeps the scene's objects in insertion order, numbers any object that has no id, and indexes
 * pickable ones by id for TryGetPickable. Each terrain change is pushed to every
 * ISceneContextAware object, and Update ticks only visible objects.
 */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.RenderEngine.Core;

public sealed class SceneModel {
    /// <summary>
    /// Starts at 1 because AddObject treats an Id of 0 as unassigned.
    /// </summary>
    private uint _nextId = 1;
    private readonly List<SceneObject> _objects = [];
    /// <summary>
    /// Filled only when an object is pickable at the moment it is added; changing IsPickable later
    /// does not update it.
    /// </summary>
    private readonly Dictionary<uint, SceneObject> _pickables = [];

    /// <summary>
    /// All renderable objects.
    /// </summary>
    public IReadOnlyList<SceneObject> Objects => _objects;

    public TerrainData? Terrain { get; private set; }

    public LightingSettings LightingSettings = new ();

    // True while the user is actively interacting with the view.
    public bool IsInteracting { get; set; } = false;

    /// <summary>
    /// Does nothing, and notifies nobody, while no terrain has been set.
    /// </summary>
    public void UpdateHeightmap(Map heightmap, bool disposeOld) {
        if (Terrain == null) {
            return;
        }
        Terrain.SetHeightmap(heightmap, disposeOld);
        NotifySceneContextChanged();
    }

    public void SetTerrain(TerrainData terrain) {
        Terrain = terrain;
        NotifySceneContextChanged();
    }

    public void UpdateTerrain(Map heightmap, RgbTextureData albedo, bool disposeOld) {
        if (Terrain == null) {
            return;
        }
        Terrain.SetHeightmap(heightmap, disposeOld);
        Terrain.SetAlbedo(albedo, disposeOld);
        NotifySceneContextChanged();
    }

    /// <summary>
    /// Adds a scene model object.
    /// </summary>
    public T AddObject<T>(T obj) where T : SceneObject {
        _objects.Add(obj);
        // Ids set beforehand are kept, so two objects can share an id; the later pickable one then
        // replaces the earlier entry.
        if (obj.Id == 0) {
            obj.Id = _nextId++;
        }

        if (obj.IsPickable) {
            _pickables[obj.Id] = obj;
        }

        // An object added after the terrain was set gets the current context right away.
        if (obj is ISceneContextAware contextAware) {
            contextAware.OnSceneContextChanged(this);
        }
        return obj;
    }

    /// <summary>
    /// Removes a previously added scene model object from the world.
    /// </summary>
    public void RemoveObject(SceneObject obj) {
        _objects.Remove(obj);
        // Drops the entry only if it still points to this object, so removing an object whose id
        // was taken over leaves the other one pickable.
        if (_pickables.TryGetValue(obj.Id, out var registered) && ReferenceEquals(registered, obj)) {
            _pickables.Remove(obj.Id);
        }
    }

    public void Update(UpdateContext context) {
        foreach (var scenery in _objects) {
            if (!scenery.Visible) {
                continue;
            }

            scenery.Update(context);
        }
    }

    private void NotifySceneContextChanged() {
        foreach (var obj in _objects) {
            if (obj is ISceneContextAware contextAware) {
                contextAware.OnSceneContextChanged(this);
            }
        }
    }

    public bool TryGetPickable(uint pickId, out SceneObject obj) {
        return _pickables.TryGetValue(pickId, out obj!);
    }
}
