/*
 * Declares two callback shapes: one takes a pointer and an int flag, the other a sender and a JLJ
 * argument.
 */
using System;

namespace A;

internal delegate void WaitOrTimerCallbackHandler(IntPtr lpParameter, int TimerOrWaitFired);

internal delegate void ArgsEventHandler(object sender, JLJ e);
