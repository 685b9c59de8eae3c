/*
 * Declares delegate signatures for engine events, text messages, and layer completion with failure
 * details.
 */
using System;

namespace Gaea.Engine
{
    internal delegate void EngineEventHandler(object sender, YPA e);

    public delegate void MessageHandler(string text);

    public delegate void LayerCompletedHandler(Gaea.Engine.Core.Layer.LayerBase layer, bool failed, Exception reason);
}
