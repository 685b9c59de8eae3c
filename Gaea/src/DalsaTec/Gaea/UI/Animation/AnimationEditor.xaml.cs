/*
 * Code-behind for a XAML user control that only loads its markup.
 */
using System.Windows.Controls;

namespace DalsaTec.Gaea.UI.Animation
{
    public partial class AnimationEditor : UserControl
    {
        public AnimationEditor()
        {
            InitializeComponent();
        }
    }
}
