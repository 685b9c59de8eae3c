using System.Collections.Generic;
using System.ComponentModel;
using Ookii.CommandLine;

namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Provides the command-line arguments for this application.
/// </summary>
[GeneratedParser]
public partial class Arguments
{
    /// <summary>
    /// REQUIRED. Relative or absolute path to the terrain file to build.
    /// </summary>
    [CommandLineArgument(DefaultValue = "", Position = 0)]
    [Description("REQUIRED. Relative or absolute path to the terrain file to build.")]
    public string Filename { get; set; }

    /// <summary>
    /// Fully qualified path to output files. Will overwrite the path specified in the file.
    /// </summary>
    [CommandLineArgument(DefaultValue = "", IsShort = false)]
    [Description(
        "Fully qualified path to output files. Will overwrite the path specified in the file.")]
    public string buildpath { get; set; }

    /// <summary>
    /// Fully qualified path to filler file that contains variable name-value pairs.
    /// </summary>
    [CommandLineArgument(DefaultValue = "")]
    [Description(
        "Fully qualified path to a .json or .txt file that contains variable name-value pairs for automation.")]
    public string vars { get; set; }

    /// <summary>
    /// Mutation seed to use for the build.
    /// </summary>
    [CommandLineArgument(DefaultValue = 0)]
    [Description("Mutation seed to use for the build.")]
    public int seed { get; set; }

    /// <summary>
    /// Property for accepting key-value pair variables.
    /// </summary>
    [CommandLineArgument(DefaultValue = default, IsShort = true,
        IncludeDefaultInUsageHelp = true)]
    [Description("Repeat in key-value pairs to assign variables. Ex: -v foo:0.63.")]
    public Dictionary<string, string> v { get; set; }

    /// <summary>
    /// Property for accepting variable values sorted alphabetically by variable name.
    /// </summary>
    [CommandLineArgument(DefaultValue = null)]
    [Description(
        "Comma separated variable values alphanumerically-sorted by variable names. Must include all values.")]
    [MultiValueSeparator]
    public string[] va { get; set; }

    /// <summary>
    /// Hidden. Comma separated list of buckets.
    /// </summary>
    [CommandLineArgument(DefaultValue = null, IsHidden = true, ShortName = 'b')]
    [MultiValueSeparator(",")]
    public string[] buckets { get; set; }

    /// <summary>
    /// Hidden. Marks the build as a network build.
    /// </summary>
    [CommandLineArgument(DefaultValue = false, IsHidden = true)]
    public bool networkbuild { get; set; }

    /// <summary>
    /// Hidden. Merge flag.
    /// </summary>
    [CommandLineArgument(DefaultValue = false, IsHidden = true)]
    public bool merge { get; set; }

    /// <summary>
    /// Override the resolution of the build
    /// </summary>
    [CommandLineArgument(DefaultValue = null, IsShort = false)]
    [Description("Override the resolution of the build")]
    public string resolution { get; set; }

    /// <summary>
    /// Build a specific Region.
    /// </summary>
    [CommandLineArgument(DefaultValue = null, IsShort = true, ShortName = 'r')]
    [Description("Set the Region that should be built.")]
    public string region { get; set; }

    /// <summary>
    /// Profile to use.
    /// </summary>
    [CommandLineArgument(DefaultValue = null, IsShort = true, ShortName = 'p')]
    [Description("Build Profile to use when executing the Build.")]
    public string profile { get; set; }

    /// <summary>
    /// Whether to prompt the user for input or not.
    /// </summary>
    [CommandLineArgument(DefaultValue = false)]
    [Description("Show interactive prompts when launched from the CLI.")]
    public bool interactive { get; set; }

    /// <summary>
    /// Whether to disable all prompts for input or choice.
    /// </summary>
    [CommandLineArgument(DefaultValue = false)]
    [Description("Disables all interactivity. Useful for automation.")]
    public bool silent { get; set; }

    /// <summary>
    /// Whether to ignore the baked cache.
    /// </summary>
    [CommandLineArgument(DefaultValue = false)]
    [Description("Force Build Swarm to ignore Baked Cache.")]
    public bool ignorecache { get; set; }

    /// <summary>
    /// Whether to enable verbose logging.
    /// </summary>
    [CommandLineArgument(DefaultValue = false)]
    [Description("Enable Verbose logging for diagnostics and technical usage purposes.")]
    public bool verbose { get; set; }

    /// <summary>
    /// Whether to enforce safe mode.
    /// </summary>
    [CommandLineArgument(DefaultValue = false)]
    [Description("Enforce Safe Mode.")]
    public bool safemode { get; set; }

    /// <summary>
    /// A specific node to be targeted in special cases.
    /// </summary>
    [CommandLineArgument(DefaultValue = 0)]
    [Description("A specific node to be targetted in special cases.")]
    public int node { get; set; }
}
