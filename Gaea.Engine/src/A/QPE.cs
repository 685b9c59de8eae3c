using System;
using System.Diagnostics;
using Gaea;

namespace A;
internal static class QPE
{
    internal static byte[] C;

    internal static bool CC;

    private static int x;

    private static string d;

    /// <summary>
    /// Resolved once, when the class is first touched; later changes to the base directory are not
    /// seen.
    /// </summary>
    internal static string S = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// DateTime.MinValue compares earlier than any real timestamp, so E reads as "never set" until
    /// it is assigned.
    /// </summary>
    internal static DateTime E = DateTime.MinValue;

    internal static bool M = false;

    internal static bool I = true;

    internal static bool D = false;

    internal static float U = 1f;

    internal static bool O = false;

    internal static bool N = false;

    internal static bool W = false;

    internal static ApplicationMode J = ApplicationMode.Gaea;

    internal static SwarmMode RC = SwarmMode.None;

    /// <summary>
    /// Created stopped; nothing in this class starts it.
    /// </summary>
    internal static Stopwatch SC = new Stopwatch();

    public static float EC = 0.9f;

    /// <summary>
    /// Getter and setter both forward to delegates, and no value is kept in this class.
    /// </summary>
    public static int UpdateAvailable
    {
        get
        {
            return PGT.C.Invoke();
        }
        set
        {
            VGT.C.Invoke(value);
        }
    }

    public static string UpdateChangelog
    {
        get
        {
            return IGT.C.Invoke();
        }
        set
        {
            QGT.C.Invoke(value);
        }
    }

    internal static void ZC(int value)
    {
        DGT.C.Invoke(value);
    }

    internal static void ZC(string value)
    {
        GGT.C.Invoke(value);
    }

    /// <summary>
    /// These are extension methods, so the element type alone picks between the float[] and byte[]
    /// overloads of MC.
    /// </summary>
    internal static float[] MC(this float[] array)
    {
        return YGT.C.Invoke(array);
    }

    internal static Gaea.Engine.Core.Cache.Heightfield PC(this float[] array, bool sgraph = false)
    {
        return XGT.C.Invoke(array, sgraph);
    }

    internal static byte[] MC(this byte[] array)
    {
        return HGT.C.Invoke(array);
    }
}
