/*
 * Builds the window's named elements in code and keeps them in internal fields, so other parts of
 * the Shell class can reach menus, status text, buttons and docking panes by name.
 * ConnectNamedElements creates every element in one pass. Most menu items come from
 * CreateCommandItem, which routes their clicks to the shared Execute handler, and the two buttons
 * are wired to it directly. The five autosave entries come from CreateAutosaveItem and use
 * OpenAutosaveEntry. A few parent menus subscribe only to SubmenuOpened. ConnectNamedElements must
 * run before any field is read, since every field is null until then, and it only constructs
 * objects: it sets no headers and places nothing in the window's tree.
 */
#region

using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using Hardware.Info;
using MdXaml;
using Ookii.CommandLine;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using Rectangle = System.Windows.Shapes.Rectangle;
using Timer = System.Timers.Timer;

#endregion

namespace DalsaTec.Gaea
{
    public partial class Shell : Window
    {
        /// <summary>
        /// Like every field below, this stays null until ConnectNamedElements assigns it.
        /// </summary>
        internal DockPanel RootElement;
        internal ScaleTransform UIScaler;
        internal DockPanel MenuBar;
        /// <summary>
        /// Created as a plain MenuItem with no Click handler, so clicking it reaches neither
        /// Execute nor OpenAutosaveEntry.
        /// </summary>
        internal MenuItem mnuMRU;

        internal MenuItem miUndo;
        internal MenuItem miCut;
        internal MenuItem miCopy;
        internal MenuItem miPaste;
        internal MenuItem miCopyProperties;
        internal MenuItem miPasteProperties;
        internal MenuItem miRename;
        internal MenuItem miDuplicate;
        internal MenuItem miDelete;

        /// <summary>
        /// These items have the same roles as miZoomSelection, miShowGrid, miSnapToGrid and
        /// miSnapToItems below, but they are separate objects. A WPF element can have only one
        /// parent, so the same item cannot sit in two places. Both sets are built by
        /// CreateCommandItem, so a click on either set reaches Execute.
        /// </summary>
        internal MenuItem miZoomSelection2;
        internal MenuItem miShowGrid2;
        internal MenuItem miSnapToGrid2;
        internal MenuItem miSnapToItems2;
        internal MenuItem miSelectAncestors;
        internal MenuItem miSelectDescendants;
        internal MenuItem miGroupUnGroup2;
        internal MenuItem miStackUnStack;
        /// <summary>
        /// miCombineNodes2 and MiMoveSelected2 are plain MenuItems, unlike their neighbours, so
        /// ConnectNamedElements gives them no Click handler.
        /// </summary>
        internal MenuItem miCombineNodes2;
        internal MenuItem MiMoveSelected2;

        internal MenuItem miBakeSelected;
        internal MenuItem miBakeLoadCache;
        internal MenuItem miBakeUnbakeSelected;
        internal MenuItem miBakeUnbakeAll;
        internal MenuItem miBakeResolution1;
        internal MenuItem miBakeResolution2;
        internal MenuItem miBakeResolution3;
        internal MenuItem miBakeResolution4;
        internal MenuItem miBakeResolution5;
        internal MenuItem miBakePersistData;
        internal MenuItem miPassiveBakingWhenIdle;

        internal MenuItem miNode;
        internal MenuItem miRefresh;
        internal MenuItem miRenameNode;
        internal MenuItem miReset;
        internal MenuItem miDuplicateNode;
        internal MenuItem miBypass;
        internal MenuItem miBookmark;
        internal MenuItem miPin;
        internal MenuItem miPinUnderlay;
        internal MenuItem miIgnoreUnderlay;
        internal MenuItem miExport;
        internal MenuItem MiReplaceNode;
        internal MenuItem miInsertChokepoint;
        internal MenuItem miPortals;
        internal MenuItem miDeleteNode;
        internal MenuItem miCopyNodeProperties;
        internal MenuItem miPasteNodeProperties;
        internal MenuItem miNodeViewport;
        internal MenuItem miMutate;
        internal MenuItem miSetNodeColor;

        /// <summary>
        /// The parent item is a plain MenuItem. The seven mnuOverride entries below are command
        /// items, so only the entries themselves route clicks to Execute.
        /// </summary>
        internal MenuItem miOverrideResolution;
        internal MenuItem mnuOverride0;
        internal MenuItem mnuOverride1;
        internal MenuItem mnuOverride2;
        internal MenuItem mnuOverride3;
        internal MenuItem mnuOverride4;
        internal MenuItem mnuOverride5;
        internal MenuItem mnuOverride6;
        internal MenuItem miNodePresets;

