/*
 * Shows baking progress in the window title: it subscribes to Core.Quadrant's progress event on
 * load, unsubscribes on closing, and moves each report onto the UI thread.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Gaea.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for PassiveBaker.xaml
    /// </summary>
    public partial class PassiveBaker : Window
    {
        public PassiveBaker()
        {
            InitializeComponent();
            Loaded += PassiveBaker_Loaded;
            Closing += PassiveBaker_Closing;
        }

        private void PassiveBaker_Closing(object sender, CancelEventArgs e)
        {
            // Detaching here stops the event source from calling into, and keeping alive, a closed
            // window.
            Core.Quadrant.EmitProgressChanged -= QuadrantProgressChanged;
        }

        private void PassiveBaker_Loaded(object sender, RoutedEventArgs e)
        {
            Core.Quadrant.EmitProgressChanged += QuadrantProgressChanged;
        }

        private void QuadrantProgressChanged(string id, int step, int steps)
        {
            // Queued asynchronously at Send priority, so the reporting thread never blocks; for
            // example id "A", step 3, steps 10 gives the title "A: 3/10".
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
              {
                  Title = $"{id}: {step}/{steps}";
              }));
        }
    }
}
