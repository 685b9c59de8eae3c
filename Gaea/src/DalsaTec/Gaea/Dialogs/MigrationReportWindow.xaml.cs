/*
 * Shows a migration report in an embedded WebView2 browser, and switches to a plain-text listing
 * when the report can't be read or the browser fails. The report is either read from a file in the
 * constructor or passed in memory. On load, an in-memory report is written to a fresh temp folder,
 * and a per-window virtual host is mapped to the report's folder so the page loads over https.
 * Every navigation except the report page is cancelled; user clicks on node links are parsed and,
 * when they match a report entry, the graph jumps to that node. The closing, ready and fallback
 * flags are shared by all handlers so late events after close or failure are ignored.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using DalsaTec.Gaea.Engine.Services.IO;
using Serilog;
using System.IO;

namespace DalsaTec.Gaea.Dialogs {
    /// <summary>Native WebView2 viewer for migration reports.</summary>
    public partial class MigrationReportWindow : Window {
        /// <summary>
        /// A new GUID per window gives each window its own virtual host name, so two open report
        /// windows never share one folder mapping; the .invalid top-level domain can't resolve to a
        /// real site.
        /// </summary>
        private readonly string reportHost = "migration-report-" + Guid.NewGuid().ToString("N") + ".gaea.invalid";
        /// <summary>
        /// This host is never mapped to a folder: navigations to it are always cancelled and only
        /// read as node-location requests.
        /// </summary>
        private const string NodeHost = "migration.gaea.invalid";
        /// <summary>
        /// OnNavigationStarting compares URIs against this string ordinally, so the escaping here
        /// decides whether the report page itself is let through; for example a file "my
        /// report.html" gives ".../my%20report.html".
        /// </summary>
        private string ReportUri { get { return "https://" + reportHost + "/" + (sourcePath == null ? "report.html" : Uri.EscapeDataString(Path.GetFileName(sourcePath))); } }
        private readonly MigrationReport report;
        private readonly string sourcePath;
        /// <summary>
        /// Set by the path constructor instead of throwing, so the window still opens and OnLoaded
        /// shows the text fallback.
        /// </summary>
        private readonly Exception readError;
        /// <summary>
        /// Only set for in-memory reports; OnClosed deletes it recursively.
        /// </summary>
        private string temporaryFolder;
        private CoreWebView2 core;
        /// <summary>
        /// Id of the navigation to ReportUri; OnNavigationCompleted ignores completions of every
        /// other navigation.
        /// </summary>
        private ulong? reportNavigationId = null;
        /// <summary>
        /// ready turns true once the report page has loaded and gates node links; closing or
        /// fallback being set stops later handlers from changing the window.
        /// </summary>
        private bool closing = false, ready = false, fallback = false;

        /// <summary>
        /// When reading fails, report stays null and only readError is kept; later code checks
        /// readError or report before using it.
        /// </summary>
        public MigrationReportWindow(string path) { InitializeComponent(); sourcePath = path; try { report = MigrationReportVisualizer.Read(path); } catch (Exception e) { readError = e; } ConfigureWindow(); }
        /// <summary>
        /// A null report is rejected here because the fallback listing and node lookup read its
        /// members.
        /// </summary>
        public MigrationReportWindow(MigrationReport report) { InitializeComponent(); this.report = report ?? throw new ArgumentNullException("report"); ConfigureWindow(); }
        /// <summary>
        /// The status shows the path, else the report's original name, else a generic title; Loaded
        /// and Closed drive the rest of the window's life.
        /// </summary>
        private void ConfigureWindow() { Dark.Net.DarkNet.Instance.SetWindowThemeWpf((Window)this, Dark.Net.Theme.Dark, null);  StatusText.Text = sourcePath ?? report?.OriginalName ?? "Migration report"; Loaded += OnLoaded; Closed += OnClosed; }

        /// <summary>
        /// async void, so everything that can throw is inside the try and ends in the text fallback
        /// instead of escaping.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e) {
            if (readError != null) { ShowFallback(readError); return; }
            try {
                CoreWebView2Environment environment;
                // A file-based report is served from its own directory, so its neighbouring files
                // resolve; an in-memory report is first written to a unique folder named by
                // process id and GUID.
                if (sourcePath != null) environment = await CoreWebView2Environment.CreateAsync();
                else {
                    temporaryFolder = Path.Combine(Path.GetTempPath(), "GaeaMigrationReport-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(temporaryFolder);
                    MigrationReportVisualizer.Write(report, temporaryFolder);
                    environment = await CoreWebView2Environment.CreateAsync();
                }
                await Browser.EnsureCoreWebView2Async(environment);
                core = Browser.CoreWebView2;
                // Handlers are attached before Source is set so the first navigation to ReportUri
                // is recorded.
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.NewWindowRequested += OnNewWindowRequested;
                core.ProcessFailed += OnProcessFailed;
                core.DownloadStarting += OnDownloadStarting;
                // Deny keeps other origins from loading the mapped files; pages under this host
                // can still use them.
                core.SetVirtualHostNameToFolderMapping(reportHost, sourcePath != null ? Path.GetDirectoryName(Path.GetFullPath(sourcePath)) : temporaryFolder, CoreWebView2HostResourceAccessKind.Deny);
                // Setting Source starts the navigation that OnNavigationStarting records as the
                // report's.
                Browser.Source = new Uri(ReportUri);
            } catch (Exception exception) { ShowFallback(exception); }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            // The report page is allowed and its navigation id kept; everything else, including
            // outside links, is cancelled on the next line.
            if (string.Equals(e.Uri, ReportUri, StringComparison.Ordinal)) { reportNavigationId = e.NavigationId; return; }
            e.Cancel = true;
            // Only a user-initiated https link to NodeHost on the default port and without user
            // info, after the report has loaded and while the window is open, goes on.
            if (!ready || closing || fallback || !e.IsUserInitiated || !Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != NodeHost || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)) return;
            string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length != 3 || segments[0] != "node" || !int.TryParse(segments[2], out int id)) return;
            // The terrain id is unescaped after splitting, so an escaped slash inside it can't add
            // a segment.
            string terrainId = Uri.UnescapeDataString(segments[1]);
            // Only ids listed in the report's entries or dummies are acted on.
            if (!report.Entries.Any(x => x.TerrainId == terrainId && x.NodeId == id) && !report.Dummies.Any(x => x.TerrainId == terrainId && x.NodeId == id)) return;
            // Deferred to the dispatcher so graph work runs after this handler returns; closing is
            // checked again because the window may close in between.
            Dispatcher.BeginInvoke(new Action(() => { if (!closing) NavigateToNode(terrainId, id); }));
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            // Completions after close or fallback, and those of other navigations, are ignored.
            if (closing || fallback || reportNavigationId != e.NavigationId) return;
            if (!e.IsSuccess) { ShowFallback(new InvalidOperationException("Report navigation failed: " + e.WebErrorStatus)); return; }
            ready = true; LoadingPanel.Visibility = Visibility.Collapsed; Browser.Visibility = Visibility.Visible; StatusText.Text = sourcePath ?? report.OriginalName ?? "Migration report";
        }

        /// <summary>
        /// Has an effect only when the open project and terrain match the report; otherwise, or
        /// when the node is gone, it just updates the status text.
        /// </summary>
        private void NavigateToNode(string terrainId, int id) {
            try {
                // Ids are compared as strings, ignoring case.
                if (ProjectSession.project == null || ProjectSession.Terrain == null || !string.Equals(Convert.ToString(ProjectSession.project.Id), report.ProjectId, StringComparison.OrdinalIgnoreCase) || !string.Equals(Convert.ToString(ProjectSession.Terrain.Id), terrainId, StringComparison.OrdinalIgnoreCase)) {
                    StatusText.Text = "Open the matching project and terrain to locate this node."; return;
                }
                Engine.Fx.Node target = G.Nodes.FirstOrDefault(n => n.Id == id);
                NodeElement element = target == null ? null : ElementHelper.NodeElement(target);
                if (element == null) { StatusText.Text = $"Node #{id} is no longer available in the current graph."; return; }
                // Owner is activated so focus moves to the window showing the selected node.
                element.GoToLocation(); element.Select(); Owner?.Activate(); StatusText.Text = $"Located {target.Name} (#{id}).";
            } catch (Exception exception) { StatusText.Text = "Could not locate node: " + exception.Message; Log.Warning(exception, "Migration report node navigation failed"); }
        }

        /// <summary>
        /// Marking it handled without giving a new window suppresses pop-ups.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) => e.Handled = true;
        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) => e.Cancel = true;
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) {
            // Only exits of the browser or renderer process switch to the fallback; other failure
            // kinds are ignored.
            if (e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited)) return;
            Dispatcher.BeginInvoke(new Action(() => { if (!closing) ShowFallback(new InvalidOperationException("WebView2 process failed: " + e.ProcessFailedKind)); }));
        }

        private void ShowFallback(Exception ex) {
            // Runs at most once and never after close; clearing ready stops node links from being
            // handled.
            if (closing || fallback) return; fallback = true; ready = false; Log.Warning(ex, "Migration report viewer failed");
            LoadingPanel.Visibility = Visibility.Collapsed; Browser.Visibility = Visibility.Collapsed; FallbackText.Visibility = Visibility.Visible; StatusText.Text = "HTML viewer unavailable. Text fallback.";
            StringBuilder text = new("Could not display the migration report.\n" + ex.Message + "\n\n");
            // report is null when reading failed, in which case only the error message is shown.
            if (report != null) { text.AppendLine(report.OriginalName).AppendLine(); foreach (var x in report.Entries) text.AppendLine(x.NodeName + " #" + x.NodeId + " — " + x.Action).AppendLine(x.Description).AppendLine(); foreach (var x in report.Dummies) text.AppendLine("Dummy: " + x.NodeName + " #" + x.NodeId + " — " + x.OriginalType).AppendLine(x.Reason).AppendLine(x.OriginalJson).AppendLine(); }
            FallbackText.Text = text.ToString();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private void OnClosed(object sender, EventArgs e) {
            // Set first so callbacks already queued on the dispatcher see the window as closed.
            closing = true; ready = false;
            // Each cleanup step has its own try so a failure in one doesn't skip the others.
            try { if (core != null) { core.NavigationStarting -= OnNavigationStarting; core.NavigationCompleted -= OnNavigationCompleted; core.NewWindowRequested -= OnNewWindowRequested; core.ProcessFailed -= OnProcessFailed; core.DownloadStarting -= OnDownloadStarting; core.ClearVirtualHostNameToFolderMapping(reportHost); } }
            catch (Exception exception) { Log.Debug(exception, "Migration report WebView2 cleanup"); }
            try { Browser.Dispose(); } catch (Exception exception) { Log.Debug(exception, "Migration report WebView2 disposal"); }
            try { if (temporaryFolder != null) Directory.Delete(temporaryFolder, true); } catch (Exception exception) { Log.Debug(exception, "Migration report temporary file cleanup"); }
        }
    }
}
