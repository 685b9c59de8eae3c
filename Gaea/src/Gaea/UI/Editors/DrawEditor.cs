/*
 * Adds an "Edit Guides..." button to the editor panel and opens or closes a DrawUI editor for the
 * current layer in the main window. On the first BeforeGeneration call it creates the button and
 * runs the layer's automated tasks. After that, each click toggles the editor. Opening builds a
 * new DrawUI tied to this layer and, when the layer's "Input" port has cached data, shows that
 * data as a heightmap on the main window's image canvas. Closing clears the main window's editor
 * area and collapses it.
 */
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Layer.Layers;
using Gaea.Engine.Core.Layer.Layers.Trees;
using Gaea.Engine.Core.Layer.Layers.Water;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Node.Nodes;
using Gaea.Engine.Core.Node.Nodes.Functions.River;
using Gaea.Engine.Core.Node.Nodes.Generators.RiverGenerator;
using Gaea.Engine.Core.Node.Nodes.Generators.StreamGenerator;
using Gaea.Engine.Core.Node.Nodes.Namaka;
using Gaea.Engine.Core.Node.Nodes.Outputs.Mesh;
using Gaea.Engine.Core.Parameters;
using Gaea.UI.Annotations;
using Gaea.UI.Controls;
using Gaea.UI.Editors.Dialogs;
using Gaea.UI.Elements;
using NLog;
using PanAndZoom;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Gaea.UI.Editors
{
    internal class DrawEditor : EditorBase
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        public DrawEditor()
        {
        }

        public override void BeforeGeneration()
        {
            Button b;

            // The init flag makes button creation and PerformAutomatedTasks run once per
            // DrawEditor instance, however often BeforeGeneration is called.
            if (!init)
            {
                init = true;

                b = new Button()
                {
                    Content = "Edit Guides...",
                    Style = this.FindResource("DarkButton") as Style,
                    Padding = new Thickness(16),
                    Margin = new Thickness(24)
                };

                b.Click += B_Click;
                panel.Children.Add(b);

                Layer.PerformAutomatedTasks();
            }
        }
        private void B_Click(object sender, RoutedEventArgs e)
        {
            var mw = Window.GetWindow(this) as MainWindow;
            LayerBase layer;

            // A click while the editor is open closes it: the main window's editor area is emptied
            // and collapsed, and the button text and flag go back to the closed state.
            if (EditorVisible)
            {
                mw.editor.Children.Clear();
                mw.editor.Visibility = Visibility.Collapsed;
                (sender as Button).Content = "Edit Guides...";
                EditorVisible = false;
                return;
            }

            try
            {
                layer = Layer;

                // Each open builds a new DrawUI that replaces the previous one in mui, and ri
                // refers back to this editor.
                mui = new DrawUI()
                {
                    LayerID = layer.ID,
                    ri = this
                };

                var hm = layer.Node.FindPortByName("Input");

                // The cache is read only when WantIt returns true, and the image source is set
                // only when bytes are returned.
                if (hm.WantIt())
                {
                    var bytes = CacheManager.GetBytes(GraphManager.Instance.Caches[hm.CacheID]);

                    if (bytes != null)
                    {
                        // The side length is the square root of one third of the byte count. For
                        // example, 786,432 bytes gives sqrt(262,144) = 512.
                        mw.imageCanvas.beh.Source = HeightmapBitmapSource.ConvertHeightmapToSource(bytes, (int)Math.Sqrt(bytes.Length / 3f));
                    }
                }

                EditorVisible = true;
                (sender as Button).Content = "Close Editor";

                mw.ResetSpiv();

                // The editor area is cleared before mui is added, so it holds only the current
                // DrawUI.
                mw.editor.Children.Clear();
                mw.imageCanvas.Prep();

                mw.editor.Visibility = Visibility.Visible;

                mw.editor.Children.Add(mui);

            }
            catch (NullReferenceException ne)
            {
                // Only a NullReferenceException is caught and logged, for example when the host
                // window is not a MainWindow and mw is null. Any other exception propagates to the
                // caller.
                log.Error(ne.ToString);
            }
        }

        /// <summary>
        /// Tracks whether this instance's DrawUI is showing, and decides which way the next button
        /// click goes.
        /// </summary>
        private bool EditorVisible = false;
        private bool init = false;
        private DrawUI mui;
    }
}
