// BrowserWindow: the editor's help and guide viewer. Markdown (text or a .md file) shows in a Markdown viewer,
// any other address (HTML pages, web forms) in WebView2; relative addresses are read from the program's folder.
using System.IO;
using System.Windows;
using MdXaml;
using Microsoft.Web.WebView2.Wpf;

namespace DalsaTec.Gaea.Dialogs;

public class BrowserWindow : Window
{
    private readonly string style;
    private readonly BrowserCssMode cssMode;

    public BrowserWindow(string title, Uri uri, BrowserWindowMode mode = BrowserWindowMode.Normal, Window owner = null, string style = null, BrowserCssMode cssMode = BrowserCssMode.Append)
        : this(title, mode, owner, style, cssMode)
    {
        var address = uri.IsAbsoluteUri ? uri : new Uri(Path.Combine(AppContext.BaseDirectory, uri.OriginalString));
        if (address.IsFile && Path.GetExtension(address.LocalPath).Equals(".md", StringComparison.OrdinalIgnoreCase))
            Content = new MarkdownScrollViewer { Markdown = File.ReadAllText(address.LocalPath) };
        else
            ShowPage(address);
    }

    /// <summary>Shows Markdown text (the viewer takes no base folder: <paramref name="basePath"/> is not used).</summary>
    public BrowserWindow(string title, string markdown, string basePath, Window owner, BrowserCssMode cssMode, BrowserWindowMode mode)
        : this(title, mode, owner, null, cssMode)
    {
        Content = new MarkdownScrollViewer { Markdown = markdown };
    }

    public static BrowserWindow FromUrl(string title, string url, BrowserWindowMode mode, Window owner, string style, BrowserCssMode cssMode) =>
        new(title, new Uri(url, UriKind.Absolute), mode, owner, style, cssMode);

    private BrowserWindow(string title, BrowserWindowMode mode, Window owner, string style, BrowserCssMode cssMode)
    {
        Title = title;
        Owner = owner;
        this.style = style;
        this.cssMode = cssMode;
        (Width, Height) = mode switch
        {
            BrowserWindowMode.SmallSquare => (600d, 600d),
            BrowserWindowMode.Sidebar => (480d, SystemParameters.WorkArea.Height),
            _ => (1000d, 800d),
        };
        if (mode == BrowserWindowMode.Sidebar)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = SystemParameters.WorkArea.Right - Width;
            Top = SystemParameters.WorkArea.Top;
        }
        else WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        if (mode == BrowserWindowMode.Maximized) WindowState = WindowState.Maximized;
    }

    private void ShowPage(Uri address)
    {
        var view = new WebView2 { Source = address };
        // The given CSS is added to each loaded page's styles, or replaces them.
        if (!string.IsNullOrEmpty(style))
            view.NavigationCompleted += (_, _) => view.ExecuteScriptAsync(
                (cssMode == BrowserCssMode.Replace ? "document.querySelectorAll('style,link[rel=stylesheet]').forEach(e=>e.remove());" : "") +
                $"var s=document.createElement('style');s.textContent={Newtonsoft.Json.JsonConvert.ToString(style)};document.head.appendChild(s);");
        Content = view;
    }
}
