// Stand-in for Jace's CalculationEngine: evaluates arithmetic formulas with constants, variables and functions.
using System.Globalization;

namespace Jace;

public class CalculationEngine
{
    private readonly Dictionary<string, double> constants = new(StringComparer.OrdinalIgnoreCase)
    {
        ["e"] = Math.E,
        ["pi"] = Math.PI
    };

    private readonly Dictionary<string, Func<double[], double>> functions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sin"] = a => Math.Sin(a[0]), ["cos"] = a => Math.Cos(a[0]), ["tan"] = a => Math.Tan(a[0]),
        ["asin"] = a => Math.Asin(a[0]), ["acos"] = a => Math.Acos(a[0]), ["atan"] = a => Math.Atan(a[0]),
        ["cot"] = a => 1 / Math.Tan(a[0]), ["sec"] = a => 1 / Math.Cos(a[0]), ["csc"] = a => 1 / Math.Sin(a[0]),
        ["acot"] = a => Math.Atan(1 / a[0]),
        ["loge"] = a => Math.Log(a[0]), ["log10"] = a => Math.Log10(a[0]), ["logn"] = a => Math.Log(a[0], a[1]),
        ["sqrt"] = a => Math.Sqrt(a[0]), ["abs"] = a => Math.Abs(a[0]),
        ["ceiling"] = a => Math.Ceiling(a[0]), ["floor"] = a => Math.Floor(a[0]),
        ["truncate"] = a => Math.Truncate(a[0]), ["round"] = a => Math.Round(a[0]),
        ["max"] = a => a.Max(), ["min"] = a => a.Min(), ["avg"] = a => a.Average(),
        ["if"] = a => a[0] != 0 ? a[1] : a[2],
        ["ifless"] = a => a[0] < a[1] ? a[2] : a[3],
        ["ifmore"] = a => a[0] > a[1] ? a[2] : a[3],
        ["ifequal"] = a => a[0] == a[1] ? a[2] : a[3]
    };

    public CalculationEngine() : this(new JaceOptions())
    {
    }

    public CalculationEngine(JaceOptions options)
    {
    }

    /// <summary>Registers (or replaces) a one-argument function.</summary>
    public void AddFunction(string functionName, Func<double, double> function, bool isIdempotent = true) =>
        functions[functionName] = a => a.Length == 1
            ? function(a[0])
            : throw new ArgumentException($"Function '{functionName}' takes one argument.");

    /// <summary>Registers (or replaces) a named constant.</summary>
    public void AddConstant(string constantName, double value) => constants[constantName] = value;

    public double Calculate(string formulaText)
    {
        if (string.IsNullOrWhiteSpace(formulaText))
            throw new ArgumentNullException(nameof(formulaText));
        var parser = new Parser(formulaText, this);
        var value = parser.ParseOr();
        parser.ExpectEnd();
        return value;
    }

    /// <summary>Recursive descent over the formula; precedence from low to high: || &amp;&amp;, comparisons, + -, * / %, unary -, ^.</summary>
    private sealed class Parser(string text, CalculationEngine engine)
    {
        private int pos;

        public double ParseOr()
        {
            var left = ParseAnd();
            while (Accept("||")) { var right = ParseAnd(); left = left != 0 || right != 0 ? 1 : 0; }
            return left;
        }

        private double ParseAnd()
        {
            var left = ParseComparison();
            while (Accept("&&")) { var right = ParseComparison(); left = left != 0 && right != 0 ? 1 : 0; }
            return left;
        }

        private double ParseComparison()
        {
            var left = ParseAdditive();
            while (true)
            {
                if (Accept("==")) left = left == ParseAdditive() ? 1 : 0;
                else if (Accept("!=")) left = left != ParseAdditive() ? 1 : 0;
                else if (Accept("<=")) left = left <= ParseAdditive() ? 1 : 0;
                else if (Accept(">=")) left = left >= ParseAdditive() ? 1 : 0;
                else if (Accept("<")) left = left < ParseAdditive() ? 1 : 0;
                else if (Accept(">")) left = left > ParseAdditive() ? 1 : 0;
                else return left;
            }
        }

        private double ParseAdditive()
        {
            var left = ParseMultiplicative();
            while (true)
            {
                if (Accept("+")) left += ParseMultiplicative();
                else if (Accept("-")) left -= ParseMultiplicative();
                else return left;
            }
        }

        private double ParseMultiplicative()
        {
            var left = ParseUnary();
            while (true)
            {
                if (Accept("*")) left *= ParseUnary();
                else if (Accept("/")) left /= ParseUnary();
                else if (Accept("%")) left %= ParseUnary();
                else return left;
            }
        }

        private double ParseUnary()
        {
            if (Accept("-")) return -ParseUnary();
            if (Accept("+")) return ParseUnary();
            return ParsePower();
        }

        private double ParsePower()
        {
            var left = ParsePrimary();
            // Right-associative: 2^3^2 is 2^(3^2).
            return Accept("^") ? Math.Pow(left, ParseUnary()) : left;
        }

        private double ParsePrimary()
        {
            SkipSpaces();
            if (Accept("("))
            {
                var inner = ParseOr();
                Expect(")");
                return inner;
            }

            if (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                return ParseNumber();

            if (pos < text.Length && (char.IsLetter(text[pos]) || text[pos] == '_'))
            {
                var start = pos;
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
                var name = text[start..pos];
                if (Accept("("))
                {
                    if (!engine.functions.TryGetValue(name, out var function))
                        throw new InvalidOperationException($"The function '{name}' is not defined.");
                    var args = new List<double>();
                    if (!Accept(")"))
                    {
                        do args.Add(ParseOr()); while (Accept(","));
                        Expect(")");
                    }
                    return function(args.ToArray());
                }

                return engine.constants.TryGetValue(name, out var value)
                    ? value
                    : throw new KeyNotFoundException($"The variable '{name}' is not defined.");
            }

            throw new FormatException(pos < text.Length
                ? $"Unexpected '{text[pos]}' at position {pos} in '{text}'."
                : $"Unexpected end of formula '{text}'.");
        }

        private double ParseNumber()
        {
            var start = pos;
            while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
            if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
            {
                var save = pos++;
                if (pos < text.Length && (text[pos] == '+' || text[pos] == '-')) pos++;
                if (pos < text.Length && char.IsDigit(text[pos]))
                    while (pos < text.Length && char.IsDigit(text[pos])) pos++;
                else
                    pos = save;
            }

            return double.Parse(text.AsSpan(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }

        private bool Accept(string token)
        {
            SkipSpaces();
            if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0) return false;
            pos += token.Length;
            return true;
        }

        private void Expect(string token)
        {
            if (!Accept(token)) throw new FormatException($"Expected '{token}' at position {pos} in '{text}'.");
        }

        public void ExpectEnd()
        {
            SkipSpaces();
            if (pos < text.Length) throw new FormatException($"Unexpected '{text[pos]}' at position {pos} in '{text}'.");
        }
    }
}
