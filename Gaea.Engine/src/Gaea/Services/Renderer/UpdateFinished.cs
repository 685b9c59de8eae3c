/*
 * Callbacks for a layer update starting and finishing; the finish callback also passes a failure
 * flag and an Exception.
 */
using System;
using Gaea.Engine.Core.Layer;

namespace Gaea.Services.Renderer;

public delegate void UpdateFinished(LayerBase layer, bool failed, Exception reason);

public delegate void UpdateStarted(LayerBase layer);
