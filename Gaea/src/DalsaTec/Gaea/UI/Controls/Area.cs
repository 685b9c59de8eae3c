/*
 * Empty user control that adds nothing to its base UserControl.
 */
using System.Windows.Controls;

namespace DalsaTec.Gaea.UI.Controls;

public class Area : UserControl
{
    public Area()
    {
    }
}
