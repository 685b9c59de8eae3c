namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// None is 0, so it is the default.
/// </summary>
public enum GizmoType
{
	None,
	XY,
	XYZ,
	TS,
	SRT,
	Y1
}
