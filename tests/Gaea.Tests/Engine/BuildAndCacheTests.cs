namespace Gaea.Tests.Engine;

/// <summary>
/// The build and cache code that runs on Linux without reading a hidden table.
/// </summary>
public class BuildAndCacheTests
{
    private sealed class Pool : IManagedPool
    {
        internal readonly ManualResetEventSlim Trimming = new(), Release = new(), Trimmed = new();
        internal bool Holds;
        public ulong RentedBytes => 0;
        public ulong PooledBytes => 0;
        public ulong DeadBytes => 0;
        public void Trim(MemoryPressure style) { }

        public void TrimTime()
        {
            Trimming.Set();
            if (Holds) Release.Wait(TimeSpan.FromSeconds(5));
            Trimmed.Set();
        }
    }

    [Fact]
    public void APoolRegisteredWhileTheMonitorTrimsIsStillTrimmed()
    {
        var first = new Pool { Holds = true };
        var second = new Pool();
        PoolManager.Register(first);
        Assert.True(first.Trimming.Wait(TimeSpan.FromSeconds(5)));
        // The second pool registers while the once-a-second pass is inside the first pool's trim.
        var registering = Task.Run(() => PoolManager.Register(second));
        registering.Wait(500);
        first.Release.Set();
        registering.Wait();
        Assert.True(second.Trimmed.Wait(TimeSpan.FromSeconds(5)));
    }
}
