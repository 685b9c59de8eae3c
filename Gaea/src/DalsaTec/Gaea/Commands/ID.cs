/*
 * Supplies the string ids that name commands, each a dot-separated prefix such as "file", "node"
 * or "window" followed by a lowercase, mostly hyphenated action. The members are public const
 * strings, so C# copies their values into every assembly that uses them, and changing a value here
 * means rebuilding those callers too. As constants they can also appear in attribute arguments and
 * switch case labels. No two constants share a value, so each string names one command. The
 * grouping exists only in the text: nothing here parses or checks it.
 */
namespace DalsaTec.Gaea.Commands;

public static class ID
{
    /// <summary>
    /// The "shell." prefix is split across two blocks: these five and the set that starts at
    /// ShellOptions further down.
    /// </summary>
    public const string ShellAbout = "shell.about";
    public const string ShellGaeaButton = "shell.gaea-button";
    public const string ShellQuickNavigation = "shell.quick-navigation";
    public const string ShellCancelOrReset = "shell.cancel-or-reset";
    public const string ShellManualCancellationReset = "shell.manual-cancellation-reset";

    /// <summary>
    /// The "file." values follow their constant names word for word, lowercased and hyphenated; for
    /// example, FileSaveIncremental is "file.save-incremental".
    /// </summary>
    public const string FileNew = "file.new";
    public const string FileNewTemplate = "file.new-template";
    public const string FileOpen = "file.open";
    public const string FileOpenLast = "file.open-last";
    public const string FileOpenLatestAutosave = "file.open-latest-autosave";
    public const string FileOpenLastStateDebug = "file.open-last-state-debug";
    public const string FileOpenExamples = "file.open-examples";
    public const string FileStartPage = "file.start-page";
    public const string FileSave = "file.save";
    public const string FileSaveAs = "file.save-as";
    public const string FileSaveIncremental = "file.save-incremental";
    public const string FileExportTemplate = "file.export-template";
    public const string FileRepair = "file.repair";
    public const string FileImportMacro = "file.import-macro";
    public const string FileImportGraph = "file.import-graph";
    public const string FileImportTorlet = "file.import-torlet";
    public const string FileImportImage = "file.import-image";
    public const string FileExportMacro = "file.export-macro";
    public const string FileExportGraph = "file.export-graph";
    public const string FileShare = "file.share";
    public const string FileExit = "file.exit";

    /// <summary>
    /// The property variants have their own ids. An exact comparison with "edit.copy" does not
    /// match "edit.copy-properties", but a prefix check on "edit.copy" matches both.
    /// </summary>
    public const string EditUndo = "edit.undo";
    public const string EditRedo = "edit.redo";
    public const string EditCut = "edit.cut";
    public const string EditCopy = "edit.copy";
    public const string EditPaste = "edit.paste";
    public const string EditCopyProperties = "edit.copy-properties";
    public const string EditPasteProperties = "edit.paste-properties";

