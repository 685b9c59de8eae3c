using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Definitions;
using System.Collections;
using System.Linq;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class VarBinding
{
    public int Node { get; set; }
    public string Property { get; set; }
    public string Variable { get; set; }

    /// <summary>
    /// Returns the variable that this binding refers to.
    /// </summary>
    /// <returns></returns>
    public Variable GetVariable()
    {
        // The indexer throws if no variable with this name is registered in VariableStore.
        return VariableStore.Variables[Variable];
    }
}

/// <summary>
/// Defines a Gaea Variable
/// </summary>
[Serializable]
public class Variable : IPropable
{
    /// <summary>
    /// Sorting order for display in graph properties panel
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Name of the variable
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The value of the variable
    /// </summary>
    public Object Value { get; set; }

    /// <summary>
    /// Type of the variable
    /// </summary>
    public VarType Type { get; set; }

    /// <summary>
    /// Minimum for type values
    /// </summary>
    public object Min { get; set; }

    /// <summary>
    /// Maximum for type values
    /// </summary>
	public object Max { get; set; }

    /// <summary>
    /// Default value
    /// </summary>
	public object Default { get; set; }

    /// <summary>
    /// ExtraData for custom UI types
    /// </summary>
    public object ExtraData { get; set; }

    [JsonIgnore]
    internal IEnumerable<VarBinding> Bindings => VariableStore.Bindings.Where(b => b.Variable == Name);

    public override string ToString()
    {
        return Value?.ToString() ?? "None";
    }


    internal Type ExtractType()
    {
        return VariableStore.GetClrType(this);
    }

    /// <summary>
    /// Takes variable min, max, value, and default values read in from an XML or JSON variables 
    /// and sets their data type to the native data type. Strings are retained for colors.
    /// </summary>
    internal void RecastToType()
    {
        var t = ExtractType();
        // Values read from XML or JSON arrive as strings or boxed numbers, so each branch casts
        // them to the CLR type the variable declares. Any Convert call here can throw on
        // unparsable input.
        if (t == typeof(int))
        {
            Min = Convert.ToInt32(Min);
            Max = Convert.ToInt32(Max);
            Value = Convert.ToInt32(Value);
            Default = Convert.ToInt32(Default);
        }
        else if (t == typeof(float))
        {
            Min = Convert.ToSingle(Min);
            Max = Convert.ToSingle(Max);
            Value = Convert.ToSingle(Value);
            Default = Convert.ToSingle(Default);
        }
        else if (t == typeof(Float2))
        {
            // For Float2 only the bounds are scalars; Value and Default are converted only when
            // they are still strings.
            Min = Convert.ToSingle(Min);
            Max = Convert.ToSingle(Max);
            // Ensure Value and Default are Float2 and not string
            if (Value is string vs)
            {
                // A leading brace marks the JSON form handled by ConvertToFloat2; any other text
                // goes to the Float2 string constructor.
                Value = vs.TrimStart().StartsWith("{") ? ConvertToFloat2(vs): new Float2(vs);
            }
            if (Default is string ds)
            {
                Default = ds.TrimStart().StartsWith("{") ? ConvertToFloat2(ds) : new Float2(ds);
            }
        }
        else if (t == typeof(VarUIDecoration))
        {
            if (Value is string vs)
            {
                // An unknown name throws, listing the valid enum names in the message.
                if (Enum.TryParse(vs, out VarUIDecoration decoration))
                    Value = decoration;
                else
                    throw new InvalidCastException($"Could not convert '{vs}' to VarUIDecoration enum. Possible values are :{string.Join(",", Enum.GetNames(typeof(VarUIDecoration)))}");
            }
        }
        else if (t == typeof(Color))
        {
            if (Value is string vs)
            {
                Value = vs.Contains("{") ? ConvertToColor(vs) : new Color(vs);
            }
            if (Default is string ds)
            {
                Default = ds.Contains("{") ? ConvertToColor(ds) : new Color(ds);
            }
        }
        else if (t == typeof(bool))
        {
            // Convert.ToBoolean on null yields false, so a missing value becomes false rather than
            // throwing.
            Value = Convert.ToBoolean(Value);
            Default = Convert.ToBoolean(Default);
        }
    }
    
