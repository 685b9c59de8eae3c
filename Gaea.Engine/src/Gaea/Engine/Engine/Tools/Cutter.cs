/*
 * Carves a heightmap with an erosion routine limited to a mask built around Rain. Compute draws a
 * resized radial gradient onto a blank image placed relative to Rain.X and Rain.Y, reads that
 * image out as a float mask, configures the erosion wrapper from this tool's parameters and fixed
 * table values, and erodes a prepared copy of the heightmap against the mask. Depending on
 * Infinite, the restored result may then be clamped sample by sample against that copy. Failures
 * in the erosion path are logged and return an unchanged copy of the input.
 */
using ImageMagick;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Engine.Color;
using Gaea.Layers.Primitives;
using Gaea.Engine.Core.Parameters;
using System;
using System.Threading.Tasks;
using Gaea.Services.Logging;
using System.Collections.Generic;
using System.Windows.Media;
using System.Runtime.ExceptionServices;
namespace Gaea.Engine.Engine.Tools
{
   /// <summary>
   /// A Stroke with a red brush and with its name and icon taken from the tables; its parameters
   /// drive the erosion settings in Compute.
   /// </summary>
   [Serializable]
   public class Cutter : Stroke
   {
      public Cutter()
      {
         Name = StringTable.Get(18454);
         BrushFactor = ValueTable.GetFloat(49068);
         BrushString = StringTable.Get(18052);
         BrushColor = Colors.Red;
         Icon = StringTable.Get(18179);
      }

      /// <summary>
      /// Creates one integer and four double parameters. Compute reads them back by the same
      /// string-table keys: key 9136 sizes the gradient and the four doubles feed SetVars. Changing
      /// a key here without changing Compute breaks that lookup.
      /// </summary>
      internal override void BuildParams()
      {
         try
         {
            Parameters = new ParamList()
            {
              new PInt(StringTable.Get(9136), ValueTable.GetInt(48644), ValueTable.GetInt(48648), ValueTable.GetInt(48652))
              {
                Brush = ColorHelper.CreateBrush(StringTable.Get(4870))
              },
              new PDouble(StringTable.Get(7676), ValueTable.GetDouble(48656), ValueTable.GetDouble(48664), ValueTable.GetDouble(48672), ValueTable.GetInt(48680)!=0)
              {
                Brush = ColorHelper.CreateBrush(StringTable.Get(4885))
              },
              new PDouble(StringTable.Get(5466), ValueTable.GetDouble(48684), ValueTable.GetDouble(48692), ValueTable.GetDouble(48700), ValueTable.GetInt(48708)!=0)
              {
                Brush = ColorHelper.CreateBrush(StringTable.Get(9121))
              },
              new PDouble(StringTable.Get(8376), ValueTable.GetDouble(48712), ValueTable.GetDouble(48720), ValueTable.GetDouble(48728), ValueTable.GetInt(48736)!=0)
              {
                Brush = ColorHelper.CreateBrush(StringTable.Get(5357))
              },
              new PDouble(StringTable.Get(8403), ValueTable.GetDouble(48740), ValueTable.GetDouble(48748), ValueTable.GetDouble(48756), ValueTable.GetInt(48764)!=0)
              {
                Brush = ColorHelper.CreateBrush(StringTable.Get(6592))
              }
            };
         }

         catch (Exception exception)
         {
            // Reports with this tool as context, then rethrows so the caller still sees the
            // failure.
            ExceptionReporter.Report(exception, this);
            throw;
         }
      }

