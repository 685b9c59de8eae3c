/* Node-parameter enums the nodes name and no file defines: members as the nodes use them. */
namespace DalsaTec.Gaea.Nodes;

public enum AB { A }

public enum ABC { A, B, C }

public enum ABCD { A, B, C, D }

public enum ABCDE { A, B, C, D, E }

public enum AOQuality { Ultra, High, Medium, Low }

public enum AbsoluteRelative { Absolute, Relative }

public enum AccentuateType { Off, Sky, Hill }

public enum AccumulatorType { Snow, Positive, Precipitation, StreamPower, Trees, SnowMask, SnowDepth, Rivers, WaterMask, WaterDepth, ShoreMask, DebrisMask, DebrisColor, Dunes, TreeDeadZones, TreeMoisture, Custom }

public enum ApertureKernel { Triangle, Line, Rectangle, Semicircle, Custom, Kernel5, Disk, Arc, Cone, Cross }

public enum ApertureMode { Mean, Dilation, Erosion }

public enum AreaEffect { All, None, Normal }

public enum AvoidTrees { None, All }

public enum BiasType { None, Altitude, Position }

public enum BlendMode { None, Blend, Add, Subtract, Difference, Multiply, Screen, Max, Min, HardLight, Additive, Mix, Freeze, EdgeInvert, Lighten, Divide, Divide2, Hypotenuse, Overlay, Power, Exclusion, Dodge, Burn, SoftLight, PinLight, GrainMerge, GrainExtract, Reflect, Glow, Phoenix }

public enum BlendType { Highest }

public enum BombBlendMode { Max, Add }

public enum BombDistribution { Random, JitteredGrid, Structured }

public enum CanyonStyle { Eroded, StratifiedEroded, EroscatteredAlternative, Stratified }

public enum CartographyLandPalette { Minimal }

public enum CartographyWaterPalette { Classic }

public enum ClampType { Clamp, Rescale }

public enum ClipMode { AboveThreshold }

public enum ColorApplicationMode { Default, ColorTransport, SatMap, Texturize }

public enum ColorMode { SatMap, Swatch, Tint, Gradient }

public enum ColorizeMode { ColorMap, Data }

public enum ConstantNoiseType { Random, Fixed, Micro, Perlin, Gaussian }

public enum ConstantType { Height, Color }

public enum CrackStyle { Standard, Normal }

public enum CurvatureType { Convex, Profile, Mean }

public enum DataExtraction { ModifierMask, Difference, Boundary, MixerMask }

public enum DebrisShape {  }

public enum DenoiseType { OnePass, TwoPass, Pixels }

public enum DisplayIntent { Heightfield, Mask, Color }

public enum DistanceFunction { Hash }

public enum DistanceMetric { Euclidian, Euclidian_Chebyshev }

public enum DistanceMode { RT, Precise }

public enum DistanceRTStyle { Asterisk, Standard, Sharp, None, Smooth, Round }

public enum EdgeBehaviour { None, Clamped, Wrap, Smeared, Clamp, Constrained, Repeat, Smooth, StaticEdges, OpenEdges, DoNotChange, Across }

public enum EdgeFade { None, Soft, Thin, Wide }

public enum EdgeStyle { Square, Precise, Round }

public enum FallbackMap { Null, Black, White, Grey }

public enum FlipType { X, Y, XY }

public enum FoldWaveform { Sine, Triangle, Sawtooth }

public enum GITraceQuality { Medium, Low, High, Ultra }

public enum Generic3 { None, Increase, Reduce }

public enum GradientDirection { X, Y, Circular, XY, No, Radial }

public enum GradientEdgeBehaviour { Wrap, Clamp, None, Reflect, Clip, Repeat, Mirror, Constant, Offset }

public enum GroundStyle { Organic, Blur, Bulge, Harsh }

public enum HalftonePattern { FloydSteinberg, Riemersma }

public enum Handedness { Right, Left }

public enum HillCoverage { Moderate, Flat }

public enum HillSurface { Eroded }

public enum IterativeWarpMode { None, Intense, Horizontal, Absolute, Virtual, Integral, Real, Compound, Iterative, Cascade, SplitIterations, Serial, Self, Linear, Add, Streaming, PreWarp, Blur, Highest }

public enum KernalType { Circle, Cross, Rectangle, Line, LineVertical, Rounded }

public enum LOD { None }

public enum LakeType { Simple, Realistic }

public enum LineNoiseSize { X1, X2, X3, X4 }

public enum LineNoiseStyle { Sharp, Circus, Cyclone }

public enum MapGradientStyle { Smooth, LargeContours, AllContours }

public enum MapGridStyle { OverWater, None, BehindWater }

public enum MaskMode { Quick, Custom, None }

public enum MatchType { Height }

public enum MedianStrength { X1, X2, X4, X8 }

public enum MeltType { Uniform }

public enum MountainBulk { Low, Medium, High, Eroded }

public enum MountainRangeStyle { Eroded, Alpine, Stratified, Basic }

public enum MountainRangeType { New }

public enum MultifractalNoiseType { FBM, Billowy, Ridged, Ridge, StandardPerlin, FBm }

public enum NoiseWarpType { Complex, None, Canonical, LessRidgey, Magnitude, Simple }

public enum NormalMapType { Object, Tangent }

// Octave counts of the Perlin call's complexity slot (Landscapes.Slump passes 5, 9 or 11 there).
public enum PerlinComplexity { LOW = 5, HIGH = 11 }

public enum RidgeType { SharpRidge }

public enum RGBAChannels { R, G, B, A }

public enum EqLogPixelCombine { Max }

