using System;
using System.Net;

namespace A;
/// <summary>
/// Stores the request object itself, so a handler can change its settings before it is used.
/// </summary>
internal class YPA : EventArgs
{
    internal HttpWebRequest C;

    internal YPA(HttpWebRequest request)
    {
        C = request;
    }

    public HttpWebRequest S
    {
        get
        {
            return C;
        }
    }
}
