/*
 * Default sun direction is the normalized diagonal of about 0.577 on each axis. ContourSettings
 * holds only a contour flag, off by default.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Core;

public class LightingSettings
{
    public Vector3 SunDirection = Vector3.Normalize(new Vector3(1, 1, 1));
    public Vector3 SunColor = new(1.0f, 0.93f, 0.8f);
    public Vector3 AmbientColor = new(0.7f, 0.8f, 0.9f);

    public LightingSettings()
    {
    }
}

public class ContourSettings
{
    public bool EnableContours = false;

    public ContourSettings()
    {
    }
}