        internal MenuItem miResolution0K;
        internal MenuItem miResolution1K;
        internal MenuItem miResolution2K;
        internal MenuItem miResolution4K;
        internal MenuItem miResolution8K;
        internal MenuItem miRegions;
        /// <summary>
        /// A Separator rather than a MenuItem, so it takes no click wiring.
        /// </summary>
        internal Separator sepRegion;
        internal MenuItem mnuToggleEngine;

        internal MenuItem mnuShotDirect2;
        internal MenuItem mnuGraphScreenshot2;
        internal MenuItem mnuShotBrowse2;
        internal MenuItem mnuShotOpenFolder2;

        internal MenuItem miUiScale;
        internal MenuItem mi80;
        internal MenuItem mi100;
        internal MenuItem mi110;
        internal MenuItem mi120;
        internal MenuItem mi125;
        internal MenuItem mi130;
        internal MenuItem mi150;
        internal MenuItem mi175;

        internal MenuItem mnuLayouts;
        internal Rectangle ShineRect;

        internal QIcon iconResolution1;
        internal MenuItem miVResolution0K1;
        internal MenuItem miVResolution1K1;
        internal MenuItem miVResolution2K1;
        internal MenuItem miVResolution4K1;
        internal MenuItem miVResolution8K1;
        internal MenuItem miRegionsPreview;
        internal QIcon iconRegionPreview;

        internal MenuItem mnuSaveTime5;
        internal MenuItem mnuSaveTime10;
        internal MenuItem mnuSaveTime15;
        internal MenuItem mnuSaveTime30;
        internal MenuItem mnuSaveTime99;
        internal MenuItem mnuAutosaveEntry1;
        internal MenuItem mnuAutosaveEntry2;
        internal MenuItem mnuAutosaveEntry3;
        internal MenuItem mnuAutosaveEntry4;
        internal MenuItem mnuAutosaveEntry5;

        internal TextBlock txbFileName;
        internal TextBlock dirtyMarker;
        /// <summary>
        /// Distinct from miUndo. mnuUndo reacts when its submenu opens, while miUndo reacts to a
        /// click through Execute.
        /// </summary>
        internal MenuItem mnuUndo;
        /// <summary>
        /// btnMax and tglEngine are the only non-menu controls here that get the Execute handler.
        /// </summary>
        internal Button btnMax;
        internal QButton bUpdate;
        internal QButton bAbout;
        internal Rectangle dragRectangle;

        internal Border StatusBar;
        internal QButton btnMemory;
        internal QButton btnCPU;
        internal TextBlock LicenseText;
        internal TextBlock AppStatusText;
        internal TextBlock StatusText;

        internal Grid Root;
        internal Border GraphToolbarBorder;
        internal MenuItem miZoomSelection;
        internal MenuItem miShowGrid;
        internal MenuItem miSnapToGrid;
        internal MenuItem miSnapToItems;
        /// <summary>
        /// Because ToggleButton flips IsChecked before raising Click, Execute sees the new checked
        /// state when this control is clicked.
        /// </summary>
        internal ToggleButton tglEngine;

        /// <summary>
        /// The docking manager, its panes and the area controls are created empty and unlinked.
        /// Putting panes into the DockingManager and areas into panes does not happen in
        /// ConnectNamedElements.
        /// </summary>
        internal DockingManager DockManager;
        internal LayoutAnchorablePane holderViewport3D;
        internal Grid ViewportGrid;
        internal ViewportArea ViewportArea;
        internal LayoutAnchorablePane holderViewport2D;
        internal LayoutAnchorable paneViewport;
        internal Viewport2DArea Viewport2DArea;
        internal LayoutAnchorablePane holderToolbox;
        internal ToolboxArea ToolboxArea;
        internal LayoutAnchorablePane holderGraph;
        internal GraphArea GraphArea;
        internal LayoutAnchorablePane holderDataView;
        internal ExplorerArea ExplorerArea;
        internal VariablesArea VariablesArea;
        internal Readouts ReadoutsArea;
        internal ConnectionsArea ConnectionsArea;
        internal TerminalArea TerminalArea;
        internal LayoutAnchorablePane holderProperties;
        internal PropertyArea EditorArea;
        internal BuildArea BuildArea;
        internal AssetArea AssetArea;
        internal AlertPresenter Alerts;

