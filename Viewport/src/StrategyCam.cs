using UnityEngine;

/// <summary>
/// The viewport's orbit camera: looks at a point from a distance, turned by a rotation and an
/// incline (degrees). Its state travels to and from the editor as six values.
/// </summary>
public class StrategyCam : MonoBehaviour
{
    public bool invertYAxis, invertZoom, useAltRotate, useAltPan, useAltZoom;
    public int buttonRotate, buttonPan, buttonZoom;
    public float zoomSpeed, panSpeed, rotateSpeed, keyInclineSpeedFactor, keyRotateSpeedFactor;
    public Vector3 initialLookAt;

    private Vector3 lookAt;
    private float distance = 30f, rotation, incline = 45f;

    /// <summary>Look-at x, y, z, distance, rotation, incline.</summary>
    public float[] GetValues() => new[] { lookAt.x, lookAt.y, lookAt.z, distance, rotation, incline };

    public void ApplyValues(float[] values)
    {
        lookAt = new Vector3(values[0], values[1], values[2]);
        distance = values[3];
        rotation = values[4];
        incline = values[5];
        var yaw = rotation * MathF.PI / 180f;
        var pitch = incline * MathF.PI / 180f;
        var flat = distance * MathF.Cos(pitch);
        transform.position = new Vector3(lookAt.x - flat * MathF.Sin(yaw), lookAt.y + distance * MathF.Sin(pitch), lookAt.z - flat * MathF.Cos(yaw));
        transform.eulerAngles = new Vector3(incline, rotation, 0);
    }
}