    /// <summary>
    /// Graph values do not always follow the constant names word for word, so copy a value from
    /// here rather than rebuilding it from a name.
    /// </summary>
    public const string GraphNewTab = "graph.new-tab";
    public const string GraphAddNote = "graph.add-note";
    public const string GraphZoomExtents = "graph.zoom-extents";
    public const string GraphZoom100 = "graph.zoom-100";
    public const string GraphZoomIn = "graph.zoom-in";
    public const string GraphZoomOut = "graph.zoom-out";
    public const string GraphZoomSelection = "graph.zoom-selection";
    public const string GraphShowGrid = "graph.show-grid";
    public const string GraphSnapToGrid = "graph.snap-to-grid";
    public const string GraphSnapToItems = "graph.snap-to-items";
    public const string GraphCreateGroup = "graph.create-group";
    public const string GraphCreateStack = "graph.create-stack";
    public const string GraphSelectAll = "graph.select-all";
    public const string GraphConvertSelectedConnectionsToPortals = "graph.convert-selected-connections-to-portals";
    public const string GraphNavigateExistingNodes = "graph.navigate-existing-nodes";
    /// <summary>
    /// The four directional ids append ".up", ".down", ".left" or ".right" to "graph.nudge-nodes".
    /// They are the only graph values with a third dot-separated segment.
    /// </summary>
    public const string GraphNudge = "graph.nudge-nodes";
    public const string GraphNudgeUp = "graph.nudge-nodes.up";
    public const string GraphNudgeDown = "graph.nudge-nodes.down";
    public const string GraphNudgeLeft = "graph.nudge-nodes.left";
    public const string GraphNudgeRight = "graph.nudge-nodes.right";
    /// <summary>
    /// These ids put the noun before the action, so GraphDeleteConnection is
    /// "graph.connection-delete". The next two write their action as one word, as in
    /// "connection-interjectnode". GraphShowConnectionPopup keeps the verb first:
    /// "graph.show-connection-popup".
    /// </summary>
    public const string GraphDeleteConnection = "graph.connection-delete";
    public const string GraphInterjectNodeInConnection = "graph.connection-interjectnode";
    public const string GraphInsertChokepointInConnection = "graph.connection-insertchokepoint";
    public const string GraphShowConnectionPopup = "graph.show-connection-popup";

    /// <summary>
    /// Only two ids use the "group." prefix. Node and connection colours have separate "node." ids
    /// further down.
    /// </summary>
    public const string GroupSetColor = "group.set-color";
    public const string GroupSetIcon = "group.set-icon";

    /// <summary>
    /// Several node actions come as a single-target id and an "-all" variant, listed apart from
    /// each other: "node.mutate" here and "node.mutate-all" below, and likewise for "node.refresh".
    /// </summary>
    public const string NodeRename = "node.rename";
    public const string NodeDuplicate = "node.duplicate";
    public const string NodeDelete = "node.delete";
    public const string NodeConnect = "node.connect";
    public const string NodeDisconnect = "node.disconnect";
    public const string NodeRefresh = "node.refresh";
    public const string NodeBypass = "node.bypass";
    public const string NodeBookmark = "node.bookmark";
    public const string NodeLock = "node.lock";
    /// <summary>
    /// "node.lock-preview-toggle" puts "toggle" last, unlike "node.toggle-save" and the other
    /// toggle ids in this group, which put it first.
    /// </summary>
    public const string NodeLockPreviewToggle = "node.lock-preview-toggle";
    public const string NodeLockPreview = "node.lock-preview";
    public const string NodeToggleSave = "node.toggle-save";
    public const string NodeMarkForSave = "node.mark-for-save";
    public const string NodeResetDefaults = "node.reset-defaults";
    public const string NodeMutate = "node.mutate";
    public const string NodeShowViewport = "node.show-viewport";
    public const string NodeSelectAncestors = "node.select-ancestors";
    public const string NodeSelectDescendants = "node.select-descendants";
    public const string NodeGroupOrUngroup = "node.group-or-ungroup";
    public const string NodeCombineInputs = "node.combine-inputs";
    public const string NodeCombineMixer = "node.combine-mixer";
    public const string NodeCombineLayers = "node.combine-layers";
    public const string NodeMutateAll = "node.mutate-all";
    public const string NodeRefreshAll = "node.refresh-all";
    public const string NodeAddModifierMenu = "node.add-modifier-menu";
    public const string NodeSearch = "node.search";
    public const string NodeReplace = "node.replace";
    public const string NodeChokepoint = "node.chokepoint";
    public const string NodeCycleRenderIntent = "node.cycle-render-intent";
    public const string NodeToggleExpansion = "node.toggle-expansion";
    public const string NodeToggleUnderlay = "node.toggle-underlay";
    public const string NodeIgnoreUnderlay = "node.ignore-underlay";
    public const string NodePortalMenu = "node.portal-menu";
    public const string NodeAutoLayout = "node.auto-layout";
    public const string NodeToggleGizmo = "node.toggle-gizmo";
    /// <summary>
    /// "node.multi-mix" is a prefix of "node.multi-mixer", so a prefix check on the first also
    /// matches the second.
    /// </summary>
    public const string NodeMultiMix = "node.multi-mix";
    public const string NodeMultiCombine = "node.multi-combine";
    public const string NodeMultiMixer = "node.multi-mixer";
    public const string NodeMultiLayers = "node.multi-layers";
    public const string NodeStackOrUnstack = "node.stack-or-unstack";
    /// <summary>
    /// NodeStack's value is "node.stack-node", not "node.stack".
    /// </summary>
    public const string NodeStack = "node.stack-node";
    public const string NodeShowMetrics = "node.show-metrics";
    public const string NodeHideMetrics = "node.hide-metrics";
    public const string NodeSetNodeColor = "node.set-node-color";
    public const string NodeSetConnectionColor = "node.set-connection-color";
    public const string NodeToggleMetrics = "node.toggle-metrics";
    /// <summary>
    /// The six align ids below extend "node.align" with a hyphen, not a dot. "node.align" is
    /// therefore a string prefix of all of them but not a dotted parent, unlike the nudge ids.
    /// </summary>
    public const string NodeAlign = "node.align";
    public const string NodeAlignCenterHorizontal = "node.align-center-horizontal";
    public const string NodeAlignRight = "node.align-right";
    public const string NodeAlignLeft = "node.align-left";
    public const string NodeAlignTop = "node.align-top";
    public const string NodeAlignMiddleVertical = "node.align-middle-vertical";
    public const string NodeAlignBottom = "node.align-bottom";
    public const string NodeDistributeHorizontal = "node.distribute-horizontal";
    public const string NodeDistributeVertical = "node.distribute-vertical";

