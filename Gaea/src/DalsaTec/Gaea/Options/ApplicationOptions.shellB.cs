// The application option the start-up device check reads.
using System.ComponentModel;

namespace DalsaTec.Gaea.Options;

internal sealed partial class ApplicationOptions
{
    /// <summary>
    /// Gets or sets whether the start-up check for an active fastest device is skipped
    /// </summary>
    [DefaultValue(false)]
    public bool IgnoreFastestDevicesActivation { get; set; }
}
