/*
 * Maps string keys to Cache entries and carries one Guid, CacheId.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public class CacheCollection : Dictionary<string, Cache>
{
    public Guid CacheId { get; set; }
}
