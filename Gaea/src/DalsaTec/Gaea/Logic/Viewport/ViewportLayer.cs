namespace DalsaTec.Gaea.Logic.Viewport
{
    using DalsaTec.Gaea.Engine.Fx;
    using System.Windows.Controls;

    /// <summary>
    /// Base Class used for implementing 2D and 3D Transformations w/ Gizmos
    /// </summary>
    public class ViewportLayer : Canvas
    {
        private Node node;
        private bool buildNode;
        private bool hasInitialized;

        /// <summary>
        /// Raised when Gizmo has made a change to geometry, etc
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="transformation">XYZ Rot Scale</param>
        public delegate void ChangedHandler(object sender, params float[] transformation);

        public Node Node { get => node; set => node = value; }
        public bool BuildNode
        {
            get => buildNode;
            set => buildNode = value;
        }

        public bool HasInitialized { get => hasInitialized; set => hasInitialized = value; }

        public virtual void Init()
        {
        }

        public event ChangedHandler Changed;

        private void RaiseChanged(params float[] transformation)
        {
            Changed?.Invoke(this, transformation);
        }

        public virtual void GetPoseFromNode()
        {
        }


        /// <summary>
        /// BuildNode defaults to true, so gizmo edits trigger node rebuilds unless a caller turns
        /// it off.
        /// </summary>
        public ViewportLayer() : base()
        {
            buildNode = true;
        }

        public virtual void Update()
        {
        }
    }
}
