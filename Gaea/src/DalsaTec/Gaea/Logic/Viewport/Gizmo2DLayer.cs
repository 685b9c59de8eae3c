using MdXaml;
using DalsaTec.Gaea.Base;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.MainNav;
using DalsaTec.Gaea.UI.Viewport;
using System;
using System.Numerics;
using System.Windows.Threading;
using static DalsaTec.Gaea.UI.MainNav.NavViewport;

namespace DalsaTec.Gaea.Logic.Viewport
{
    /// <summary>
    /// Maintains the Scale, Rotate, Translate functionality of node within the viewport.
    /// </summary>
    public class Gizmo2DLayer : ViewportLayer
    {
        public Gizmo2DControl Prime;
        private bool canScale;
        public bool CanScale { get => canScale; set => canScale = value; }

        public override void Init()
        {
            Prime = new Gizmo2DControl
            {
                CanScale = CanScale,
                IsActive = true
            };

            Children.Add(Prime);
            // Postpone obtaining node information from memory until the current UI update reaches the IDLE priority level
            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(GetPoseFromNode));
            Prime.Changed += Prime_Changed;
            Prime.ChangeCompleted += Prime_ChangeCompleted;
            // Render the profile gizmo widget after its properties have loaded
            Dispatcher.Invoke
            (
                DispatcherPriority.ApplicationIdle,
                new Action(() =>
                {
                    Prime.UpdateVisual();
                })
            );
            HasInitialized = true;
        }

        /// <summary>
        /// Get the node's position, direction and magnitude values from the node and update the UI.
        /// </summary>
        public override void GetPoseFromNode()
        {
            // Guards against a call from Update or the dispatcher before Init has created Prime.
            if (Prime is null) return;

            var position = Node.GetPosition();
            if(CanScale)
            {
                // With scaling enabled, the displayed scale is taken from the node's polar value.
                var polar = Node.GetPolar();
                Prime.SetPose(position.X, position.Y, polar.Y);
            }
            else
            {
                var polar = Node.GetPolar();
                Prime.SetPose(position.X, position.Y, polar.Y);
            }
        }

        private void Prime_ChangeCompleted(object sender, float X, float Y, float Scale)
        {
            // The drag has ended, so quality drops back from HighFinal to High for the settled
            // render.
            B.Current.Quality = RendererQuality.High;
            // Dirty the document
            var editorDoc = O.PropertyArea.editor;
            editorDoc?.GenerateControls();

            // send to MCP
            var polar = Node.GetScaleXY();
            var pose = $"( {polar} )";
            Comms.Send(comms => comms.SetNodeGizmoMCP(SessionManager.ActiveDocument.Title, pose));
            if (BuildNode)
                B.SafelyBuildNode(ActiveDocumentNode, true, false);
        }

        private void Prime_Changed(object sender, float X, float Y, float Scale)
        {
            B.Current.Quality = RendererQuality.HighFinal;

            // Memory to Disk -- Writes the X, Y and Scale values of the node to memory.
            ActiveDocumentNode.SetPosition(new Vector3(((Gizmo2DControl)sender).X,((Gizmo2DControl)sender).Y,0));
            // The first polar component is fixed at 2, so rotation is not editable here.
            ActiveDocumentNode.SetPolar(2f, ((Gizmo2DControl)sender).Scale);
            
            // Preserve rendering performance.
            if (BuildNode)
                if (!IsProcessingDocumentNode)
                    B.SafelyBuildNode(ActiveDocumentNode, true, false);
        }

        /// <summary>
        /// Calculate transformation.  Update node pin.
        /// </summary>
        public override void Update()
        {
            GetPoseFromNode();
            Prime.UpdateVisual();
        }
    }
}
