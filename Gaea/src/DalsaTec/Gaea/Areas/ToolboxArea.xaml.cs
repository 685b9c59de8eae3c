/*
 * Code-behind for a toolbox panel derived from Area; its constructor only loads the XAML-defined
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Areas
{
    public partial class ToolboxArea : Area
    {
        public ToolboxArea()
        {
            InitializeComponent();
        }
    }
}
