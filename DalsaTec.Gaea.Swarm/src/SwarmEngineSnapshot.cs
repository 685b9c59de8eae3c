/*
 * Immutable end-of-build figures on engine cache bytes and on resident versus offloaded outputs.
 */
namespace DalsaTec.Gaea.Swarm;

public sealed record SwarmEngineSnapshot(long LogicalCacheBytes,long RentedBytes,long PooledBytes,long DeadBytes,int ResidentOutputs,int OffloadedOutputs);
