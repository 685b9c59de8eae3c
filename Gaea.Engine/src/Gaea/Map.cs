using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using A;

namespace Gaea;

/// <summary>
/// The nested GPE is not marked [Serializable]. Binary serialization of a Map therefore throws
/// SerializationException while _rgb holds an instance.
/// </summary>
[Serializable]
public class Map
{
    private Channel[] _channels;

    private float[] __firstChannelData;

    private float[] __rData;

    private float[] __gData;

    private float[] __bData;

    private float[][] __channelsData;

    private Channel __rChannel;

    private Channel __gChannel;

    private Channel __bChannel;

    private int _resolutionX;

    private int _resolutionY;

    private GPE _rgb;

    public Map(DPE resolution, int numberOfChannels = 1)
    {
        _resolutionX = resolution.C;
        _resolutionY = resolution.S;
        _channels = new Channel[numberOfChannels];
        for (int i = 0; i < numberOfChannels; i++)
        {
            _channels[i] = new Channel(A.VGA.E(this));
        }
        // E() runs only after every channel slot is filled, in all four constructors.
        E();
    }

    public Map(params Map[] src)
    {
        // Resolution comes from the first source. An empty argument list throws
        // IndexOutOfRangeException here.
        _resolutionX = A.VGA.M(src[0]).C;
        _resolutionY = A.VGA.M(src[0]).S;
        // The channel counts are summed first, so _channels is sized exactly once. For example,
        // sources with 1 and 3 channels give 4 slots.
        int num = 0;
        for (int i = 0; i < src.Length; i++)
        {
            num += A.IGA.E(src[i]);
        }
        _channels = new Channel[num];
        int num2 = 0;
        for (int j = 0; j < src.Length; j++)
        {
            // ZC runs once per source, before that source's channels are copied into the next
            // slots.
            ZC(this, src[j]);
            for (int k = 0; k < A.IGA.E(src[j]); k++)
            {
                _channels[num2++] = new Channel(A.QGA.S(src[j], k));
            }
        }
        E();
    }

    public Map(DPE resolution, params float[][] data)
    {
        _resolutionX = resolution.C;
        _resolutionY = resolution.S;
        int numberOfChannels = data.Length;
        _channels = new Channel[numberOfChannels];
        for (int i = 0; i < data.Length; i++)
        {
            // Each array must hold exactly width*height values. For example, 512x512 needs 262144.
            // The product is an int, so above 46340 per side it overflows.
            if (data[i].Length != _resolutionX * _resolutionY)
            {
                // Throwing here leaves the channels already built in this loop unreferenced.
                throw new Exception("Array length doesn't conform Map resolution!");
            }
            // The channel takes its own buffer from D, and the caller's array is never stored.
            _channels[i] = new Channel(resolution, data[i]);
        }
        E();
    }

    public Map(params Channel[] src)
    {
        // Resolution comes from the first channel. An empty argument list throws
        // IndexOutOfRangeException.
        _resolutionX = A.DGA.S(src[0]).C;
        _resolutionY = A.DGA.S(src[0]).S;
        int numberOfChannels = src.Length;
        _channels = new Channel[numberOfChannels];
        for (int i = 0; i < src.Length; i++)
        {
            // Each source is copied before its resolution check, so a mismatch throws after the
            // earlier copies already exist.
            _channels[i] = new Channel(src[i]);
            // Every channel is compared with the first one, not with its neighbour.
            if (!A.DGA.S(src[i]).E(A.DGA.S(src[0])))
            {
                throw new Exception("Channels have a different resolutions!");
            }
        }
        E();
    }

    public void C()
    {
        A.UGT.C.Invoke(this);
    }

    public Map S()
    {
        return A.OGT.C.Invoke(this);
    }

    private void E()
    {
        A.FGT.C.Invoke(this);
    }

    public float this[int x, int y]
    {
        get
        {
            return A.NGT.C.Invoke(this, x, y);
        }
        set
        {
            A.BGT.C.Invoke(this, x, y, value);
        }
    }

    public float this[int channel, int x, int y]
    {
        get
        {
            return A.WGT.C.Invoke(this, channel, x, y);
        }
        set
        {
            A.LGT.C.Invoke(this, channel, x, y, value);
        }
    }

    public Channel this[int channel]
    {
        get
        {
            return A.JGT.C.Invoke(this, channel);
        }
    }

    public int NumberOfChannels
    {
        get
        {
            return A.RYT.C.Invoke(this);
        }
    }

