/*
 * Evaluates arithmetic expression strings with the Jace library, exposing project variables and
 * the current resolution as named constants. TryCalculate refreshes those constants before each
 * calculation and returns null on any failure. The vector methods use whatever constants were last
 * registered and broadcast the result across a Vector<float>.
 */
using System;
using System.Numerics;
using Jace;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Strings = DalsaTec.Gaea.Engine.Strings;

internal static class ExpressionEvaluator
{
	private static CalculationEngine javaParser;
	private static CalculationEngine javaParser_Safe;

	static ExpressionEvaluator()
	{
		javaParser = new CalculationEngine(new JaceOptions()
		{
			CacheEnabled = false
		});
		javaParser_Safe = new CalculationEngine(new JaceOptions()
		{
			ExecutionMode = Jace.Execution.ExecutionMode.Compiled,
			OptimizerEnabled = true,
			CacheEnabled = true
		});
		// The final false marks these functions as not idempotent for Jace; each one divides by the
		// current terrain height.
		javaParser.AddFunction(Strings.Function3, c => c / ProjectSession.Terrain.Height, false);
		// Example: with a terrain height of 2000, an argument of 1 gives 0.5.
		javaParser.AddFunction(Strings.Function4, c => c * 1000 / ProjectSession.Terrain.Height, false);
		javaParser.AddFunction(Strings.Function5, c => c * 1609.344 / ProjectSession.Terrain.Height, false);

	}

	public static void RegisterVariables()
	{
		foreach (var variable in VariableStore.Variables.Values)
		{
			// Variables of any other type are not registered, so expressions naming them fail.
			switch (variable.Type)
			{
			case VarType.Float:
			case VarType.Int:
				javaParser.AddConstant(variable.Name, Convert.ToSingle(variable.Value));
				break;
			case VarType.Bool:
				// Booleans become 1 or 0 so they can take part in arithmetic.
				javaParser.AddConstant(variable.Name, (Convert.ToBoolean(variable.Value) ? 1 : 0));
				break;
			}
		}
	}

	internal static float? TryCalculate(string calculation)
	{
		// Re-registering on every call makes the calculation see current values.
		RegisterVariables();
		RegisterTerrainConstants();
		try
		{
			return (float) javaParser.Calculate(calculation);
		}
		catch (Exception)
		{
			return null;
		}
	}

	internal static void RegisterTerrainConstants()
	{
		javaParser.AddConstant(Strings.TerrainResolution, BuildOrchestrator.CurrentContext.Resolution.X);
		// Example: a resolution of 1024 gives about 0.000977.
		javaParser.AddConstant(Strings.PixelWidth, 1F / BuildOrchestrator.CurrentContext.Resolution.X);
	}

	internal static Vector<float> EvaluateVector(string calculation)
	{
		// The single scalar result fills every lane of the vector.
		return new Vector<float>((float)javaParser.Calculate(calculation));
	}

	internal static Vector<float> EvaluateVectorCopy(string calculation)
	{
		return new Vector<float>((float)javaParser.Calculate(calculation));
	}
}
