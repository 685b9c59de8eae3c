/*
 * Quality levels ordered fastest to slowest, valued 0 to 6. Each Description supplies display
 * text, and Normal (3) is the one marked recommended.
 */
using System.ComponentModel;

namespace DalsaTec.Gaea.Render;

public enum RendererQuality
{
    [Description("Fastest")] FastestNoAOShadow,
    [Description("Faster")] FastestNoAO,
    [Description("Fast")] FastAO,
    [Description("Default (Recommended)")] Normal,
    [Description("Slow")] GI,
    [Description("Slower")] GIMedium,
    [Description("Slowest")] GIHigh
}
