/*
 * Event data for a finished download, holding its result, error and timing. The empty constructor
 * sets nothing, so code in this assembly fills in the internal fields afterwards.
 */
using System;

namespace Gaea.Script
{
    /// <summary>
    /// Network Download Completed Args
    /// </summary>
    internal sealed class CompletedArgs : EventArgs
    {
        internal JKF download;
        internal Exception error;
        internal DateTime StartTime;
        internal DateTime EndTime;

        internal CompletedArgs()
        {
        }

        public JKF Download => this.download;

        public Exception Error => this.error;
    }
}
