/*
 * Gizmo kinds; None is 0 and the default, the rest count up in order.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum GizmoType
{
	None,
	XY,
	XYZ,
	TS,
	SRT,
	Y1,
	// Members the nodes name
	Gradients,
	Polar,
	Both,
	_2DAnd3D,
	SliderY,
	Gizmo,
	Gizmo2D,
	Unified,
	Position,
	Vector,
	Type2
}
