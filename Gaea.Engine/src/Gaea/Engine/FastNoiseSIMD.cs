/*
 * Wraps a native noise library reached through P/Invoke entry points in "FNSIMD". A FastNoiseSIMD
 * instance creates its native object from a seed in the constructor and keeps the returned pointer
 * in a read-only field. Every public setter, fill, get and Dispose call passes the instance and
 * its arguments to its own static helper. VectorSet packs a point list into one planar float
 * array, hands it to the native side once, and releases the resulting handle from its finalizer.
 * That is why the fill methods that take a set keep it alive past the call they make.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Gaea.Engine;

public class FastNoiseSIMD : IDisposable
{
    /// <summary>
    /// Holds the native handle built from a point list; the handle is released only from the
    /// finalizer below, so its lifetime follows garbage collection rather than an explicit call.
    /// </summary>
    public class VectorSet
    {
        /// <summary>
        /// Opaque pointer returned by NewVectorSet; readonly, so it is assigned once in the
        /// constructor and stays zero if that call never completes.
        /// </summary>
        internal readonly IntPtr Handle;

        /// <summary>
        /// arraySize is the float count of the packed array, three times the number of points, not
        /// the point count itself.
        /// </summary>
        [DllImport("FNSIMD", EntryPoint = "NewVectorSet")]
        private static extern IntPtr NewVectorSet(float[] vectorSetArray, int arraySize, int samplingScale, int sizeX, int sizeY, int sizeZ);

        [DllImport("FNSIMD", EntryPoint = "NativeFreeVectorSet")]
        private static extern void NativeFreeVectorSet(IntPtr vectorSet);

        /// <summary>
        /// sizeX, sizeY and sizeZ default to -1 and samplingScale to 0; all four go to the native
        /// constructor unchanged.
        /// </summary>
        public VectorSet(IList<Vector3> vectors, int sizeX = -1, int sizeY = -1, int sizeZ = -1, int samplingScale = 0)
        {
            // Planar layout: all X values first, then all Y values, then all Z values, each block
            // vectors.Count long. For the points (1,2,3) and (4,5,6) the loop writes
            // [1,4,2,5,3,6].
            float[] array = new float[vectors.Count * 3];
            for (int i = 0; i < vectors.Count; i++)
            {
                array[i] = vectors[i].X;
                array[i + vectors.Count] = vectors[i].Y;
                array[i + vectors.Count * 2] = vectors[i].Z;
            }
            // An empty list still reaches the native call, with a zero-length array and an
            // arraySize of 0.
            this.Handle = NewVectorSet(array, array.Length, samplingScale, sizeX, sizeY, sizeZ);
        }

        ~VectorSet()
        {
            // A constructor that threw (e.g. the library is missing) leaves no handle to free.
            if (this.Handle != IntPtr.Zero)
                NativeFreeVectorSet(this.Handle);
        }
    }

    /// <summary>
    /// Members take implicit values 0, 1, 2 in declaration order. The matching native setters take
    /// plain ints, so adding or reordering members changes the number each name stands for.
    /// </summary>
    public enum FractalType
    {
        FBM,
        Billow,
        RigidMulti
    }

    /// <summary>
    /// Implicit values run from None = 0 to GradientFractalNormalise = 5 in declaration order.
    /// </summary>
    public enum PerturbType
    {
        None,
        Gradient,
        GradientFractal,
        Normalise,
        GradientNormalise,
        GradientFractalNormalise
    }

    /// <summary>
    /// Implicit values run from CellValue = 0 to Distance2Cave = 8, so NoiseLookup is 7.
    /// </summary>
    public enum CellularReturnType
    {
        CellValue,
        Distance,
        Distance2,
        Distance2Add,
        Distance2Sub,
        Distance2Mul,
        Distance2Div,
        NoiseLookup,
        Distance2Cave
    }

    /// <summary>
    /// Implicit values run from Value = 0 to CubicFractal = 9. The same enum is taken by both
    /// SetNoiseType and SetCellularNoiseLookupType.
    /// </summary>
    public enum NoiseType
    {
        Value,
        ValueFractal,
        Perlin,
        PerlinFractal,
        Simplex,
        SimplexFractal,
        WhiteNoise,
        Cellular,
        Cubic,
        CubicFractal
    }

    /// <summary>
    /// Euclidean is 0, Manhattan 1 and Natural 2, by declaration order.
    /// </summary>
    public enum CellularDistanceFunction
    {
        Euclidean,
        Manhattan,
        Natural
    }

    private static string libraryName;

    /// <summary>
    /// Native object pointer from NewFastNoiseSIMD; set once in the constructor and never
    /// reassigned, so every call on this instance refers to the same native object.
    /// </summary>
    private readonly IntPtr handle;

    /// <summary>
    /// These two externs are static and take no noise handle, so they act without any FastNoiseSIMD
    /// instance.
    /// </summary>
    [DllImport("FNSIMD", EntryPoint = "GetSIMDLevel")]
    public static extern int GetSIMDLevel();

    [DllImport("FNSIMD", EntryPoint = "SetSIMDLevel")]
    public static extern void SetSIMDLevel(int level);

    /// <summary>
    /// The runtime looks up "FNSIMD" when an extern is first called, so a missing library throws
    /// from whichever extern runs first rather than when the type loads.
    /// </summary>
    [DllImport("FNSIMD", EntryPoint = "NewFastNoiseSIMD")]
    private static extern IntPtr NewFastNoiseSIMD(int seed);

    [DllImport("FNSIMD", EntryPoint = "NativeFree")]
    private static extern void NativeFree(IntPtr noise);

    [DllImport("FNSIMD", EntryPoint = "NativeSetSeed")]
    private static extern void NativeSetSeed(IntPtr noise, int seed);

    [DllImport("FNSIMD", EntryPoint = "NativeGetSeed")]
    private static extern int NativeGetSeed(IntPtr noise);

    [DllImport("FNSIMD", EntryPoint = "NativeSetFrequency")]
    private static extern void NativeSetFrequency(IntPtr noise, float frequency);

    [DllImport("FNSIMD", EntryPoint = "NativeSetNoiseType")]
    private static extern void NativeSetNoiseType(IntPtr noise, int noiseType);

    [DllImport("FNSIMD", EntryPoint = "NativeSetAxisScales")]
    private static extern void NativeSetAxisScales(IntPtr noise, float xScale, float yScale, float zScale);

    [DllImport("FNSIMD", EntryPoint = "NativeSetFractalOctaves")]
    private static extern void NativeSetFractalOctaves(IntPtr noise, int octaves);

    [DllImport("FNSIMD", EntryPoint = "NativeSetFractalLacunarity")]
    private static extern void NativeSetFractalLacunarity(IntPtr noise, float lacunarity);

    [DllImport("FNSIMD", EntryPoint = "NativeSetFractalGain")]
    private static extern void NativeSetFractalGain(IntPtr noise, float gain);

    [DllImport("FNSIMD", EntryPoint = "NativeSetFractalType")]
    private static extern void NativeSetFractalType(IntPtr noise, int fractalType);

    [DllImport("FNSIMD", EntryPoint = "NativeSetCellularDistanceFunction")]
    private static extern void NativeSetCellularDistanceFunction(IntPtr noise, int distanceFunction);

    [DllImport("FNSIMD", EntryPoint = "NativeSetCellularReturnType")]
    private static extern void NativeSetCellularReturnType(IntPtr noise, int returnType);

    [DllImport("FNSIMD", EntryPoint = "NativeSetCellularNoiseLookupType")]
    private static extern void NativeSetCellularNoiseLookupType(IntPtr noise, int noiseType);

    [DllImport("FNSIMD", EntryPoint = "NativeSetCellularNoiseLookupFrequency")]
    private static extern void NativeSetCellularNoiseLookupFrequency(IntPtr noise, float frequency);

    /// <summary>
    /// EntryPoint has to match the exported name exactly, including its spelling.
    /// </summary>
    [DllImport("FNSIMD", EntryPoint = "NativeSetCellularDistance2Indicies")]
    private static extern void NativeSetCellularDistance2Indicies(IntPtr noise, int index0, int index1);

    [DllImport("FNSIMD", EntryPoint = "NativeSetCellularJitter")]
    private static extern void NativeSetCellularJitter(IntPtr noise, float jitter);

    [DllImport("FNSIMD", EntryPoint = "NativeSetPerturbType")]
    private static extern void NativeSetPerturbType(IntPtr noise, int perturbType);

    [DllImport("FNSIMD", EntryPoint = "NativeSetPerturbFrequency")]
    private static extern void NativeSetPerturbFrequency(IntPtr noise, float frequency);

    [DllImport("FNSIMD", EntryPoint = "NativeSetPerturbAmp")]
    private static extern void NativeSetPerturbAmp(IntPtr noise, float amplitude);

    [DllImport("FNSIMD", EntryPoint = "NativeSetPerturbFractalOctaves")]
    private static extern void NativeSetPerturbFractalOctaves(IntPtr noise, int octaves);

    [DllImport("FNSIMD", EntryPoint = "NativeSetPerturbFractalLacunarity")]
    private static extern void NativeSetPerturbFractalLacunarity(IntPtr noise, float lacunarity);

    [DllImport("FNSIMD", EntryPoint = "NativeSetPerturbFractalGain")]
    private static extern void NativeSetPerturbFractalGain(IntPtr noise, float gain);

    [DllImport("FNSIMD", EntryPoint = "NativeSetPerturbNormaliseLength")]
    private static extern void NativeSetPerturbNormaliseLength(IntPtr noise, float length);

    /// <summary>
    /// float[] is blittable, so the marshaller pins the array and passes a pointer to its first
    /// element for the duration of the call instead of copying it.
    /// </summary>
    [DllImport("FNSIMD", EntryPoint = "NativeFillNoiseSet")]
    private static extern void NativeFillNoiseSet(IntPtr noise, float[] noiseSet, int xStart, int yStart, int zStart, int xSize, int ySize, int zSize, float scaleModifier);

    [DllImport("FNSIMD", EntryPoint = "NativeFillSampledNoiseSet")]
    private static extern void NativeFillSampledNoiseSet(IntPtr noise, float[] noiseSet, int xStart, int yStart, int zStart, int xSize, int ySize, int zSize, int sampleScale);

    /// <summary>
    /// The vector set crosses as a raw IntPtr, so the marshaller holds no reference to the managed
    /// VectorSet object during the call.
    /// </summary>
    [DllImport("FNSIMD", EntryPoint = "NativeFillNoiseSetVector")]
    private static extern void NativeFillNoiseSetVector(IntPtr noise, float[] noiseSet, IntPtr vectorSet, float xOffset, float yOffset, float zOffset);

    [DllImport("FNSIMD", EntryPoint = "NativeFillSampledNoiseSetVector")]
    private static extern void NativeFillSampledNoiseSetVector(IntPtr noise, float[] noiseSet, IntPtr vectorSet, float xOffset, float yOffset, float zOffset);

    /// <summary>
    /// The seed defaults to 1337 when none is given.
    /// </summary>
    public FastNoiseSIMD(int seed = 1337)
    {
        handle = NewFastNoiseSIMD(seed);
    }

    public int GetSeed()
    {
        return EOZ.C(this);
    }

    public void SetSeed(int seed)
    {
        AOZ.C(this, seed);
    }

    public void SetFrequency(float frequency)
    {
        TOZ.C(this, frequency);
    }

    public void SetNoiseType(NoiseType noiseType)
    {
        ZOZ.C(this, noiseType);
    }

    public void SetAxisScales(float xScale, float yScale, float zScale)
    {
        MOZ.C(this, xScale, yScale, zScale);
    }

    public void SetFractalOctaves(int octaves)
    {
        POZ.C(this, octaves);
    }

    public void SetFractalLacunarity(float lacunarity)
    {
        VOZ.C(this, lacunarity);
    }

    public void SetFractalGain(float gain)
    {
        IOZ.C(this, gain);
    }

    public void SetFractalType(FractalType fractalType)
    {
        QOZ.C(this, fractalType);
    }

    public void SetCellularReturnType(CellularReturnType returnType)
    {
        DOZ.C(this, returnType);
    }

    public void SetCellularDistanceFunction(CellularDistanceFunction distanceFunction)
    {
        GOZ.C(this, distanceFunction);
    }

    /// <summary>
    /// Takes the same NoiseType enum as SetNoiseType, so its integer values follow that enum's
    /// declaration order.
    /// </summary>
    public void SetCellularNoiseLookupType(NoiseType noiseType)
    {
        YOZ.C(this, noiseType);
    }

    public void SetCellularNoiseLookupFrequency(float frequency)
    {
        XOZ.C(this, frequency);
    }

    /// <summary>
    /// Both indices are handed over together in one call, as plain ints with no range check here.
    /// </summary>
    public void SetCellularDistance2Indicies(int index0, int index1)
    {
        HOZ.C(this, index0, index1);
    }

    public void SetCellularJitter(float jitter)
    {
        KOZ.C(this, jitter);
    }

    public void SetPerturbType(PerturbType perturbType)
    {
        UOZ.C(this, perturbType);
    }

    public void SetPerturbFrequency(float frequency)
    {
        OOZ.C(this, frequency);
    }

    public void SetPerturbAmp(float amplitude)
    {
        FOZ.C(this, amplitude);
    }

    public void SetPerturbFractalOctaves(int octaves)
    {
        NOZ.C(this, octaves);
    }

    public void SetPerturbFractalLacunarity(float lacunarity)
    {
        BOZ.C(this, lacunarity);
    }

    public void SetPerturbFractalGain(float gain)
    {
        WOZ.C(this, gain);
    }

    public void SetPerturbNormaliseLength(float length)
    {
        LOZ.C(this, length);
    }

    /// <summary>
    /// scaleModifier defaults to 1. The caller supplies noiseSet, and the same array is passed on
    /// rather than a new one.
    /// </summary>
    public void FillNoiseSet(float[] noiseSet, int xStart, int yStart, int zStart, int xSize, int ySize, int zSize, float scaleModifier = 1f)
    {
        JOZ.C(this, noiseSet, xStart, yStart, zStart, xSize, ySize, zSize, scaleModifier);
    }

    public void FillSampledNoiseSet(float[] noiseSet, int xStart, int yStart, int zStart, int xSize, int ySize, int zSize, int sampleScale)
    {
        RFZ.C(this, noiseSet, xStart, yStart, zStart, xSize, ySize, zSize, sampleScale);
    }

    /// <summary>
    /// Offsets default to zero on all three axes.
    /// </summary>
    public void FillNoiseSetVector(float[] noiseSet, VectorSet vectorSet, float xOffset = 0f, float yOffset = 0f, float zOffset = 0f)
    {
        CFZ.C(this, noiseSet, vectorSet, xOffset, yOffset, zOffset);
        // The set's finalizer frees its handle, so the set must outlive the native fill.
        GC.KeepAlive(vectorSet);
    }

    public void FillSampledNoiseSetVector(float[] noiseSet, VectorSet vectorSet, float xOffset = 0f, float yOffset = 0f, float zOffset = 0f)
    {
        SFZ.C(this, noiseSet, vectorSet, xOffset, yOffset, zOffset);
        // Same lifetime guard as in FillNoiseSetVector, for the sampled variant.
        GC.KeepAlive(vectorSet);
    }

    /// <summary>
    /// Returns an array instead of writing into one the caller supplies; scaleModifier again
    /// defaults to 1.
    /// </summary>
    public float[] GetNoiseSet(int xStart, int yStart, int zStart, int xSize, int ySize, int zSize, float scaleModifier = 1f)
    {
        return EFZ.C(this, xStart, yStart, zStart, xSize, ySize, zSize, scaleModifier);
    }

    public float[] GetSampledNoiseSet(int xStart, int yStart, int zStart, int xSize, int ySize, int zSize, int sampleScale)
    {
        return AFZ.C(this, xStart, yStart, zStart, xSize, ySize, zSize, sampleScale);
    }

    public float[] GetEmptySet(int xSize, int ySize, int zSize)
    {
        return TFZ.C(this, xSize, ySize, zSize);
    }

    /// <summary>
    /// Unlike VectorSet, the class declares no finalizer, so Dispose is the only cleanup hook it
    /// offers for its handle.
    /// </summary>
    public void Dispose()
    {
        ZFZ.C(this);
    }
}
