/// <summary>
/// How hard a pool trims its free arrays.
/// </summary>
internal enum MemoryPressure
{
    None,
    Normal,
    Aggressive,
}

/// <summary>
/// A pool that PoolManager registers, measures and trims.
/// </summary>
internal interface IManagedPool
{
    ulong RentedBytes { get; }
    ulong PooledBytes { get; }
    ulong DeadBytes { get; }
    void Trim(MemoryPressure style);
    void TrimTime();
}

/// <summary>
/// How much of its free arrays a GcAwareArrayPool bucket gives up: None keeps none, Low keeps a quarter, High keeps half.
/// </summary>
internal enum Level
{
    None,
    Low,
    High,
}
