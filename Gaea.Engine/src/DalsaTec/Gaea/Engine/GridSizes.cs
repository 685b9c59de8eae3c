namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Size of buffers. Same as Resolutions value but squared.
/// </summary>
public enum GridSizes
{
    /// <summary>
    /// 16384 * 16384 = 268,435,456 cells, which fits the int backing type.
    /// </summary>
    _16k     = 16384    * 16384,
    _8k      = 8192     * 8192,
    _4k      = 4096     * 4096,
    _2k      = 2048     * 2048,
    _1k      = 1024     * 1024,
    _05k     = 512      * 512,
    _025k     = 256      * 256
}
