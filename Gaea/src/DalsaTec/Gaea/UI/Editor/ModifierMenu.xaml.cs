/*
 * Holds the Modifier that a modifier button in the node editor acts on.
 */
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Editor;

internal class ModifierMenu : Button
{
    private Modifier modifier;

    public Modifier Modifier
    {
        get => modifier;
        set => modifier = value;
    }
}
