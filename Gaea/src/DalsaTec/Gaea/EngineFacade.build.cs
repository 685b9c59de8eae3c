// EngineFacade: the build area's check on region and hybrid builds.
namespace DalsaTec.Gaea;

internal static partial class EngineFacade
{
    /// <summary>
    /// Region and hybrid (atlassed) builds are not offered while the regions feature is turned
    /// off; the build area then falls back to a whole world build.
    /// </summary>
    internal static bool IsRiskyBuild() => !Features.Regions;
}
