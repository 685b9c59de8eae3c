/*
 * Groups a distance, yaw, pitch and target point into one value type. Each constructor argument
 * defaults to zero. The getters are readonly, so reading them through a readonly reference needs
 * no defensive copy.
 */
using System.Numerics;

namespace DalsaTec.Gaea;

public struct CameraPosition
{
    public CameraPosition(float distance = 0, float yaw = 0, float pitch = 0, Vector3 target = default)
    {
        Distance = distance;
        Yaw = yaw;
        Pitch = pitch;
        Target = target;
    }

    public float Distance { readonly get; set;  }
    public float Yaw { readonly get; set;  }
    public float Pitch { readonly get; set; }
    public Vector3 Target { readonly get; set;  }
}
