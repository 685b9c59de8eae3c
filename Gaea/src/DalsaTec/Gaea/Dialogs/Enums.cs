/*
 * Browser dialog options: whether CSS is appended or replaced, and the window size modes.
 */
namespace DalsaTec.Gaea.Dialogs;

public enum BrowserCssMode
{
    Append,
    Replace
}

public enum BrowserWindowMode
{
    Normal,
    SmallSquare,
    Sidebar,
    Maximized
}
