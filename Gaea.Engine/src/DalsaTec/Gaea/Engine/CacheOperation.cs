/*
 * Kinds of cache operation: Bake is 0, Freeze 1 and HD 2.
 */
namespace DalsaTec.Gaea.Engine;

public enum CacheOperation
{
    Bake,
    Freeze,
    HD
}