        /// <summary>
        /// Assigns a new instance to every named field, in field-declaration order. Calling it
        /// again replaces each field with a fresh object, and any element already placed in the UI
        /// keeps its old handlers but is no longer reachable through the field.
        /// </summary>
        private void ConnectNamedElements()
        {
            RootElement = new DockPanel();
            UIScaler = new ScaleTransform();
            MenuBar = new DockPanel();
            mnuMRU = new MenuItem();

            // Each command item gets exactly one Click subscription to Execute. A click therefore
            // runs Execute once, with the clicked item as sender.
            miUndo = CreateCommandItem();
            miCut = CreateCommandItem();
            miCopy = CreateCommandItem();
            miPaste = CreateCommandItem();
            miCopyProperties = CreateCommandItem();
            miPasteProperties = CreateCommandItem();
            miRename = CreateCommandItem();
            miDuplicate = CreateCommandItem();
            miDelete = CreateCommandItem();

            miZoomSelection2 = CreateCommandItem();
            miShowGrid2 = CreateCommandItem();
            miSnapToGrid2 = CreateCommandItem();
            miSnapToItems2 = CreateCommandItem();
            miSelectAncestors = CreateCommandItem();
            miSelectDescendants = CreateCommandItem();
            miGroupUnGroup2 = CreateCommandItem();
            miStackUnStack = CreateCommandItem();
            // Left without a Click handler, unlike the command items around it.
            miCombineNodes2 = new MenuItem();
            MiMoveSelected2 = new MenuItem();

            miBakeSelected = CreateCommandItem();
            miBakeLoadCache = CreateCommandItem();
            miBakeUnbakeSelected = CreateCommandItem();
            miBakeUnbakeAll = CreateCommandItem();
            miBakeResolution1 = CreateCommandItem();
            miBakeResolution2 = CreateCommandItem();
            miBakeResolution3 = CreateCommandItem();
            miBakeResolution4 = CreateCommandItem();
            miBakeResolution5 = CreateCommandItem();
            miBakePersistData = CreateCommandItem();
            miPassiveBakingWhenIdle = CreateCommandItem();

            // A plain MenuItem that only reacts to SubmenuOpened. That event fires each time the
            // submenu opens, so MiNode_SubmenuOpened runs on every opening, not once.
            miNode = new MenuItem();
            miNode.SubmenuOpened += MiNode_SubmenuOpened;
            miRefresh = CreateCommandItem();
            miRenameNode = CreateCommandItem();
            miReset = CreateCommandItem();
            miDuplicateNode = CreateCommandItem();
            miBypass = CreateCommandItem();
            miBookmark = CreateCommandItem();
            miPin = CreateCommandItem();
            miPinUnderlay = CreateCommandItem();
            miIgnoreUnderlay = CreateCommandItem();
            miExport = CreateCommandItem();
            MiReplaceNode = CreateCommandItem();
            miInsertChokepoint = CreateCommandItem();
            // miPortals and miSetNodeColor are plain MenuItems with no Click handler here.
            miPortals = new MenuItem();
            miDeleteNode = CreateCommandItem();
            miCopyNodeProperties = CreateCommandItem();
            miPasteNodeProperties = CreateCommandItem();
            miNodeViewport = CreateCommandItem();
            miMutate = CreateCommandItem();
            miSetNodeColor = new MenuItem();

            miOverrideResolution = new MenuItem();
            mnuOverride0 = CreateCommandItem();
            mnuOverride1 = CreateCommandItem();
            mnuOverride2 = CreateCommandItem();
            mnuOverride3 = CreateCommandItem();
            mnuOverride4 = CreateCommandItem();
            mnuOverride5 = CreateCommandItem();
            mnuOverride6 = CreateCommandItem();
            // A plain MenuItem, so clicks on it reach no handler added by this method.
            miNodePresets = new MenuItem();

            miResolution0K = CreateCommandItem();
            miResolution1K = CreateCommandItem();
            miResolution2K = CreateCommandItem();
            miResolution4K = CreateCommandItem();
            miResolution8K = CreateCommandItem();
            // Unlike the neighbouring resolution items, miRegions gets no Click handler.
            miRegions = new MenuItem();
            sepRegion = new Separator();
            mnuToggleEngine = CreateCommandItem();

            mnuShotDirect2 = CreateCommandItem();
            mnuGraphScreenshot2 = CreateCommandItem();
            mnuShotBrowse2 = CreateCommandItem();
            mnuShotOpenFolder2 = CreateCommandItem();

            miUiScale = new MenuItem();
            mi80 = CreateCommandItem();
            mi100 = CreateCommandItem();
            mi110 = CreateCommandItem();
            mi120 = CreateCommandItem();
            mi125 = CreateCommandItem();
            mi130 = CreateCommandItem();
            mi150 = CreateCommandItem();
            mi175 = CreateCommandItem();

            mnuLayouts = new MenuItem();
            ShineRect = new Rectangle();

            // QIcon is only constructed here. The icon and its properties are not set in this
            // method.
            iconResolution1 = new QIcon();
            miVResolution0K1 = CreateCommandItem();
            miVResolution1K1 = CreateCommandItem();
            miVResolution2K1 = CreateCommandItem();
            miVResolution4K1 = CreateCommandItem();
            miVResolution8K1 = CreateCommandItem();
            // Follows the same pattern as miNode and mnuUndo. The item itself has no Click
            // handler, and MiRegionsPreview_OnSubmenuOpened runs whenever its submenu opens.
            miRegionsPreview = new MenuItem();
            miRegionsPreview.SubmenuOpened += MiRegionsPreview_OnSubmenuOpened;
            iconRegionPreview = new QIcon();

            mnuSaveTime5 = CreateCommandItem();
            mnuSaveTime10 = CreateCommandItem();
            mnuSaveTime15 = CreateCommandItem();
            mnuSaveTime30 = CreateCommandItem();
            mnuSaveTime99 = CreateCommandItem();
            // The five autosave entries use OpenAutosaveEntry instead of Execute, so their clicks
            // never reach Execute.
            mnuAutosaveEntry1 = CreateAutosaveItem();
            mnuAutosaveEntry2 = CreateAutosaveItem();
            mnuAutosaveEntry3 = CreateAutosaveItem();
            mnuAutosaveEntry4 = CreateAutosaveItem();
            mnuAutosaveEntry5 = CreateAutosaveItem();

            txbFileName = new TextBlock();
            dirtyMarker = new TextBlock();
            mnuUndo = new MenuItem();
            mnuUndo.SubmenuOpened += MnuUndo_OnSubmenuOpened;
            btnMax = new Button();
            // Button.Click and MenuItem.Click are both RoutedEventHandler, so the same Execute
            // method can serve menu items, this button and tglEngine.
            btnMax.Click += Execute;
            bUpdate = new QButton();
            bAbout = new QButton();
            dragRectangle = new Rectangle();

            StatusBar = new Border();
            btnMemory = new QButton();
            btnCPU = new QButton();
            LicenseText = new TextBlock();
            AppStatusText = new TextBlock();
            StatusText = new TextBlock();

            Root = new Grid();
            GraphToolbarBorder = new Border();
            miZoomSelection = CreateCommandItem();
            miShowGrid = CreateCommandItem();
            miSnapToGrid = CreateCommandItem();
            miSnapToItems = CreateCommandItem();
            tglEngine = new ToggleButton();
            tglEngine.Click += Execute;

            // The docking manager and panes are built before the area controls they are paired
            // with by name, but no pairing is made here.
            DockManager = new DockingManager();
            holderViewport3D = new LayoutAnchorablePane();
            ViewportGrid = new Grid();
            ViewportArea = new ViewportArea();
            holderViewport2D = new LayoutAnchorablePane();
            paneViewport = new LayoutAnchorable();
            Viewport2DArea = new Viewport2DArea();
            holderToolbox = new LayoutAnchorablePane();
            ToolboxArea = new ToolboxArea();
            holderGraph = new LayoutAnchorablePane();
            GraphArea = new GraphArea();
            holderDataView = new LayoutAnchorablePane();
            ExplorerArea = new ExplorerArea();
            VariablesArea = new VariablesArea();
            ReadoutsArea = new Readouts();
            ConnectionsArea = new ConnectionsArea();
            TerminalArea = new TerminalArea();
            holderProperties = new LayoutAnchorablePane();
            EditorArea = new PropertyArea();
            BuildArea = new BuildArea();
            AssetArea = new AssetArea();
            // The last element created. After this line every field declared above holds a
            // non-null instance.
            Alerts = new AlertPresenter();
        }

        /// <summary>
        /// Returns a new, unparented MenuItem with no header. Its only setup is the Execute Click
        /// subscription, so callers must add text, placement and any other state themselves.
        /// </summary>
        private MenuItem CreateCommandItem()
        {
            var item = new MenuItem();
            // Subscribed once per new item, so repeated calls never stack handlers on the same
            // item.
            item.Click += Execute;
            return item;
        }

        /// <summary>
        /// Works like CreateCommandItem but wires OpenAutosaveEntry instead. A click raises that
        /// handler once, with the clicked entry as sender.
        /// </summary>
        private MenuItem CreateAutosaveItem()
        {
            var item = new MenuItem();
            // Each autosave entry is a separate object, so the sender argument is the only thing
            // in this wiring that tells the entries apart.
            item.Click += OpenAutosaveEntry;
            return item;
        }
    }
}
