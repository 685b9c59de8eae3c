/*
 * Hosts one gizmo control over the viewport, chosen by Type, and links it to Node in both
 * directions. Init builds a GizmoAxis or a GizmoTransform, then queues a Render-priority pass that
 * reads the node's pose and places the control. Edits from either control go to Node.Gizmo2DHit
 * and trigger a build, with quality set to FastAO while dragging and back to Normal on completion.
 * The _syncing flag stops poses pushed from the node from being written back.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Controls.Gizmos.Controls;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Render;

namespace DalsaTec.Gaea.Controls.Gizmos
{
    public sealed class GizmoLayer : ViewportLayer
    {
        public GizmoType Type { get; init; }

        GizmoTransform _transform;
        GizmoAxis      _axis;

        /// <summary>
        /// Set only while GetPoseFromNode pushes node values into a control, so the Changed
        /// handlers ignore them.
        /// </summary>
        bool _syncing;

        public override void Init()
        {
            // None creates no control and leaves HasInitialized false.
            if ( Type == GizmoType.None )
                return;

            if ( Type.UsesAxisGuide() )
                InitAxis();
            else
                InitTransform();

            // controls take their size from the current canvas dimensions
            Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Render, new Action( () =>
            {
                GetPoseFromNode();
                UpdateControlVisual();
            } ) );

            HasInitialized = true;
        }

        public override void GetPoseFromNode()
        {
            if ( Node is null )
                return;

            _syncing = true;
            try
            {
                var pos = Node.Gizmo2DPosition();

                if ( _axis is not null )
                {
                    _axis.SetPose( pos.Y );
                    // The axis guide takes only Y; returning here still runs the finally block,
                    // which clears _syncing.
                    return;
                }

                if ( _transform is null )
                    return;

                var rs = Node.GizmoRotateScale();
                float scale = rs.Y;

                // A missing or unusable scale, such as 0 or NaN, is replaced by 1.
                if ( !float.IsFinite( scale ) || scale <= 0f )
                    scale = 1f;

                _transform.SetPose( new GizmoPose( pos.X, pos.Y, pos.Z, rs.X, scale ) );
            }
            finally
            {
                _syncing = false;
            }
        }

        public override void Update()
        {
            GetPoseFromNode();
            UpdateControlVisual();
        }

        void InitTransform()
        {
            _transform = new GizmoTransform()
            {
                Capabilities = Type.GetCapabilities(),
                IsActive = true
            };

            ZoomPanel.ZoomPanel.SetFixedSize( _transform, true );
            Children.Add( _transform );

            _transform.ChangeStarted   += _ => B.Current.Quality = RendererQuality.FastAO;
            _transform.Changed         += TransformChanged;
            _transform.ChangeCompleted += TransformCompleted;
        }

        void InitAxis()
        {
            _axis = new GizmoAxis()
            {
                IsActive = true
            };

            Children.Add( _axis );

            _axis.ChangeStarted   += ( _, _ ) => B.Current.Quality = RendererQuality.FastAO;
            _axis.Changed         += AxisChanged;
            _axis.ChangeCompleted += AxisCompleted;
        }

        void TransformChanged( object sender, GizmoPose pose )
        {
            if ( _syncing || Node is null )
                return;

            Node.Gizmo2DHit( new Vector3( pose.X, pose.Y, pose.Z ), pose.Rotate, pose.Scale );
            BuildInteractive();
        }

        void TransformCompleted( object sender, GizmoPose pose )
        {
            FinishInteraction();
        }

        void AxisChanged( object sender, float y )
        {
            if ( _syncing || Node is null )
                return;

            var pos = Node.Gizmo2DPosition();
            var rs = Node.GizmoRotateScale();

            // Uses the same scale fallback as GetPoseFromNode, and keeps the node's X, Z and
            // rotation so that only Y changes.
            float scale = float.IsFinite( rs.Y ) && rs.Y > 0f ? rs.Y : 1f;
            Node.Gizmo2DHit( new Vector3( pos.X, y, pos.Z ), rs.X, scale );
            BuildInteractive();
        }

        void AxisCompleted( object sender, float y )
        {
            FinishInteraction();
        }

        void BuildInteractive()
        {
            B.Current.Quality = RendererQuality.FastAO;

            // Builds only while BuildNode is set and the app is not shutting down.
            if ( BuildNode && !Constants.IsAppShuttingDown )
                B.SafelyBuildNode( O.SelectedNode, true, false );
        }

        void FinishInteraction()
        {
            // Restores Normal quality after the drag and regenerates the property editor's
            // controls, if an editor exists.
            B.Current.Quality = RendererQuality.Normal;
            O.PropertyArea.editor?.GenerateControls();

            if ( BuildNode )
                B.SafelyBuildNode( O.SelectedNode, true, false );
        }

        void UpdateControlVisual()
        {
            _transform?.UpdateVisual();
            _axis?.UpdateVisual();
        }
    }
}
