using DalsaTec.Gaea.BuildManager.App;

namespace DalsaTec.Gaea.BuildManager;

/// <summary>
/// Start of the network build manager: "-worker" runs the worker role, otherwise the manager role
/// builds the given project file on the known workers. Exit 2 argument error, 1 failure, 0 success.
/// </summary>
public static class Program
{
    public static Arguments Args { get; private set; } = new();

    public static async Task<int> Main(string[] args)
    {
        try
        {
            Args = Arguments.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Arguments.Usage);
            return 2;
        }

        try
        {
            // Both roles read the network settings (port, known workers) from the preferences.
            PluginRegistry.LoadPreferences();
            if (Args.worker)
                await WorkerApp.RunAsync();
            else
                await ManagerApp.RunAsync();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}

/// <summary>
/// Command-line arguments: [-filename] FILE, -port N, -test (bind the worker to 127.0.0.1 on -port), -worker.
/// </summary>
public class Arguments
{
    public const string Usage = "Usage: Gaea.BuildManager [-filename] FILE | -worker [-test -port N]";

    public string filename;
    public int port;
    public bool Test;
    public bool worker;

    public static Arguments Parse(string[] args)
    {
        var result = new Arguments();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].TrimStart('-').ToLowerInvariant())
            {
                case "filename": result.filename = Value(args, ++i); break;
                case "port":
                    result.port = int.TryParse(Value(args, ++i), out var port) && port is > 0 and < 65536
                        ? port
                        : throw new ArgumentException($"Invalid port '{args[i]}'.");
                    break;
                case "test": result.Test = true; break;
                case "worker": result.worker = true; break;
                default:
                    if (args[i].StartsWith('-') || result.filename != null)
                        throw new ArgumentException($"Unknown argument '{args[i]}'.");
                    result.filename = args[i];
                    break;
            }
        }

        if (!result.worker && string.IsNullOrEmpty(result.filename))
            throw new ArgumentException("A project file is required for the manager role.");
        return result;
    }

    private static string Value(string[] args, int i) =>
        i < args.Length ? args[i] : throw new ArgumentException($"Missing value for '{args[i - 1]}'.");
}
