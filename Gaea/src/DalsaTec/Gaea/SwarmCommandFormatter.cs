/*
 * Validates a terrain build job and turns it into an ordered argument list, which can also be
 * rendered as a single PowerShell or batch command line. Both renderers call Arguments, so an
 * invalid job throws InvalidOperationException instead of producing a line. Empty text, zero
 * numbers and false flags add nothing to the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalsaTec.Gaea;

internal static class SwarmCommandFormatter
{
    public static List<string> Arguments(SwarmJob j)
    {
        string[] operations = ["Build", "Statistics", "Preflight", "Profile", "Compare"];
        if (!operations.Contains(j.Operation)) throw new InvalidOperationException("Unknown operation.");
        if (j.DetailedDiagnostics && string.IsNullOrWhiteSpace(j.Report)) throw new InvalidOperationException("Detailed diagnostics require a report path.");
        if (j.Resolution < 0 || j.TargetNode < 0) throw new InvalidOperationException("Resolution and target node cannot be negative.");
        var a = new List<string>();
        // Compare jobs may leave Filename empty, and then no -f pair is added for them.
        if (j.Operation != "Compare" && string.IsNullOrWhiteSpace(j.Filename)) throw new InvalidOperationException("Select a terrain file.");
        if (j.Operation == "Compare" && (string.IsNullOrWhiteSpace(j.Baseline) || string.IsNullOrWhiteSpace(j.Current))) throw new InvalidOperationException("Compare requires baseline and current reports.");
        Add("-f", j.Filename);
        if (j.Operation != "Build") AddOption("--Operation", j.Operation);
        AddOption("--BuildPath", j.BuildPath);
        AddOption("-p", j.Profile);
        AddOption("-r", j.Region);
        AddNumber("--Resolution", j.Resolution);
        AddNumber("--Seed", j.Seed);
        AddNumber("--TargetNode", j.TargetNode);
        AddOption("--Vars", j.Vars);
        AddOption("--Va", j.VariablesFile);
        var seenVariableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each key is the text before the first colon, trimmed and compared ignoring case, so a
        // whitespace-only line, a line without a key or a repeated key fails; 'Height : 5' becomes
        // -v 'Height: 5'.
        foreach (string line in (j.VariablePairs ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0 || string.IsNullOrWhiteSpace(line[..colon]) || !seenVariableKeys.Add(line[..colon].Trim())) { throw new InvalidOperationException("Variables must be unique key:value lines."); }
            Add("-v", line[..colon].Trim() + line[colon..]);
        }
        AddOption("--Report", j.Report);
        AddOption("--Budget", j.Budget);
        AddOption("--Baseline", j.Baseline);
        AddOption("--Current", j.Current);
        AddSwitch("--Silent", j.Silent);
        AddSwitch("--IgnoreCache", j.IgnoreCache);
        AddSwitch("--SafeMode", j.SafeMode);
        AddSwitch("--DetailedDiagnostics", j.DetailedDiagnostics);
        // This check runs last so that it covers every value added from every field.
        if (a.Any(s => s.Any(char.IsControl))) throw new InvalidOperationException("Control characters are not allowed in arguments.");
        return a;
        void Add(string key, string value) { if (!string.IsNullOrWhiteSpace(value)) { a.Add(key); a.Add(value); } }
        void AddOption(string key, string value) { Add(key, value); }
        // Invariant culture keeps the digits independent of locale, and a zero value leaves the
        // option out.
        void AddNumber(string key, int value) { if (value != 0) { Add(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture)); } }
        void AddSwitch(string key, bool value) { if (value) a.Add(key); }
    }
    /// <summary>
    /// Backslashes before a quote are doubled and the quote is escaped, and trailing backslashes
    /// are doubled so the closing quote stays a delimiter: C:\dir\ becomes "C:\dir\\".
    /// </summary>
    public static string Quote(string s) => '"' + System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(s, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\""), "(\\\\+)$", m => m.Value + m.Value) + '"';
    /// <summary>
    /// Each token, including the executable, is single-quoted, and straight or typographic single
    /// quotes inside it are doubled because PowerShell treats them all as quotes; &amp; runs the
    /// quoted path.
    /// </summary>
    public static string PowerShell(string exe, SwarmJob j) => "& " + string.Join(" ", new[] { exe }.Concat(Arguments(j)).Select(s => "'" + System.Text.RegularExpressions.Regex.Replace(s, "(['\u2018\u2019\u201A\u201B])", "$1$1") + "'"));
    public static string Batch(string exe, SwarmJob j)
    {
        var args = new[] { exe }.Concat(Arguments(j)).ToArray();
        // cmd expands % and, under delayed expansion, ! even inside quotes, so tokens containing
        // them are refused.
        if (args.Any(s => s.Contains('"') || s.Contains('%') || s.Contains('!'))) throw new InvalidOperationException("Use PowerShell export for arguments containing quotes, percent signs or exclamation marks.");
        return string.Join(" ", args.Select(Quote));
    }
    /// <summary>The Swarm command line beside Gaea, as BatchBuildWindow runs it.</summary>
    private static string Exe => System.IO.Path.Combine(Paths.Root, "Gaea.Swarm.exe");
    /// <summary>The job's command line for showing and copying: every token quoted as on a command prompt.</summary>
    public static string Display(SwarmJob j) => string.Join(" ", new[] { Exe }.Concat(Arguments(j)).Select(Quote));
    /// <summary>One command line per job, as a PowerShell script or a batch file.</summary>
    public static string Script(IEnumerable<SwarmJob> jobs, bool powerShell) =>
        string.Join(Environment.NewLine, jobs.Select(j => powerShell ? PowerShell(Exe, j) : Batch(Exe, j))) + Environment.NewLine;
}