      /// <summary>
      /// The attribute lets the catch blocks below receive corrupted-state exceptions, such as
      /// access violations raised from the erosion wrapper, which the .NET Framework otherwise
      /// leaves unhandled.
      /// </summary>
      [HandleProcessCorruptedStateExceptions]
      internal override List<float[]> Compute(float[] heightmap)
      {
         // Declared before the try so the outer catch can hand ReportWithState whatever state was
         // reached.
         DalsaTec.CppEvent cppEvent = default(DalsaTec.CppEvent);
         DalsaTec.ErosionWrapper erosionWrapper = default(DalsaTec.ErosionWrapper);
         float[] referenceMask = default(float[]);
         MagickImage magickImage = default(MagickImage), radialGradient = default(MagickImage);
         int switchCondition = default(int);
         Exception ex = default(Exception);
         try
         {
            float[] output = ArrayHelper.Create(ValueTable.GetInt(48768));
            // Works on a clone so heightmap stays intact for the fallback path. Prepare is paired
            // with Restore on the result.
            float[] orig_mesh = ArrayConvert.Prepare(heightmap.Clone() as float[], ValueTable.GetInt(48772)!=0);
            try
            {
               cppEvent = new DalsaTec.CppEvent();
               // The wrapper's progress reaches ProgressHelper through this event, so it is
               // attached before erosion starts.
               cppEvent.E += ProgressHelper.ReportProgress;
               ProgressHelper.SetStatus(StringTable.Get(18433));
               erosionWrapper = new DalsaTec.ErosionWrapper();
               erosionWrapper.SetEvent(cppEvent);
               // A black canvas of table-given size that becomes the erosion mask.
               magickImage = new MagickImage(MagickColors.Black, ValueTable.GetInt(48776), ValueTable.GetInt(48780))
               {
                  ColorType = (ColorType)ValueTable.GetInt(48784)
               };
               try
               {
                  magickImage.Alpha((AlphaOption)ValueTable.GetInt(48788));
                  radialGradient = _Prefabs.GetRadialGradient(ValueTable.GetInt(48792)!=0);
                  try
                  {
                     // The percentage grows linearly with the integer parameter, so doubling that
                     // parameter doubles the gradient's scale.
                     radialGradient.Resize(new Percentage(Int(StringTable.Get(9136))/ValueTable.GetDouble(48796)*ValueTable.GetDouble(48804)));
                     // The offset subtracts the resized gradient's width and height divided by
                     // table constants, so placement follows the new size.
                     magickImage.Composite((IMagickImage)radialGradient, Rain.X - radialGradient.Width / ValueTable.GetInt(48812), Rain.Y - radialGradient.Height / ValueTable.GetInt(48816));
                  }

                  finally
                  {
                     // The gradient is no longer needed once it has been composited.
                     if (radialGradient != null)
                     {
                        ((IDisposable)radialGradient).Dispose();
                     }
                  }
                  // Passes the four double parameters in the order 7676, 8376, 5466 and 8403, with
                  // the last two scaled by table factors, among fixed table values. This must run
                  // before ErodeTerrain.
                  erosionWrapper.SetVars(ValueTable.GetInt(48820), ValueTable.GetInt(48824), ValueTable.GetDouble(48828), ValueTable.GetDouble(48836), (double)Float(StringTable.Get(7676)), (double)Float(StringTable.Get(8376)), (double)(Float(StringTable.Get(5466))*ValueTable.GetFloat(48844)), (double)(Float(StringTable.Get(8403))*ValueTable.GetFloat(48848)), ValueTable.GetDouble(48852), ValueTable.GetDouble(48860), ValueTable.GetInt(48868)!=0, ValueTable.GetDouble(48872), ValueTable.GetDouble(48880), ValueTable.GetDouble(48888), ValueTable.GetDouble(48896), ValueTable.GetDouble(48904), ValueTable.GetInt(48912)!=0, ValueTable.GetInt(48916)!=0, ValueTable.GetInt(48920), ValueTable.GetInt(48924)!=0, ValueTable.GetInt(48928), ValueTable.GetInt(48932)!=0, ValueTable.GetDouble(48936), ValueTable.GetDouble(48944), ValueTable.GetDouble(48952), ValueTable.GetDouble(48960), ValueTable.GetInt(48968)!=0, ValueTable.GetDouble(48972), ValueTable.GetDouble(48980), ValueTable.GetDouble(48988), ValueTable.GetInt(48996)!=0, ValueTable.GetDouble(49000), ValueTable.GetDouble(49008));
                  // Stretches the composited levels across the full range before the image becomes
                  // the mask.
                  magickImage.AutoLevel();
                  magickImage.ColorType = (ColorType)ValueTable.GetInt(49016);
                  magickImage.Alpha((AlphaOption)ValueTable.GetInt(49020));
                  // Read out before the finally below disposes magickImage.
                  referenceMask = ArrayConvert.FromImage(magickImage);
               }

               finally
               {
                  if (magickImage != null)
                  {
                     ((IDisposable)magickImage).Dispose();
                  }
               }
               // Both arrays are passed by ref, so the wrapper may replace orig_mesh. The
               // per-sample comparison below uses whatever orig_mesh holds after this call.
               erosionWrapper.ErodeTerrain(ref orig_mesh, ref referenceMask, ValueTable.GetInt(49024)!=0);
               // The clone keeps output from sharing the wrapper's results buffer.
               output = erosionWrapper.results.Clone() as float[];
               output = ArrayConvert.Restore(output);
               // Infinite picks the blend: one table value keeps the higher sample, another keeps
               // the lower, and any other value leaves the eroded output unchanged.
               switchCondition = Infinite;
               if (switchCondition == ValueTable.GetInt(49028))
               {
                  Parallel.For(ValueTable.GetInt(49036), output.Length, delegate(int i)
                  {
                     try
                     {
                        // With an original of 0.4 and an eroded 0.3 this gives 0.4, so samples
                        // never end below the original.
                        output[i] = Math.Max(orig_mesh[i], output[i]);
                     }

                     catch (Exception exception1)
                     {
                        // Reports the failing index and rethrows. Parallel.For wraps the exception
                        // in an AggregateException, which the catch below receives.
                        ExceptionReporter.ReportInLoop(exception1, this, (object)i);
                        throw;
                     }
                  });
               }
               else if (switchCondition == ValueTable.GetInt(49032))
               {
                  Parallel.For(ValueTable.GetInt(49040), output.Length, delegate(int i)
                  {
                     try
                     {
                        // With an original of 0.4 and an eroded 0.3 this gives 0.3, so samples
                        // never end above the original.
                        output[i] = Math.Min(orig_mesh[i], output[i]);
                     }

                     catch (Exception exception1)
                     {
                        ExceptionReporter.ReportInLoop(exception1, this, (object)i);
                        throw;
                     }
                  });
               }
            }

            catch (Exception ex2)
            {
               // Any failure from building the mask through blending lands here. It is kept for
               // the outer report and logged, and the result falls back to an unaltered copy of
               // the input.
               ex = ex2;
               LogService.Log(StringTable.Get(710), ex, null, ValueTable.GetInt(49044)!=0, ValueTable.GetInt(49048)!=0);
               output = heightmap.Clone() as float[];
            }

            // Status and progress are reported on both the success and fallback paths.
            ProgressHelper.SetStatus(StringTable.Get(3777));
            OnNotifyProgress(ValueTable.GetDouble(49052));
            ProgressHelper.ReportProgress(ValueTable.GetDouble(49060));
            return new List<float[]>
                   {
                     output
                   };
         }

         catch (Exception exception2)
         {
            // Reached only for failures outside the inner try, such as in Create, Prepare or the
            // final progress calls. All locals are attached before rethrowing.
            ExceptionReporter.ReportWithState(exception2, this, heightmap, cppEvent, erosionWrapper, referenceMask, magickImage, radialGradient, (object)switchCondition, ex);
            throw;
         }
      }
   }
}
