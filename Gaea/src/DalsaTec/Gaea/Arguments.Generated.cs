namespace DalsaTec.Gaea;

[System.CodeDom.Compiler.GeneratedCode("Ookii.CommandLine.Generator", "5.0.0+724ca9b7fa5edc075ec2ae65044e61b0d494fd1c")]
public class Arguments: Ookii.CommandLine.IParser<Arguments>, Ookii.CommandLine.IParserProvider<Arguments>
{
    [System.CodeDom.Compiler.GeneratedCode("Ookii.CommandLine.Generator", "5.0.0+724ca9b7fa5edc075ec2ae65044e61b0d494fd1c")]
    private class OokiiCommandLineArgumentProvider: Ookii.CommandLine.Support.GeneratedArgumentProvider
    {
        public OokiiCommandLineArgumentProvider()
            : base(typeof(Arguments), attribute: default, validators: default, applicationName: default, usageDescription: default, usageFooter: default)
        {
        }

        
        public override bool IsCommand => false;

        public override System.Collections.Generic.IEnumerable<Ookii.CommandLine.CommandLineArgument> GetArguments(Ookii.CommandLine.CommandLineParser parser)
        {
            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(string),
                    ElementType = typeof(string),
                    ElementTypeWithNullable = typeof(string),
                    MemberName = "Path",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { IsPositional = true, IncludeDefaultInUsageHelp = true },
                    Converter = Ookii.CommandLine.Conversion.StringConverter.Instance,
                    AllowsNull = true,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("The path of the file to read."),
                    SetProperty = (target, value) => ((Arguments)target).Path = (string)value!,
                    GetProperty = (target) => ((Arguments)target).Path,
                    RequiredProperty = false,
                    Position = 0,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<string>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "disableUnity",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false, IsHidden = true },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    SetProperty = (target, value) => ((Arguments)target).disableUnity = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).disableUnity,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "Console",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false, IsHidden = true },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    SetProperty = (target, value) => ((Arguments)target).Console = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).Console,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "Dev",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false, IsHidden = true },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    SetProperty = (target, value) => ((Arguments)target).Dev = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).Dev,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "NoSplash",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false, IsHidden = true },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    SetProperty = (target, value) => ((Arguments)target).NoSplash = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).NoSplash,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "Verbose",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Enable Verbose logging for diagnostics and technical usage purposes."),
                    SetProperty = (target, value) => ((Arguments)target).Verbose = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).Verbose,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "SafeMode",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Enforce Safe Mode."),
                    SetProperty = (target, value) => ((Arguments)target).SafeMode = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).SafeMode,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "CPUOnly",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Disable GPU/XPU acceleration, defaulting to CPU-only mode."),
                    SetProperty = (target, value) => ((Arguments)target).CPUOnly = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).CPUOnly,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "NoStart",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Disable Start Screen"),
                    SetProperty = (target, value) => ((Arguments)target).NoStart = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).NoStart,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(string),
                    ElementType = typeof(string),
                    ElementTypeWithNullable = typeof(string),
                    MemberName = "Build",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = "" },
                    Converter = Ookii.CommandLine.Conversion.StringConverter.Instance,
                    AllowsNull = true,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Start in Build Mode"),
                    SetProperty = (target, value) => ((Arguments)target).Build = (string)value!,
                    GetProperty = (target) => ((Arguments)target).Build,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<string>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "Deactivate",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Deactivate license. See https://product.example/docs-deactivation"),
                    SetProperty = (target, value) => ((Arguments)target).Deactivate = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).Deactivate,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(string),
                    ElementType = typeof(string),
                    ElementTypeWithNullable = typeof(string),
                    MemberName = "Activate",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = "" },
                    Converter = Ookii.CommandLine.Conversion.StringConverter.Instance,
                    AllowsNull = true,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Activate license. See https://product.example/docs-activation"),
                    SetProperty = (target, value) => ((Arguments)target).Activate = (string)value!,
                    GetProperty = (target) => ((Arguments)target).Activate,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<string>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(string),
                    ElementType = typeof(string),
                    ElementTypeWithNullable = typeof(string),
                    MemberName = "Proxy",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = "" },
                    Converter = Ookii.CommandLine.Conversion.StringConverter.Instance,
                    AllowsNull = true,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Set the Proxy URL."),
                    SetProperty = (target, value) => ((Arguments)target).Proxy = (string)value!,
                    GetProperty = (target) => ((Arguments)target).Proxy,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<string>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(string),
                    ElementType = typeof(string),
                    ElementTypeWithNullable = typeof(string),
                    MemberName = "LicenseServer",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = "" },
                    Converter = Ookii.CommandLine.Conversion.StringConverter.Instance,
                    AllowsNull = true,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Set the Proxy URL."),
                    SetProperty = (target, value) => ((Arguments)target).LicenseServer = (string)value!,
                    GetProperty = (target) => ((Arguments)target).LicenseServer,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<string>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "UseProxy",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = null },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Use Proxy for all network communications."),
                    SetProperty = (target, value) => ((Arguments)target).UseProxy = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).UseProxy,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "Onboard",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Force the Onboard dialog"),
                    SetProperty = (target, value) => ((Arguments)target).Onboard = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).Onboard,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

            {
                var info = new Ookii.CommandLine.Support.ArgumentCreationInfo
                {
                    Parser = parser,
                    ArgumentType = typeof(bool),
                    ElementType = typeof(bool),
                    ElementTypeWithNullable = typeof(bool),
                    MemberName = "SkipOnboard",
                    Kind = Ookii.CommandLine.ArgumentKind.SingleValue,
                    Attribute = new Ookii.CommandLine.CommandLineArgumentAttribute() { DefaultValue = false },
                    Converter = Ookii.CommandLine.Conversion.BooleanConverter.Instance,
                    AllowsNull = false,
                    DescriptionAttribute = new System.ComponentModel.DescriptionAttribute("Skip the Onboard dialog"),
                    SetProperty = (target, value) => ((Arguments)target).SkipOnboard = (bool)value!,
                    GetProperty = (target) => ((Arguments)target).SkipOnboard,
                    RequiredProperty = false,
                };

                yield return new Ookii.CommandLine.Support.GeneratedArgument<bool>(info);
            }

        }

        public override object CreateInstance(Ookii.CommandLine.CommandLineParser parser, object?[] requiredPropertyValues)
            => new Arguments();

    }

    [System.CodeDom.Compiler.GeneratedCode("Ookii.CommandLine.Generator", "5.0.0+724ca9b7fa5edc075ec2ae65044e61b0d494fd1c")]
    public static new Ookii.CommandLine.CommandLineParser<Arguments> CreateParser(Ookii.CommandLine.ParseOptions? options = null) => new(new OokiiCommandLineArgumentProvider(), options);

    [System.CodeDom.Compiler.GeneratedCode("Ookii.CommandLine.Generator", "5.0.0+724ca9b7fa5edc075ec2ae65044e61b0d494fd1c")]
    public static new Arguments? Parse(Ookii.CommandLine.ParseOptions? options = null) => CreateParser(options).ParseWithErrorHandling();

    [System.CodeDom.Compiler.GeneratedCode("Ookii.CommandLine.Generator", "5.0.0+724ca9b7fa5edc075ec2ae65044e61b0d494fd1c")]
    public static new Arguments? Parse(string[] args, Ookii.CommandLine.ParseOptions? options = null) => CreateParser(options).ParseWithErrorHandling(args);

    [System.CodeDom.Compiler.GeneratedCode("Ookii.CommandLine.Generator", "5.0.0+724ca9b7fa5edc075ec2ae65044e61b0d494fd1c")]
    public static new Arguments? Parse(System.ReadOnlyMemory<string> args, Ookii.CommandLine.ParseOptions? options = null) => CreateParser(options).ParseWithErrorHandling(args);
    [global::System.ComponentModel.DescriptionAttribute("The path of the file to read.")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(IsPositional=true, IncludeDefaultInUsageHelp=true)]
    public string? Path { get; set; }
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(IsHidden=true, DefaultValue=false)]
    public bool disableUnity { get; set; } = false;
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(IsHidden=true, DefaultValue=false)]
    public bool Console { get; set; } = false;
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(IsHidden=true, DefaultValue=false)]
    public bool Dev { get; set; } = false;
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(IsHidden=true, DefaultValue=false)]
    public bool NoSplash { get; set; } = false;
    [global::System.ComponentModel.DescriptionAttribute("Enable Verbose logging for diagnostics and technical usage purposes.")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue=false)]
    public bool Verbose { get; set; } = false;
    [global::System.ComponentModel.DescriptionAttribute("Enforce Safe Mode.")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue=false)]
    public bool SafeMode { get; set; } = false;
    [global::System.ComponentModel.DescriptionAttribute("Disable GPU/XPU acceleration, defaulting to CPU-only mode.")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue=false)]
    public bool CPUOnly { get; set; } = false;
    [global::System.ComponentModel.DescriptionAttribute("Disable Start Screen")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue=false)]
    public bool NoStart { get; set; } = false;
    [global::System.ComponentModel.DescriptionAttribute("Start in Build Mode")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue="")]
    public string? Build { get; set; } = string.Empty;
    [global::System.ComponentModel.DescriptionAttribute("Deactivate license. See https://product.example/docs-deactivation")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue=false)]
    public bool Deactivate { get; set; } = false;
    [global::System.ComponentModel.DescriptionAttribute("Activate license. See https://product.example/docs-activation")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue="")]
    public string? Activate { get; set; }
    [global::System.ComponentModel.DescriptionAttribute("Set the Proxy URL.")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue="")]
    public string? Proxy { get; set; }
    [global::System.ComponentModel.DescriptionAttribute("Set the Proxy URL.")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue="")]
    public string? LicenseServer { get; set; }
    [global::System.ComponentModel.DescriptionAttribute("Use Proxy for all network communications.")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue=null)]
    public bool UseProxy { get; set; }
    [global::System.ComponentModel.DescriptionAttribute("Force the Onboard dialog")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue=false)]
    public bool Onboard { get; set; } = false;
    [global::System.ComponentModel.DescriptionAttribute("Skip the Onboard dialog")]
    [global::Ookii.CommandLine.CommandLineArgumentAttribute(DefaultValue=false)]
    public bool SkipOnboard { get; set; } = false;
}
