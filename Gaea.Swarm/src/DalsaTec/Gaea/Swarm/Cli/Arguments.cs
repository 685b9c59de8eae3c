/*
 * Declares the tool's command-line options as properties that Ookii.CommandLine fills from the
 * arguments. The GeneratedParser attribute has a source generator emit the parsing code for this
 * partial class. Each property's attributes set its name, position, default and help text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Ookii.CommandLine;
using Ookii.CommandLine.Conversion;

namespace DalsaTec.Gaea.Swarm.Cli;

[GeneratedParser]
public partial class Arguments
{
    /// <summary>
    /// Position 0 lets the terrain file be given bare as the first argument as well as by name (or
    /// -f, as the editor's batch builds write it). The empty default keeps it non-null when omitted.
    /// </summary>
    [CommandLineArgument(IsShort = true, DefaultValue = "", Position = 0)]
    [Description("Terrain file to build.")]
    public string Filename { get; set; }

    [CommandLineArgument(IsShort = false, DefaultValue = "")]
    [Description("Override the build output path.")]
    public string BuildPath { get; set; }

    [CommandLineArgument(DefaultValue = "")]
    [Description("JSON or TXT variable file.")]
    public string Vars { get; set; }

    [CommandLineArgument(DefaultValue = 0)]
    [Description("Mutation seed.")]
    public int Seed { get; set; }

    /// <summary>
    /// As a dictionary, this argument may be repeated, with each occurrence adding one pair. With a
    /// null default, the property stays null when no pair is given.
    /// </summary>
    [CommandLineArgument(IsShort = true, DefaultValue = null, IncludeDefaultInUsageHelp = true)]
    [KeyValueSeparator(":")]
    [Description("Repeat key:value pairs to assign variables.")]
    public Dictionary<string, string> V { get; set; }

    /// <summary>
    /// MultiValueSeparator with a comma splits one occurrence at commas, so "1,2,3" yields three
    /// elements. The array is null when the option is absent.
    /// </summary>
    [CommandLineArgument(DefaultValue = null)]
    [Description("Comma-separated values ordered by variable name.")]
    [MultiValueSeparator(",")]
    public string[] Va { get; set; }

    [CommandLineArgument(IsShort = false,DefaultValue = 0)]
    [Description("Override build resolution.")]
    public int Resolution { get; set; }

    [CommandLineArgument(IsShort = false,DefaultValue = 0)]
    [Description("Node to target.")]
    public int TargetNode { get; set; }

    /// <summary>
    /// IsShort with ShortName gives this option the one-letter alias r alongside its long name.
    /// </summary>
    [CommandLineArgument(IsShort = true,ShortName ='r',DefaultValue = null)]
    [Description("Build a named region.")]
    public string Region { get; set; }

    [CommandLineArgument(IsShort = true,ShortName ='p',DefaultValue = null)]
    [Description("Build profile to use.")]
    public string Profile { get; set; }

    [CommandLineArgument(DefaultValue = false)]
    [Description("Suppress normal output.")]
    public bool Silent { get; set; }

    [CommandLineArgument(DefaultValue = false)]
    [Description("Ignore baked cache.")]
    public bool IgnoreCache { get; set; }

    [CommandLineArgument(DefaultValue = false)]
    [Description("Run Gaea in Safe Mode.")]
    public bool SafeMode { get; set; }

    /// <summary>
    /// The parser accepts any string here and does not check it against the listed operation names.
    /// </summary>
    [CommandLineArgument(IsShort = false, DefaultValue = "Build")]
    [Description("Build, Statistics, Preflight, Profile, or Compare.")]
    public string Operation { get; set; }

    [CommandLineArgument(IsShort = false, DefaultValue = "")]
    public string Report { get; set; }

    [CommandLineArgument(IsShort = false, DefaultValue = "")]
    public string Budget { get; set; }

    [CommandLineArgument(IsShort = false, DefaultValue = "")]
    public string Baseline { get; set; }

    [CommandLineArgument(IsShort = false, DefaultValue = "")]
    public string Current { get; set; }

    [CommandLineArgument(IsShort = false, DefaultValue = false)]
    [Description("Include detailed diagnostic and performance data in the build report.")]
    public bool DetailedDiagnostics { get; set; }

    /// <summary>
    /// Hidden: the network build's options, as the build manager passes them (--networkbuild with
    /// --buckets on a worker, or --merge). Declared as the older Swarm/Arguments.cs declared them.
    /// </summary>
    [CommandLineArgument(DefaultValue = null, IsHidden = true, ShortName = 'b')]
    [MultiValueSeparator(",")]
    public string[] Buckets { get; set; }

    [CommandLineArgument(DefaultValue = false, IsHidden = true)]
    public bool NetworkBuild { get; set; }

    [CommandLineArgument(DefaultValue = false, IsHidden = true)]
    public bool Merge { get; set; }
}
