/*
 * Static holder for one shared default brush: the RGB colour FF CE 61, passed through FromGamma
 * with 2.2 before the brush is built.
 */
using MdXaml;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Util;
using DalsaTec.Gaea.UI.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Editor
{
    public static class EditorControlFactory
    {
        private static Brush defaultBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xCE, 0x61).FromGamma(2.2f));
    }
}
