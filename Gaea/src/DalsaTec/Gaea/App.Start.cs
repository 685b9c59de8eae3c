/*
 * The editor's start. Main parses the command line, makes a relative [file] or -build FILE
 * absolute, moves to the program folder, prepares the folders and the log, then runs the
 * application. OnStartup merges the theme, loads the user options (which apply the size
 * dictionary), loads the node plugins and the compute devices, marks Gaea as running for gaea://
 * links and shows the main window: Shell, or the Swarm build runner when started with -build (as
 * B.LaunchBuild does). The project named on the command line opens from the start page, or with
 * -NoStart once the Shell has loaded.
 */
using System.IO;
using System.Windows;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Protocol;

// Control default styles (Themes/Generic.xaml) live in this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace DalsaTec.Gaea;

public partial class App : Application
{
    /// <summary>
    /// True once the start has loaded the compute devices, so windows opened later do not load
    /// them again.
    /// </summary>
    internal static bool Initiated { get; private set; }

    /// <summary>
    /// The project named on the command line when that file exists and has a .terrain extension
    /// (any case); otherwise null.
    /// </summary>
    internal static string? StartFile =>
        O.Arguments?.Path is { } path && File.Exists(path) && Path.GetExtension(path).ToLower() == ".terrain" ? path : null;

    [STAThread]
    public static int Main(string[] args)
    {
        // Parse prints the usage and returns null for a help request or a bad command line.
        var arguments = Arguments.Parse(args);
        if (arguments is null)
        {
            return 2;
        }

        O.Arguments = arguments;
        O.Verbose = arguments.Verbose;

        // A relative [file] or -build FILE names a file from the folder Gaea was started in.
        if (!string.IsNullOrWhiteSpace(arguments.Path))
        {
            arguments.Path = Path.GetFullPath(arguments.Path);
        }
        if (!string.IsNullOrWhiteSpace(arguments.Build))
        {
            arguments.Build = Path.GetFullPath(arguments.Build);
        }

        // Relative paths of the engine (plugins, resources) resolve from the program folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        IoHelpers.InitializePaths();
        Logging.Initialize(arguments.Verbose);
        PluginRegistry.LoadPreferences();

        return new App().Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/Themes/Arc/DarkTheme.xaml", UriKind.Absolute)
        });
        User.LoadOptions();

        // The node catalogue: the built-in nodes of Gaea.Nodes and any plugin in the Nodes folder.
        PluginRegistry.InitCategories();
        PluginRegistry.LoadPlugins();
        PluginRegistry.RegisterPlugin(new DalsaTec.Gaea.Nodes.Plugin());
        _ = PluginRegistry.LoadGradientsAsync();

        GaeaPresence.Start();
        ProtocolRegistration.Register();

        if (!string.IsNullOrWhiteSpace(O.Arguments.Build))
        {
            // The build runner initialises the devices itself when its build starts.
            MainWindow = new SwarmBuilder { FilePath = O.Arguments.Build };
            MainWindow.Show();
            return;
        }

        O.Shell = new Shell();
        // The start page opens the project named on the command line; without it, the project
        // opens once the Shell has loaded (this handler runs after Shell_Loaded).
        if (O.Arguments.NoStart && StartFile is { } file)
        {
            O.Shell.Loaded += (_, _) =>
            {
                ProjectSession.loadingMode = LoadingMechanism.Normal;
                O.Shell.OpenFile(file);
            };
        }
        MainWindow = O.Shell;
        O.Shell.Show();

        // The licence check raises Session's licence events, which the Shell handles.
        _ = ProjectSession.LoadLicenseAsync();

        Sycl.Initialize();
        if (!O.Arguments.CPUOnly && User.Current.Compute?.Backends is { Count: > 0 })
        {
            await SyclLoader.LoadBackendsAsync(User.Current.Compute.Backends);
        }

        Initiated = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ProtocolWatcher.Stop();
        GaeaPresence.Stop();
        base.OnExit(e);
    }
}
