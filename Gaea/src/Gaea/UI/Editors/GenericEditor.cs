/*
 * Declares an editor that adds nothing of its own to EditorBase.
 */
using DalsaTec.Gaea.Controls;
using System.Windows;
using System.Windows.Controls;
using Gaea.UI.Controls;

namespace Gaea.UI.Editors
{
    class GenericEditor : EditorBase
    {
    }
}
