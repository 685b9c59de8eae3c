/*
 * Callback that passes a sender object and a HeightStack.
 */
using Gaea.Engine.Core.Painter;

namespace Gaea.Processors.Eroders;

public delegate void IterationCompleted(object sender, HeightStack stack);
