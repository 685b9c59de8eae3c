/*
 * Owns a pooled byte array sized to a resolution times a channel count. Dispose and the finalizer
 * both route to Dispose(bool), which releases the pool array once and drops the reference, so
 * Bytes and Length are only meaningful before disposal.
 */
namespace DalsaTec.Gaea.Engine;

/// <summary>
///     Generic data array attached to a resolution
/// </summary>
#pragma warning disable CA1010
internal class ResolutionBuffer : IDisposable {
    public ResolutionBuffer(Resolution resolution, int dim = 1) {
        Resolution = resolution;
        Channels = dim;
        // One byte per channel per pixel: 512 x 256 with dim 4 requests 524,288 bytes.
        buffer = new PoolArray<byte>(resolution.X * resolution.Y * dim);
    }

    public readonly Resolution Resolution;
    public readonly int Channels;
    private PoolArray<byte> buffer;
    private bool disposed;

    public byte[] Bytes => buffer.Data;

    public int Length => buffer.Length;

    ~ResolutionBuffer() => Dispose(ResourceArrays.GetInt32(0) != 0);

    public void Dispose() {
        Dispose(ResourceArrays.GetInt32(0) != 0);
        GC.SuppressFinalize(this);
    }

    public override string ToString() => ResourceStrings.LookupString(26330) + Resolution + ResourceStrings.LookupString(27471) + Channels + ResourceStrings.LookupString(27868) + Length;

    protected virtual void Dispose(bool disposing) {
        // The disposed flag turns any second call into a no-op, so the pool array is released only
        // once.
        if (disposed)
            return;

        buffer?.Dispose();

        disposed = ResourceArrays.GetInt32(0) != 0;

        buffer = null;
    }
}
