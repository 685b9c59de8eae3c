// CameraPose.cs
namespace DalsaTec.Gaea.RenderEngine.Interaction;

using System.Numerics;

/// <summary>
/// Value snapshot of position, yaw and pitch; SetPose clamps the pitch when applying it.
/// </summary>
public readonly record struct CameraPose(Vector3 Position, float Yaw, float Pitch);
