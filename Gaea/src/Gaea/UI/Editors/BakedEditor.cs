/*
 * Builds the editor panel for a baked node and lets the user either unbake it or load its cached
 * output again. BeforeGeneration checks whether a baked "Output" cache exists for the selected
 * layer and stores the result in isLoaded. It then rebuilds the children as a message, a toggle
 * button, and a note when the source and preview resolutions differ. B_Click reads isLoaded to
 * choose a path, either clearing bake data downstream or purging caches, and both paths then ask
 * the window to bake the graph again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Internals;
using Gaea.UI.Controls.Ookii;
using NLog;
using Button = System.Windows.Controls.Button;

namespace Gaea.UI.Editors; 

/// <summary>
/// Editor that shows a message about the baked state of the node.
/// </summary>
internal class BakedEditor : EditorBase {
    /// <summary>
    /// Set by BeforeGeneration and read by B_Click, so a click follows the label shown at the last
    /// generation.
    /// </summary>
    private bool isLoaded;
    
    public BakedEditor() { }

    #region Logger

    static private readonly Logger log = LogManager.GetCurrentClassLogger();

    #endregion
    
    /// <inheritdoc />
    public override void BeforeGeneration() {
        // A non-null baked "Output" cache counts as loaded, and this one flag picks both the
        // button label and the message text.
        isLoaded = cache.GetCache(layers[SelectedLayerIdx], "Output", CacheLevel.Baked) != null;

        var toggleButton = new Button {
            Content = isLoaded ? "Unbake Node" : "Load cache" ,
            Style = (Style) FindResource("DarkButton"),
            Padding = new Thickness(16),
            Margin = new Thickness(24)
            
        };
        // Each generation creates a fresh button, and the old one leaves with Children.Clear
        // below, so handlers do not pile up on a live control.
        toggleButton.Click += B_Click;
        
        // Clearing first keeps repeated generations from stacking duplicate messages and buttons.
        Children.Clear();
        Children.Add(new TextBlock {
            Foreground = (Brush)FindResource("Dark-FG"),
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(24),
            TextWrapping = TextWrapping.Wrap,
            Text = !isLoaded ? "This node's cache was not loaded to reduce memory load. You must load it to connect it to other nodes." : "To modify the node you must unbake it first."
        });
        Children.Add(toggleButton);

        // The resolution note appears only when the layer's Source and Preview values differ.
        if (layers[SelectedLayerIdx].Source != layers[SelectedLayerIdx].Preview) {
            Children.Add(new TextBlock {
                Foreground = (Brush)FindResource("Dark-FG"),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(24),
                TextWrapping = TextWrapping.Wrap,
                Text = $"This node was baked at {layers[SelectedLayerIdx].Source} but is being displayed at {layers[SelectedLayerIdx].Preview} to fit your preview resolution."
            });
        }

    }

    /// <summary>
    /// Handles the bake toggle button click event.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The event data.</param>
    private void B_Click(object sender, RoutedEventArgs e) {
        try
        {
            if (isLoaded)
            {
                // Only a Yes answer goes on, and any other result leaves the bake as it is.
                if (MboxService.Show(Window.GetWindow(this), "Are you sure you want to unbake this node? You will lose the current bake and have to re-bake the node to preserve its state.", "Unbake Node?", MessageBoxButton.YesNo, TaskDialogIcon.Information, "Baked nodes downstream from this node will also be unbaked.", TaskDialogIcon.Warning) == ButtonType.Yes)
                {
                    // Bake data goes for this layer and everything downstream before the rebake,
                    // so the rebake starts from unbaked state.
                    graph.ClearBakeDataForLayerAndDownstream(graph.Layers[SelectedLayerIdx]);
                    // just rebake here since nothing else has changed
                    (Window.GetWindow(this) as Simplex).BakeGraph();
                }
            }
            else
            {
                try
                {
                    // The finally block resets the cursor even if a purge or the bake throws.
                    Mouse.OverrideCursor = Cursors.Wait;
                    var layer = layers[SelectedLayerIdx];
                    cache.PurgeLayer(layer);
                    // search for all outgoing nodes and purge those as well
                    var outgoings = graph.Layers.Where(l =>
                        l.Find<Port>().Any(p => p.ParentLayer == graph.GetIdFromLayer(layer)));
                    // A layer counts as outgoing when any of its ports has this layer's id as
                    // ParentLayer. The query is lazy, so it runs again in the foreach.
                    if (outgoings.Any())
                    {
                        // Only downstream layers that are baked are purged, and unbaked consumers
                        // keep their caches.
                        foreach (var outgoing in outgoings.Where(outgoing => outgoing.IsBaked))
                        {
                            cache.PurgeLayer(outgoing);
                        }
                    }

                    // just rebake here since nothing else has changed
                    (Window.GetWindow(this) as Simplex).BakeGraph();
                }
                catch (Exception ex)
                {
                    // Failures in the load path are logged and not rethrown, so the panel stays as
                    // it was.
                    log.Error(ex);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }
        catch (NullReferenceException ex)
        {
            // If the window is not a Simplex, the "as" cast yields null and the BakeGraph call
            // ends up here.
            log.Error(() => ex.ToString());
        }
    }

    /// <summary>
    /// Loads a cache into the specified layer from a file.
    /// </summary>
    /// <param name="layer">The layer to load the cache into.</param>
    static private void Load(LayerBase layer) {
        var folder = cache.CacheFolder;
        var id = graph.GetIdFromLayer(layer);
        // Matches every file in the cache folder whose name starts with the layer id, whatever its
        // extension.
        var files = System.IO.Directory.GetFiles(folder, $"{id}*.*");
        for (int i = 0; i < files.Length; i++) {
            var file = files[i];
            // The buffer name is the second underscore-separated part of the file name, so
            // "abc_Output.bin" loads into buffer "Output".
            var buffer = System.IO.Path.GetFileNameWithoutExtension(file).Split('_')[1];
            cache.LoadCache(layer, CacheLevel.Baked, file, buffer);
        }
    }
}
