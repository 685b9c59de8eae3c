// B (build engine): the flag BuildSettingsWindow sets when it saves the build settings.
namespace DalsaTec.Gaea;

internal static partial class B
{
    /// <summary>Set when the build settings are saved: the GPU is to be let go once the build ends.</summary>
    internal static bool DisableGPUWhenExitingBuild { get; set; }
}
