// Stand-in for Ookii.CommandLine: the attributes that mark a class's properties as command-line arguments.
namespace Ookii.CommandLine
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class CommandLineArgumentAttribute : Attribute
    {
        public CommandLineArgumentAttribute(string? argumentName = null) => ArgumentName = argumentName;
        public string? ArgumentName { get; }
        public object? DefaultValue { get; set; }
        /// <summary>-1 means not positional unless IsPositional is set.</summary>
        public int Position { get; set; } = -1;
        public bool IsPositional { get; set; }
        public bool IsRequired { get; set; }
        public bool IsShort { get; set; }
        public char ShortName { get; set; }
        public bool IsHidden { get; set; }
        public bool IncludeDefaultInUsageHelp { get; set; } = true;
    }

    /// <summary>Splits each value of a multi-value argument; with no separator given, at commas.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public sealed class MultiValueSeparatorAttribute : Attribute
    {
        public MultiValueSeparatorAttribute(string? separator = null) => Separator = string.IsNullOrEmpty(separator) ? "," : separator;
        public string Separator { get; }
    }

    /// <summary>Marks a partial class whose parser members are generated (here: written beside it).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GeneratedParserAttribute : Attribute { }

    public enum ParsingMode { Default, LongShort }

    public enum ArgumentKind { SingleValue, MultiValue, Dictionary, Method }

    public sealed class ParseOptions
    {
        public bool? AutoHelpArgument { get; set; }
        public bool? AutoVersionArgument { get; set; }
        public ParsingMode? Mode { get; set; }
    }

    public class CommandLineArgumentException : Exception
    {
        public CommandLineArgumentException(string message, string? argumentName = null, Exception? inner = null) : base(message, inner) => ArgumentName = argumentName;
        public string? ArgumentName { get; }
    }

    public sealed class UnknownArgumentEventArgs : EventArgs
    {
        public UnknownArgumentEventArgs(string token) => Token = token;
        public string Token { get; }
        /// <summary>Set by a handler to skip the token instead of failing the parse.</summary>
        public bool Ignore { get; set; }
    }

    public interface IParserProvider<TSelf> where TSelf : class { }

    public interface IParser<TSelf> : IParserProvider<TSelf> where TSelf : class { }
}

namespace Ookii.CommandLine.Validation
{
    /// <summary>Base of the validators the parser runs on a converted value.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public abstract class ArgumentValidationAttribute : Attribute
    {
        public abstract bool IsValid(CommandLineArgument argument, object? value);
        public virtual string GetErrorMessage(CommandLineArgument argument, object? value) => $"The value for argument '{argument.Name}' is not valid.";
    }
}
