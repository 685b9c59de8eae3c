/*
 * Event data that wraps one HttpWebRequest. Request reads the internal field live, so assembly
 * code that reassigns the field changes what later readers see.
 */
using System;
using System.Net;

namespace Gaea.Script
{
    /// <summary>
    /// Network Loading Args
    /// </summary>
    internal sealed class LoadingArgs : EventArgs
    {
        internal System.Net.HttpWebRequest request;

        internal LoadingArgs(System.Net.HttpWebRequest request)
        {
            this.request = request;
        }

        public System.Net.HttpWebRequest Request => this.request;
    }
}
