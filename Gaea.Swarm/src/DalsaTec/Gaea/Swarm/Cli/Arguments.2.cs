/*
 * Declares the command-line options for a terrain build, using Ookii.CommandLine's
 * source-generated parser. Each property is one argument, and its attribute sets the default, the
 * position or short name, and the help text. Only Filename is positional; every other option is
 * given by name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Ookii.CommandLine;

namespace DalsaTec.Gaea.Swarm.Cli;

[GeneratedParser]
public partial class Arguments
{
    /// <summary>
    /// Position 0 makes the first unnamed value on the command line fill this property; the default
    /// is an empty string, not null.
    /// </summary>
    [CommandLineArgument(DefaultValue = "", Position = 0)]
    [Description( "Terrain file to build." )]
    public string? Filename { get; set; }

    [CommandLineArgument(IsShort = false, DefaultValue = "")]
    [Description( "Override the build output path." )]
    public string? BuildPath { get; set; }

    [CommandLineArgument(DefaultValue = "")]
    [Description( "JSON or TXT variable file." )]
    public string? Vars { get; set; }

    [CommandLineArgument(DefaultValue = 0)]
    [Description( "Mutation seed." )]
    public int Seed { get; set; } = 0;

    /// <summary>
    /// Because the type is a dictionary, each repeat of this argument adds one entry; the property
    /// has no initializer.
    /// </summary>
    [CommandLineArgument( IsShort = true, DefaultValue = null, IncludeDefaultInUsageHelp = true )]
    [Description( "Repeat key:value pairs to assign variables." )]
    public Dictionary<string, string> V { get; set; }

    /// <summary>
    /// The array type lets this argument take several values.
    /// </summary>
    [CommandLineArgument( DefaultValue = null ), MultiValueSeparator()]
    [Description( "Comma-separated values ordered by variable name." )]
    public string[]? Va { get; set; }

    /// <summary>
    /// Resolution and TargetNode both start at 0, both in the attribute and in the initializer.
    /// </summary>
    [CommandLineArgument(IsShort = false, DefaultValue = 0)]
    [Description( "Override build resolution." )]
    public int Resolution { get; set; } = 0;

    [CommandLineArgument(IsShort = false, DefaultValue = 0)]
    [Description( "Node to target." )]
    public int TargetNode { get; set; } = 0;

    /// <summary>
    /// Region and Profile get the explicit short names r and p.
    /// </summary>
    [CommandLineArgument( IsShort = true, ShortName = 'r', DefaultValue = null)]
    [Description( "Build a named region." )]
    public string? Region { get; set; }

    [CommandLineArgument( IsShort = true, ShortName = 'p', DefaultValue = null)]
    [Description( "Build profile to use." )]
    public string? Profile { get; set; }

    /// <summary>
    /// Silent, IgnoreCache and SafeMode are switches that default to false.
    /// </summary>
    [CommandLineArgument(DefaultValue = false)]
    [Description( "Suppress normal output." )]
    public bool Silent { get; set; } = false;

    [CommandLineArgument(DefaultValue = false)]
    [Description( "Ignore baked cache." )]
    public bool IgnoreCache { get; set; } = false;

    [CommandLineArgument(DefaultValue = false)]
    [Description("Run Gaea in Safe Mode.")]
    public bool SafeMode { get; set; } = false;
}
