/*
 * Modes the editor sets on ViewportControl. FirstPerson is the editor's name for free-look.
 * FxaaQuality and FogMode arrive as integers from the editor's settings and are passed on to the
 * post effects unchanged.
 */
namespace DalsaTec.Gaea;

public enum ViewportCameraMode
{
    Orbit,
    FreeLook,
    FirstPerson = FreeLook,
}

public enum FxaaQuality
{
}

public enum FogMode
{
}
