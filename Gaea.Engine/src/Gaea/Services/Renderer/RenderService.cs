/*
 * Turns a square height field into RGB preview bytes. Render first chooses a color mask: a palette
 * lookup over the heights, the given mask as it is, or the mask tinted by a gradient for the
 * overlay type. It then loads settings into the sunlight renderer, runs it and converts its float
 * output to bytes. Outside ErosionStudio mode it may blend in shadow or albedo bytes, then either
 * saves the result under outputId or stores it in A.PCZ.N. A.HNQ.J(this, ...) is set to true
 * before rendering and back to false in finally. Settings are read by key name through GetBool,
 * GetFloat and GetInt.
 */
using ImageMagick;
using ImageMagick.Formats;
using NLog;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Gaea.Services.Renderer
{
    public class RenderService
    {
        /// <summary>
        /// Render has a parameter with the same name, which hides this field inside that method.
        /// </summary>
        internal float[] shadowsMask;
        /// <summary>
        /// Created or rebuilt by SetSunValues through InitializeSunlight. Render reads its ZY
        /// output after calling JJ.
        /// </summary>
        internal A.WZJ sunlight;
        private OverlayType overlayType;
        private bool isRendering;
        public RenderService()
        {
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
        public OverlayType OverlayType { get => overlayType; set => overlayType = value; }
        private bool IsRendering { get => isRendering; set => isRendering = value; }

        internal byte[] Render(ref float[] heightData, float[] shadowsMask = null, bool noDataForRenderOnly = false, Guid outputId = default, bool saveOutput = false)
        {
            byte[] renderedBytes = null;
            // The height field is treated as square, with side equal to the integer square root of
            // its length. Example: 262144 values give 512.
            int resolution = (int)Math.Sqrt(heightData.Length);
            // Returns null without rendering when A.JYQ.J(this) is true.
            if (A.JYQ.J(this))
                return null;
            float[] renderMask = null;
            // Palette index 0 skips the palette pass when no mask is given, so renderMask stays
            // null.
            int selectedPalette = GetInt("Index");
            if (!noDataForRenderOnly)
            {
                if (shadowsMask == null)
                {
                    if (selectedPalette != 0)
                    {
                        // Uses a 512-by-1 strip at row selectedPalette of image A.CNQ.J(5) as the
                        // color lookup. "Reverse" mirrors the strip horizontally.
                        using (MagickImage custom = A.CNQ.J(5).Clone(0, selectedPalette, 512, 1) as MagickImage)
                        {
                            using (var surface = A.XCZ.JZ(ref heightData))
                            {
                                if (GetBool("Reverse"))
                                    custom.Flop();
                                if (GetBool("Auto Level"))
                                    surface.AutoLevel();
                                surface.ColorType = ColorType.TrueColor;
                                surface.ColorSpace = ColorSpace.RGB;
                                // Clut maps each height's gray level to a palette color. Alpha is
                                // dropped before the surface is read back into renderMask.
                                surface.Clut(custom);
                                surface.Alpha(AlphaOption.Off);
                                renderMask = A.XCZ.RZ(surface);
                            }
                        }
                    }
                }
                else if (A.XNQ.J(this) == Services.Renderer.OverlayType.Rendered && heightData.Length != shadowsMask.Length)
                {
                    // A Rendered overlay whose mask length differs from the height data's length
                    // is used as is, with no palette mapping.
                    renderMask = shadowsMask;
                }
                else
                {
                    // Each gradient runs from a gray to the overlay's color. Any other type,
                    // Rendered included, gets the Generic dark-to-white gradient here, although
                    // Rendered uses a palette row below instead.
                    string color;
                    switch (A.XNQ.J(this))
                    {
                        case Services.Renderer.OverlayType.Snow:
                            color = "gradient:#A6A6A6-white";
                            break;
                        case Services.Renderer.OverlayType.Water:
                            color = "gradient:#A6A6A6-#45BFFF";
                            break;
                        case Services.Renderer.OverlayType.Trees:
                            color = "gradient:#A6A6A6-#215C1D";
                            break;
                        case Services.Renderer.OverlayType.Mask:
                            color = "gradient:#A6A6A6-#b20710";
                            break;
                        case Services.Renderer.OverlayType.Generic:
                        default:
                            color = "gradient:#1F1F1F-white";
                            break;
                    }

                    // Row index into image A.CNQ.J(6), looked up under "IndexMask" with 0 passed
                    // as the fallback; it is computed even when the overlay is not Rendered.
                    int palId = A.NYQ.W(A.YYQ.W(A.ZYQ.J(A.XCZ.KY), "IndexMask", 0));

                    MagickImage palImage;

                    if (A.XNQ.J(this) == Services.Renderer.OverlayType.Rendered)
                    {
                        palImage = A.CNQ.J(6).Clone(0, palId, 512, 1) as MagickImage;
                    }
                    else
                        palImage = new MagickImage(color, 256, 1);
                    // Maps the mask through the chosen 256- or 512-wide palette; palImage is
                    // disposed by hand after the block.
                    using (var surface = A.XCZ.JZ(ref shadowsMask))
                    {
                        surface.Clut(palImage);
                        surface.Alpha(AlphaOption.Off);
                        renderMask = A.XCZ.RZ(surface);
                    }
                    palImage.Dispose();
                }
            }
            else if (shadowsMask != null)
            {
                // With noDataForRenderOnly set, a given mask passes through unchanged; with no
                // mask, renderMask stays null.
                renderMask = shadowsMask;
            }
            // Rebuilds the sunlight renderer when its size differs from resolution, then loads the
            // current settings into it.
            SetSunValues(resolution);
            renderedBytes = null;
            A.HNQ.J(this, true);
            try
            {
                // In ErosionStudio mode both branches render the same way. At 512 and above, the
                // bytes also go to A.GXZ.RY on a task that is not awaited, so Render can return
                // before that task finishes.
                if (A.PCZ.WY == ApplicationMode.ErosionStudio)
                {
                    if (resolution < 512)
                    {
                        sunlight.JJ(heightData, renderMask, null);
                        // Three channels per pixel, so the result holds resolution * resolution *
                        // 3 bytes.
                        renderedBytes = RenderService.FloatToByteArray(ref sunlight.ZY, resolution, 3);
                    }
                    else
                    {
                        sunlight.JJ(heightData, renderMask, null);
                        renderedBytes = RenderService.FloatToByteArray(ref sunlight.ZY, resolution, 3);
                        Task.Run(delegate
                        {
                            A.GXZ.RY(ref renderedBytes);
                        });
                    }
                }
                else
                {
                    sunlight.JJ(heightData, renderMask, null);
                    renderedBytes = RenderService.FloatToByteArray(ref sunlight.ZY, resolution, 3);
                    if (A.PCZ.NY)
                    {
                        // Each byte becomes height * (groundWeight + shadow * shadowWeight).
                        // Example: PY 0.25, height 200 and shadow 128 give 0.784 * (0.75 + 0.502 *
                        // 0.25) = 0.687, stored as 175 after truncation.
                        float groundWeight = 1f - A.PCZ.PY;
                        float shadowWeight = A.PCZ.PY;
                        var renderedData = A.PCZ.VY(renderedBytes);
                        byte[] shadows = A.GXZ.PY(resolution);

                        // The index i covers every byte, channels included, so
                        // A.GXZ.PY(resolution) must return at least renderedBytes.Length bytes.
                        Parallel.For(0, renderedBytes.Length, A.ZHJ.J(-1), delegate (int i)
                        {
                            var height = renderedData[i] / 255f;
                            var shadow = shadows[i] / 255f;

                            renderedBytes[i] = (byte)(Math.Abs(height * groundWeight + (height * shadow) * shadowWeight) * 255f);
                        });
                        if (!A.PCZ.JY)
                        {
                            // A.GXZ.JY receives the shadow-blended bytes only when A.PCZ.JY is
                            // false.
                            A.GXZ.JY = A.PCZ.VY(renderedBytes);
                        }
                        // When A.GXZ.O is set, the shadow-blended bytes are blended again by the
                        // same formula. This time the second factor comes from the image
                        // A.ENQ.J(), resized to resolution and read as RGB bytes.
                        if (A.GXZ.O)
                        {
                            var renderedDataCopy = A.PCZ.VY(renderedBytes);
                            using (var palImage = new MagickImage(A.ENQ.J(), new MagickReadSettings(new PngReadDefines())))
                            {
                                palImage.Resize(resolution, resolution);
                                using (var surface = palImage.GetPixelsUnsafe())
                                {
                                    renderedData = surface.ToByteArray("RGB");
                                }
                            }
                            Parallel.For(0, renderedDataCopy.Length, A.ZHJ.J(-1), delegate (int i)
                            {
                                var height = renderedDataCopy[i] / 255f;
                                var albedo = renderedData[i] / 255f;

                                renderedBytes[i] = (byte)(Math.Abs(height * groundWeight + (height * albedo) * shadowWeight) * 255f);
                            });
                        }
                    }
                    if (saveOutput)
                    {
                        // With saveOutput, bytes are written through A.DNQ.J only when outputId is
                        // a key of A.NHJ.J(); otherwise they are not stored anywhere.
                        if (A.NHJ.J().ContainsKey(outputId))
                        {
                            A.DNQ.J(A.NHJ.J()[outputId], ref renderedBytes);
                        }
                    }
                    else
                    {
                        A.PCZ.N = A.PCZ.VY(renderedBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown. The return value is then whatever
                // renderedBytes held before the failure, which may be null.
                logger.Error(ex);
            }
            finally
            {
                A.HNQ.J(this, false);
            }
            A.JAJ.HY(0d);
            A.JAJ.MY(0d);
            return renderedBytes;
        }

        internal void InitializeSunlight(int size)
        {
            // Creates a fresh renderer at the given size with fixed defaults. SetSunValues
            // overwrites several of them; for example, the 0.8 passed to A.QYQ.J is replaced by
            // "Ground brightness".
            var renderer = new A.WZJ(size)
            {
                CZ = A.WZJ.QYJ.J
            };
            A.PYQ.J(renderer, -4);
            A.RYQ.J(renderer, false);
            renderer.EZ = true;
            A.GYQ.J(renderer, 0f);
            A.WYQ.J(renderer, false);
            A.QYQ.J(renderer, 0.8f);
            sunlight = renderer;
        }

        internal void SetSunValues(int size = -1)
        {
            // Rebuilds only when there is no renderer or A.IYQ.W(sunlight) differs from size; a
            // size of -1 builds at A.XCZ.U.
            if (sunlight == null || (A.IYQ.W(sunlight) != size))
            {
                InitializeSunlight((size == -1) ? (A.XCZ.U) : size);
            }
            A.SYQ.J(sunlight, GetBool("Shadows"));
            A.BYQ.J(sunlight, GetBool("Ambient light"));
            A.LYQ.J(sunlight, GetBool("Ambient occlusion"));
            A.FYQ.J(sunlight, GetFloat("Sun intensity"));
            A.TYQ.J(sunlight, GetFloat("Ambient intensity"));
            A.AYQ.J(sunlight, GetFloat("Exposure"));
            // Slider values are scaled before use: air density by 0.01, haze by 0.05 and ozone by
            // 0.0025. Example: Haze 10 becomes 0.5.
            A.KYQ.W(sunlight, GetFloat("Air density") * 0.01f);
            A.VYQ.W(sunlight, GetFloat("Haze") * 0.05f);
            A.OYQ.J(sunlight, GetFloat("Ozone layer thickness") * 0.0025f);
            A.QYQ.J(sunlight, GetFloat("Ground brightness"));
            // Sun direction is set last, after all other values.
            sunlight.ZJ(GetFloat("Sun azimuth"), GetFloat("Sun elevation"));
        }

        /// <summary>
        /// All three getters look the key up in A.ZYQ.J(A.VMJ.J()), passing false, 0d or 0 as the
        /// third argument.
        /// </summary>
        internal static bool GetBool(string key)
        {
            return A.UYQ.W(A.MYQ.W(A.ZYQ.J(A.VMJ.J()), key, false));
        }

        private static float GetFloat(string key)
        {
            return (float)A.HYQ.W(A.DYQ.W(A.ZYQ.J(A.VMJ.J()), key, 0d));
        }

        internal static int GetInt(string key)
        {
            return A.NYQ.W(A.YYQ.W(A.ZYQ.J(A.VMJ.J()), key, 0));
        }

        /// <summary>
        /// Allocates res * res * channels bytes and fills them from inputArray, which must hold at
        /// least that many floats.
        /// </summary>
        internal static byte[] FloatToByteArray(ref float[] inputArray, int res, int channels)
        {
            byte[] array = new byte[res * res * channels];

            RenderService.FloatToByteArray(ref inputArray, ref array, res, channels);
            return array;

        }
        private static unsafe void FloatToByteArray(ref float[] input, ref byte[] output, int res, int ch)
        {
            // Each case handles one Vector<float> width. Widths 4, 8 and 16 write their lanes out
            // one by one, and any other width loops over the lanes.
            int vectorSize = Vector<float>.Count;

            // Both arrays are pinned so the raw pointers stay valid across the parallel loops;
            // they are released after the switch completes.
            var PinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(output, System.Runtime.InteropServices.GCHandleType.Pinned);
            var PinnedInput = System.Runtime.InteropServices.GCHandle.Alloc(input, System.Runtime.InteropServices.GCHandleType.Pinned);

            var pointer = (byte*)PinnedArray.AddrOfPinnedObject();
            var pointerData = (float*)PinnedInput.AddrOfPinnedObject();
            switch (vectorSize)
            {
                case 4:
                    // Work is split into res/16 slices of 16 rows, each slice holding res * ch *
                    // 16 values. Example: res 1024 and ch 3 give 64 slices of 49152 values.
                    Parallel.For(0, res / 16, (i) =>
                    {
                        var pos = pointer + res * i * ch * 16;
                        var data = pointerData + res * i * ch * 16;

                        var x = new float[vectorSize];

                        // w steps by the vector width. The slice length is a multiple of 16, so
                        // for widths 4, 8 and 16 the last vector ends exactly at the slice end.
                        for (int w = 0; w < res * ch * 16; w += vectorSize)
                        {
                            var v = Unsafe.Read<Vector<float>>(data + w);
                            // Values are capped at 1 and scaled to 255, and the byte cast
                            // truncates; for example, 0.5 becomes 127.
                            v = Vector.Min(v, Vector<float>.One) * 255;
                            v.CopyTo(x);

                            pos[w] = (byte)(x[0]);
                            pos[w + 1] = (byte)(x[1]);
                            pos[w + 2] = (byte)(x[2]);
                            pos[w + 3] = (byte)(x[3]);
                        }
                    });
                    break;
                case 8:
                    Parallel.For(0, res / 16, (i) =>
                    {
                        var pos = pointer + res * i * ch * 16;
                        var data = pointerData + res * i * ch * 16;

                        var x = new float[vectorSize];

                        for (int w = 0; w < res * ch * 16; w += vectorSize)
                        {
                            var v = Unsafe.Read<Vector<float>>(data + w);
                            v = Vector.Min(v, Vector<float>.One) * 255;
                            v.CopyTo(x);

                            pos[w] = (byte)(x[0]);
                            pos[w + 1] = (byte)(x[1]);
                            pos[w + 2] = (byte)(x[2]);
                            pos[w + 3] = (byte)(x[3]);

                            pos[w + 4] = (byte)(x[4]);
                            pos[w + 5] = (byte)(x[5]);
                            pos[w + 6] = (byte)(x[6]);
                            pos[w + 7] = (byte)(x[7]);
                        }
                    });
                    break;
                case 16:
                    Parallel.For(0, res / 16, (i) =>
                    {
                        var pos = pointer + res * i * ch * 16;
                        var data = pointerData + res * i * ch * 16;

                        var x = new float[vectorSize];

                        for (int w = 0; w < res * ch * 16; w += vectorSize)
                        {
                            var v = Unsafe.Read<Vector<float>>(data + w);
                            v = Vector.Min(v, Vector<float>.One) * 255;
                            v.CopyTo(x);

                            pos[w] = (byte)(x[0]);
                            pos[w + 1] = (byte)(x[1]);
                            pos[w + 2] = (byte)(x[2]);
                            pos[w + 3] = (byte)(x[3]);

                            pos[w + 4] = (byte)(x[4]);
                            pos[w + 5] = (byte)(x[5]);
                            pos[w + 6] = (byte)(x[6]);
                            pos[w + 7] = (byte)(x[7]);

                            pos[w + 8] = (byte)(x[8]);
                            pos[w + 9] = (byte)(x[9]);
                            pos[w + 10] = (byte)(x[10]);
                            pos[w + 11] = (byte)(x[11]);
                            pos[w + 12] = (byte)(x[12]);
                            pos[w + 13] = (byte)(x[13]);
                            pos[w + 14] = (byte)(x[14]);
                            pos[w + 15] = (byte)(x[15]);
                        }
                    });
                    break;
                default:
                    Parallel.For(0, res / 16, (i) =>
                    {
                        var pos = pointer + res * i * ch * 16;
                        var data = pointerData + res * i * ch * 16;

                        var x = new float[vectorSize];

                        for (int w = 0; w < res * ch * 16; w += vectorSize)
                        {
                            var v = Unsafe.Read<Vector<float>>(data + w);
                            v = Vector.Min(v, Vector<float>.One) * 255;
                            v.CopyTo(x);
                            for (int vI = 0; vI < vectorSize; vI++)
                            {
                                pos[w + vI] = (byte)(x[vI]);
                            }
                        }
                    });
                    break;
            }


            PinnedArray.Free();
            PinnedInput.Free();
        }


        /// <summary>
        /// The channel count picks the pixel format: 1 gives Gray8, 3 gives Rgb24 and 4 gives
        /// Bgr32, while any other count keeps PixelFormats.Default. The stride is ch * w bytes, so
        /// data must hold at least ch * w * h bytes; for example, 512 by 512 RGB needs 786432.
        /// </summary>
        public static BitmapSource FromArray(ref byte[] data, int w, int h, int ch)
        {
            PixelFormat format = PixelFormats.Default;

            switch (ch)
            {
                case 1: format = PixelFormats.Gray8; break;
                case 3: format = PixelFormats.Rgb24; break;
                case 4: format = PixelFormats.Bgr32; break;

            }
            // 96 DPI on both axes and no palette.
            var data1 = new WriteableBitmap(w, h, 96, 96, format, null);

            data1.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), data, ch * w, 0);
            return data1;
        }
    }
}
