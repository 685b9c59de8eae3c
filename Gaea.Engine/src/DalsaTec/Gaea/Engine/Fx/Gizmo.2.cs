using Newtonsoft.Json;
using System;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// A gizmo to assist in defining construction decisions
    /// </summary>
    public class Gizmo
    {
        private string _name;
        private bool _enabled = false;

        /// <summary>
        /// A friendly name with which to identify the gizmo
        /// </summary>
        public string Name { get => _name; set => _name = value; }

        /// <summary>
        /// Whether or not the gizmo is enabled for this node
        /// </summary>
        public bool IsEnabled { get => _enabled; set => _enabled = value; }

        /// <summary>
        /// The type of gizmo
        /// </summary>
        public GizmoType Type { get => _type; set => _type = value; }
        private GizmoType _type = GizmoType.None;

        /// <summary>
        /// The position of the gizmo (center of visualization)
        /// in world space (-1 to 1)
        /// </summary>
        public Float2 Position { get => _position; set => _position = value; }
        /// <summary>
        /// Position is in world space from -1 to 1, so the default zero is the world centre.
        /// </summary>
        private Float2 _position = new Float2();

        /// <summary>
        /// The scale of the gizmo, where 1 means the full width of the node
        /// </summary>
        public Float2 Scale { get => _scale; set => _scale = value; }
        /// <summary>
        /// A scale of 1 spans the full width of the node.
        /// </summary>
        private Float2 _scale = new Float2(1);

        /// <summary>
        /// The color of the lines representing the gizmo
        /// </summary>
        public Color Color { get => _color; set => _color = value; }
        private Color _color = new Color(54, 171, 15);

        /// <summary>
        /// Size of lines used to define the gizmo shape
        /// </summary>
        public float Thickness { get => _thickness; set => _thickness = value; }
        /// <summary>
        /// Zero thickness by default; callers pick the line width.
        /// </summary>
        private float _thickness = 0;
    }
}
