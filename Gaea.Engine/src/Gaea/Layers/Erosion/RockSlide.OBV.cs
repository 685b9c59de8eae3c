/*
 * Defines an erosion filter layer that runs the first input heightfield through a PyramidLib rock
 * slide simulation. InitializeLayer builds the iteration, gravity, direction and seed parameters
 * plus the shared modifier rollup, and RefreshUI ties both seed controls to the GaeaCompute flag.
 * Process flattens the input, reads the seeds and hands the array to ProcessHx, while
 * UnderlyingProcess runs the simulation on a copy and keeps the first result. Output goes to the
 * Layer port only when layers are not graphed, and the Blend flag is returned either way.
 */
using System;
using Gaea.Engine.Core.Bias;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Enums;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Noise;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Erosion
{
    [Serializable]
    public class RockSlide : LayerBase
    {
        public RockSlide()
        {
            Group = "erosion";
            Class = NodeClass.Filter;
            SupportsOpenCl = true;
            SupportsRenderCache = false;
            SupportsBake = true;
        }

        public override void InitializeLayer()
        {
            ParamList paramList = null;
            try
            {
                paramList = new ParamList();
                // Iterations, gravity and direction are bounded by the named limits; the seed
                // starts at 0, and the modifier rollup entries are appended to OP after Params is
                // set.
                paramList.Add(new PInt(Constants.Iterations, Constants.Parameters.Iterations, Constants.ParameterLimit.MinZeroX4096, Constants.ParameterLimit.MaxZeroX4096){Help = Constants.Parameters.LowestPower2});
                paramList.Add(new PDouble(Constants.AmbientGravity, Constants.Parameters.AmbientGravity, Constants.ParameterLimit.Zero100, Constants.ParameterLimit.Zero100){Help = Constants.Parameters.AmbientGravity});
                paramList.Add(new PDouble(Constants.GravityDirection, Constants.Parameters.GravityDirection, Constants.ParameterLimit.Zero360, Constants.ParameterLimit.Zero360){Help = Constants.Parameters.GravityDirection});
                paramList.Add(new PSeed(Constants.Seed, 0));
                Params = paramList;
                foreach (var p in ParamModifiers.RollupList()) OP.Add(p);
                // Automatically generate UI components based on layer parameters
                FillParameterControls();
            }
            catch (Exception exception)
            {
                Logit.LogException(exception, this, paramList);
                throw;
            }
        }

        public override void RefreshUI()
        {
	        try
	        {
		        // Passes true to VCL for the OctaveSeed and WarpSeed entries when GaeaCompute is
		        // set and false otherwise, so both always follow that one flag.
		        if (GetB(Constants.GaeaCompute))
		        {
			        VCL(GR(OP, Constants.Parameters.OctaveSeed), true);
			        VCL(GR(OP, Constants.Parameters.WarpSeed), true);
		        }
		        else
		        {
			        VCL(GR(OP, Constants.Parameters.OctaveSeed), false);
			        VCL(GR(OP, Constants.Parameters.WarpSeed), false);
		        }
	        }
	        catch (Exception exception)
	        {
		        Logit.LogException(exception, this);
		        throw;
	        }
        }

        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
	        float[] hx = null;
	        int octaveSeed = 0;
	        double warpSeed = 0;
	        try
	        {
		        // Perform any updates to the GUI state, and adjust our parameters accordingly
		        BeforePerform();
		        // Grab the input Heightfield.
		        hx = hflib.flattenHM(heightfields[0]);
		        // Do our processing. This is a good place to call out to an external library.
		        octaveSeed = (int) ToI(GetP(Constants.Parameters.OctaveSeed));
		        warpSeed = (double) ToF(GetP(Constants.Parameters.WarpSeed));
		        // The same GaeaCompute value fills two argument positions, next to GaeaSim.
		        hx = ProcessHx(context, ref hx, octaveSeed, GetB(Constants.GaeaCompute), warpSeed, GetB(Constants.GaeaSim), GetB(Constants.GaeaCompute));
		        // If we're in a node, we're finished. Otherwise we need to extract out the Heightfield.
		        if (Gaea.Core.Globals.IsLayersGraphed) return GetB(Constants.Blend);
		        // Reached only when layers are not graphed: the result goes through LFA and out on
		        // the Layer port, together with the original input and mask.
		        CPL(context, "Layer", heightfields[0], LFA(hx), mask, GetB(Constants.Blend));
		        // Return true if we want to blend the results
		        return GetB(Constants.Blend);
	        }
	        catch (Exception exception)
	        {
		        Logit.LogException(exception, this, context, heightfields, mask, hx, octaveSeed, warpSeed);
		        throw;
	        }
        }

        /// <summary>
        ///     ProcessHx performs the processing of our layer. It is the core operation.
        ///     Use the context, heightfield, and mask.
        /// </summary>
        protected override void UnderlyingProcess(BuildContext context, ref float[] hx)
        {
	        // Width and height are both the truncated square root of the sample count, so the
	        // input is treated as square: 262,144 samples give 512 by 512. AmbientGravity 0-100 is
	        // scaled by 0.1 to a Buffer of 0-10, and GravityDirection 0-360 to a
	        // DirectionalSpacing of 0-36; the other tuning values are fixed. The clone keeps the
	        // caller's array from being changed by the library, and only element [0] of the
	        // returned result is kept.
	        try
	        {
		        // Do the work
		        hx = PyramidLib.RockSlide(GenerateArcus.Instance, hx.Clone() as float[], (int) Math.Sqrt(hx.Length), (int) Math.Sqrt(hx.Length), GetP(Constants.Iterations), Buffer: GetF(Constants.AmbientGravity) * 0.1f, DirectionalGain: 0.05647,
			        DirectionalSpeed: 5.0, DirectionalSpacing: (float) GetF(Constants.GravityDirection) * 0.1f, SpreadGain: 0.5984, SpreadSpeed: 2.69, SpreadQuality: 0.86, SpreadMoorLevel: 0.65, OctaveSeed: GetP(Constants.Seed), Threshold: 0.01, ZScale: 1.0)[0];
	        }
	        catch (Exception exception)
	        {
		        Logit.LogException(exception, this, context, hx);
		        throw;
	        }
        }
    }
}
