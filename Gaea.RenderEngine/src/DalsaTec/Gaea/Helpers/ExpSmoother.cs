/*
 * Smooths a float or a Vector3 toward each new sample, independent of frame rate. The first
 * Update, or a Reset, sets the value directly. Each later Update moves it by the fraction 1 −
 * exp(−dt/tau) of the remaining gap.
 */
using System;
using System.Numerics;

namespace DalsaTec.Gaea.Helpers;

public sealed class ExpSmoother1f
{
    public float TauSeconds = 0.08f;
    private float m_Value;
    private bool m_Init;

    public float Reset(float value)
    {
        m_Init = true;
        m_Value = value;
        return m_Value;
    }

    public float Update(float x, float dtSeconds)
    {
        if (!m_Init)
            return Reset(x);

        // Tau is clamped to 1e-6 to avoid dividing by zero. With dt = 0.016 and tau = 0.08, a = 1
        // − e^−0.2 ≈ 0.18, so about 18% of the gap closes. With dt = 0, a is 0 and the value stays
        // unchanged.
        float a = 1f - MathF.Exp(-dtSeconds / MathF.Max(TauSeconds, 0.000001f));
        m_Value += (x - m_Value) * a;
        return m_Value;
    }

    public float Value => m_Value;
}

public sealed class ExpSmoother3f
{
    public float TauSeconds = 0.08f;
    private Vector3 m_Value;
    private bool m_Init;

    public Vector3 Reset(Vector3 value)
    {
        m_Init = true;
        m_Value = value;
        return m_Value;
    }

    public Vector3 Update(Vector3 x, float dtSeconds)
    {
        if (!m_Init)
            return Reset(x);

        float a = 1f - MathF.Exp(-dtSeconds / MathF.Max(TauSeconds, 0.000001f));
        m_Value += (x - m_Value) * a;
        return m_Value;
    }

    public Vector3 Value => m_Value;
}
