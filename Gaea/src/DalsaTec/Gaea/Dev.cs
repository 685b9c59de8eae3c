// Developer mode of the editor: set by the --dev command-line switch (Arguments.Dev).
namespace DalsaTec.Gaea;

internal static class Dev
{
    internal static bool Active => O.Arguments?.Dev ?? false;
}
