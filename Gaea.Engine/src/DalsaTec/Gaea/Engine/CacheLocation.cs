/*
 * Where the cache lives, with the explicit values Portable 0 and Central 1.
 */
namespace DalsaTec.Gaea.Engine;

public enum CacheLocation
{
    Portable = 0,
    Central = 1
}