	/// <summary>
	/// Converts a value (string or Color) to a Color object.
	/// Handles both string format ("R=1,G=0.5,B=0(A=1)", "#FF0088", or JSON "{R=1,G=0.5,B=0,A=1}")
	/// and Color objects directly.
	/// </summary>
	/// <param name="value">The value to convert. Can be a string or Color.</param>
	/// <returns>A Color object.</returns>
	/// <exception cref="InvalidCastException">Thrown when the value is null or cannot be converted to a Color.</exception>
	internal static Color ConvertToColor(object value)
	{
		if (value == null)
			throw new InvalidCastException("Cannot convert null to Color.");
		
		if (value is Color color)
			return color;
		
		if (value is string str)
		{
			str = str.Trim();
			if (str.StartsWith("{"))
			{
				// JSON
				var obj = JObject.Parse(str);
				// Missing components default to 1, so an empty object gives white. Any alpha in
				// the JSON is not read.
				var r = obj["R"]?.Value<float>() ?? 1.0f;
				var g = obj["G"]?.Value<float>() ?? 1.0f;
				var b = obj["B"]?.Value<float>() ?? 1.0f;
				return new Color(r, g, b);
			}
			else
			{
				return new Color(str);
			}
		}
		
		throw new InvalidCastException($"Cannot convert type {value.GetType().FullName} to Color.");
	}
	
	/// <summary>
	/// Converts a value (string or Float2) to a Float2 object.
	/// Handles both string format ("X=1,Y=0.5" or "{X=1,Y=0.5}"), 
	/// and Float2 objects directly.
	/// </summary>
	/// <param name="value">The value to convert. Can be a string or Float2.</param>
	/// <returns>A Float2 object.</returns>
	/// <exception cref="InvalidCastException">Thrown when the value is null or cannot be converted to a Float2.</exception>
	internal static Float2 ConvertToFloat2(object value)
	{
		if (value == null)
			throw new InvalidCastException("Cannot convert null to Vector2 (Float2).");
		
		if (value is Float2 f2)
			return f2;

		if (value is string str)
        {
			str = str.Trim();
			if (str.StartsWith("{"))
            {
				// JSON
				var obj = JObject.Parse(str);
				// Missing X or Y defaults to 1, so "{}" gives (1, 1).
				var x = obj["X"]?.Value<float>() ?? 1.0f;
				var y = obj["Y"]?.Value<float>() ?? 1.0f;
				return new Float2(x, y);
			}
			else
            {
				return new Float2(str);
            }
        }
		
		throw new InvalidCastException($"Cannot convert type {value.GetType().FullName} to Float2.");
	}

	/// <summary>
	/// Converts a value (string or Float3) to a Float3 object.
	/// Handles both string format ("X=1,Y=0.5,Z=1.0" or "{X=1,Y=0.5,Z=1.0}"), 
	/// and Float3 objects directly.
	/// </summary>
	/// <param name="value">The value to convert. Can be a string or Float3.</param>
	/// <returns>A Float3 object.</returns>
	/// <exception cref="InvalidCastException">Thrown when the value is null or cannot be converted to a Float3.</exception>
	internal static Float3 ConvertToFloat3(object value)
	{
		if (value == null)
			throw new InvalidCastException("Cannot convert null to Vector3 (float3).");
		
		if (value is Float3 f3)
			return f3;

		if (value is string str)
		{
			str = str.Trim();
			if (str.StartsWith("{"))
			{
				// JSON
				var obj = JObject.Parse(str);
				// Missing components default to 1, as in ConvertToFloat2.
				var x = obj["X"]?.Value<float>() ?? 1.0f;
				var y = obj["Y"]?.Value<float>() ?? 1.0f;
				var z = obj["Z"]?.Value<float>() ?? 1.0f;
				return new Float3(x, y, z);
			}
			else
			{
				return new Float3(str);
			}
		}
		
		throw new InvalidCastException($"Cannot convert type {value.GetType().FullName} to Vector3 (Float3).");
	}
}
