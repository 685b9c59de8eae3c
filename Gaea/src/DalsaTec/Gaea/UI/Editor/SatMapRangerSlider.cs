/*
 * Paints the slider's background with a colour strip from a lookup table chosen through the node's
 * indexer, and reverses the strip when a flag read from the node is true. The strip is rebuilt
 * after the template is applied and on every NodeUpdated call, each time queued on the dispatcher
 * at Background priority.
 */
#nullable enable
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.Util;
using Node = DalsaTec.Gaea.Engine.Fx.Node;

namespace DalsaTec.Gaea.UI.Editor;

internal class SatMapRangerSlider : SliderY, IEditorControl
{
    public SatMapRangerSlider(Node node, PropertyInfo prop)
    {
        Node = node;
        Property = prop;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        UpdateSatMap();
    }

    internal void UpdateSatMap()
    {
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // If the table index read from the node is past the end of the returned tables,
                // IndexOutOfRangeException is thrown; the empty catch below then leaves the
                // previous background in place.
                Byte3[] map = ControlHelpers.CLUTColorsFromIndex(Workspace.Current!, ((CLUTLibrary)Node[4129637]).ToString())[(int)Node[372801]];
                if (Node[44633] is true)
                {
                    map = map.Reverse().ToArray();
                }

                Background = new ImageBrush(Byte3BitmapHelper.CreateBitmapSourceFromInterleavedArray(Byte3BitmapHelper.CreateInterleavedArray(map)));
            }
            catch (IndexOutOfRangeException)
            {

            }
        }, DispatcherPriority.Background);
    }

    public void NodeUpdated(string property = "")
    {
        UpdateSatMap();
    }
}
