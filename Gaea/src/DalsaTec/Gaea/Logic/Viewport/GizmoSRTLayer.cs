/*
 * Binds a scale/rotate/translate gizmo control to a node's position and polar values. Init builds
 * the control from the CanRotate and CanScale flags, loads its pose from Node, hooks its events
 * and queues a visual refresh at idle priority. During a drag, Changed writes the control's values
 * back to Node and may rebuild. ChangeCompleted refreshes the property editor, sends the node's
 * scale over Comms and rebuilds. Prime exists only after Init, so GetPoseFromNode and Update rely
 * on Init having run first.
 */
using MdXaml;
using DalsaTec.Gaea.Base;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.MainNav;
using DalsaTec.Gaea.UI.Viewport;
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using static DalsaTec.Gaea.UI.MainNav.NavViewport;

namespace DalsaTec.Gaea.Logic.Viewport
{
    /// <summary>
    /// Maintains the Scale, Rotate, Translate functionality of node within the viewport.
    /// </summary>
    public class GizmoSRTLayer : ViewportLayer
    {
        public UI.Viewport.GizmoSRT Prime;
        private bool canRotate;
        private bool canScale;
        public bool CanRotate { get => canRotate; set => canRotate = value; }
        public bool CanScale { get => canScale; set => canScale = value; }

        public GizmoSRTLayer() : base()
        {
        }

        public override void Init()
        {
            // The flags are copied once here, so changing CanRotate or CanScale after Init does
            // not reach the existing control.
            Prime = new UI.Viewport.GizmoSRT
            {
                CanRotate = CanRotate,
                CanScale = CanScale,
                IsActive = true
            };
            // The pose is loaded before the control joins the canvas and before the handlers are
            // attached.
            GetPoseFromNode();
            Children.Add(Prime);
            Prime.Changed += Prime_Changed;
            Prime.ChangeCompleted += Prime_ChangeCompleted;
            // Render the profile gizmo widget after its properties have loaded
            Dispatcher.Invoke
            (
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(() =>
                {
                    // Queued at ApplicationIdle so the visual is drawn after the pose and
                    // properties have been applied.
                    Prime.UpdateVisual();
                })
            );
        }

        /// <summary>
        /// Get the position, rotation, and scale values from the node in focus and update the UI.
        /// </summary>
        public override void GetPoseFromNode()
        {
            var position = Node.GetPosition();
            var polar = Node.GetPolar();
            // Polar X feeds the rotate slot and polar Y the scale slot, matching SetPolar(Rotate,
            // Scale) in Prime_Changed.
            Prime.SetPose(position.X, position.Y, position.Z, polar.X, polar.Y);
        }

        private void Prime_ChangeCompleted(object sender, float X, float Y, float Z, float Rotate, float Scale)
        {
            // Quality is set to HighFinal while dragging and High once the drag ends.
            B.Current.Quality = RendererQuality.High;
            // Dirty the document
            var editorDoc = O.PropertyArea.editor;
            editorDoc?.GenerateControls();

            // send to MCP
            var polar = Node.GetScaleXY();
            // The scale value from GetScaleXY is wrapped in parentheses, giving "( value )" as the
            // gizmo text sent with the document title.
            var pose = $"( {polar} )";
            Comms.Send(comms => comms.SetNodeGizmoMCP(SessionManager.ActiveDocument.Title, pose));
            // BuildNode defaults to true in the ViewportLayer constructor, so the rebuild runs
            // unless a caller clears it.
            if (BuildNode)
                B.SafelyBuildNode(ActiveDocumentNode, true, false);
        }

        private void Prime_Changed(object sender, float X, float Y, float Z, float Rotate, float Scale)
        {
            B.Current.Quality = RendererQuality.HighFinal;

            var gizmo = sender as UI.Viewport.GizmoSRT;
            Node.SetPosition(new Vector3(gizmo.X, gizmo.Y, gizmo.Z));
            // Values come from the control's properties, not the event arguments. They are written
            // to Node, while the rebuild targets ActiveDocumentNode and is skipped while
            // IsProcessingDocumentNode is true.
            Node.SetPolar(gizmo.Rotate, gizmo.Scale);

            // Preserve rendering performance
            if (BuildNode)
                if (!IsProcessingDocumentNode)
                    B.SafelyBuildNode(ActiveDocumentNode, true, false);
        }      

        /// <summary>
        /// Calculate and set transformation.  Update node pin.
        /// </summary>
        public override void Update()
        {
            // The pose is re-read from the node before redrawing, so edits made elsewhere show up
            // on the gizmo.
            GetPoseFromNode();
            Prime.UpdateVisual();
        }
    }
}
