/*
 * Evaluates math expressions through the native MathX library, either over a whole map or as a
 * single scalar. Before each evaluation the current project variables are serialized into one
 * declarations string. That string starts with entries derived from the build resolution, followed
 * by each boolean, enum, float or integer variable. Native calls return a message pointer, which
 * GetMessage converts to a managed string, frees on the native side and cleans with a pattern from
 * the string table; a zero pointer means there is no message.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using DalsaTec.Gaea.Engine;

using Serilog;

internal static partial class NativeInterop
{
    /// <summary>
    /// C++/native MathX library bridge (wrapper).
    /// </summary>
    internal static class MathXInterop
    {
        /// <summary>
        /// The returned pointer is either a native-allocated message or zero, and must go through
        /// GetMessage so that it is freed exactly once.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MathX_Compute",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint MathX_Compute(string function, string vars, float[] output,
            float[]? inX, float[]? inY, float[]? inZ, MathXParameters p, InteropBridge bridge);

        /// <summary>
        /// Writes the scalar result through output and returns the same kind of message pointer as
        /// MathX_Compute.
        /// </summary>
        [DllImport(NativeLibraryName, EntryPoint = "MathX_Function",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint MathX_Function(out float output, string function, string vars);

        [DllImport(NativeLibraryName, EntryPoint = "MathX_FreeErrorMessage", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MathX_FreeErrorMessage(nint message);

        private static string GetMessage(nint messagePtr)
        {
            // Zero means the native side produced no message, so an empty string is returned and
            // nothing is freed.
            if (messagePtr == IntPtr.Zero)
                return "";

            // The text is read before the pointer is freed; swapping this line with the next would
            // read released memory.
            var message = Marshal.PtrToStringAnsi(messagePtr);
            MathX_FreeErrorMessage(messagePtr);
            // Every match of the pattern is removed from the message before it reaches callers.
            var pattern = StringTable.Lookup(22499);
            return Regex.Replace(message!, pattern, string.Empty);
        }

        /// <summary>
        /// Computes an expression/function (as a string) with the supplied variables and output.
        /// </summary>
        /// <param name="function">Function to compute.</param>
        /// <param name="variables">Variables to process.</param>
        /// <param name="output">Output map (computed).</param>
        /// <param name="p">Computation parameters.</param>
        /// <returns>Last line output (for console display).</returns>
        internal static string Compute(string function, in (Map? X, Map? Y, Map? Z) variables,
            out Map output, MathXParameters p)
        {
            // The output map is allocated at the parameter resolution rather than that of X, Y or
            // Z, and the native call fills its single channel.
            output = new Map(p.Resolution, 1);
            // Declarations are rebuilt on every call, so they reflect the variables as they stand
            // at that moment.
            var vq = BuildVariableDeclarations();
            return GetMessage(MathX_Compute(function, vq, output.Data, variables.X?.Data, variables.Y?.Data,
                variables.Z?.Data, p, InteropBridge.defaultInteropBridge));
        }

        /// <summary>
        /// Transforms the current set of variables to a string format
        /// to pass along to MathX.
        /// </summary>
        /// <returns>Variable set formatted to pass; sent into <see cref="Compute(string, in ValueTuple{Map?,Map?,Map?}, out Map, MathXParameters)"/> implicitly.</returns>
        internal static string BuildVariableDeclarations()
        {
            var q = "";
            // The first two declarations come from the current build context: the resolution in X,
            // then its reciprocal. For a resolution of 1024 the second value is 0.0009765625.
            q += $"{StringTable.Lookup(22579)}{BuildOrchestrator.CurrentContext.Resolution.X}{StringTable.Lookup(22561)}";
            // The invariant culture writes the reciprocal with a dot as the decimal point
            // regardless of the machine's locale.
            q += StringTable.Lookup(22563) + (1.0f / BuildOrchestrator.CurrentContext.Resolution.X).ToString(CultureInfo.InvariantCulture) + StringTable.Lookup(22561);

            // Each supported variable appends its name, a separator, its value and a terminator;
            // types not matched by the switch are skipped without a message.
            foreach (var v in AssetAutomation.Variables)
            {
                try
                {
                    switch (v.Value.Type)
                    {
                        case VarType.Boolean:
                            // Booleans are written with bool's own text, True or False.
                            q += "" + v.Value.Name + StringTable.Lookup(23647) + ((bool)v.Value.Value) + StringTable.Lookup(22561);
                            break;
                        case VarType.Enum:
                            // Enum values are written as integers parsed from the value's text, so
                            // text that is not an integer throws and the variable is skipped.
                            q += "" + v.Value.Name + StringTable.Lookup(23647) + int.Parse(v.Value.Value.ToString()) + StringTable.Lookup(22561);
                            break;
                        case VarType.Float:
                            // The cast unboxes, so a stored value that is not a float throws and
                            // the variable is left out.
                            q += "" + v.Value.Name + StringTable.Lookup(23647) + ((float)v.Value.Value).ToString(CultureInfo.InvariantCulture) + StringTable.Lookup(22561);
                            break;
                        case VarType.Integer:
                            // Integers take the same parse path as enums.
                            q += "" + v.Value.Name + StringTable.Lookup(23647) + int.Parse(v.Value.Value.ToString()) + StringTable.Lookup(22561);
                            break;
                    }
                }
                catch (Exception)
                {
                    // The failing variable is logged by key and omitted; because each append is a
                    // single expression, nothing partial is added to q before the exception.
                    Log.Error(StringTable.Lookup(23633) + v.Key);
                }
            }

            return q;
        }

        /// <summary>
        /// Computes a function call.
        /// </summary>
        /// <param name="function">Function to compute.</param>
        /// <param name="variables">Variables used.</param>
        /// <param name="errorMessage">Error message, if any.</param>
        /// <returns>Result of the function (casts 0 or 1 to boolean to evaluate).</returns>
        internal static float Evaluate(string function, string variables, out string errorMessage)
        {
            // Any message is converted and freed here, so the pointer is never kept beyond this
            // line.
            var result = MathX_Function(out var output, function, variables);
            errorMessage = GetMessage(result);
            return output;
        }

        /// <summary>
        /// Computes a function call.
        /// </summary>
        /// <param name="function">Function to compute.</param>
        /// <param name="variables">Variables used.</param>
        /// <returns>Result of the function (casts 0 or 1 to boolean to evaluate).</returns>
        internal static float Evaluate(string function, string variables)
        {
            return Evaluate(function, variables, out _);
        }

        /// <summary>
        /// Computes a function call.
        /// </summary>
        /// <param name="function">Function to compute.</param>
        /// <param name="errorMessage">Error message, if any.</param>
        /// <param name="x">Value appended to the variables.</param>
        /// <returns>Result of the function (casts 0 or 1 to boolean to evaluate).</returns>
        internal static float EvaluateWithMessage(string function, out string errorMessage, float x = 0.0f)
        {
            var variables = BuildVariableDeclarations();
            // x is appended as one more declaration, named x, after the last declaration.
            variables += "x" + StringTable.Lookup(23647) + x.ToString(CultureInfo.InvariantCulture) + StringTable.Lookup(22561);
            var result = MathX_Function(out var output, function, variables);
            errorMessage = GetMessage(result);
            return output;
        }

        /// <summary>
        /// Computes a function call.
        /// </summary>
        /// <param name="function">Function to compute.</param>
        /// <param name="x">Value appended to the variables.</param>
        /// <returns>Result of the function (casts 0 or 1 to boolean to evaluate).</returns>
        internal static float Evaluate(string function, float x = 0f)
        {
            // Discards the message and returns only the scalar.
            return EvaluateWithMessage(function, out _, x);
        }

        /// <summary>
        /// Parameters for MathX computation.
        /// </summary>
        internal struct MathXParameters
        {
            /// <summary>
            /// Resolution of the map.
            /// </summary>
            internal Resolution Resolution;

            /// <summary>
            /// Whether the output is tiled.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            internal bool Tiled;
        }
    }
}