    /// <summary>
    /// "bake.set-resolution" and "preview.set-resolution" share the same action, so only the prefix
    /// tells them apart.
    /// </summary>
    public const string BakeSelected = "bake.selected";
    public const string BakeGates = "bake.gates";
    public const string BakeLoadCache = "bake.load-cache";
    public const string BakeUnbakeSelected = "bake.unbake-selected";
    public const string BakeUnbakeAll = "bake.unbake-all";
    public const string BakeSetResolution = "bake.set-resolution";
    public const string BakePersistData = "bake.persist-data";
    public const string BakePassiveWhenIdle = "bake.passive-when-idle";
    public const string BakeClearPassiveCache = "bake.clear-passive-cache";

    public const string PreviewSetResolution = "preview.set-resolution";
    public const string PreviewToggleTilePreview = "preview.toggle-tile-preview";

    /// <summary>
    /// "viewport.toggle-2d" differs from WindowShowView2D's "window.view2d" further down, which has
    /// no hyphen. The two are separate ids.
    /// </summary>
    public const string ViewportToggle2D = "viewport.toggle-2d";
    public const string ViewportShowLocked2D = "viewport.show-locked-2d";
    public const string ViewportShow2DMap = "viewport.show-2d-map";
    public const string ViewportToggleFlat = "viewport.toggle-flat";
    public const string ViewportSetMaskColor = "viewport.set-mask-color";
    public const string ViewportResetPosition = "viewport.reset-position";

    public const string EngineToggle = "engine.toggle";
    public const string EngineCleanMemory = "engine.clean-memory";
    public const string EngineClearCache = "engine.clear-cache";

    public const string BuildRecordAnimation = "build.record-animation";
    /// <summary>
    /// BuildHQ's value is "build.hd". Callers match the string, not the member name.
    /// </summary>
    public const string BuildHQ = "build.hd";
    public const string BuildSpec = "build.spec";
    public const string BuildExport = "build.export";
    public const string BuildBatch = "build.batch";
    public const string BuildNetwork = "build.network";
    public const string BuildSettings = "build.settings";
    public const string BuildRegions = "build.regions";
    public const string BuildOpenFolder = "build.open-folder";
    public const string BuildStatistics = "build.statistics";
    public const string BuildMigrationReport = "build.migration-report";

