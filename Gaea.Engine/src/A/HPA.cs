using System;

namespace A;
internal class HPA : EventArgs
{
    internal Exception C;

    internal XPA S;

    internal DateTime E;

    internal DateTime M;

    internal HPA()
    {
    }

    public XPA I
    {
        get
        {
            return S;
        }
    }

    public Exception D
    {
        get
        {
            return C;
        }
    }
}
