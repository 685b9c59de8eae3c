using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace A;
/// <summary>
/// Hidden from IntelliSense. The Browsable(false) on S also keeps it out of the property grid.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
internal class UPA : Control
{
    private APA C = new APA();

    [Browsable(false)]
    public APA S
    {
        get
        {
            return C;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The base call runs first, so Paint handlers fire before the text is drawn.
        base.OnPaint(e);
        // Only fixed text is drawn, at the top-left corner, in the control's current Font.
        e.Graphics.DrawString("CryptoLicense\nControl", Font, SystemBrushes.WindowText, new PointF(0f, 0f));
    }
}