    /// <summary>
    /// The show-panel ids drop the "Show" of the constant name from their values; for example,
    /// WindowShowGraph is "window.graph".
    /// </summary>
    public const string WindowFullscreenViewport = "window.fullscreen-viewport";
    public const string WindowFullscreenTerminal = "window.fullscreen-terminal";
    public const string WindowShowViewport = "window.viewport";
    public const string WindowShowGraph = "window.graph";
    public const string WindowShowToolbox = "window.toolbox";
    public const string WindowShowToolboxInGraph = "window.toolbox-in-graph";
    public const string WindowShowView2D = "window.view2d";
    public const string WindowShowExplorer = "window.explorer";
    public const string WindowShowVariables = "window.variables";
    public const string WindowShowReadouts = "window.readouts";
    public const string WindowShowConnections = "window.connections";
    public const string WindowShowProperties = "window.properties";
    public const string WindowShowTerminal = "window.terminal";
    public const string WindowShowBuild = "window.build";
    public const string WindowShowAssets = "window.assets";
    /// <summary>
    /// The layout ids add a second dot, "window.layout.", which nests them as a subgroup under the
    /// window prefix.
    /// </summary>
    public const string WindowLoadLayout = "window.layout.load";
    public const string WindowSaveLayout = "window.layout.save";
    public const string WindowSaveDefaultLayout = "window.layout.save-default";
    public const string WindowRememberLayout = "window.layout.remember";
    public const string WindowResetLayout = "window.layout.reset";
    public const string WindowFactoryResetLayout = "window.layout.factory-reset";

    /// <summary>
    /// UiSetScale is the only id with the "ui." prefix.
    /// </summary>
    public const string UiSetScale = "ui.set-scale";

    /// <summary>
    /// "screenshot.save-viewport" is a prefix of both the clipboard and the "-as" variants after
    /// it.
    /// </summary>
    public const string ScreenshotSaveViewport = "screenshot.save-viewport";
    public const string ScreenshotSaveViewportClipboard = "screenshot.save-viewport-clipboard";
    public const string ScreenshotSaveViewportAs = "screenshot.save-viewport-as";
    public const string ScreenshotSaveGraphAs = "screenshot.save-graph-as";
    public const string ScreenshotOpenFolder = "screenshot.open-folder";
    public const string ScreenshotSetSupersample = "screenshot.set-supersample";

    public const string ToolsGaeaToUnreal = "tools.gaea-to-unreal";
    public const string ToolsGaeaToHoudini = "tools.gaea-to-houdini";
    public const string ToolsDiagnostics = "tools.diagnostics";
    public const string ToolsArtifactExplorer = "tools.artifact-explorer";
    public const string ToolsVerboseLogging = "tools.verbose-logging";
    public const string ToolsVoiceCommand = "tools.voice-command";

    public const string ShellOptions = "shell.options";
    public const string ShellShortcuts = "shell.shortcuts";
    public const string ShellWhatsNew = "shell.whats-new";
    public const string ShellUpgradeGuide = "shell.upgrade-guide";
    public const string ShellCheckUpdates = "shell.check-updates";
    public const string ShellLicenseManager = "shell.license-manager";
    /// <summary>
    /// "shell.commandfinder" has no hyphen between its words, unlike the other multiword shell
    /// actions.
    /// </summary>
    public const string ShellCommandFinder = "shell.commandfinder";

    /// <summary>
    /// HelpSendFeedback is the only id under "help.".
    /// </summary>
    public const string HelpSendFeedback = "help.send-feedback";

    /// <summary>
    /// "autosave.open" is a prefix of "autosave.open-entry". "file.open-latest-autosave" is a file
    /// id, not one of these.
    /// </summary>
    public const string AutosaveSetIntervalMinutes = "autosave.set-interval-minutes";
    public const string AutosaveReset = "autosave.reset";
    public const string AutosaveOpenEntry = "autosave.open-entry";
    public const string AutosaveOpen = "autosave.open";
    public const string AutosaveRevertToSaved = "autosave.revert-to-saved";

    /// <summary>
    /// These two reuse the "window." prefix of the panel ids above, though they are listed apart
    /// from them.
    /// </summary>
    public const string WindowMinimize = "window.minimize";
    public const string WindowMaximize = "window.maximize";
}
