/*
 * Lists process and update lifecycle states, and bit flags for update phases.
 */
using System;

namespace Gaea.Engine
{
    public enum ProcessState : int
    {
        Idle = 0,
        Started = 1,
        Ended = 2,
        Modified = 3,
    }

    public enum UpdateState : int
    {
        Idle = 0,
        Started = 1,
        Ended = 2,
        Modified = 3,
    }

    [Flags]
    public enum UpdateFlags : int
    {
        None = 0,
        Start = 1,
        End = 2,
        /// <summary>
        /// Value 6 holds End's bit 2 plus an unnamed bit 4, so a test for End also matches Mixed.
        /// </summary>
        Mixed = 6,
    }
}
