/*
 * Shows a 2D gizmo in the viewport for a node, starting at the node's stored editor position, and
 * sends the gizmo's edits back. Each change writes the gizmo's position, rotation and scale for
 * the node and may pass the node to B.SafelyBuildNode; a completed edit regenerates the property
 * editor's controls.
 */
using DalsaTec.Weltevel.Logic;
using DalsaTec.Weltevel.UI.Editor;
using DalsaTec.Weltevel.UI.Viewport;
using System;
using System.Numerics;
using System.Windows;
using System.Windows.Threading;

namespace DalsaTec.Weltevel.Logic.Viewport;

public class GizmoXYLayer : ViewportLayer
{
    private Gizmo2DControl Prime = new Gizmo2DControl();

    public override void Init()
    {
        ((D3DHost)base.ParentControl).AddModelToViewport(this.Prime);
        // Only the stored X and Y seed the gizmo; its Z keeps the control's default.
        Vector3 start = GizmoData.ReadEditorStart(base.Node);
        this.Prime.X = start.X;
        this.Prime.Y = start.Y;
        this.Prime.Changed += Prime_Changed;
        this.Prime.ChangeCompleted += Prime_ChangeCompleted;
        ((FrameworkElement)base.ParentControl).Dispatcher.BeginInvoke((Delegate)(Action)delegate
        {
            // Queued at DataBind priority, so the refresh runs after the current dispatcher work,
            // once the model is added and positioned.
            this.Prime.UpdateVisual();
        }, DispatcherPriority.DataBind);
    }

    private static void Prime_ChangeCompleted(object sender, float X, float Y, float Z, float Rotate, float Scale)
    {
        // With no open property editor, a completed edit does nothing.
        if (O.PropertyArea.editor != null)
        {
            O.PropertyArea.editor.GenerateControls();
        }
    }

    private void Prime_Changed(object sender, float X, float Y, float Z, float Rotate, float Scale)
    {
        Gizmo2DControl gizmo2DControl = sender as Gizmo2DControl;
        // Values come from the sender's current state, not the event arguments.
        TextFields.AddTextToEditorDictionary(((ViewportLayer)this).Node, new Vector3(gizmo2DControl.X, gizmo2DControl.Y, gizmo2DControl.Z), gizmo2DControl.Rotate, gizmo2DControl.Scale);
        if (base.BuildNode)
        {
            // Reached only when BuildNode is set; otherwise the edit is just stored.
            B.SafelyBuildNode(base.Node, true, false);
        }
    }
}
