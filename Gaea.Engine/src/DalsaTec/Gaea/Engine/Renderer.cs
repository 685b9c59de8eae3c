/*
 * Builds and caches two shared Lighting2 instances for maps. One is set up for lit normals with
 * specular, occlusion and wet-dry effects, and the other for ambient occlusion only. GetNormalMap
 * and GetAmbientOcclusion rebuild their instance when it is missing or its resolution differs from
 * the map's, then return the computed output through Copy. The remaining methods turn float maps
 * into byte buffers by scaling by 255, working per row in parallel with SIMD vectors.
 */
using System;
using System.Drawing;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using Serilog;
using Session = global::ProjectSession;

namespace DalsaTec.Gaea.Engine;

internal static class Renderer
{
    /// <summary>
    /// Shared lit-normal instance, replaced by GetLighting and read by GetNormalMap.
    /// </summary>
    internal static Lighting2? lighting;

    internal static Lighting2? aoLighting;

    internal static Guid aoThumbprint = Guid.Empty;

    internal static Map? aoCache = null;

    internal static void GetLighting(int resolution, float azimuth = -33f,
        float altitutde = 25f)
    {
        // Convert.ToInt32(false) is 0 and Convert.ToInt32(true) != 0 is true, so these set enum
        // value 0 and plain boolean flags.
        lighting = new Lighting2(new Size(resolution, resolution))
        {
            AmbientOcclusionModel =
                (LightingAmbientOcclusionModel)
                Convert.ToInt32(false),
            AmbientOcclusionQuality = 64,
            BlurPasses = 3,
            EdgeDetectionPasses = 3,
            RenderAmbientOcclusion = false,
            DisableRender = false,
            RenderNormals = Convert.ToInt32(true) != 0,
            AmbientIntensity = .5f,
            RenderShadowing = Convert.ToInt32(false) != 0,
            UseOpenCL = Convert.ToInt32(true) != 0,
            RenderOcclusion = true,
            RenderSpecular = true,
            RenderWetDryEffect = true,
            EffectUpperThreshold = 1f,
            UpperThreshold = 1f
        };
        // The default arguments act as sentinels: passing exactly -33 or 25 is replaced by -44 or
        // 44, so those two exact angles cannot be requested.
        if (azimuth == -33f)
        {
            azimuth = -44f;
        }

        if (altitutde == 25f)
        {
            altitutde = 44f;
        }

        lighting.Set_Light_Position(azimuth, altitutde);

        Session.ForceRebuildLighting();
    }

    internal static Map? GetAmbientOcclusion(ref Map map)
    {
        // The occlusion instance is kept across calls and recreated only when it is missing or the
        // map's resolution changes.
        if (aoLighting == null || aoLighting.Resolution != map.Resolution)
        {
            aoLighting = new Lighting2(map.Resolution)
            {
                UseOpenCL = Convert.ToInt32(true) != 0,
                AmbientOcclusionQuality = 128,
                BlurPasses = 5,
                EdgeDetectionPasses = 3,
                AmbientIntensity = 1f,
                RenderNormals = Convert.ToInt32(false) != 0,
                RenderOcclusion = false,
                RenderShadowing = Convert.ToInt32(false) != 0,
                RenderSpecular = false,
                RenderAmbientOcclusion = true,
                DisableRender = false,
                AmbientOcclusionModel = (LightingAmbientOcclusionModel)Convert
                    .ToInt32(false)
            };
        }

        aoLighting.Set_Light_Position(-33f, 0f);
        aoLighting.GetNormals(map, null);
        // Order: copy the occlusion buffer, equalize its histogram using map, then apply contrast
        // without freeing the input.
        return Adjustments.Contrast(freeMapAfterUse:false, Adjustments.EqualizeHistogram(
            aoLighting.AmbientOcclusion.Copy(), map : map));
    }

    internal static byte[] NormalArrayToGrayscaleArray(ref byte[] normalrgbArray)
    {
        int num = normalrgbArray.Length;
        // Each input byte is written three times, so [10, 200] becomes [10, 10, 10, 200, 200,
        // 200]. The checked multiply throws OverflowException for inputs longer than a third of
        // int.MaxValue.
        byte[] array = new byte[checked(num * 3)];
        int num2 = 0;
        for (int i = 0; i < num; i += 1)
        {
            byte b = normalrgbArray[i];
            array[num2] = b;
            num2 += 1;
            array[num2] = b;
            num2 += 1;
            array[num2] = b;
            num2 += 1;
        }

        return array;
    }

