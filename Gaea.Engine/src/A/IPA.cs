using System;

namespace A;
/// <summary>
/// Holds the request bytes by reference. E can replace the array, and M starts false.
/// </summary>
internal class IPA : EventArgs
{
    internal byte[] C;

    internal bool S = false;

    internal IPA(byte[] request_data)
    {
        C = request_data;
    }

    public byte[] E
    {
        get
        {
            return C;
        }
        set
        {
            // Replacing the array here does not touch the array passed to the constructor.
            C = value;
        }
    }

    public bool M
    {
        get
        {
            return S;
        }
        set
        {
            S = value;
        }
    }
}
