using UnityEngine;

/// <summary>The free-roaming camera; Comms sets its starting speed.</summary>
public class GhostFreeRoamCamera : MonoBehaviour
{
    public float initialSpeed = 10f;
}

/// <summary>Grid sizes of the preview surface.</summary>
public enum PreviewResolution
{
    xy512 = 512,
    xy1024 = 1024,
    xy2048 = 2048,
    xy4096 = 4096
}

/// <summary>
/// Makes the preview surface's mesh at <see cref="Resolution"/>; its material displaces it by
/// the height texture. The engine stand-in renders nothing, so only the size is kept.
/// </summary>
public class ProcGen : MonoBehaviour
{
    public PreviewResolution Resolution = PreviewResolution.xy512;
    public PreviewResolution MeshResolution { get; private set; }

    public void ChangeMesh()
    {
        MeshResolution = Resolution;
    }
}

/// <summary>Saves what the viewport camera shows as an image file.</summary>
public class ScreenshotTool : MonoBehaviour
{
    public void SaveScreenshot(string path, int superSize)
    {
        ScreenCapture.CaptureScreenshot(path, superSize);
    }

    public void SaveThumbnail(string path)
    {
        ScreenCapture.CaptureScreenshot(path, 1);
    }
}
