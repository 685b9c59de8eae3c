/*
 * A WPF window that builds its content from XAML, then subscribes a handler to its Loaded event.
 */
using System.Windows;

namespace Gaea.UI.Tools
{
    public partial class TorExplorer : Window
    {
        public TorExplorer()
        {
            InitializeComponent();
            // Loaded is raised once the window's elements are laid out and ready.
            this.Loaded += TorExplorer_Loaded;
        }

        private void TorExplorer_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
