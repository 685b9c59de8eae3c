/*
 * Hosts an editing window for a Construction node: each of its terrain transforms appears as a
 * draggable list row, an on-canvas gizmo and, for the selected row, a slider editor. Gizmo drags
 * push new values into the node and trigger re-renders. While a drag is in progress, a throttled
 * render of the fast preview runs at PreviewResolution. When the drag completes, a render of the
 * final preview runs at FinalResolution. Both previews pull their input maps from the node's
 * ports. Reordering rows rewrites the node's transform list and then rebuilds gizmos, rows and
 * editor in that order.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dark.Net;
using GongSolutions.Wpf.DragDrop;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Logic;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Editor;
using DalsaTec.Gaea.UI.Editor.Controls;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.UI.Viewport;
using Serilog;
using Color = DalsaTec.Gaea.Engine.Fx.Color;
using Vector3 = System.Numerics.Vector3;

namespace DalsaTec.Gaea.UI.Editor.Windows
{
    /// <summary>
    ///     Interaction logic for Constructor.xaml
    /// </summary>
    public partial class Constructor : Window, IDropTarget
    {
        /// <summary>
        /// Builds maps at PreviewResolution for the fast path; recreated by InitPreview, so it is
        /// null until the window has loaded.
        /// </summary>
        private ConstructionPreview _preview;
        /// <summary>
        /// Counterpart of _preview built at FinalResolution and used by every non-fast redraw.
        /// </summary>
        private ConstructionPreview _final;
        /// <summary>
        /// Shades the fast preview; realisticRenderer2 shades the final one, so each keeps lighting
        /// sized to its own resolution.
        /// </summary>
        private readonly RealisticRenderer realisticRenderer = new();
        private readonly RealisticRenderer realisticRenderer2 = new();
        private WriteableBitmap _backingBitmap;
        private WriteableBitmap _backingBitmap2;
        private WriteableBitmap _backingBitmap3;
        /// <summary>
        /// Position of the active gizmo, or -1 when none; SelectGizmo compares against it to skip
        /// redundant work.
        /// </summary>
        private int selectedIndex = -1;
        private Construction _node;
        private int _previewResolution = 512;
        private int _finalResolution = 1024;
        /// <summary>
        /// Time of the last throttled render; RenderNode skips renders closer than 16 ms to it.
        /// </summary>
        private DateTime _lastRender = DateTime.Now;

        /// <summary>
        /// Palette indexed by transform index modulo its length, so the tenth transform reuses the
        /// first colour.
        /// </summary>
        private Color[] brushes =
        [
            new Color(0x7FC2),
            new Color(0x7B6E),
            new Color(0x7B66),
            new Color(0x7B7E),
            new Color(0x04F8),
            new Color(0x04F0),
            new Color(0x0508),
            new Color(0x075E),
            new Color(0x0756),
        ];
        
        public WriteableBitmap PreviewBitmap
        {
            get => _backingBitmap;
            set => _backingBitmap = value;
        }

        public WriteableBitmap FinalBitmap
        {
            get => _backingBitmap2;
            set => _backingBitmap2 = value;
        }

        public WriteableBitmap Overlay
        {
            get => _backingBitmap3;
            set => _backingBitmap3 = value;
        }



        public Construction Node
        {
            get => _node;
            set => _node = value;
        }



        public int PreviewResolution
        {
            get => _previewResolution;
            set => _previewResolution = value;
        }
        public int FinalResolution
        {
            get => _finalResolution;
            set => _finalResolution = value;
        }
        TerrainTransformEditor? terrainEditor;
        private byte[] bytes;
        private byte[] bytes2;

        public Constructor()
        {
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
            InitializeComponent();
            Closing += Constructor_Closing;
            Loaded += Constructor_Loaded;
        }


        /// <summary>
        /// Renderer lighting must be sized before any render. Setup and InitPreview need the node,
        /// so Node has to be assigned before the window loads.
        /// </summary>
        private void Constructor_Loaded(object sender, RoutedEventArgs e)
        {
            realisticRenderer.RefreshLighting(World.ToResolution(PreviewResolution));
            realisticRenderer.Quality = RendererQuality.Best;
            realisticRenderer2.RefreshLighting(World.ToResolution(FinalResolution));
            realisticRenderer2.Quality = RendererQuality.Best;
            GongSolutions.Wpf.DragDrop.DragDrop.SetIsDragSource(list, true);
            GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(list, true);
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(list, this);
            list.SelectionChanged += Terrains_SelectionChanged;
            // Unsubscribing first keeps a repeated Loaded from attaching the size handler twice.
            SizeChanged -= Constructor_SizeChanged;
            SizeChanged += Constructor_SizeChanged;
            RegenerateEditors();
            Setup();
            InitPreview();
        }

        /// <summary>
        /// On close, Node is handed to B.SafelyBuildNode with the same arguments used after a
        /// completed gizmo change.
        /// </summary>
        private void Constructor_Closing(object sender, CancelEventArgs e)
        {
            B.SafelyBuildNode(Node, true, false);
        }

        private void Constructor_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshGizmoPositions();
        }

        /// <summary>
        /// Gizmos position themselves from the canvas size, so each one is told to recompute its
        /// visual after resizes and editor edits.
        /// </summary>
        private void RefreshGizmoPositions()
        {
            foreach (var gizmo in gz.Children.OfType<GizmoConstruction>())
            {
                gizmo.UpdateVisual();
            }
        }

        /// <summary>
        /// Discards all gizmos and creates one per transform, copying its position, rotation, scale
        /// and the three extra values. Each gizmo is wired to the change, completion and activation
        /// handlers. A node without transforms leaves the canvas empty.
        /// </summary>
        internal void Setup()
        {
            GizmoConstruction item = null;
            gz.Children.Clear();
            if (Node?.Transforms is null) return;
            int i = 0;
            foreach (var transform in Node?.Transforms!)
            {
                GizmoConstruction g = new GizmoConstruction()
                {
                    X = transform.X,
                    Y = transform.Y,
                    Z = transform.Z,
                    Scale = transform.Scale,
                    Rotate = transform.Rotation,
                    Shape = transform.Shape,
                    Base = transform.Base,
                    Mask = transform.Mask,
                };
                // Later transforms stack above earlier ones because the Z-index follows list
                // order.
                g.SetValue(Panel.ZIndexProperty, i);
                g.Color = transform.Color.ToWPFColor().ToSolidColorBrush();
                item = g;
                item.Changed += Prime_Changed;
                item.ChangeCompleted += Prime_ChangeCompleted;
                item.Activated += G_Activated;
                gz.Children.Add(item);
                // Runs UpdateVisual synchronously at Render priority so the new gizmo is placed
                // before the loop continues.
                Dispatcher.Invoke(item.UpdateVisual, DispatcherPriority.Render);
                i++;
            }
        }

        /// <summary>
        /// Marks only the sending gizmo active and selects the list row whose Index equals that
        /// gizmo's position among the canvas children.
        /// </summary>
        private void G_Activated(object? sender, EventArgs e)
        {
            int i = 0;
            var children = gz.Children.OfType<GizmoConstruction>();
            foreach (var child in children)
            {
                child.IsActive = child == sender;
                if (child.IsActive)
                    SelectItem(i);
                i++;
            }
        }

        /// <summary>
        /// Fires repeatedly during a drag: sliders are synced and a throttled, fast render is
        /// requested.
        /// </summary>
        private void Prime_Changed(object? sender, float x, float y, float z, float rotate, float scale, float Base, float Shape, float Mask)
        {
            terrainEditor?.UpdateSliders();
            RenderNode(true, x, y, z, rotate, scale, Base, Shape, Mask);
        }

        /// <summary>
        /// Fires once when a drag ends and forces a final-resolution render. The node is then built
        /// only when the viewport toggle is checked.
        /// </summary>
        void Prime_ChangeCompleted(object? sender, float x, float y, float z, float rotate, float scale, float Base, float Shape, float Mask)
        {
            terrainEditor?.UpdateSliders();
            RenderNode(false, x, y, z, rotate, scale, Base, Shape, Mask, true);

            if (tglUpdateViewport.IsChecked())
                B.SafelyBuildNode(Node, true, false);
        }


        /// <summary>
        /// Values are always written to the node, even when the render is skipped, so the next
        /// render uses the latest state. Example: drag events 10 ms apart draw only every other
        /// one.
        /// </summary>
        private void RenderNode(bool fast, float x, float y, float z, float rotate, float scale, float Base, float Shape, float Mask, bool force = false)
        {
            Node.SetValues(new Vector3(x, y, z), rotate, scale, [Base, Shape, Mask]);
            if (!force)
            {
                var now = DateTime.Now;
                if ((now - _lastRender).TotalMilliseconds < 16)
                    return;
            }

            // The stamp is taken after the render finishes, so the 16 ms gap counts from the end
            // of the previous redraw.
            Redraw(RebuildPreview(fast), fast);
            _lastRender = DateTime.Now;
        }


        /// <summary>
        /// Activates the gizmo at position index and deactivates the rest; calling again with the
        /// current index does nothing.
        /// </summary>
        internal void SelectGizmo(int index)
        {
            if (selectedIndex == index)
                return;
            int i = 0;
            var children = gz.Children.OfType<GizmoConstruction>();
            foreach (var child in children)
            {
                child.IsActive = i == index;
                i++;
            }

            selectedIndex = index;
        }
        /// <summary>
        /// Rebuilds both preview builders, for example after a resolution change. Each one resolves
        /// a transform index to the node port one above it because port 0 is not a transform input.
        /// A missing port yields a null map. Ends with a final render.
        /// </summary>
        private void InitPreview()
        {
            _preview = new ConstructionPreview((index) =>
            {
                Port port = Node[index + 1]; //skip main outpot
                if (port == null) return null;
                var map = port.ToMap();
                return map;
            }, PreviewResolution);
            _preview.SelectedIndex = list.SelectedIndex;
            _final = new ConstructionPreview((index) =>
            {
                Port port = Node[index + 1]; //skip main outpot
                if (port == null) return null;
                var map = port.ToMap();
                return map;
            }, FinalResolution);
            _final.SelectedIndex = list.SelectedIndex;
            Redraw(RebuildPreview(false), false);
        }


        /// <summary>
        /// Reads the node's main input map and composites the transforms over it. The builder's
        /// SelectedIndex is synced from the list first, so the composite reflects the current row.
        /// </summary>
        private Map RebuildPreview(bool fast = true)
        {
            var processed = Node.Input.ToMap();

            if (!fast)
            {
                _final.SelectedIndex = list.SelectedIndex;
                return _final.BuildPreview(processed, Node.Transforms);
            }

            _preview.SelectedIndex = list.SelectedIndex;
            return _preview.BuildPreview(processed, Node.Transforms);
        }

        /// <summary>
        /// Produces a 1-based label such as "1: &lt;title&gt;" for index 0, with "&lt;None&gt;"
        /// when no source model is found. Any exception while resolving the source yields
        /// "&lt;NONE&gt;" instead.
        /// </summary>
        private string GetTerrainTitle(TerrainTransform transform, int index)
        {
            try
            {
                var port = Node.Source(Node.Transforms.IndexOf(transform));
                return $"{index + 1}: {port?.Parent?.Model?.Title ?? "<None>"}";

            }
            catch
            {
                return $"{index + 1}: <NONE>";
            }
        }


        /// <summary>
        /// Rebuilds the list rows from Node.Transforms with the dispatcher paused, so intermediate
        /// states are not processed.
        /// </summary>
        public void RegenerateEditors()
        {
            using (Dispatcher.DisableProcessing())
            {
                list.Items.Clear();

                if (Node?.Transforms == null || !Node.Transforms.Any())
                {
                    ClearEditor();
                    return;
                }

                int i = 0;
                foreach (var transform in Node.Transforms)
                {
                    // A null transform gets no row but still consumes an index, so row Index keeps
                    // matching the position in Node.Transforms.
                    if (transform == null) { i++; continue; }

                    list.Items.Add(new TerrainListItem
                    {
                        Index = i,
                        Transform = transform,
                        Title = GetTerrainTitle(transform, i)
                    });

                    i++;
                }
                if (list.Items.Count == 0)
                {
                    ClearEditor();
                    return;
                }

                // The first row is selected unless a row carries Index -1.
                int selectIndex = 0;
                for (int j = 0; j < list.Items.Count; j++)
                {
                    if (list.Items[j] is TerrainListItem item && item.Index == -1)
                    {
                        selectIndex = j;
                        break;
                    }
                }

                list.SelectedIndex = selectIndex;

                var selected = list.SelectedItem as TerrainListItem;

                if (selected != null)
                    ShowEditor(selected);
                else
                    ClearEditor();
            }
        }

        /// <summary>
        /// Keeps the gizmo, the node's current transform and the editor in step with the list; a
        /// cleared selection only removes the editor.
        /// </summary>
        void Terrains_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            var selected = list.SelectedItem as TerrainListItem;

            if (selected == null)
            {
                ClearEditor();
                return;
            }
            SelectGizmo(selected.Index);

            // Index is a position in Node.Transforms, not in the list, which is why it is used
            // here rather than list.SelectedIndex.
            Node.current = Node.Transforms[selected.Index];
            ShowEditor(selected);
        }
        /// <summary>
        /// Finds the row by its transform Index rather than its list position. The row's transform
        /// also becomes the node's current one. When no row matches, nothing changes.
        /// </summary>
        public void SelectItem(int index)
        {
            for (var i = 0; i < list.Items.Count; i++)
            {
                if (list.Items[i] is TerrainListItem item && item.Index == index)
                {
                    list.SelectedIndex = i;
                    Node.current = Node.Transforms[item.Index];
                    return;
                }

            }
        }



        /// <summary>
        /// Replaces the editor with one for the given row, bordered and labelled in the palette
        /// colour for its index.
        /// </summary>
        private void ShowEditor(TerrainListItem item)
        {
            SolidColorBrush backerBrush = null;
            ClearEditor();

            if (item?.Transform == null)
                return;
            int colorIndex = item.Index % brushes.Length;
            backerBrush = brushes[colorIndex].ToWPFColor().ToSolidColorBrush();
            // A transform that already has a colour has it overwritten with the palette colour for
            // its index.
            if (item.Transform.Color.HasValue)
            {
                item.Transform.Color = brushes[colorIndex];
            }


            var editor = new TerrainTransformEditor
            {
                Node = Node,
                AdditionalObject = item.Transform,
                Margin = new(3.0)
            };
            editor.BorderBrush = backerBrush;

            editor.Label.Content = GetTerrainTitle(item.Transform, item.Index);
            editor.Label.Foreground = backerBrush;
            terrainEditor = editor;


            terrainEditor.Changed += Editor_Changed;
            editorPanel.Children.Add(terrainEditor);
        }

        /// <summary>
        /// Detaching the handler before removal keeps a discarded editor from triggering redraws.
        /// </summary>
        private void ClearEditor()
        {
            if (terrainEditor != null)
            {
                terrainEditor.Changed -= Editor_Changed;
                editorPanel.Children.Remove(terrainEditor);
                terrainEditor = null;
            }
        }

        /// <summary>
        /// After a slider edit the row's title and bindings are refreshed, gizmos are repositioned
        /// and a final render is run.
        /// </summary>
        private void Editor_Changed(object? sender)
        {
            if (list.SelectedItem is TerrainListItem item)
            {
                item.Title = GetTerrainTitle(item.Transform, item.Index);
                item.Refresh();
            }
            RefreshGizmoPositions();
            Redraw(RebuildPreview(false), false);
        }

        /// <summary>
        /// Fast renders go to the preview bitmap and collapse the final image above it; full
        /// renders go to the final bitmap and fade that image back in. Errors are logged, not
        /// rethrown.
        /// </summary>
        void Redraw(Map? map, bool fast)
        {
            bool locked = false;
            if (fast)
            {
                try
                {
                    // The bitmap is recreated only when missing or when the resolution changed,
                    // and the image is rebound to the new instance.
                    if (PreviewBitmap is null || PreviewBitmap.Width != PreviewResolution || PreviewBitmap.Height != PreviewResolution)
                    {
                        PreviewBitmap = new WriteableBitmap(PreviewResolution, PreviewResolution, 96, 96, PixelFormats.Rgb24, null);
                        image.Source = PreviewBitmap;
                    }
                    if (image2.Visibility != Visibility.Collapsed)
                        image2.Collapse();

                    bytes = realisticRenderer.Render(ref map, _preview.diff).ToArray();

                    PreviewBitmap.Lock();
                    locked = true;
                    // Rgb24 uses 3 bytes per pixel, so at 512 the stride is 1536 and the buffer
                    // must hold 512 × 512 × 3 = 786432 bytes.
                    var bits = PreviewResolution * 3;
                    PreviewBitmap.WritePixels(new(0, 0, PreviewResolution, PreviewResolution), bytes, bits, 0);
                }
                catch (Exception e)
                {
                    Log.Error(e, "IMG");
                }
                finally
                {
                    // Unlock runs only if Lock succeeded, so an exception thrown earlier does not
                    // unlock a bitmap that was never locked.
                    if (locked)
                        PreviewBitmap.Unlock();
                }
                return;
            }
            try
            {
                if (FinalBitmap is null || FinalBitmap.Width != FinalResolution || FinalBitmap.Height != FinalResolution)
                {
                    FinalBitmap = new WriteableBitmap(FinalResolution, FinalResolution, 96, 96, PixelFormats.Rgb24, null);
                    image2.Source = FinalBitmap;
                }
                if (image2.Visibility == Visibility.Collapsed)
                    image2.FadeInAndShow(0.25, 0.12);
                bytes2 = realisticRenderer2.Render(ref map, _final.diff).ToArray();

                FinalBitmap.Lock();
                locked = true;
                
                int bits2 = FinalResolution * 3;

                FinalBitmap.WritePixels(new Int32Rect(0, 0, FinalResolution, FinalResolution), bytes2, bits2, 0);
                
            }
            catch (Exception e)
            {
                Log.Error(e, "IMG");
            }
            finally
            {
                if (locked)
                    FinalBitmap.Unlock();
            }
        }

        /// <summary>
        /// Sets colourisation on whichever previews exist. Both views are redrawn only when both
        /// exist, so a toggle firing before InitPreview just stores the flag.
        /// </summary>
        private void TglColorize_OnChecked(object sender, RoutedEventArgs e)
        {
            if (_preview != null) _preview.Colorize = true;
            if (_final != null) _final.Colorize = true;
            if (_preview == null || _final == null) return;
            Redraw(RebuildPreview(), true);
            Redraw(RebuildPreview(false), false);
        }

        private void TglColorize_OnUnchecked(object sender, RoutedEventArgs e)
        {
            if (_preview != null) _preview.Colorize = false;
            if (_final != null) _final.Colorize = false;
            if (_preview == null || _final == null) return;
            Redraw(RebuildPreview(), true);
            Redraw(RebuildPreview(false), false);
        }

        /// <summary>
        /// Allows a move only between two distinct rows; anything else, including dragging onto
        /// itself, shows no effect.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.Data is TerrainListItem source &&
                dropInfo.TargetItem is TerrainListItem target)
            {
                if (source == target || source.Index == target.Index)
                {
                    dropInfo.Effects = DragDropEffects.None;
                    return;
                }

                dropInfo.Effects = DragDropEffects.Move;
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            }
            else
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }


        /// <summary>
        /// Moves the row, then rewrites Node.Transforms in the new row order and renumbers each
        /// transform's Index to match.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.Data is not TerrainListItem source) return;
            if (dropInfo.TargetItem is not TerrainListItem target) return;
            int fromIndex = list.Items.IndexOf(source);
            int toIndex = list.Items.IndexOf(target);

            if (fromIndex == -1 || toIndex == -1 || fromIndex == toIndex)
                return;
            list.Items.Remove(source);
            list.Items.Insert(toIndex, source);
            var items = list.Items.OfType<TerrainListItem>().ToList();
            Node.Transforms.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                var terrainItem = items[i];
                terrainItem.Transform.Index = i;
                Node.Transforms.Add(terrainItem.Transform);
            }
            // Gizmos and rows are rebuilt from the reordered list because both identify transforms
            // by their old indices.
            Setup();
            // Resetting the remembered selection keeps SelectGizmo from skipping activation on the
            // rebuilt gizmos.
            selectedIndex = -1;
            RegenerateEditors();
            list.SelectedIndex = toIndex;
            Redraw(RebuildPreview(false), false);
        }



        private void TglShadows_OnChecked(object sender, RoutedEventArgs e)
        {
            realisticRenderer.Quality = RendererQuality.Best;
            realisticRenderer2.Quality = RendererQuality.Best;
            Redraw(RebuildPreview(), true);
            Redraw(RebuildPreview(false), false);
        }

        private void TglShadows_OnUnchecked(object sender, RoutedEventArgs e)
        {
            realisticRenderer.Quality = RendererQuality.Fast;
            realisticRenderer2.Quality = RendererQuality.Fast;
            Redraw(RebuildPreview(), true);
            Redraw(RebuildPreview(false), false);
        }

        /// <summary>
        /// Checks the clicked resolution item among the three and applies its Tag as the preview
        /// resolution; a Tag that is not an integer makes int.Parse throw.
        /// </summary>
        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                item.Check(mnuRes256, mnuRes512, mnuRes1024);
                int parse = int.Parse(item.Tag.ToString());

                SetResolution(parse);
            }
        }

        /// <summary>
        /// Only the preview resolution and its renderer change; the final resolution is kept, but
        /// InitPreview recreates both builders.
        /// </summary>
        private void SetResolution(int parse)
        {
            PreviewResolution = parse;
            realisticRenderer.RefreshLighting(World.ToResolution(PreviewResolution));
            realisticRenderer.Quality = RendererQuality.Best;
            InitPreview();
        }

        /// <summary>
        /// Clears both builders' cached state before redrawing, forcing a complete rebuild of each
        /// view.
        /// </summary>
        private void BtnRefresh_OnClick(object sender, RoutedEventArgs e)
        {
            _preview.InvalidateAll();
            _final.InvalidateAll();
            Redraw(RebuildPreview(), true);
            Redraw(RebuildPreview(false), false);
        }

        /// <summary>
        /// List row bound to a single transform; Index is its position in Node.Transforms when the
        /// row was created.
        /// </summary>
        private sealed class TerrainListItem : INotifyPropertyChanged
        {
            private string? _title;

            public int Index { get; init; }

            public TerrainTransform Transform { get; init; }

            public string? Title
            {
                get => _title;
                set
                {
                    // Setting the same title raises no change notification.
                    if (string.Equals(_title, value))
                        return;
                    _title = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Swatch and BlendMode are computed from the transform on each read, so they change
            /// only when Refresh raises their notifications.
            /// </summary>
            public Brush Swatch => Transform.Color.ToWPFColor().ToSolidColorBrush();

            public string BlendMode => Transform.BlendMode.ToString();

            public void Refresh()
            {
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Swatch));
                OnPropertyChanged(nameof(BlendMode));
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Returning Title makes it the text shown wherever the row is rendered as a string.
            /// </summary>
            public override string? ToString() => Title;
        }
    }
}
