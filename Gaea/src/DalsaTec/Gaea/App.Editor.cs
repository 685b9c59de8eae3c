// Members of the editor application that its windows read.
namespace DalsaTec.Gaea;

public partial class App
{
    /// <summary>The editor's version (the version of this program's assembly).</summary>
    internal static Version GaeaVersion => typeof(App).Assembly.GetName().Version;
}
