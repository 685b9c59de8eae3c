// Stand-in for Ookii.CommandLine: parses arguments into the attributed properties of a class and writes usage help.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using Ookii.CommandLine.Conversion;
using Ookii.CommandLine.Support;
using Ookii.CommandLine.Validation;

namespace Ookii.CommandLine
{
    /// <summary>One argument: its names, kind, position, default and how to set it on the target.</summary>
    public class CommandLineArgument
    {
        internal CommandLineArgument(ArgumentCreationInfo info)
        {
            var a = info.Attribute;
            Name = a.ArgumentName ?? info.MemberName;
            ShortName = a.ShortName != '\0' ? a.ShortName : a.IsShort ? char.ToLowerInvariant(Name[0]) : null;
            ArgumentType = info.ArgumentType;
            ElementType = info.ElementType;
            Kind = info.Kind;
            Position = info.Position ?? (a.Position >= 0 ? a.Position : null);
            IsPositional = Position != null || a.IsPositional;
            IsRequired = a.IsRequired || info.RequiredProperty;
            IsHidden = a.IsHidden;
            DefaultValue = a.DefaultValue;
            IncludeDefaultInUsageHelp = a.IncludeDefaultInUsageHelp;
            Description = info.DescriptionAttribute?.Description;
            MultiValueSeparator = info.MultiValueSeparator;
            Converter = info.Converter ?? ArgumentConverter.For(ElementType);
            Setter = info.SetProperty!;
            Getter = info.GetProperty!;
        }

        public string Name { get; }
        public char? ShortName { get; }
        public Type ArgumentType { get; }
        public Type ElementType { get; }
        public ArgumentKind Kind { get; }
        public int? Position { get; internal set; }
        public bool IsPositional { get; }
        public bool IsRequired { get; }
        public bool IsHidden { get; }
        public bool IsSwitch => ElementType == typeof(bool) && Kind == ArgumentKind.SingleValue;
        public object? DefaultValue { get; }
        public bool IncludeDefaultInUsageHelp { get; }
        public string? Description { get; }
        public string? MultiValueSeparator { get; }
        internal ArgumentConverter Converter { get; }
        internal Action<object, object?> Setter { get; }
        internal Func<object, object?> Getter { get; }
        internal IReadOnlyList<ArgumentValidationAttribute> Validators { get; init; } = [];
        internal string? KeyValueSeparator { get; init; }

        /// <summary>Builds the argument from a property's attributes (the parser's reflection path).</summary>
        internal static CommandLineArgument FromProperty(CommandLineParser parser, PropertyInfo property, CommandLineArgumentAttribute attribute)
        {
            Type type = property.PropertyType;
            ArgumentKind kind = type.IsArray ? ArgumentKind.MultiValue
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>) ? ArgumentKind.Dictionary
                : ArgumentKind.SingleValue;
            Type element = kind switch
            {
                ArgumentKind.MultiValue => type.GetElementType()!,
                ArgumentKind.Dictionary => type.GetGenericArguments()[1],
                _ => Nullable.GetUnderlyingType(type) ?? type,
            };
            return new CommandLineArgument(new ArgumentCreationInfo
            {
                Parser = parser, ArgumentType = type, ElementType = element, ElementTypeWithNullable = element,
                MemberName = property.Name, Kind = kind, Attribute = attribute,
                DescriptionAttribute = property.GetCustomAttribute<DescriptionAttribute>(),
                MultiValueSeparator = property.GetCustomAttribute<MultiValueSeparatorAttribute>()?.Separator,
                SetProperty = property.SetValue, GetProperty = property.GetValue,
            })
            {
                Validators = property.GetCustomAttributes<ArgumentValidationAttribute>().ToList(),
                KeyValueSeparator = property.GetCustomAttribute<KeyValueSeparatorAttribute>()?.Separator,
            };
        }

