/*
 * Builds a snow layer over a heightfield by passing the input terrain to an erosion wrapper, then
 * committing two outputs: a height result and a snow map. InitializeLayer declares the user
 * parameters and three ports. UpdateControlVisibility shows the dilation controls only when custom
 * dilation is enabled. Process reads the parameters by name, packs them into one SetVars call,
 * runs ErodeTerrain on a copy of the first input, and commits the wrapper's results and snow
 * arrays. Exceptions are logged through Tracer and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Fractal;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Engine.Color;
using Gaea.Engine.Resources.Erosion;

namespace Gaea.Layers.Erosion
{
    [Serializable]
    public class Snow : LayerBase
	{
		/// <summary>
		/// Sets only identity and flags here; parameters and ports are created later, in
		/// InitializeLayer.
		/// </summary>
		public Snow()
		{
			Name = "Snow";
            NodeType = NodeClass.TEXTURING;
            IsHeavy = true;
		}

        public override void InitializeLayer()
        {
            try
            {
                // Process looks parameters up by these exact name strings, so renaming an entry
                // here also changes what Process reads.
                Parameters = new ParamList
                {
                    new PTitle("Snow Layer") {IsOpen = false},
                    new PDouble("Mound Range", 0.05, 0.8, 0.275, false)
                    {
                        Brush = ColorHelper.CreateBrush("Range")
                    },
                    new PDouble("Mound Slope", 0.025, 0.1, 0.0825, false)
                    {
                        Brush = ColorHelper.CreateBrush("Slope")
                    },
                    new PDouble("Mound Clump", 0.00, 1.0, 0.5, false)
                    {
                        Brush = ColorHelper.CreateBrush("Clumping")
                    },
                    new PDouble("Mask", 0.2000, 10, 4, false)
                    {
                        Brush = ColorHelper.CreateBrush("Slide")
                    },
                    new PDouble("Melt Period", 0.0, 1.0, 1.0, false)
                    {
                        Brush = ColorHelper.CreateBrush("Melt")
                    },
                    new PTitle("Erosion"),
                    new PBoolean("Custom Dilation", false),
                    new PInt("Dilation Cycles", 1, 100, 10)
                    {
                        Brush = ColorHelper.CreateBrush("Dilation")
                    },
                    new PInt("Dilation Distance", 1, 10, 4)
                    {
                        Brush = ColorHelper.CreateBrush("Distance")
                    },
                    new PTitle("Talus"),
                    new PDouble("Talus Rate", 0.0, 1.0, 0.4, false)
                    {
                        Brush = ColorHelper.CreateBrush("Rate")
                    },
                    new PDouble("Talus Strength", 0.0, 10, 0.8, false)
                    {
                        Brush = ColorHelper.CreateBrush("Strength")
                    },
                    new PDouble("Fracture Scale", 0.0, 10, 0.5, false)
                    {
                        Brush = ColorHelper.CreateBrush("Plume Scale"),
                        IsVisible = true
                    },
                    new PChoice("Melt Area", 0)
                    {
                        Choices = new List<string>
                        {
                            "All",
                            "Highs",
                            "Lows"
                        }
                    },
                    new PBoolean("Lock To Mask", false),
                    new PBoolean("Grayscale", false)
                };

                // The base call runs after Parameters is assigned and before the ports are added.
                // The "Snow" port name matches the second Commit target in Process.
                base.InitializeLayer();
                Ports.Add(new Port("Snow Layer", 0, PortType.IN_OUT, false));
                Ports.Add(new Port("Mask", 1, PortType.IN_OUT, false));
                Ports.Add(new Port("Snow", 2, PortType.OUT, false)
                {
                    DisplayFormat = DisplayFormat.ColorHeight
                });
            }
            catch (Exception ex)
            {
                Tracer.LogException(ex, this);
                throw;
            }
        }

        internal override void UpdateControlVisibility()
        {
            try
            {
                // Both controls follow the same flag. Process still reads both values whether or
                // not they are visible, so hiding them does not change what is sent to the
                // wrapper.
                Parameters.GetInt("Dilation Cycles", 23).IsVisible = Bool("Custom Dilation", false) == true;
                Parameters.GetInt("Dilation Distance", 24).IsVisible = Bool("Custom Dilation", false) == true;
            }
            catch (Exception ex)
            {
                Tracer.LogException(ex, this);
                throw;
            }
        }
        
        #region Heavy Methods
        /// <summary>
        /// This attribute lets the catch blocks below also receive corrupted-state exceptions on
        /// .NET Framework. Process returns false on a size mismatch, on cancellation and on normal
        /// completion; the outputs are delivered through Commit, not through the return value.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            DalsaTec.CppEventS nEvent = default(DalsaTec.CppEventS);
            DalsaTec.ErosionWrapperS g_Erosion = default(DalsaTec.ErosionWrapperS);
            int distance = 0, channel = 0, rockStrChn = 0;
            float[] erosionMap = null, wet = null, result = null, result1 = null, result2 = null;
            Vector2D size = default(Vector2D);
            int zoneMode = 0;
            bool erodeFailed = false;

            try
            {
                UpdateControlVisibility();
			    // For example, a 512 by 512 context allows 262144 samples, so a 1048576-sample
			    // input returns false and commits nothing.
			    int maxVal = h[0].Data.Length;

				size = context.Size;
				if (maxVal > size.X * size.Y)
					return false;

				//Wrap function
				nEvent = new DalsaTec.CppEventS();

				// The handler is attached before SetEvent hands nEvent to the wrapper, so wrapper
				// callbacks reach EventHi or EventLow depending on the resolution setting.
				if (Resolution == ResolutionSettings.High)
				{
					nEvent.E += new DalsaTec.CppEventS.Del(EventHi);
				}
				else
				{
					nEvent.E += new DalsaTec.CppEventS.Del(EventLow);
				}

				g_Erosion = new DalsaTec.ErosionWrapperS();
				g_Erosion.SetEvent(nEvent);

				// Cancellation is checked between stages so a cancelled build stops before the
				// next costly step.
				if (CancellationPending)
					return false;

				// distance also scales depositionRest below: a Melt Period of 1.0 with a distance
				// of 4 gives 4.0.
				distance = Int("Dilation Distance");

				// load params into erosion param
                DalsaTec.ErosionWrapperS ew = g_Erosion;
                size = context.Size;
				int sizeX = size.X;
				int dilationDistance = Int("Dilation Distance");
				double dilationCycles = Int("Dilation Cycles");
				// Fracture Scale feeds two arguments. With the default of 0.5, dilationRatio is
				// 0.005 and fracture (further down) is 50.
				double dilationRatio = Double("Fracture Scale") * 0.01;
				double dilationFractal = 0.5;
				double kr = Float("Mound Range");
				double slope = Float("Mound Slope");
				double surfaceStr = Float("Mound Clump");
				double depositionRate = Float("Mask");
				double depositionRest = Float("Melt Period") * distance;
				double erosionRate = Float("Mound Slide");
				// This and the other literal values below are fixed inputs to the wrapper that no
				// parameter controls.
				double erosionRest = 0.2;
				double thermalCutoff = Float("Thermal Cutoff");
				double latentHeat = Float("Latent Heat");
				bool thermalMode = false;
				double screeDistance = 0.0;
				double screeFireKill = 0.0;
				double talusRate = Float("Talus Rate");
				double fracture = Double("Fracture Scale") * 100.0;
				double talusStrength = Float("Talus Strength");
				bool screeAvoid = true;
				bool screeMixing = false;
				int screeShadow = 0;
				bool screeWidth = false;
				int wetDissolveMode = 2;
				bool screeGap = false;
				double freq = 0.0;
				double dilationAmount = 0.0;
				double meltRate = 0.0;
				double meltFalloff = 0.0;
				bool dilationTween = false;
				double rockDuration = Float("Rock Duration") * 0.01f;
				bool lockmask = Bool("Lock To Mask", false);
				bool grayscale = Bool("Grayscale", false);
				// Passes the integer Value of the Melt Area choice straight through as the zone
				// mode.
				zoneMode = Parameters.GetChoice("Melt Area", 14).Value;

                // The arguments are positional, so their order must match the wrapper's SetVars
                // signature. Only the width is passed as a size.
                ew.SetVars(sizeX, dilationDistance, dilationCycles, dilationRatio, dilationFractal, kr, slope, surfaceStr, depositionRate, depositionRest, erosionRate, erosionRest, thermalCutoff, latentHeat,
				thermalMode, screeDistance, screeFireKill, talusRate, fracture, talusStrength, screeAvoid, screeMixing, screeShadow, screeWidth, wetDissolveMode, screeGap, freq, dilationAmount, meltRate, meltFalloff, dilationTween, rockDuration, lockmask, grayscale, distance, zoneMode);


				// Selects the input channels. With two or fewer inputs, both stay 1. With three
				// inputs, channel is 1 and rockStrChn is 2. With four or more inputs, channel
				// becomes 2 if no mask source is connected; otherwise rockStrChn becomes 2.
				channel = 1;
				rockStrChn = 1;

				if (h.Length > 2)
				{
					if (h.Length == 3)
					{
						channel = 1;
						rockStrChn = 2;

					}
					else if (Ports.GetPort("Mask").SourceLayer == Guid.Empty)
					{
						channel = 2;
					}
					else
					{
						rockStrChn = 2;
					}
				}


				// copy these so they don't byte me in the ass
				erosionMap = channel != 1 && Bool("Seed 1 Override", false) ? (h[channel].Data.Clone() as float[]) : new float[h[0].Data.Length];
				// Like erosionMap, wet is a clone of the selected channel only when that channel
				// is not 1 and its override flag is on. Otherwise it is a zeroed array the same
				// length as h[0]. Cloning keeps the wrapper's ref writes from reaching the input
				// heightfields.
				wet = rockStrChn != 1 && Bool("Seed 2 Override", false) ? (h[rockStrChn].Data.Clone() as float[]) : new float[h[0].Data.Length];

				if (CancellationPending)
					return false;

				//Snow heights
				result = h[0].Data.Clone() as float[];
				// result is a clone of h[0], so ErodeTerrain's ref writes leave the input
				// unchanged. If the call fails, it returns true and commits nothing.
				try
				{
                    g_Erosion.ErodeTerrain(ref result, ref erosionMap, ref wet, false);
                }
				catch (Exception)
				{
					erodeFailed = true;
					return erodeFailed;
				}
				// The outputs are read from the wrapper's results and snow fields after the call,
				// and cloned before being wrapped in new heightfields.
				result1 = g_Erosion.results.Clone() as float[];
				result2 = g_Erosion.snow.Clone() as float[];


				if (CancellationPending)
					return false;

                // Both commits use h[0] as the reference heightfield and share the same mask.
                Commit(context, "Height", h[0], new Heightfield(result1), mask, false);
                Commit(context, "Snow", h[0], new Heightfield(result2), mask, false);
                return false;
			}
            catch (Exception exception)
            {
                // Bundles the method's working state for the log. Values still at their defaults
                // or null show how far Process got before failing.
                object[] parameters =
                    {this, context, h, mask, nEvent, g_Erosion, distance, channel, rockStrChn, erosionMap, wet, result, result1, result2, size, zoneMode, erodeFailed};
                Tracer.LogException(exception, parameters);
                throw;
            }
        }
        #endregion
    }
}
