using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Services.IO;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// Represents a read-only CIELAB sampling point.
/// </summary>
[JsonConverter(typeof(GradientSampleConverter))]
public readonly record struct GradientSample(
    double L,
    double A,
    double B);
