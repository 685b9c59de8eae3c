namespace A
{
    /// <summary>
    /// Defines the <see cref="WaitOrTimerCallback" />
    /// </summary>
    /// <param name="lpParameter">The lpParameter<see cref="nint" /></param>
    /// <param name="TimerOrWaitFired">The TimerOrWaitFired<see cref="int" /></param>
    internal delegate void WaitOrTimerCallback(nint lpParameter, int TimerOrWaitFired);
}
