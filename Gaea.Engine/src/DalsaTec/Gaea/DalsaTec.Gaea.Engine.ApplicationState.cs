using System;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// The state of the application in terms of interactivity 
    /// </summary>
    public enum ApplicationState : Int32
    {
        /// <summary>
        /// Idle is 0, so default(ApplicationState) reads as Idle.
        /// </summary>
        Idle = 0,
        UserInteraction = 1,
        Working = 2,
        Loading = 3,
        Automation = 4,
    }
}
