// Stand-in for Ookii.CommandLine: converters from argument text to values.
using System.ComponentModel;
using System.Globalization;

namespace Ookii.CommandLine.Conversion
{
    public abstract class ArgumentConverter
    {
        public abstract object? Convert(string value, CultureInfo culture, CommandLineArgument argument);

        /// <summary>Converter for a type: string, bool, enums and whatever the type's TypeConverter reads.</summary>
        internal static ArgumentConverter For(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(string) ? StringConverter.Instance
                : type == typeof(bool) ? BooleanConverter.Instance
                : new TypeArgumentConverter(type);
        }
    }

    public sealed class StringConverter : ArgumentConverter
    {
        public static readonly StringConverter Instance = new();
        public override object? Convert(string value, CultureInfo culture, CommandLineArgument argument) => value;
    }

    public sealed class BooleanConverter : ArgumentConverter
    {
        public static readonly BooleanConverter Instance = new();
        public override object? Convert(string value, CultureInfo culture, CommandLineArgument argument) => bool.Parse(value);
    }

    internal sealed class TypeArgumentConverter(Type type) : ArgumentConverter
    {
        public override object? Convert(string value, CultureInfo culture, CommandLineArgument argument)
            => type.IsEnum ? Enum.Parse(type, value, true) : TypeDescriptor.GetConverter(type).ConvertFromString(null, culture, value);
    }

    /// <summary>The text between key and value of a dictionary argument's pair.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public sealed class KeyValueSeparatorAttribute(string separator) : Attribute
    {
        public string Separator { get; } = separator;
    }
}
