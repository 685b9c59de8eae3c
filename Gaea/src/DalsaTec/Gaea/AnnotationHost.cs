using System;
using System.Numerics;
using System.Windows;
using DalsaTec.Gaea.Controls.Annotations;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

/// <summary>
/// Single wiring point for an editor viewport: the store, the shared controller,
/// one or both views, and panel binding.
/// </summary>
public sealed class AnnotationHost : IDisposable
{
    /// <summary>
    /// A single store and controller are shared by every attached view, so all views show the same
    /// annotations.
    /// </summary>
    public AnnotationStore     Store      { get; } = new();
    public AnnotationController Controller { get; }
    public AnnotationManager3D? View3D     { get; private set; }

    public AnnotationHost()
    {
        Controller = new AnnotationController(Store);
    }

    /// <summary>Attach the 3D view to whatever scene the viewport is rendering.</summary>
    public void Attach3D(IAnnotationScene scene)
    {
        // Only one 3D view exists at a time. The previous one is disposed before it is replaced.
        View3D?.Dispose();
        View3D = new AnnotationManager3D(Controller, scene);
    }

    /// <summary>
    /// Attach a 2D view. The caller supplies the mapping between UV and screen space.
    /// </summary>
    public void Attach2D(AnnotationLayer layer, Func<Vector2, Point> uvToScreen, Func<Point, Vector2> screenToUV)
    {
        layer.UVToScreen = uvToScreen;
        layer.ScreenToUV = screenToUV;
        layer.Bind(Controller);
        // The handler is never detached. Attaching the same layer twice opens the editor twice per
        // request.
        layer.EditRequested += id => OpenEditor(id, layer);
    }

    public void AttachBrowser(AnnotationBrowser browser, Func<Vector2> centerUV)
    {
        browser.PlacementUV = centerUV;
        browser.Bind(Controller);
        // As with layers, attaching the same browser twice doubles the editor openings.
        browser.EditRequested += id => OpenEditor(id, browser);
    }

    private void OpenEditor(Guid id, FrameworkElement parent)
    {
        // The editor is modal and owned by the parent's window, which it blocks while open. If the
        // parent has no window, GetWindow returns null and the dialog has no owner.
        var dlg = new AnnotationEditor(Store, id) { Owner = Window.GetWindow(parent) };
        dlg.ShowDialog();
    }

    /// <summary>Restore the store from saved data.</summary>
    public void Load(AnnotationData? saved) => Store.LoadData(saved);

    /// <summary>Serialize the store.</summary>
    public AnnotationData Save() => Store.ToData();

    /// <summary>
    /// Refreshes the terrain used by the 3D view, if one is attached.
    /// </summary>
    public void OnTerrainRegenerated() => View3D?.RefreshTerrain();

    /// <summary>
    /// Only the 3D view is released. Attached layers and browsers keep their bindings to the
    /// controller.
    /// </summary>
    public void Dispose() => View3D?.Dispose();
}
