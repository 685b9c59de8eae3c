using System;

namespace A;
/// <summary>
/// Holds the response and request bytes exactly as they are passed in, without copying them.
/// </summary>
internal class ZPA : EventArgs
{
    internal byte[] S;

    internal byte[] E;

    internal bool C = false;

    internal bool M = false;

    internal ZPA(byte[] response_data, byte[] request_data)
    {
        S = response_data;
        E = request_data;
    }

    public bool I
    {
        get
        {
            return C;
        }
        set
        {
            C = value;
        }
    }

    /// <summary>
    /// D and U expose the stored arrays themselves, so a handler that writes into them changes the
    /// caller's data.
    /// </summary>
    public byte[] D
    {
        get
        {
            return S;
        }
    }

    public byte[] U
    {
        get
        {
            return E;
        }
    }

    public bool O
    {
        get
        {
            return M;
        }
        set
        {
            M = value;
        }
    }
}
