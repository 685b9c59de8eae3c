/*
 * Turns a MigrationReport into a single self-contained HTML page, writes it to disk, and reads the
 * report data back out of a saved page. Before rendering, CaptureToolboxCategories fills in
 * missing toolbox categories on entries and dummies, drawing on dummy data, the matching open
 * terrain, and an optional callback. ToHtml inlines the stylesheet, SVG icons and a script whose
 * SHA-256 hash is pinned in a Content-Security-Policy. Only non-interactive pages also carry the
 * base64-encoded serialized report after a marker comment, and Read parses exactly that tail. The
 * assets are read from the resources folder on first use and shared by every later render.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.IO;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace DalsaTec.Gaea.Dialogs
{
    public static class MigrationReportVisualizer
    {
        /// <summary>
        /// 128 MiB (134,217,728 bytes). SaveNextTo checks it against the UTF-8 size of the
        /// generated page, and Read checks it against the file length before loading the file.
        /// </summary>
        private const long MaxReportBytes = 128L * 1024 * 1024;
        /// <summary>
        /// Opens an HTML comment that holds the payload and is closed by "--&gt;". Base64 output
        /// never contains '-' or '&gt;', so the first "--&gt;" after the marker ends the payload.
        /// </summary>
        private const string Marker = "<!--GAEA-MIGRATION-V1:";
        /// <summary>
        /// Case-insensitive. Besides giving each category its colour, the keys act as the list of
        /// accepted categories: CaptureToolboxCategories discards any other value, and NodeLink
        /// adds no colour for it.
        /// </summary>
        private static readonly Dictionary<string, string> ToolboxColors = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Primitive", "#94ac5c" },
            { "Terrain",   "#55a07a" },
            { "Modify",    "#5892a5" },
            { "Surface",   "#A2DCBE" },
            { "Simulate",  "#d39467" },
            { "Derive",    "#ad5590" },
            { "Colorize",  "#60538f" },
            { "Output",    "#c86275" },
            { "Utility",   "#B390A6" },
            { "Plugins",   "#8D9396" },
            { "Macro",     "#55a07a" }
        };
        private static readonly Lazy<string> Styles = new(() => Asset("report.css"));
        private static readonly Lazy<string> SearchScript = new(() => Asset("report.js"));
        /// <summary>
        /// Settings keep the icon file a plain name-to-SVG string map. A file that deserializes to
        /// null fails here. Because Lazy caches exceptions by default, a missing or bad asset fails
        /// again on every later render.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> Icons = new(() => (JsonConvert.DeserializeObject<Dictionary<string, string>>(Asset("icons.json"), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore }) ?? throw new InvalidDataException("Invalid migration report icons.")));

        /// <summary>
        /// Last-resort lookup taking a terrain id, a node id and a text value (a dummy's
        /// OriginalType, or an entry's NodeName). It returns a category name or null.
        /// </summary>
        public static Func<string, int, string?, string?>? ResolveToolboxCategory { get; set; }

        /// <summary>
        /// Resolves categories in priority order: a value already stored, then a dummy's category,
        /// then the open terrain (only when it belongs to this report's project), then
        /// ResolveToolboxCategory. It mutates report.Entries and report.Dummies in place.
        /// </summary>
        public static void CaptureToolboxCategories(MigrationReport report)
        {
            ArgumentNullException.ThrowIfNull(report);
            var (project, terrain) = (ProjectSession.project, ProjectSession.Terrain);
            // The live terrain counts only when both a project and a terrain are open and the
            // project id equals report.ProjectId, ignoring case.
            bool current = project is not null && terrain is not null
                && string.Equals(Convert.ToString(project.Id), report.ProjectId, StringComparison.OrdinalIgnoreCase);
            // Only the single terrain currently in the session can supply live categories. Entries
            // for other terrains fall through to the callback.
            string? terrainId = current ? Convert.ToString(terrain!.Id) : null;
            var currentCategories = current
                ? terrain!.Nodes.Values.ToDictionary(n => n.Id, n => n.Metadata.Toolbox.ToString())
                : new Dictionary<int, string?>();
            // Maps (terrain, node id) to a category already checked against ToolboxColors. If two
            // dummies share a key, the later one wins.
            var dummies = new Dictionary<(string Terrain, int Id), string>();
            foreach (var dummy in report.Dummies)
            {
                string? category = dummy.ToolboxCategory ??
                    ResolveToolboxCategory?.Invoke(dummy.TerrainId, dummy.NodeId, dummy.OriginalType);
                if (category is not null && ToolboxColors.ContainsKey(category))
                    dummies[(dummy.TerrainId, dummy.NodeId)] = category;
            }

            for (int i = 0; i < report.Entries.Count; i++)
            {
                var e = report.Entries[i];
                // Skips project-level entries, which have no node id, and entries that already
                // have a category.
                if (e.NodeId is not { } id || e.ToolboxCategory is not null) continue;
                string? category = null;
                // A node that the report lists as a dummy never takes its category from the open
                // terrain, even when that dummy has no category of its own. Only the dummy map or
                // the callback can supply it.
                if (dummies.TryGetValue((e.TerrainId, id), out string? known))
                    category = known;
                else if (!report.Dummies.Any(d => d.TerrainId == e.TerrainId && d.NodeId == id))
                {
                    // On a miss, TryGetValue leaves category null, so the callback below still
                    // runs.
                    if (terrainId is not null && string.Equals(e.TerrainId, terrainId, StringComparison.OrdinalIgnoreCase))
                        currentCategories.TryGetValue(id, out category);
                }
                category ??= ResolveToolboxCategory?.Invoke(e.TerrainId, id, e.NodeName);
                // Entries are records, so a copy made with `with` replaces the list slot.
                // Categories unknown to ToolboxColors are dropped.
                if (category is not null && ToolboxColors.ContainsKey(category))
                    report.Entries[i] = e with { ToolboxCategory = category };
            }
            // Back-fills dummies from the validated map. A dummy whose category was stored already
            // is left unchanged.
            for (int i = 0; i < report.Dummies.Count; i++)
            {
                var dummy = report.Dummies[i];
                if (dummy.ToolboxCategory is null &&
                    dummies.TryGetValue((dummy.TerrainId, dummy.NodeId), out string? category))
                    report.Dummies[i] = dummy with { ToolboxCategory = category };
            }
        }

        /// <summary>Writes the interactive report as report.html into the folder the migration window serves.</summary>
        public static void Write(MigrationReport report, string folder)
        {
            // Interactive output: node names become links, and no payload is embedded. It has no
            // size check, so Read cannot reopen this file.
            CaptureToolboxCategories(report);
            File.WriteAllText(Path.Combine(folder, "report.html"), ToHtml(report, true), new UTF8Encoding(false));
        }

        /// <summary>Writes a report next to the opened file and returns its path.</summary>
        public static string SaveNextTo(MigrationReport report, string originalFile)
        {
            // Example: "C:\Maps\Valley.terrain" gives "C:\Maps\MigrationReport_Valley.html".
            string full = Path.GetFullPath(originalFile);
            // Set before rendering so the page header shows the opened file's name.
            report.OriginalName = Path.GetFileName(full);
            string target = Path.Combine(Path.GetDirectoryName(full)!,
                "MigrationReport_" + Path.GetFileNameWithoutExtension(full) + ".html");
            CaptureToolboxCategories(report);
            string html = ToHtml(report);
            // Checks before writing, so an oversized report leaves no file behind.
            if (Encoding.UTF8.GetByteCount(html) > MaxReportBytes)
                throw new IOException("Migration report exceeds the supported size limit.");
            // UTF-8 without a byte-order mark, matching Write.
            File.WriteAllText(target, html, new UTF8Encoding(false));
            return target;
        }

        public static MigrationReport Read(string path)
        {
            // Rejects large files by their length before reading them into memory.
            if (new FileInfo(path).Length > MaxReportBytes) throw new InvalidDataException("Report is too large.");
            string html = File.ReadAllText(path);
            // Uses the first marker and the first "-->" after it. Invalid base64 makes
            // Convert.FromBase64String throw a FormatException.
            int start = html.IndexOf(Marker, StringComparison.Ordinal);
            if (start < 0) throw new InvalidDataException("Not a Gaea migration report.");
            start += Marker.Length;
            int end = html.IndexOf("-->", start, StringComparison.Ordinal);
            if (end < 0) throw new InvalidDataException("Incomplete report.");
            return MigrationReport.ReadPayload(Encoding.UTF8.GetString(Convert.FromBase64String(html[start..end])));
        }

        /// <summary>
        /// Null becomes an empty string, so callers can pass optional fields directly.
        /// </summary>
        private static string E(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
        /// <summary>
        /// Builds the node label. With no name it shows "Project" when there is no id and "Node"
        /// when there is one, and an id adds a "#12"-style badge.
        /// </summary>
        private static string NodeLink(string? terrain, int? id, string? name, bool interactive, string? category)
        {
            string label = E(name ?? (id is null ? "Project" : "Node"));
            if (id is { } value) label += " <span class=\"node-id\">#" + value.ToString() + "</span>";
            // A known category sets the --node-color CSS custom property. Any other category gets
            // no style attribute.
            string style = category is not null && ToolboxColors.TryGetValue(category, out string? color)
                ? " style=\"--node-color:" + color + "\"" : "";
            // A plain span is used when output is not interactive, or when no node id or terrain
            // is known to target.
            if (!interactive || id is null || string.IsNullOrEmpty(terrain))
                return "<span class=\"node-name\"" + style + ">" + label + "</span>";
            // The terrain id is URI-escaped and then HTML-encoded for the attribute. For example,
            // terrain "a b" with node 12 gives the path segment "a%20b/12".
            return "<a class=\"node-link node-name\"" + style + " href=\""
                + "https://migration.gaea.invalid/node/" + E(Uri.EscapeDataString(terrain)) + "/" + id.Value.ToString() + "\">"
                + label + " " + Icon("arrow-up-right") + "</a>";
        }

        public static string ToHtml(MigrationReport report, bool interactive = false)
        {
            ArgumentNullException.ThrowIfNull(report);
            var entries = report.Entries;
            var dummies = report.Dummies;
            // HTML parsing turns CRLF and lone CR into LF before the browser hashes an inline
            // script. Normalizing here first keeps the CSP hash equal to what the browser
            // computes.
            string script = SearchScript.Value.Replace("\r\n", "\n").Replace("\r", "\n");
            // The same normalized string is inlined below. The CSP then lets only this exact
            // script run, with default-src 'none' blocking other sources.
            string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(script)));
            StringBuilder b = new();
            b.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
             .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; script-src 'sha256-")
             .Append(hash).Append("'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">")
             .Append("<title>Gaea Migration Report</title><style>").Append(Styles.Value).Append("</style></head><body><main>");
            // Computed once and reused for the "Review items" metric and for choosing the warning
            // or success notice.
            int attention = entries.Count(MigrationReport.NeedsAttention);
            b.Append("<header><div class=\"eyebrow\">GAEA / PROJECT COMPATIBILITY</div><h1>Migration report</h1><div class=\"filename\">")
             .Append(E(report.OriginalName ?? "Untitled project")).Append("</div><div class=\"muted\">Source version ")
             .Append(E(report.OriginalVersion ?? "Unknown")).Append(" · ").Append(E(report.Created.ToString("yyyy-MM-dd HH:mm:ss zzz")))
             .Append("</div></header>");
            b.Append("<div class=\"summary\">");
            // Local helper for one summary card. The kind sets the CSS class and, through
            // StatusIcon, the icon; "updated" falls back to the list icon.
            void Metric(string title, int count, string kind) => b.Append($"<div class=\"metric {kind}\"><strong>{count}</strong><span>{StatusIcon(kind)}{E(title)}</span></div>");
            Metric("Changes", entries.Count, "updated");
            Metric("Migrated", entries.Count(e => MigrationReport.Kind(e) == "success"), "success");
            Metric("Added", entries.Count(e => MigrationReport.Kind(e) == "added"), "added");
            Metric("Removed", entries.Count(e => MigrationReport.Kind(e) == "removed"), "removed");
            Metric("Review items", attention, "warning");
            Metric("Dummy nodes", dummies.Count, "failure");
            b.Append("</div>");
            // Any entry needing attention, or any dummy at all, switches the page to the warning
            // notice.
            bool hasIssues = attention > 0 || dummies.Count > 0;
            if (hasIssues)
                b.Append("<aside class=\"notice warning\"><strong>")
                 .Append(Icon("alert-triangle"))
                 .Append("Review required</strong>")
                 .Append("<p>Some data or connections could not be carried forward exactly. Review the affected nodes before building or saving the project.</p>")
                 .Append("</aside>");
            else
                b.Append("<aside class=\"notice success\"><strong>")
                 .Append(Icon("circle-check"))
                 .Append("No reported issues requiring attention</strong><p>Recorded compatibility changes are listed below. This is not a guarantee of identical terrain output.</p></aside>");
            b.Append("<p class=\"muted\">").Append(interactive ? "Select a node name to locate it in the matching open terrain." : "Open this report in Gaea to locate affected nodes.").Append("</p>");
            // The panel starts hidden. Its data-filter values match the data-kind values written
            // on items ("success", "added", "removed", "dummy"), plus "all" and "attention", which
            // match nothing and data-attention respectively.
            b.Append("<div id=\"tools\" class=\"tools\" hidden>\n  <label class=\"search-label\" for=\"search\">Search report</label>\n  <div class=\"search-row\"><div class=\"search-field\">");
            b.Append(Icon("search"));
            b.Append("<input id=\"search\" type=\"search\" placeholder=\"Node, ID, port, action, or JSON…\" autocomplete=\"off\"></div><button id=\"clear\" type=\"button\">");
            b.Append(Icon("x"));
            b.Append("Clear</button></div>\n  <div class=\"filter-row\" role=\"group\" aria-label=\"Filter report\">\n    <button type=\"button\" data-filter=\"all\" aria-pressed=\"true\">");
            b.Append(Icon("list-details")); b.Append(" All</button>\n    <button type=\"button\" data-filter=\"attention\" aria-pressed=\"false\">");
            b.Append(Icon("alert-triangle")); b.Append(" Needs attention</button>\n    <button type=\"button\" data-filter=\"success\" aria-pressed=\"false\">");
            b.Append(Icon("circle-check")); b.Append(" Migrated</button>\n    <button type=\"button\" data-filter=\"added\" aria-pressed=\"false\">");
            b.Append(Icon("circle-plus")); b.Append(" Added</button>\n    <button type=\"button\" data-filter=\"removed\" aria-pressed=\"false\">");
            b.Append(Icon("circle-minus")); b.Append(" Removed</button>\n    <button type=\"button\" data-filter=\"dummy\" aria-pressed=\"false\">");
            b.Append(Icon("box")); b.Append(" Dummies</button>\n    <span id=\"results\" class=\"muted\" aria-live=\"polite\"></span>\n  </div>\n</div>");
            if (dummies.Count > 0)
            {
                b.Append("<section data-section><div class=\"section-title\"><h2>")
                 .Append(Icon("box")).Append("Dummy nodes</h2><span class=\"count failure\">")
                 .Append(dummies.Count).Append("</span></div><p class=\"muted\">Placeholder nodes preserve recoverable legacy data. Expand a node to inspect its JSON.</p><div class=\"dummy-list\">");
                foreach (var d in dummies)
                {
                    // Every dummy is tagged data-kind "dummy" and data-attention "true", whatever
                    // its content.
                    b.Append("<article class=\"dummy-item\" data-item data-kind=\"dummy\" data-attention=\"true\"><div class=\"dummy-head\"><div><div class=\"node-title\">")
                     .Append(NodeLink(d.TerrainId, d.NodeId, d.NodeName, interactive, d.ToolboxCategory))
                     .Append("</div><div class=\"type\">").Append(E(d.OriginalType ?? "Original type not recorded"))
                     .Append("</div></div><span class=\"tag failure\">")
                     .Append(Icon("circle-x"))
                     .Append("Placeholder</span></div><p>")
                     .Append(E(d.Reason)).Append("</p>");
                    // CompleteSnapshot only changes the summary label. The JSON is HTML-encoded
                    // inside the pre block.
                    if (!string.IsNullOrEmpty(d.OriginalJson))
                        b.Append("<details><summary>")
                         .Append(Icon("chevron-right"))
                         .Append(Icon("code"))
                         .Append(d.CompleteSnapshot ? "View original node JSON" : "View recovered JSON (partial)")
                         .Append("</summary><pre tabindex=\"0\">")
                         .Append(E(d.OriginalJson)).Append("</pre></details>");
                    else b.Append("<p class=\"muted\">Original JSON was not captured by this report version.</p>");
                    b.Append("</article>");
                }
                b.Append("</div></section>");
            }
            // Grouping on the boolean and sorting descending puts the "Requires attention" group
            // first. An empty group produces no section. For example, 3 flagged and 5 other
            // entries give sections counted 3 and 5.
            foreach (var group in entries.GroupBy(MigrationReport.NeedsAttention).OrderByDescending(g => g.Key))
            {
                b.Append("<section data-section><div class=\"section-title\"><h2>")
                 .Append(Icon(group.Key ? "alert-triangle" : "list-details"))
                 .Append(group.Key ? "Requires attention" : "Other changes")
                 .Append("</h2><span class=\"count ")
                 .Append(group.Key ? "warning" : "updated")
                 .Append("\">").Append(group.Count()).Append("</span></div>")
                 .Append("<div class=\"table-wrap\"><table><thead><tr><th>Node</th><th>Action</th><th>Details</th></tr></thead><tbody>");
                foreach (var e in group)
                {
                    // One kind string drives the row's data-kind, the tag's CSS class and its
                    // status icon.
                    string kind = MigrationReport.Kind(e);
                    b.Append("<tr data-item data-kind=\"").Append(kind).Append("\" data-attention=\"")
                     .Append(MigrationReport.NeedsAttention(e) ? "true" : "false").Append("\">")
                     .Append("<td>").Append(NodeLink(e.TerrainId, e.NodeId, e.NodeName, interactive, e.ToolboxCategory)).Append("</td>")
                     .Append("<td><span class=\"tag ").Append(kind).Append("\">")
                     .Append(StatusIcon(kind)).Append(E(e.Action)).Append("</span></td>")
                     .Append("<td class=\"description\">").Append(Description(e.Description)).Append("</td></tr>");
                }
                b.Append("</tbody></table></div></section>");
            }
            b.Append("<p id=\"empty\" class=\"empty\" hidden>No matching entries. Try a different search or filter.</p><footer>Gaea · Project migration report</footer></main><script>")
             .Append(script).Append("</script></body>");
            // Emitted after </body>, and only for non-interactive pages, which are the ones Read
            // can parse.
            if (!interactive) b.Append(Marker).Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(report.SerializePayload()))).Append("-->");
            b.Append("</html>");
            return b.ToString();
        }

        private static string Asset(string name)
        {
            // Assets come from a MigrationReport subfolder of the resources path. A missing file
            // raises FileNotFoundException carrying that path.
            string path = Path.Combine(Paths.Resources, "MigrationReport", name);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : throw new FileNotFoundException("Missing migration report asset.", path);
        }

        private static string Icon(string name)
        {
            // An unknown icon name yields an empty string, so the markup simply has no icon.
            return Icons.Value.TryGetValue(name, out string? svg) ? svg : "";
        }

        /// <summary>
        /// Maps a status kind to its icon. Any other kind, such as "updated", gets the list icon.
        /// </summary>
        private static string StatusIcon(string kind) => Icon(kind switch
        {
            "success" => "circle-check",
            "added" => "circle-plus",
            "removed" => "circle-minus",
            "warning" => "alert-triangle",
            "failure" => "circle-x",
            _ => "list-details"
        });
        /// <summary>
        /// Encodes first so that the SVG markup inserted afterwards is not escaped. Both the
        /// literal arrows and their numeric-entity forms are replaced, so the swap works whichever
        /// form the encoder outputs.
        /// </summary>
        private static string Description(string text) => E(text)
            .Replace("→", Icon("arrow-right"))
            .Replace("&#8594;", Icon("arrow-right"))
            .Replace("↗", Icon("arrow-up-right"))
            .Replace("&#8599;", Icon("arrow-up-right"));
    }
}