    public Channel R
    {
        get
        {
            return A.CYT.C.Invoke(this);
        }
    }

    public Channel G
    {
        get
        {
            return A.SYT.C.Invoke(this);
        }
    }

    public Channel B
    {
        get
        {
            return A.EYT.C.Invoke(this);
        }
    }

    public void M(params float[] array)
    {
        A.AYT.C.Invoke(this, array);
    }

    public void I()
    {
        A.TYT.C.Invoke(this);
    }

    public DPE Resolution
    {
        get
        {
            return A.ZYT.C.Invoke(this);
        }
    }

    [SpecialName]
    public static Map D(Map self)
    {
        return A.MYT.C.Invoke(self);
    }

    [SpecialName]
    public static Map U(Map self)
    {
        return A.PYT.C.Invoke(self);
    }

    [SpecialName]
    public static Map O(Map self, Map other)
    {
        return A.VYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map O(Map self, float other)
    {
        return A.IYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map O(float self, Map other)
    {
        return A.QYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map N(Map self, Map other)
    {
        return A.DYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map N(Map self, float other)
    {
        return A.GYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map N(float self, Map other)
    {
        return A.YYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map W(Map self, Map other)
    {
        return A.XYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map W(Map self, float other)
    {
        return A.HYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map W(float self, Map other)
    {
        return A.KYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map J(Map self, Map other)
    {
        return A.UYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map J(Map self, float other)
    {
        return A.OYT.C.Invoke(self, other);
    }

    [SpecialName]
    public static Map J(float self, Map other)
    {
        return A.FYT.C.Invoke(self, other);
    }

    public Map RC(Map o)
    {
        return A.NYT.C.Invoke(this, o);
    }

    public static Map RC(Map a, Map b)
    {
        return A.BYT.C.Invoke(a, b);
    }

    public static Map RC(Map a, float b)
    {
        return A.WYT.C.Invoke(a, b);
    }

    public static Map CC(Map a, Map b)
    {
        return A.LYT.C.Invoke(a, b);
    }

    public static Map CC(float a, Map b)
    {
        return A.JYT.C.Invoke(a, b);
    }

    public static Map SC(Map self, float min)
    {
        return A.RXT.C.Invoke(self, min);
    }

    public static Map SC(Map self, Map min)
    {
        return A.CXT.C.Invoke(self, min);
    }

    public static Map EC(Map self, Map max)
    {
        return A.SXT.C.Invoke(self, max);
    }

    public static Map EC(float self, Map max)
    {
        return A.EXT.C.Invoke(self, max);
    }

    public static Map EC(Map self, float max)
    {
        return A.AXT.C.Invoke(self, max);
    }

    public static Map AC(Map self)
    {
        return A.TXT.C.Invoke(self);
    }

    public float TC(Vector2 a, EdgeBehaviour behaviour)
    {
        return A.ZXT.C.Invoke(this, a, behaviour);
    }

    public float TC(Vector2 a)
    {
        return A.MXT.C.Invoke(this, a);
    }

    public float[] Data
    {
        get
        {
            return A.PXT.C.Invoke(this);
        }
    }

    private static void ZC(Map dst, Map src)
    {
        A.VXT.C.Invoke(dst, src);
    }

    public GPE RGB
    {
        get
        {
            return A.IXT.C.Invoke(this);
        }
    }

    /// <summary>
    /// Channel is marked [Serializable] separately, because the attribute is not inherited from the
    /// enclosing Map.
    /// </summary>
    [Serializable]
    public class Channel
    {
        private float[] _data;

        private int _resolutionX;

        private int _resolutionY;

        private static bool d;

        private bool _disposed;

        public Channel(DPE resolution)
        {
            _resolutionX = resolution.C;
            _resolutionY = resolution.S;
            // The buffer length is computed in int. For example, 4096x4096 needs 16777216 floats,
            // while sides above 46340 overflow.
            _data = D(_resolutionX * _resolutionY);
        }

        public Channel(Channel src)
        {
            // Reading src's private fields is allowed because both objects are Channel.
            _resolutionX = src._resolutionX;
            _resolutionY = src._resolutionY;
            // A fresh buffer is allocated and never shared with src, so later writes to either
            // channel stay separate.
            _data = D(_resolutionX * _resolutionY);
            XPE.J(src._data, 0, _data, 0, _data.Length);
        }

        public Channel(DPE resolution, float[] data)
        {
            _resolutionX = resolution.C;
            _resolutionY = resolution.S;
            _data = D(_resolutionX * _resolutionY);
            XPE.J(data, 0, _data, 0, _data.Length);
        }

        public void S()
        {
            A.AYV.C.Invoke(this);
        }

        public float this[int x, int y]
        {
            get
            {
                return A.TYV.C.Invoke(this, x, y);
            }
            set
            {
                A.ZYV.C.Invoke(this, x, y, value);
            }
        }

        public float[] Data
        {
            get
            {
                return A.MYV.C.Invoke(this);
            }
        }

        public DPE Resolution
        {
            get
            {
                return A.PYV.C.Invoke(this);
            }
        }

        public void E(float value)
        {
            A.VYV.C.Invoke(this, value);
        }

        public void M()
        {
            A.IYV.C.Invoke(this);
        }

        public float I(Vector2 a, EdgeBehaviour behaviour)
        {
            return A.QYV.C.Invoke(this, a, behaviour);
        }

        public float I(Vector2 a)
        {
            return A.DYV.C.Invoke(this, a);
        }

        private float[] D(int size)
        {
            return A.GYV.C.Invoke(this, size);
        }

        private static void U(Channel dst, Channel src)
        {
            A.YYV.C.Invoke(dst, src);
        }
    }

    public class GPE
    {
        private float[] C;

        private float[] S;

        private float[] E;

        private int M;

        private int I;

        public GPE(DPE size, float[] table_H, float[] table_S, float[] table_V)
        {
            // The table arrays are kept by reference, so changes the caller makes to them show
            // through here.
            C = table_H;
            S = table_S;
            E = table_V;
            M = size.C;
            I = size.S;
        }
    }

    private static class YPE
    {
        private static ArrayPool<float> C;

        private static int S;

        private static int E;

        static YPE()
        {
            // Create(maxArrayLength, maxArraysPerBucket) pools arrays of up to 1073741824 floats,
            // which is 4 GiB, with at most 64 kept per size bucket. Rent may return an array
            // longer than requested, and larger requests are allocated without pooling.
            C = ArrayPool<float>.Create(1073741824, 64);
        }

        public static float[] M(int size)
        {
            return A.XYV.C.Invoke(size);
        }

        public static void I(float[] array)
        {
            A.HYV.C.Invoke(array);
        }
    }

    private static class XPE
    {
        public static void C(float[] a, float[] b, float[] dst, int begin, int end)
        {
            A.KYV.C.Invoke(a, b, dst, begin, end);
        }

        public static void S(float[] a, float b, float[] dst, int begin, int end)
        {
            A.UYV.C.Invoke(a, b, dst, begin, end);
        }

        public static void E(float[] a, float[] b, float[] dst, int begin, int end)
        {
            A.OYV.C.Invoke(a, b, dst, begin, end);
        }

        public static void M(float a, float[] b, float[] dst, int begin, int end)
        {
            A.FYV.C.Invoke(a, b, dst, begin, end);
        }

        public static void I(float[] a, float[] b, float[] dst, int begin, int end)
        {
            A.NYV.C.Invoke(a, b, dst, begin, end);
        }

        public static void D(float[] a, float b, float[] dst, int begin, int end)
        {
            A.BYV.C.Invoke(a, b, dst, begin, end);
        }

        public static void U(float[] a, float[] b, float[] dst, int begin, int end)
        {
            A.WYV.C.Invoke(a, b, dst, begin, end);
        }

        public static void O(float a, float[] b, float[] dst, int begin, int end)
        {
            A.LYV.C.Invoke(a, b, dst, begin, end);
        }

        public static void N(float[] a, float[] b, int begin, int end)
        {
            A.JYV.C.Invoke(a, b, begin, end);
        }

        private static ValueTuple<int, int> W(int begin, int end)
        {
            return A.RXV.C.Invoke(begin, end);
        }

        public static void J(float[] data, int origin, float[] dst, int begin, int end)
        {
            A.CXV.C.Invoke(data, origin, dst, begin, end);
        }

        private static void RC(float[] data, int origin, float[] dst, int begin, int end)
        {
            A.SXV.C.Invoke(data, origin, dst, begin, end);
        }

        public static void CC(float[] data)
        {
            A.EXV.C.Invoke(data);
        }

        public static void SC(float[] data, float value)
        {
            A.AXV.C.Invoke(data, value);
        }

        private static void EC(float[] data, float value)
        {
            A.TXV.C.Invoke(data, value);
        }
    }
}
