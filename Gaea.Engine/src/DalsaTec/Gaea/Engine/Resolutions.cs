/*
 * Members carry their edge length in pixels as their value, from 256 up to 16384, plus five
 * odd-numbered sizes.
 */
namespace DalsaTec.Gaea.Engine;

public enum Resolutions
{
    _16k = 16384,
    _8k = 8192,
    _4k = 4096,
    _2k = 2048,
    _1k = 1024,
    _05k = 512,
    _025k = 256,
    x505 = 505,
    x1009 = 1009,
    x2017 = 2017,
    x4033 = 4033,
    x8129 = 8129
}
