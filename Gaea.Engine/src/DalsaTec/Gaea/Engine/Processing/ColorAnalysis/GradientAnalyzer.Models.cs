using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Services.IO;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// A single LAB color sample from the gradient analysis, with L, A, B components.
/// </summary>
[JsonConverter( typeof( GradientSampleConverter ) )]
public readonly record struct GradientSample( double L, double A, double B );
