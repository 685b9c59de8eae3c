/*
 * Output resolutions whose value is the edge length in pixels; Default and Undefined follow the
 * last value, so they are 16385 and 16386.
 */
namespace DalsaTec.Gaea.Engine;

public enum BuildResolution
{
    x512    = 512,
    x1024   = 1024,
    x2048   = 2048,
    x4096   = 4096,
    x8192   = 8192,
    x16384  = 16384,
    Default,
    Undefined,
}
