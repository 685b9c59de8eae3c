/*
 * Describes an on-screen viewport helper: its name, type, position, scale, color and line
 * thickness, plus whether the user may toggle it.
 */
namespace DalsaTec.Gaea.Engine.Fx
{
	public class Gizmo
	{
		/// <summary>
		/// Name of this gizmo. Default is the type name
		/// </summary>
		private string _name;
		/// <summary>
		/// Defaults: type None, a default Float2 position, a scale built from 2, a fixed color and
		/// zero thickness.
		/// </summary>
		private GizmoType _type = GizmoType.None;
		private Float2 _position = new();
		private Float2 _scale = new(2);
		private Color _color = new(12, 177, 15);
		private float _thickness = 0;
		/// <summary>
		/// Starts false, so the user may not toggle the gizmo until this is set.
		/// </summary>
		private bool _isEnabled;

		/// <summary>
		/// Name of this gizmo. Default is the type name
		/// </summary>
		public string Name
		{
			get => _name;
            set => _name = value;
        }

		/// <summary>
		/// True if user is allowed to enable/disable this gizmo
		/// </summary>
		public bool IsEnabled
		{
			get => _isEnabled;
            set => _isEnabled = value;
        }

		/// <summary>
		/// Type of the gizmo
		/// </summary>
		public GizmoType Type
		{
			get => _type;
            set => _type = value;
        }

		/// <summary>
		/// Position of the gizmo on screen
		/// </summary>
		public Float2 Position
		{
			get => _position;
            set => _position = value;
        }

		/// <summary>
		/// Scale/size of gizmo
		/// </summary>
		public Float2 Scale
		{
			get => _scale;
            set => _scale = value;
        }

		/// <summary>
		/// Color of gizmo
		/// </summary>
		public Color Color
		{
			get => _color;
            set => _color = value;
        }

		/// <summary>
		/// Global thickness of line art in a gizmo
		/// </summary>
		public float Thickness
		{
			get => _thickness;
            set => _thickness = value;
        }
	}
}