        internal object? ConvertValue(CommandLineParser parser, string text)
        {
            try
            {
                return Converter.Convert(text, CultureInfo.InvariantCulture, this);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException || ex.InnerException is FormatException)
            {
                throw new CommandLineArgumentException($"The value '{text}' is not valid for argument '{Name}'.", Name, ex);
            }
        }
    }

    /// <summary>Parses arguments into an instance of the arguments class.</summary>
    public class CommandLineParser
    {
        private readonly ArgumentProvider? provider;
        private readonly List<CommandLineArgument> arguments;

        public CommandLineParser(Type argumentsType, ParseOptions? options = null)
        {
            ArgumentsType = argumentsType;
            Options = options ?? new ParseOptions();
            arguments = argumentsType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (p, a: p.GetCustomAttribute<CommandLineArgumentAttribute>()))
                .Where(x => x.a != null)
                .Select(x => CommandLineArgument.FromProperty(this, x.p, x.a!))
                .ToList();
            NumberPositions();
        }

        protected CommandLineParser(ArgumentProvider provider, ParseOptions? options)
        {
            this.provider = provider;
            ArgumentsType = provider.ArgumentsType;
            Options = options ?? new ParseOptions();
            arguments = provider.GetArguments(this).ToList();
            NumberPositions();
        }

        public Type ArgumentsType { get; }
        public ParseOptions Options { get; }
        public IReadOnlyList<CommandLineArgument> Arguments => arguments;
        /// <summary>True after a parse that stopped at the help or version argument.</summary>
        public bool HelpRequested { get; private set; }

        /// <summary>Raised for a token that names no argument; a handler may set Ignore.</summary>
        public event EventHandler<UnknownArgumentEventArgs>? UnknownArgument;

        private bool LongShort => Options.Mode == ParsingMode.LongShort;

        private void NumberPositions()
        {
            // Positional arguments keep their given order; those without a number follow in declaration order.
            int next = 0;
            foreach (var argument in arguments.Where(a => a.IsPositional).OrderBy(a => a.Position ?? int.MaxValue).ToList())
            {
                argument.Position = next++;
            }
        }

        /// <summary>Parses the arguments; null when help or version was asked for. Errors throw CommandLineArgumentException.</summary>
        public object? Parse(string[] args) => Parse((ReadOnlyMemory<string>)args);

        public object? Parse(ReadOnlyMemory<string> args)
        {
            HelpRequested = false;
            var values = new Dictionary<CommandLineArgument, List<string>>();
            var positional = arguments.Where(a => a.IsPositional).OrderBy(a => a.Position).ToList();
            int nextPosition = 0;
            var tokens = args.Span;
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (TryGetName(token, out string name, out string? inlineValue, out bool isShort))
                {
                    if (Options.AutoHelpArgument != false && name is "?" or "h" or "help" or "Help")
                    {
                        HelpRequested = true;
                        return null;
                    }
                    if (Options.AutoVersionArgument != false && name.Equals("version", StringComparison.OrdinalIgnoreCase) && Find(name, isShort) == null)
                    {
                        var entry = Assembly.GetEntryAssembly()?.GetName();
                        Console.WriteLine($"{entry?.Name} {entry?.Version}");
                        HelpRequested = true;
                        return null;
                    }
                    if (isShort && name.Length > 1)
                    {
                        // Long/short mode: -abc stands for the switches -a -b -c.
                        var switches = name.Select(c => Find(c.ToString(), true)).ToList();
                        if (inlineValue != null || switches.Any(s => s is not { IsSwitch: true }))
                        {
                            OnUnknown(token);
                            continue;
                        }
                        switches.ForEach(s => Add(values, s!, "true"));
                        continue;
                    }
                    var argument = Find(name, isShort);
                    if (argument == null)
                    {
                        OnUnknown(token);
                        continue;
                    }
                    string? value = inlineValue;
                    if (value == null)
                    {
                        if (argument.IsSwitch)
                        {
                            value = "true";
                        }
                        else if (i + 1 < tokens.Length)
                        {
                            value = tokens[++i];
                        }
                        else
                        {
                            throw new CommandLineArgumentException($"No value was supplied for argument '{argument.Name}'.", argument.Name);
                        }
                    }
                    Add(values, argument, value);
                }
                else if (nextPosition < positional.Count)
                {
                    var argument = positional[nextPosition];
                    Add(values, argument, token);
                    if (argument.Kind == ArgumentKind.SingleValue)
                    {
                        nextPosition++;
                    }
                }
                else
                {
                    OnUnknown(token);
                }
            }

            object target = provider?.CreateInstance(this, []) ?? Activator.CreateInstance(ArgumentsType)!;
            foreach (var argument in arguments)
            {
                if (values.TryGetValue(argument, out var texts))
                {
                    Set(target, argument, texts);
                }
                else if (argument.IsRequired)
                {
                    throw new CommandLineArgumentException($"The required argument '{argument.Name}' was not supplied.", argument.Name);
                }
                else if (argument.DefaultValue != null)
                {
                    Set(target, argument, [Convert.ToString(argument.DefaultValue, CultureInfo.InvariantCulture)!]);
                }
            }
            return target;
        }

        /// <summary>Parses the process's own arguments, writing errors and usage instead of throwing; null on error or help.</summary>
        public object? ParseWithErrorHandling() => ParseWithErrorHandling(Environment.GetCommandLineArgs()[1..]);

        public object? ParseWithErrorHandling(string[] args) => ParseWithErrorHandling((ReadOnlyMemory<string>)args);

        public object? ParseWithErrorHandling(ReadOnlyMemory<string> args)
        {
            try
            {
                object? result = Parse(args);
                if (result == null && HelpRequested)
                {
                    Console.WriteLine(GetUsage());
                }
                return result;
            }
            catch (CommandLineArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine();
                Console.Error.WriteLine(GetUsage());
                return null;
            }
        }

        /// <summary>Usage help listing every argument that is not hidden.</summary>
        public string GetUsage()
        {
            string prefix = LongShort ? "--" : "-";
            string shortPrefix = "-";
            var visible = arguments.Where(a => !a.IsHidden).ToList();
            var text = new StringBuilder();
            if (provider is GeneratedArgumentProvider { UsageDescription: { } description })
            {
                text.AppendLine(description).AppendLine();
            }
            text.Append("Usage: ").Append(Assembly.GetEntryAssembly()?.GetName().Name ?? ArgumentsType.Name);
            foreach (var a in visible.Where(a => a.IsPositional))
            {
                text.Append($" [[{prefix}{a.Name}] <{a.ElementType.Name}>]");
            }
            text.AppendLine(" [arguments]").AppendLine();
            foreach (var a in visible)
            {
                string names = prefix + a.Name + (a.ShortName is { } s && a.Name.Length > 1 ? $", {shortPrefix}{s}" : "");
                string value = a.IsSwitch ? "" : a.Kind == ArgumentKind.Dictionary ? " <key:value>..." : a.Kind == ArgumentKind.MultiValue ? $" <{a.ElementType.Name}>..." : $" <{a.ElementType.Name}>";
                text.AppendLine($"    {names}{value}");
                string help = a.Description ?? "";
                if (a.IncludeDefaultInUsageHelp && a.DefaultValue is { } d && !(d is string ds && ds.Length == 0))
                {
                    help += $" Default value: {d}.";
                }
                if (help.Length > 0)
                {
                    text.AppendLine("        " + help.Trim());
                }
                text.AppendLine();
            }
            return text.ToString();
        }

        /// <summary>In long/short mode "--" prefixes a long name and "-" a short one.</summary>
        private bool TryGetName(string token, out string name, out string? value, out bool isShort)
        {
            name = "";
            value = null;
            isShort = LongShort && !token.StartsWith("--");
            string? body = token.StartsWith("--") ? token[2..]
                : token.StartsWith('-') && token.Length > 1 && !char.IsDigit(token[1]) && token[1] != '.' ? token[1..]
                : OperatingSystem.IsWindows() && !LongShort && token.StartsWith('/') && token.Length > 1 ? token[1..]
                : null;
            if (string.IsNullOrEmpty(body))
            {
                return false;
            }
            // -name:value and --name=value carry the value in the same token.
            int split = body.IndexOfAny([':', '=']);
            if (split > 0)
            {
                value = body[(split + 1)..];
                body = body[..split];
            }
            name = body;
            return true;
        }

        private CommandLineArgument? Find(string name, bool isShort)
            => (isShort ? null : arguments.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            ?? (name.Length == 1 && (isShort || !LongShort) ? arguments.FirstOrDefault(a => a.ShortName is { } s && char.ToLowerInvariant(s) == char.ToLowerInvariant(name[0])) : null);

        private void OnUnknown(string token)
        {
            var e = new UnknownArgumentEventArgs(token);
            UnknownArgument?.Invoke(this, e);
            if (!e.Ignore)
            {
                throw new CommandLineArgumentException($"Unknown argument '{token}'.", token);
            }
        }

        private static void Add(Dictionary<CommandLineArgument, List<string>> values, CommandLineArgument argument, string value)
        {
            if (!values.TryGetValue(argument, out var list))
            {
                values[argument] = list = [];
            }
            if (argument.Kind == ArgumentKind.SingleValue && list.Count > 0)
            {
                throw new CommandLineArgumentException($"Argument '{argument.Name}' was supplied more than once.", argument.Name);
            }
            list.AddRange(argument.Kind == ArgumentKind.MultiValue && argument.MultiValueSeparator is { } separator
                ? value.Split(separator)
                : [value]);
        }

        private void Set(object target, CommandLineArgument argument, List<string> texts)
        {
            object? value;
            switch (argument.Kind)
            {
                case ArgumentKind.MultiValue:
                    var array = Array.CreateInstance(argument.ElementType, texts.Count);
                    for (int i = 0; i < texts.Count; i++)
                    {
                        array.SetValue(argument.ConvertValue(this, texts[i]), i);
                    }
                    value = array;
                    break;
                case ArgumentKind.Dictionary:
                    var dictionary = (System.Collections.IDictionary)Activator.CreateInstance(argument.ArgumentType)!;
                    foreach (string text in texts)
                    {
                        // A pair is key:value (key=value is read the same way), unless the argument names its separator.
                        string? separator = argument.KeyValueSeparator;
                        int split = separator != null ? text.IndexOf(separator, StringComparison.Ordinal) : text.IndexOfAny([':', '=']);
                        if (split <= 0)
                        {
                            throw new CommandLineArgumentException($"The value '{text}' for argument '{argument.Name}' is not a key:value pair.", argument.Name);
                        }
                        dictionary[text[..split]] = argument.ConvertValue(this, text[(split + (separator?.Length ?? 1))..]);
                    }
                    value = dictionary;
                    break;
                default:
                    value = argument.ConvertValue(this, texts[0]);
                    break;
            }
            foreach (var validator in argument.Validators)
            {
                if (!validator.IsValid(argument, value))
                {
                    throw new CommandLineArgumentException(validator.GetErrorMessage(argument, value), argument.Name);
                }
            }
            argument.Setter(target, value);
        }
    }

    /// <summary>Typed parser over an arguments class.</summary>
    public class CommandLineParser<T> : CommandLineParser where T : class
    {
        public CommandLineParser(ParseOptions? options = null) : base(typeof(T), options) { }

        public CommandLineParser(GeneratedArgumentProvider provider, ParseOptions? options = null) : base(provider, options) { }

        public new T? Parse(string[] args) => (T?)base.Parse(args);

        public new T? Parse(ReadOnlyMemory<string> args) => (T?)base.Parse(args);

        public new T? ParseWithErrorHandling() => (T?)base.ParseWithErrorHandling();

        public new T? ParseWithErrorHandling(string[] args) => (T?)base.ParseWithErrorHandling(args);

        public new T? ParseWithErrorHandling(ReadOnlyMemory<string> args) => (T?)base.ParseWithErrorHandling(args);
    }
}
