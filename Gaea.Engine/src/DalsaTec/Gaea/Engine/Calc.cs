/*
 * Evaluates arithmetic expressions with the Jace library and returns a float, or null on failure.
 * Each Evaluate call first registers the user variables and resolution-based built-ins as
 * constants on the shared engine, so expressions can use them by name. The two vector helpers skip
 * that step, so they use whatever constants were last registered, and their exceptions propagate.
 */
using System;
using System.Numerics;
using Jace;
using DalsaTec.Gaea.Engine.Fx;
using Session = global::ProjectSession;
using Build = global::BuildOrchestrator;

namespace DalsaTec.Gaea.Engine
{
    internal static class Calc
    {
        private static CalculationEngine engine;

        private static CalculationEngine engineFast;

        static Calc()
        {
            engine = new CalculationEngine(new JaceOptions
            {
                CacheEnabled = false
            });
            engineFast = new CalculationEngine(new JaceOptions
            {
                ExecutionMode = Jace.Execution.ExecutionMode.Compiled,
                OptimizerEnabled = true,
                CacheEnabled = true
            });
            // Each helper turns an elevation in metres, kilometres or miles into a fraction of
            // Session.Terrain.Height, read when the function is called. With a height of 2000,
            // elevFromKm(1) gives 1000 / 2000 = 0.5. The false argument marks the function as not
            // idempotent in Jace.
            engine.AddFunction("elevFromM", (elevation) => elevation / Session.Terrain.Height, false);
            engine.AddFunction("elevFromKm", (elevation) => (elevation * 1000) / (Session.Terrain.Height), false);
            engine.AddFunction("elevFromMi", (elevation) => elevation * 1609.344 / Session.Terrain.Height, false);
        }

        public static void SetupVariableVariables()
        {
            foreach (var value in A.Variables.Values)
            {
                // Only NUMBER, INTEGER and FLAG variables become constants, and flags map to 1 or
                // 0. Any other type is skipped.
                switch (value.Type)
                {
                    case VarType.NUMBER:
                    case VarType.INTEGER:
                        engine.AddConstant(value.Name, Convert.ToSingle(value.Value));
                        break;

                    case VarType.FLAG:
                        engine.AddConstant(value.Name, Convert.ToBoolean(value.Value) ? 1 : 0);
                        break;
                }
            }
        }

        internal static float? Evaluate(string input)
        {
            SetupVariableVariables();
            SetupBuiltIns();
            // Any exception from Calculate yields null.
            try
            {
                var result = (float)(engine.Calculate(input));
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void SetupBuiltIns()
        {
            // Pixel is the reciprocal of Size, so a resolution of 1024 gives about 0.000977.
            engine.AddConstant("Size", Build.SessionParameters.Resolution.X);
            engine.AddConstant("Pixel", 1f / Build.SessionParameters.Resolution.X);
        }

        /// <summary>
        /// Broadcasts the scalar result into every lane of the vector, as EvaluateVector does.
        /// </summary>
        internal static Vector<float> EvaluateParallel(string input)
        {
            return new Vector<float>((float)(engine.Calculate(input)));
        }

        internal static Vector<float> EvaluateVector(string input)
        {
            return new Vector<float>((float)(engine.Calculate(input)));
        }
    }
}
