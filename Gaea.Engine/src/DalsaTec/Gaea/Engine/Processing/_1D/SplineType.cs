/*
 * Spline kinds: CatmullRom is 0 and the default, Constrained is 1.
 */
using System.Numerics;
using MessagePack;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Engine.Processing._1D;

public enum SplineType
{
    CatmullRom,
    Constrained
}