    internal static Map? GetNormalMap(ref Map map, Map? normalCache = null)
    {
        if (map == null)
        {
            return null;
        }

        // A rebuild uses the viewport's current sun angles and the map's X size as the side of a
        // square buffer.
        if (lighting == null ||
            lighting.Resolution != map.Resolution)
        {
            GetLighting(map.Resolution.X,Session.efi.Viewport.SunAzimuth,Session.efi.Viewport.SunAltitude);
        }

        lighting.GetNormals(map, normalCache);
        // Light is returned through Copy, and the shared lighting instance is recomputed on the
        // next call.
        return lighting.Light.Copy();
    }

    internal static void GenerateNormalsRGB(Map map, byte[] ldrRgbArray)
    {
        if (map.NumberOfChannels < 3)
        {
            throw new Exception("LDR buffer expects three channels!  Use a map with more than two channels.");
        }

        // Both loops multiply by 255, convert to uint and narrow twice, uint to ushort to byte,
        // keeping the four vectors in order. Narrowing keeps only the low bits, so 1.2 scales to
        // 306 and comes out as 50 rather than 255.
        Vector<float> vec = new Vector<float>(255f);
        int count = Vector<float>.Count;
        int num = count * 2;
        int num2 = count * 3;
        Parallel.For(0, map.Resolution.Y, delegate(int y)
        {
            // The last iteration is moved back so its four vectors end at the row end, so the
            // final pixels of each row are written too.
            for (int i = 0; i <= map.Resolution.X - count; i += count)
            {
                int index = i + map.Resolution.X * y;
                // With count 8 and a 16-pixel row of 48 floats, i = 0 writes floats 0 to 31, and i
                // = 8 starts at min(24, 16) = 16 and writes 16 to 47.
                int start = Math.Min(checked(index * 3), checked(map.Resolution.X * (y + 1) * 3 - count * 4));
                Vector<float> vector = new Vector<float>(map.Data, start);
                Vector<float> vector2 = new Vector<float>(map.Data, checked(start + count));
                Vector<float> vector3 = new Vector<float>(map.Data, checked(start + num));
                Vector<float> vector4 = new Vector<float>(map.Data, checked(start + num2));
                Vector<byte> bytes = Vector.Narrow(
                    Vector.Narrow(Vector.ConvertToUInt32(vector * vec), Vector.ConvertToUInt32(vector2 * vec)),
                    Vector.Narrow(Vector.ConvertToUInt32(vector3 * vec), Vector.ConvertToUInt32(vector4 * vec)));
                bytes.CopyTo(ldrRgbArray, start);
            }
        });
    }

    internal static void GenerateLDR(Map map, byte[] ldrArray)
    {
        if (map.NumberOfChannels > 1)
        {
            throw new Exception(
                "LDR buffer expects a single channelled map!  Use a map with 1 channelled maps, otherwise consider using GenerateLDR_RGB()");
        }

        Vector<float> vec = new Vector<float>(255f);
        int count = Vector<float>.Count;
        int num = count * 2;
        int num2 = count * 3;
        Parallel.For(0, map.Resolution.Y, delegate(int y)
        {
            // The loop stops where the four vectors read reach the end of the row.
            for (int i = 0; i <= map.Resolution.X - count * 4; i += count)
            {
                // Data and ldrArray share offsets here. Blocks overlap: with count 8 and a
                // 40-pixel row, i = 0 writes 0 to 31 and i = 8 writes 8 to 39. A row narrower than
                // 32 pixels gets no iterations.
                int num3 = i + map.Resolution.X * y;
                Vector<float> vector = new Vector<float>(map.Data, num3);
                Vector<float> vector2 = new Vector<float>(map.Data, checked(num3 + count));
                Vector<float> vector3 = new Vector<float>(map.Data, checked(num3 + num));
                Vector<float> vector4 = new Vector<float>(map.Data, checked(num3 + num2));
                Vector<byte> bytes = Vector.Narrow(
                    Vector.Narrow(Vector.ConvertToUInt32(vector * vec), Vector.ConvertToUInt32(vector2 * vec)),
                    Vector.Narrow(Vector.ConvertToUInt32(vector3 * vec), Vector.ConvertToUInt32(vector4 * vec)));
                bytes.CopyTo(ldrArray, num3);
            }
        });
    }
}
