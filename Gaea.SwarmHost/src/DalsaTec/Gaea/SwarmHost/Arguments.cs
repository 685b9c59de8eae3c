/*
 * Declares the host's command-line options as one class, whose parser Ookii.CommandLine's source
 * generator builds at compile time; that is why the class is partial. Each property maps to one
 * argument. The attribute defaults match the property initializers, so an omitted argument leaves
 * the property as constructed. Text options fall back to an empty string or null, numbers to zero
 * and flags to false. Hidden arguments still parse but are left out of usage help.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Ookii.CommandLine;
using Ookii.CommandLine.Conversion;
using Ookii.CommandLine.Validation;

namespace DalsaTec.Gaea.SwarmHost
{
    [GeneratedParser]
    public sealed partial class Arguments
    {
        /// <summary>
        /// Filled from the first positional token, so the file name needs no argument name; it is
        /// not marked required, so when it is left out callers get an empty string and must check
        /// for it.
        /// </summary>
        [CommandLineArgument(Position = 0, DefaultValue = "")]
        [Description("REQUIRED. Relative or absolute path to the terrain file to build.")]
        public string Filename { get; set; } = string.Empty;

        [CommandLineArgument(IsShort = false, DefaultValue = "")]
        [Description("Fully qualified path to output files. Will overwrite the path specified in the file.")]
        public string buildpath { get; set; } = string.Empty;

        [CommandLineArgument(DefaultValue = "")]
        [Description("Fully qualified path to a .json or .txt file that contains variable name-value pairs for automation.")]
        public string vars { get; set; } = string.Empty;

        [CommandLineArgument(DefaultValue = 0)]
        [Description("Mutation seed to use for the build.")]
        public int seed { get; set; } = 0;

        /// <summary>
        /// Each occurrence adds one entry split at the colon, so "-v foo:0.63" stores key "foo"
        /// with the string value "0.63"; the dictionary stays null unless the option appears.
        /// </summary>
        [CommandLineArgument(IsShort = true, DefaultValue = null, IncludeDefaultInUsageHelp = true)]
        [KeyValueSeparator(":")]
        [Description("Repeat in key-value pairs to assign variables. Ex: -v foo:0.63.")]
        public Dictionary<string, string>? v { get; set; } = null;

        /// <summary>
        /// MultiValueSeparator takes a comma, so one token holds all values. Values map to
        /// variables by position in name order, so a missing value shifts every later one.
        /// </summary>
        [CommandLineArgument(DefaultValue = null)]
        [MultiValueSeparator(",")]
        [Description("Comma separated variable values alphanumerically-sorted by variable names. Must include all values.")]
        public string[]? va { get; set; } = null;

        /// <summary>
        /// Hidden from usage help; one comma separated token such as "a,b" yields two entries, and
        /// the array stays null when the option is absent.
        /// </summary>
        [CommandLineArgument(IsHidden = true, ShortName = 'b', DefaultValue = null)]
        [MultiValueSeparator(",")]
        public string[]? buckets { get; set; } = null;

        /// <summary>
        /// Bool properties are parsed as switches, so naming the argument sets it to true;
        /// networkbuild and merge are hidden and do not appear in help.
        /// </summary>
        [CommandLineArgument(IsHidden = true, DefaultValue = false)]
        public bool networkbuild { get; set; } = false;
    
        [CommandLineArgument(IsHidden = true, DefaultValue = false)]
        public bool merge { get; set; } = false;

        [CommandLineArgument(IsShort = false, DefaultValue = null)]
        [Description("Override the resolution of the build")]
        public string? resolution { get; set; } = null;

        [CommandLineArgument(IsShort = true, DefaultValue = null, ShortName = 'r')]
        [Description("Set the Region that should be built.")]
        public string? region { get; set; } = null;

        [CommandLineArgument(IsShort = true, DefaultValue = null, ShortName = 'p')]
        [Description("Build Profile to use when executing the Build.")]
        public string? profile { get; set; } = null;

        [CommandLineArgument(DefaultValue= false)]
        [Description("Show interactive prompts when launched from the CLI.")]
        public bool interactive { get; set; } = false;

        [CommandLineArgument(DefaultValue = false)]
        [Description("Disables all interactivity. Useful for automation.")]
        public bool silent { get; set; } = false;

        [CommandLineArgument(DefaultValue = false)]
        [Description("Force Build Swarm to ignore Baked Cache.")]
        public bool ignorecache { get; set; } = false;
        
        [CommandLineArgument(IsShort = false, DefaultValue = false)]
        [Description("Enable Verbose logging for diagnostics and technical usage purposes.")]
        public bool verbose { get; set; } = false;

        [CommandLineArgument(DefaultValue = false)]
        [Description("Runs a diagnostics check.")]
        public bool selfcheck {get; set;} = false;

        [CommandLineArgument(DefaultValue = false)]
        [Description("Enforce Safe Mode.")]
        public bool safemode {get; set;} = false;

        [CommandLineArgument(DefaultValue = 0)]
        [Description("A specific node to be targetted in special cases.")]
        public int node {get; set; } = 0;

    }
}
