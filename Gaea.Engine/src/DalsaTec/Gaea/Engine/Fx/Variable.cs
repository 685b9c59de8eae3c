/*
 * Lets user-defined values drive node properties. A VarBinding names a node, a property and a
 * variable, and finds the variable by name through AssetAutomation.Variables; Variable.Bindings
 * goes the other way, searching AssetAutomation.Bindings for every binding that names it. A
 * Variable keeps Value, Min, Max and Default as plain objects, so after loading from JSON they
 * hold whatever the serializer produced, such as strings or boxed numbers. RecastToType must then
 * be called to turn them into the CLR type that AssetAutomation reports for the variable's
 * VarType. The static ConvertTo helpers accept a value that is already typed, a JSON object string
 * or a plain string.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable CS1591
using System;


namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Binding to a Variable.
    /// </summary>
    [Serializable]
    public class VarBinding
    {
        /// <summary>
        /// Node is an integer identifier, while Property and Variable are matched by name, so
        /// renaming a variable leaves any binding that still carries the old name pointing at
        /// nothing.
        /// </summary>
        private int node;
        private string property;
        private string variable;

        /// <summary>
        /// Node to bind to.
        /// </summary>
        public int Node { get => node; set => node = value;  }
        
        /// <summary>
        /// Property to bind to.
        /// </summary>
        public string Property { get => property; set => property = value;  }
        
        /// <summary>
        /// Variable to bind.
        /// </summary>
        public string Variable { get => variable; set => variable = value; }
        
        /// <summary>
        /// Get the <see cref="Variable"/> for this binding from the parent <see cref="AssetAutomation"/>.
        /// </summary>
        /// <returns>Variable for binding.</returns>
        public Variable GetVariable() => AssetAutomation.Variables[Variable];
    }

    /// <summary>
    /// A named, user-editable value whose range, default and current value are stored untyped and
    /// must be recast according to Type.
    /// </summary>
    [Serializable]
    public class Variable : IPropable
    {
        private int order;
        private string name;
        /// <summary>
        /// value, min, max and defaultValue have no fixed type; their runtime type depends on
        /// VarType and is only normalized by RecastToType.
        /// </summary>
        private object value;
        private VarType type;
        private object min;
        private object max;
        private object defaultValue;
        private object extraData;

        /// <summary>
        /// Order with respect to other Variables (used by UI).
        /// </summary>
        public int Order { get => order; set => order = value; }
        
        /// <summary>
        /// Name of the Variable.
        /// </summary>
        public string Name { get => name; set => name = value; }
        
        /// <summary>
        /// Value for the variable.
        /// </summary>
        public object Value { get => this.value; set => this.value = value; }
        
        /// <summary>
        /// Type of the variable.
        /// </summary>
        public VarType Type { get => type; set => type = value; }
        
        /// <summary>
        /// Minimum value of the variable. Depends on type.
        /// </summary>
        public object Min { get => min; set => min = value; }
        
        /// <summary>
        /// Maximum value of the variable. Depends on type.
        /// </summary>
        public object Max { get => max; set => max = value; }
        
        /// <summary>
        /// Default value. Depends on type.
        /// </summary>
        public object Default { get => defaultValue; set => defaultValue = value; }
        
        /// <summary>
        /// Extra data.
        /// </summary>
        public object ExtraData { get => extraData; set => extraData = value; }

        /// <summary>
        /// Enumerates the bindings that are contained in the parent <see cref="AssetAutomation.Bindings"/>
        /// object collection for this Variable.
        /// </summary>
        [JsonIgnore] internal IEnumerable<VarBinding> Bindings => AssetAutomation.Bindings.Where(b => b.Variable == Name);
        
        /// <summary>
        /// Shows the current value's own text, or the word Null when no value is set.
        /// </summary>
        public override string ToString()
        {
            return Value?.ToString() ?? "Null";
        }

        /// <summary>
        /// Extract the <see cref="Type"/> object based on <see cref="Type"/> enum.
        /// </summary>
        /// <returns>The <see cref="System.Type"/> of the property represented by <see cref="Type"/> enum.</returns>
        internal Type ExtractType()
        {
            // The mapping from VarType to a CLR type lives in AssetAutomation. RecastToType
            // branches on the type returned here, so a type with no branch below leaves the values
            // unconverted.
            return AssetAutomation.GetVariableClrType(this);
        }

        /// <summary>
        /// Recasts values such as <see cref="Value"/> to the appropriate type as per variable <see cref="Type"/>.
        /// </summary>
        /// <exception cref="InvalidCastException">If cannot convert a value</exception>
        internal void RecastToType()
        {
            // Each branch converts the fields in place. Values that are already the right type
            // pass through unchanged, so calling this method twice has the same effect as calling
            // it once.
            var t = ExtractType();

            // Convert.ToInt32 rounds a boxed double to the nearest integer with ties going to
            // even, so 2.5 becomes 2 and 3.5 becomes 4. Null becomes 0, and a non-numeric string
            // throws FormatException rather than InvalidCastException.
            if (t == typeof(int))
            {
                Min = Convert.ToInt32(Min);
                Max = Convert.ToInt32(Max);
                Value = Convert.ToInt32(Value);
                Default = Convert.ToInt32(Default);
            }
            else if (t == typeof(float))
            {
                // Works like the int branch but in single precision, so a JSON double such as 0.1
                // is narrowed to a float.
                Min = Convert.ToSingle(Min);
                Max = Convert.ToSingle(Max);
                Value = Convert.ToSingle(Value);
                Default = Convert.ToSingle(Default);
            }
            else if (t == typeof(Float2))
            {
                // Min and Max become scalar floats even though Value is a Float2. Only a string
                // Value or Default is converted; any other object is left as it is.
                Min = Convert.ToSingle(Min);
                Max = Convert.ToSingle(Max);
                // After leading whitespace is skipped, a string that starts with a brace is read
                // as a JSON object with X and Y; any other string goes to the Float2 string
                // constructor.
                if (Value is string val)
                    Value = val.TrimStart().StartsWith("{") ? ConvertToFloat2(val) : new Float2(val);
                if (Default is string def)
                    Default = def.TrimStart().StartsWith("{") ? ConvertToFloat2(def) : new Float2(def);
            }
            else if (t == typeof(VarUIDecoration))
            {
                if (Value is string val)
                {
                    // Enum.TryParse here is case-sensitive and also accepts numeric strings.
                    // Default, Min and Max are left alone in this branch.
                    if (Enum.TryParse<VarUIDecoration>(val, out var dec))
                        Value = dec;
                    else
                        throw new InvalidCastException($"Cannot convert from value '{val}' to {nameof(VarUIDecoration)}.");
                }
            }
            else if (t == typeof(Color))
            {
                // A string Value or Default is converted through ConvertToColor when it contains
                // a brace anywhere, and through the Color string constructor otherwise.
                if (Value is string val)
                {
                    Value = val.Contains("{") ? ConvertToColor(val) : new Color(val);
                }
                if (Default is string def)
                    Default = def.Contains("{") ? ConvertToColor(def) : new Color(def);
            }
            else if(t == typeof(bool))
            {
                // Convert.ToBoolean reads "True" or "False" in any letter case and treats any
                // nonzero number as true, while null becomes false. Min and Max keep their stored
                // values.
                Value = Convert.ToBoolean(Value);
                Default = Convert.ToBoolean(Default);
            }
        }

        internal static Color ConvertToColor(object value)
        {
            // Null is rejected first so that the final throw can call GetType on value.
            if (value == null) throw new InvalidCastException("Color cannot contain null value.");
            if (value is Color c)
                return c;
            if (value is string val)
            {
                val = val.Trim();
                // Missing Red, Green or Blue keys become 0, so {"Red":1,"Blue":0.5} gives Color(1,
                // 0, 0.5). Malformed JSON makes JObject.Parse throw its own reader exception
                // rather than InvalidCastException.
                if (val.StartsWith("{"))
                {
                    var tex = JObject.Parse(val);
                    var r = tex["Red"]?.Value<float>() ?? 0;
                    var g = tex["Green"]?.Value<float>() ?? 0;
                    var b = tex["Blue"]?.Value<float>() ?? 0;
                    return new Color(r, g, b);
                }
                return new Color(val);
            }
            throw new InvalidCastException("Color cannot contain value of type '" + value.GetType().FullName + "'.");
        }
        
        /// <summary>
        /// Uses the same three-way dispatch as ConvertToColor, but builds a two-component vector
        /// from the keys X and Y.
        /// </summary>
        internal static Float2 ConvertToFloat2(object value)
        {
            if (value == null) throw new InvalidCastException("Float2 cannot contain null value.");
            if (value is Float2 c)
                return c;
            if (value is string val)
            {
                val = val.Trim();
                if (val.StartsWith("{"))
                {
                    var tex = JObject.Parse(val);
                    // A missing key becomes 0, so {"X":3} gives Float2(3, 0).
                    var x = tex["X"]?.Value<float>() ?? 0;
                    var y = tex["Y"]?.Value<float>() ?? 0;
                    return new Float2(x, y);
                }
                return new Float2(val);
            }
            throw new InvalidCastException("Float2 cannot contain value of type '" + value.GetType().FullName + "'.");
        }
        
        /// <summary>
        /// The three-component version of the same dispatch; a JSON object without Z gives z = 0,
        /// so {"X":1,"Y":2} becomes Float3(1, 2, 0).
        /// </summary>
        internal static Float3 ConvertToFloat3(object value)
        {
            if (value == null) throw new InvalidCastException("Float3 cannot contain null value.");
            if (value is Float3 c)
                return c;
            if (value is string val)
            {
                val = val.Trim();
                if (val.StartsWith("{"))
                {
                    var tex = JObject.Parse(val);
                    var x = tex["X"]?.Value<float>() ?? 0;
                    var y = tex["Y"]?.Value<float>() ?? 0;
                    var z = tex["Z"]?.Value<float>() ?? 0;
                    return new Float3(x, y, z);
                }
                return new Float3(val);
            }
            throw new InvalidCastException("Float3 cannot contain value of type '" + value.GetType().FullName + "'.");
        }
    }
}
