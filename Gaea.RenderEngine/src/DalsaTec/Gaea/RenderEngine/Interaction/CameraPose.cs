using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Immutable camera pose.
/// </summary>
public readonly record struct CameraPose(Vector3 Position, float Yaw, float Pitch);
