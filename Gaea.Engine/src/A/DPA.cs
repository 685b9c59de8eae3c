using System;

namespace A;
/// <summary>
/// Has no constructor arguments, so E stays null until it is assigned. M starts false.
/// </summary>
internal class DPA : EventArgs
{
    internal byte[] C;

    internal bool S = false;

    public byte[] E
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
