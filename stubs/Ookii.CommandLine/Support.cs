// Stand-in for Ookii.CommandLine: the provider classes that generated parser code (Arguments.Generated.cs) calls.
using System.ComponentModel;
using Ookii.CommandLine.Conversion;

namespace Ookii.CommandLine.Support
{
    public abstract class ArgumentProvider
    {
        protected ArgumentProvider(Type argumentsType) => ArgumentsType = argumentsType;
        public Type ArgumentsType { get; }
        public virtual bool IsCommand => false;
        public abstract IEnumerable<CommandLineArgument> GetArguments(CommandLineParser parser);
        public abstract object CreateInstance(CommandLineParser parser, object?[] requiredPropertyValues);
    }

    public abstract class GeneratedArgumentProvider : ArgumentProvider
    {
        protected GeneratedArgumentProvider(Type argumentsType, Attribute? attribute = null, IEnumerable<Attribute>? validators = null,
            Attribute? applicationName = null, DescriptionAttribute? usageDescription = null, Attribute? usageFooter = null)
            : base(argumentsType) => UsageDescription = usageDescription?.Description;

        public string? UsageDescription { get; }
    }

    /// <summary>Everything generated code knows about one argument.</summary>
    public sealed class ArgumentCreationInfo
    {
        public CommandLineParser Parser { get; set; } = null!;
        public Type ArgumentType { get; set; } = typeof(string);
        public Type ElementType { get; set; } = typeof(string);
        public Type ElementTypeWithNullable { get; set; } = typeof(string);
        public string MemberName { get; set; } = "";
        public ArgumentKind Kind { get; set; }
        public CommandLineArgumentAttribute Attribute { get; set; } = new();
        public ArgumentConverter? Converter { get; set; }
        public bool AllowsNull { get; set; }
        public DescriptionAttribute? DescriptionAttribute { get; set; }
        public Action<object, object?>? SetProperty { get; set; }
        public Func<object, object?>? GetProperty { get; set; }
        public bool RequiredProperty { get; set; }
        public int? Position { get; set; }
        public string? MultiValueSeparator { get; set; }
    }

    public sealed class GeneratedArgument<T> : CommandLineArgument
    {
        public GeneratedArgument(ArgumentCreationInfo info) : base(info) { }
    }
}
