/*
 * Hosts one MapViewer control inside the dialog's animation grid once the window loads, and clears
 * the shared GlobalUI.viewer reference as the window begins closing.
 */
using System.ComponentModel;
using System.Windows;
using Gaea.UI.Controls;

namespace Gaea.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for MapViewerDialog.xaml
    /// </summary>
    public partial class MapViewerDialog
    {
        /// <summary>
        /// Created with the dialog but attached to the visual tree only in the Loaded handler.
        /// </summary>
        internal MapViewer viewer = new MapViewer();

        public MapViewerDialog()
        {
            InitializeComponent();
            Loaded += MapViewerDialog_Loaded;
            Closing += MapViewerDialog_Closing;
        }

        private static void MapViewerDialog_Closing(object sender, CancelEventArgs e)
        {
            GlobalUI.viewer = null;
        }

        private void MapViewerDialog_Loaded(object sender, RoutedEventArgs e)
        {
            animationGrid.Children.Add(viewer);
        }
    }
}
