/*
 * Event data with an HTTP web request and an exception, both set by the constructor and exposed
 * read-only.
 */
using System;
using System.Net;

namespace A;

internal sealed class WebRequestEventArgs : EventArgs
{
    internal HttpWebRequest request;

    internal Exception error;

    internal WebRequestEventArgs(HttpWebRequest e, Exception ç)
	{
		request = e;
		error = ç;
	}

	public HttpWebRequest Request
	{
		get
		{
			return request;
		}
	}

	public Exception Error
	{
		get
		{
			return error;
		}
	}
}
