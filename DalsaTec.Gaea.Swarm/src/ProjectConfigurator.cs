/*
 * Opens the requested terrain and applies the request's overrides to the shared BuildSession state
 * before a build. The order of the steps decides which setting wins. Variables come first, then a
 * named profile, then an explicit build definition, which replaces that profile. After that come
 * the region, output path, resolution and seed. Each named item the request asks for must exist in
 * the terrain, or an InvalidOperationException stops the configuration. The final file and
 * resolution are recorded in the build report.
 */
using DalsaTec.Gaea.Engine.Fx;

using Serilog;

namespace DalsaTec.Gaea.Swarm;

internal static class ProjectConfigurator
{
    public static void OpenAndConfigure(SwarmContext context)
    {
        var request = context.Request;

        // A missing project file stops the build here, before any session state changes.
        if (!File.Exists(request.ProjectFile))
        {
            throw new FileNotFoundException("Terrain file not found.", request.ProjectFile);
        }

        context.Report(new SwarmProgress(SwarmProgressKind.Opening, $"Opening {Path.GetFileName(request.ProjectFile)}..."));
        BuildSession.OpenTerrain(request.ProjectFile, false);
        // Checks for cancellation after the open, which can take a long time, and before any
        // override is applied.
        context.ThrowIfCancellationRequested();

        ApplyVariables(context);
        ApplyProfile(request.Profile);

        if (request.BuildDefinition != null)
        {
            BuildSession.CurrentProject.CurrentTerrain.BuildDefinition = request.BuildDefinition;
        }

        ApplyRegion(request.Region);

        if (!string.IsNullOrWhiteSpace(request.BuildPath))
        {
            BuildSession.CurrentFx.Output.Destination = request.BuildPath;
        }

        // Only a positive resolution overrides the current one. A null or zero value keeps it.
        if (request.Resolution is > 0)
        {
            BuildSession.CurrentFx.Sizing.Resolution = request.Resolution.Value;
        }

        // The preview resolution follows the final build resolution.
        ProjectSession.CurrentTerrainState.PreviewResolution = BuildSession.CurrentFx.Sizing.Resolution;

        // A seed of zero or less, or safe mode, keeps the seed already set.
        if (request.Seed > 0 && !BuildSession.SafeMode)
        {
            BuildSession.Seed = request.Seed;
        }

        context.BuildReport.ProjectFile = request.ProjectFile;
        context.BuildReport.Resolution = BuildSession.CurrentFx.Sizing.Resolution;
    }

    private static void ApplyProfile(string? profile)
    {
        if (string.IsNullOrWhiteSpace(profile))
        {
            return;
        }

        // Profile names match without regard to case. If no key matches, the default pair has a
        // null Value, which leads to the exception below.
        var definition = BuildSession.CurrentProject.CurrentTerrain.BuildProfiles
            .FirstOrDefault(x => string.Equals(x.Key, profile, StringComparison.OrdinalIgnoreCase)).Value;

        if (definition is null)
        {
            throw new InvalidOperationException($"Build profile '{profile}' was not found.");
        }

        BuildSession.CurrentProject.CurrentTerrain.BuildDefinition = definition;
    }

    /// <summary>
    /// Restricts the build to a named region and sets the build resolution to that region's size.
    /// Names match without regard to case. An unknown name throws.
    /// </summary>
    private static void ApplyRegion(string? regionName)
    {
        if (string.IsNullOrWhiteSpace(regionName))
        {
            return;
        }

        var region = BuildSession.Terrain.Regions.FirstOrDefault(x => string.Equals(x.Name, regionName, StringComparison.OrdinalIgnoreCase));
        if (region is null)
        {
            throw new InvalidOperationException($"Region '{regionName}' was not found.");
        }

        BuildSession.ActiveFx.Scope.Portion = region;
        BuildSession.ActiveFx.Mode.Type = BuildType.Region;
        BuildSession.ActiveFx.Sizing.Resolution = region.Size;
    }

    /// <summary>
    /// Only one source of variable values is used, in this order: the named dictionary, then the
    /// ordered list, then the variables file. A source that is present and non-empty makes the
    /// method return without looking at the rest.
    /// </summary>
    private static void ApplyVariables(SwarmContext context)
    {
        var request = context.Request;

        if (request.Variables is { Count: > 0 })
        {
            foreach (var pair in request.Variables)
            {
                var name = pair.Key;
                var value = pair.Value;

                if (!BuildSession.CurrentProject.CurrentTerrain.Automation.Variables.ContainsKey(name))
                {
                    // Values for earlier names have already been written when an unknown name
                    // throws, so the terrain keeps those values.
                    throw new InvalidOperationException($"Variable '{name}' was not found in the terrain.");
                }

                BuildSession.CurrentProject.CurrentTerrain.Automation.Variables[name].Value = value;
            }

            return;
        }

        if (request.OrderedVariables is { Count: > 0 })
        {
            // Positional values must match the declared variables one for one. For example, if the
            // terrain declares A then B, the list ["1","2"] sets A=1 and B=2.
            if (request.OrderedVariables.Count != BuildSession.CurrentProject.CurrentTerrain.Automation.Variables.Count)
            {
                throw new InvalidOperationException("Ordered variable count must match the variables declared in the terrain.");
            }

            int index = 0;
            foreach (var variable in BuildSession.CurrentProject.CurrentTerrain.Automation.Variables)
            {
                variable.Value.Value = request.OrderedVariables[index++];
            }

            return;
        }

        // A blank or missing variables file is silently ignored.
        if (string.IsNullOrWhiteSpace(request.VariablesFile) || !File.Exists(request.VariablesFile))
        {
            return;
        }

        try
        {
            // The extension is lowercased first, so ".JSON" is read as JSON. Any other extension
            // throws, and that error is logged and rethrown below.
            var json = Path.GetExtension(request.VariablesFile).ToLowerInvariant() switch
            {
                ".json" => VariableStore.ParseJsonProperties(File.ReadAllText(request.VariablesFile)),
                ".txt" => VariableStore.ReadKeyValueFile(request.VariablesFile),
                _ => throw new InvalidOperationException("Variables file must be .json or .txt."),
            };

            // A null parse result applies no values and is not treated as an error.
            if (json is null)
            {
                return;
            }

            foreach (var pair in json)
            {
                var name = pair.Key;
                var value = pair.Value;

                if (!BuildSession.CurrentProject.CurrentTerrain.Automation.Variables.ContainsKey(name))
                {
                    throw new InvalidOperationException($"Variable '{name}' was not found in the terrain.");
                }

                BuildSession.CurrentProject.CurrentTerrain.Automation.Variables[name].Value = value;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to parse variables.");
            // Rethrows after logging, so the caller still sees the failure.
            throw;
        }
    }
}
