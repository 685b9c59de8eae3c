// SplineEditorWindow: the window the Vector node's "Open Editor" command shows, a SplineEditor over the node's spline.
using System.Windows;
using Vector = DalsaTec.Gaea.Nodes.VX.Vector;

namespace DalsaTec.Gaea.Editors;

public sealed class SplineEditorWindow : Window
{
    private readonly SplineEditor editor = new();

    public Vector Node { get; set; }

    public SplineEditorWindow()
    {
        Title = "Vector Editor";
        Width = Height = 800 * O.Shell.UIScale;
        Content = editor;
        Loaded += (_, _) => editor.Spline = Node.Spline;
        // The editor reports its changes debounced; each goes back into the node, which is then built again.
        editor.SplineUpdated += _ =>
        {
            Node.Spline = editor.Spline;
            B.SafelyBuildNode(Node);
        };
    }
}
