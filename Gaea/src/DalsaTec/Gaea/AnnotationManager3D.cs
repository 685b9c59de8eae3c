using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows.Media;
using DalsaTec.Gaea.Controls.Annotations;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Gizmos;

namespace DalsaTec.Gaea;

/// <summary>
/// The 3D scene an annotation view is attached to (the viewport's renderer provides it).
/// </summary>
public interface IAnnotationScene
{
    /// <summary>The rendered scene, or null while the viewport has not built it yet.</summary>
    SceneModel? Scene { get; }
}

/// <summary>
/// The 3D view of the shared annotations over a scene: one hexagon marker (the viewport's
/// annotation gizmo, which ViewportControl.ClearAllAnnotations also removes) per annotation, placed
/// at its UV on the terrain and raised by its height offset. The markers follow the store; they
/// are not dragged in 3D (the gizmo reports no moves), so the 2D view and the browser edit.
/// </summary>
public sealed class AnnotationManager3D : IDisposable
{
    private readonly Dictionary<Guid, HexGizmo25> markers = [];
    private SceneModel? markerScene;

    public AnnotationManager3D(AnnotationController controller, IAnnotationScene scene)
    {
        Controller = controller;
        Scene = scene;
        Controller.Store.Changed += OnStoreChanged;
        Rebuild();
    }

    public AnnotationController Controller { get; }

    public IAnnotationScene Scene { get; }

    /// <summary>
    /// Called after the terrain was rebuilt: the markers are placed again on the new surface, and
    /// created when the scene did not exist yet at attach time.
    /// </summary>
    public void RefreshTerrain()
    {
        if (markerScene is null || markerScene != Scene.Scene)
        {
            Rebuild();
            return;
        }
        foreach (Guid id in markers.Keys)
        {
            UpdateMarker(id);
        }
    }

    public void Dispose()
    {
        Controller.Store.Changed -= OnStoreChanged;
        RemoveAll();
    }

    private void OnStoreChanged(AnnotationChange change)
    {
        // An edit or a move changes one marker; an add, a removal or a reload lays them out again.
        if (change.Kind == AnnotationChangeKind.Updated)
        {
            UpdateMarker(change.Id);
        }
        else
        {
            Rebuild();
        }
    }

    private void Rebuild()
    {
        RemoveAll();
        markerScene = Scene.Scene;
        foreach (Annotation note in Controller.Store.Items)
        {
            AddMarker(note.Id);
        }
    }

    private void RemoveAll()
    {
        foreach (HexGizmo25 marker in markers.Values)
        {
            markerScene?.RemoveObject(marker);
        }
        markers.Clear();
    }

    private void AddMarker(Guid id)
    {
        Annotation? note = Controller.Store.Find(id);
        if (markerScene is null || note is null)
        {
            return;
        }
        // Not pickable: a drag in 3D would move the marker away from the annotation's UV.
        var marker = new HexGizmo25(note.Name) { IsPickable = false };
        markers.Add(id, marker);
        // Placed after AddObject, whose snap to the terrain would drop the height offset.
        markerScene.AddObject(marker);
        UpdateMarker(id);
    }

    private void UpdateMarker(Guid id)
    {
        Annotation? note = Controller.Store.Find(id);
        if (note is null || !markers.TryGetValue(id, out HexGizmo25? marker))
        {
            return;
        }
        marker.Name = note.Name;
        marker.Visible = note.Visible;
        // The 2D marker's colour (white when the string does not parse).
        Color color = ((SolidColorBrush)AnnotationLayer.SafeBrush(note.Color)).Color;
        marker.InnerColor = new Vector4(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        TerrainData? terrain = markerScene?.Terrain;
        if (terrain is null)
        {
            return;
        }
        Vector3 ground = terrain.ProjectToTerrain(terrain.UVToWorld(note.UV));
        marker.SetPosition(ground + new Vector3(0f, 0f, note.HeightOffsetMeters));
    }
}
