/*
 * An RGB colour of three floats with component-wise arithmetic. It can be built from a grey level,
 * a Float4, a "#RRGGBB" string or a comma list, and converts to Vector3 and Float4.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Fx;

public struct Color
{
    public float R;
    public float G;
    public float B;

    public Color(float r, float g, float b)
    {
        R = r;
        G = g;
        B = b;
    }

    public Color() : this(0f, 0f, 0f)
    {
    }

    public Color(float v) : this(v, v, v)
    {
    }

    /// <summary>
    /// X, Y and Z become R, G and B, and W is dropped.
    /// </summary>
    public Color(Float4 f) : this()
    {
        R = f.X;
        G = f.Y;
        B = f.Z;
    }

    /// <summary>
    /// A string containing '#' is read as hex pairs at positions 1–2, 3–4 and 5–6, so "#FF8000"
    /// gives 1, about 0.502 and 0. Otherwise a comma list supplies the first three values, and any
    /// other string leaves black.
    /// </summary>
    public Color(string s) : this()
    {
        if (s.Contains("#"))
        {
            R = int.Parse(s.Substring(1, 2), NumberStyles.HexNumber) / 255f;
            G = int.Parse(s.Substring(3, 2), NumberStyles.HexNumber) / 255f;
            B = int.Parse(s.Substring(5, 2), NumberStyles.HexNumber) / 255f;
            return;
        }

        if (s.Contains(","))
        {
            // float.Parse uses the current culture, and fewer than three parts throws
            // IndexOutOfRangeException.
            string[] parts = s.Split(',', StringSplitOptions.None);
            R = float.Parse(parts[0]);
            G = float.Parse(parts[1]);
            B = float.Parse(parts[2]);
        }
    }

    /// <summary>
    /// True only when all three components are exactly zero; any tiny non-zero value counts as not
    /// black.
    /// </summary>
    public bool IsBlack()
    {
        if (R == 0f && B == 0f)
        {
            return G == 0f;
        }
        return false;
    }

    public static Color operator +(Color c0, Color c1)
        => new Color(c0.R + c1.R, c0.G + c1.G, c0.B + c1.B);

    public static Color operator -(Color c0, Color c1)
        => new Color(c0.R - c1.R, c0.G - c1.G, c0.B - c1.B);

    /// <summary>
    /// Multiplies component by component; this is not a dot product.
    /// </summary>
    public static Color operator *(Color c0, Color c1)
        => new Color(c0.R * c1.R, c0.G * c1.G, c0.B * c1.B);

    public static Color operator *(Color c0, float a)
        => new Color(c0.R * a, c0.G * a, c0.B * a);

    public static Color operator *(float a, Color c0)
        => new Color(c0.R * a, c0.G * a, c0.B * a);

    /// <summary>
    /// Two-decimal comma form that the string constructor's comma branch can read back, so a round
    /// trip keeps only two decimals.
    /// </summary>
    public override string ToString() => $"{R:0.00},{G:0.00},{B:0.00}";

    public Vector3 ToVector3() => new Vector3(R, G, B);

    /// <summary>
    /// The colour fills X, Y and Z, and W defaults to 0.
    /// </summary>
    public Float4 ToFloat4(float W = 0f) => new Float4(R, G, B, W);
}
