/*
 * WPF user control whose constructor builds its XAML-declared content through InitializeComponent.
 */
using System.Windows.Controls;

namespace DalsaTec.Gaea.Areas
{
    public partial class SavablesArea : UserControl
    {
        public SavablesArea ()
        {
            InitializeComponent();
        }
    }
}
