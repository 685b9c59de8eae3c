// Start of Watson: shows the Tasker window, which offers its jobs and exits when one is done.
namespace Watson;

internal static class Program
{
    [STAThread]
    private static void Main() => new System.Windows.Application().Run(new Tasker());
}
