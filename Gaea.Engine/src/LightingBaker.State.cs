/*
 * Shared static state for the lighting baker, including the two renderers its methods build lazily
 * and then reuse.
 */
using System;

using System.Numerics;


using DalsaTec.Gaea.Engine;

static partial class LightingBaker
{
    static internal System.Guid CurrentId = Guid.Empty;
    static internal Map LastOutput = null;

    static internal AtmosphericLighting sunRenderer;
    static internal AtmosphericLighting mapRenderer;
}
