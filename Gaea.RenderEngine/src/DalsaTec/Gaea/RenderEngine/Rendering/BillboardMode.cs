/*
 * Selects between spherical and cylindrical billboard orientation.
 */
namespace DalsaTec.Gaea.RenderEngine.Rendering;

public enum BillboardMode
{
    Spherical,
    Cylindrical
}
