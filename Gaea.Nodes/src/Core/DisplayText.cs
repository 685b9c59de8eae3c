/* The display texts nodes write as _("..."): names, ports and parameters, shown as written. */

namespace DalsaTec.Gaea.Nodes;

internal static class DisplayText
{
    internal static string _(string text) => text;
}
