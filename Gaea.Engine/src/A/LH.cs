/*
 * Declares three internal enums and four callback delegate types in namespace A. Two of the enums
 * give each member its own bit, so values can be combined with bitwise OR and tested with AND. The
 * delegates fix handler signatures that take either a sender plus an argument object, or a single
 * double progress value.
 */
using System;
namespace A
{
    internal enum JMA
    {
        /// <summary>
        /// C is zero and each later member takes the next bit, up to FC at bit 30, the highest bit
        /// a positive int can hold.
        /// </summary>
        C    = 0,
        S    = 1 << 0,
        E    = 1 << 1,
        M    = 1 << 2,
        I    = 1 << 3,
        D    = 1 << 4,
        U    = 1 << 5,
        O    = 1 << 6,
        N    = 1 << 7,
        W    = 1 << 8,
        J    = 1 << 9,
        RC   = 1 << 10,
        CC   = 1 << 11,
        SC   = 1 << 12,
        EC   = 1 << 13,
        AC   = 1 << 14,
        TC   = 1 << 15,
        ZC   = 1 << 16,
        MC   = 1 << 17,
        PC   = 1 << 18,
        VC   = 1 << 19,
        IC   = 1 << 20,
        QC   = 1 << 21,
        DC   = 1 << 22,
        GC   = 1 << 23,
        YC   = 1 << 24,
        XC   = 1 << 25,
        HC   = 1 << 26,
        KC   = 1 << 27,
        UC   = 1 << 28,
        OC   = 1 << 29,
        FC   = 1 << 30
    }
}
namespace A
{
    internal delegate void KPA(object sender, HPA e);
}
namespace A
{
    public delegate void KZA(Gaea.Engine.Core.Layer.LayerBase sender, OZA args);
}
namespace A
{
    [Flags]
    internal enum LMA
    {
        C = 0,
        S = 1 << 0,
        E = 1 << 1,
        M = 1 << 2,
        I = 1 << 3,
        D = 1 << 4,
        U = 1 << 5,
        O = 1 << 6,
        /// <summary>
        /// N is the OR of the seven single bits S through O, so it equals 0x7F (127), and a value
        /// with all of them set compares equal to N.
        /// </summary>
        N = S | E | M | I | D | U | O
    }
}
namespace A
{
    internal enum LVA
    {
        C = 0,
        S = 1
    }
}
namespace A
{
    public delegate void MLE(double progress);
}
namespace A
{
    internal delegate void MPA(object sender, PPA e);
}
