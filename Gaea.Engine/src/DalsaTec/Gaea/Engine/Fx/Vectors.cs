using System.Globalization;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Marks a type whose instances are edited as node properties.
/// </summary>
public interface IPropable
{
}

/// <summary>
/// A four-step quality level.
/// </summary>
public enum Generic4
{
    Low,
    Med,
    High,
    Ultra,
}

internal static class VectorText
{
    /// <summary>
    /// Reads comma-separated floats (invariant culture); a single value fills every component.
    /// </summary>
    internal static float[] Parse(string s, int n)
    {
        var parts = s.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var v = new float[n];
        for (int i = 0; i < n; i++)
            v[i] = float.Parse(parts.Length == 1 ? parts[0] : parts[i], CultureInfo.InvariantCulture);
        return v;
    }
}

/// <summary>
/// Two floats; written to JSON as {"X":..,"Y":..}.
/// </summary>
[Serializable]
public struct Float2 : IEquatable<Float2>
{
    public float X { get; set; }
    public float Y { get; set; }

    public Float2(float v) : this(v, v) { }
    public Float2(float x, float y) { X = x; Y = y; }
    public Float2(double x, double y) : this((float)x, (float)y) { }
    public Float2(string s) { var v = VectorText.Parse(s, 2); X = v[0]; Y = v[1]; }

    public static Float2 Zero => new(0, 0);
    public static Float2 One => new(1, 1);

    public static Float2 operator +(Float2 a, Float2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Float2 operator -(Float2 a, Float2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Float2 operator *(Float2 a, Float2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Float2 operator *(Float2 a, float f) => new(a.X * f, a.Y * f);
    public static Float2 operator /(Float2 a, float f) => new(a.X / f, a.Y / f);
    public static bool operator ==(Float2 a, Float2 b) => a.Equals(b);
    public static bool operator !=(Float2 a, Float2 b) => !a.Equals(b);

    public bool Equals(Float2 o) => X == o.X && Y == o.Y;
    public override bool Equals(object? obj) => obj is Float2 o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{X},{Y}");
}

/// <summary>
/// Two integers.
/// </summary>
[Serializable]
public struct Int2 : IEquatable<Int2>
{
    public int X { get; set; }
    public int Y { get; set; }

    public Int2(int v) : this(v, v) { }
    public Int2(int x, int y) { X = x; Y = y; }

    public static Int2 operator +(Int2 a, Int2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Int2 operator -(Int2 a, Int2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Int2 operator *(Int2 a, int f) => new(a.X * f, a.Y * f);

    /// <summary>The neighbouring grid position to the left (x - 1).</summary>
    public Int2 Left() => new(X - 1, Y);
    /// <summary>The neighbouring grid position above (y - 1).</summary>
    public Int2 Top() => new(X, Y - 1);
    public static bool operator ==(Int2 a, Int2 b) => a.Equals(b);
    public static bool operator !=(Int2 a, Int2 b) => !a.Equals(b);

    public bool Equals(Int2 o) => X == o.X && Y == o.Y;
    public override bool Equals(object? obj) => obj is Int2 o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"{X},{Y}";
}

/// <summary>
/// Three floats.
/// </summary>
[Serializable]
public struct Float3 : IEquatable<Float3>
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    public Float3(float v) : this(v, v, v) { }
    public Float3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public Float3(string s) { var v = VectorText.Parse(s, 3); X = v[0]; Y = v[1]; Z = v[2]; }

    public static Float3 Zero => new(0, 0, 0);

    public static Float3 operator +(Float3 a, Float3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Float3 operator -(Float3 a, Float3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Float3 operator *(Float3 a, float f) => new(a.X * f, a.Y * f, a.Z * f);
    public static bool operator ==(Float3 a, Float3 b) => a.Equals(b);
    public static bool operator !=(Float3 a, Float3 b) => !a.Equals(b);

    public bool Equals(Float3 o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object? obj) => obj is Float3 o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{X},{Y},{Z}");
}

/// <summary>
/// Four integers (a rectangle as X, Y, Z, W).
/// </summary>
[Serializable]
public struct Int4 : IEquatable<Int4>
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int W { get; set; }

    public Int4(int x, int y, int z, int w) { X = x; Y = y; Z = z; W = w; }

    public static Int4 operator *(Int4 a, int f) => new(a.X * f, a.Y * f, a.Z * f, a.W * f);

    /// <summary>Grows the box (left X, top Y, right Z, bottom W) by v on every side.</summary>
    public void Inflate(int v) { X -= v; Y -= v; Z += v; W += v; }
    /// <summary>Shrinks the box by v on every side.</summary>
    public void Deflate(int v) => Inflate(-v);

    public bool Equals(Int4 o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
    public override bool Equals(object? obj) => obj is Int4 o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override string ToString() => $"{X},{Y},{Z},{W}";
}

/// <summary>
/// Four floats, e.g. a colour stop (R, G, B, position).
/// </summary>
[Serializable]
public struct Float4 : IEquatable<Float4>
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float W { get; set; }

    public Float4(float v) : this(v, v, v, v) { }
    public Float4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    public static Float4 operator *(Float4 a, float f) => new(a.X * f, a.Y * f, a.Z * f, a.W * f);
    /// <summary>Grows the box (left X, top Y, right Z, bottom W) by v on every side.</summary>
    public void Inflate(float v) { X -= v; Y -= v; Z += v; W += v; }
    /// <summary>Shrinks the box by v on every side.</summary>
    public void Deflate(float v) => Inflate(-v);
    /// <summary>Truncates each component to an integer.</summary>
    public Int4 ToInt4() => new((int)X, (int)Y, (int)Z, (int)W);

    public bool Equals(Float4 o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
    public override bool Equals(object? obj) => obj is Float4 o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{X},{Y},{Z},{W}");
}
