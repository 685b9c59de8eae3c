/*
 * Drives seamless preview from a toggle button that mirrors the shared static flag
 * MainWindow.isSeamlessEnabled. Checking or unchecking the button sets the flag and sends the
 * preview window the "2x05" message with "1" or "0". Closing the editor sends "0" but leaves the
 * flag set, so the next AfterGeneration sends "1" again.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
using Gaea.Core;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Gaea.UI.Editors {
    public class SeamlessEditor : EditorBase {
        public SeamlessEditor( ) {
        }
        public override void Closing() {
            try {
                gaeaWindow.previewWindow.SendMessage( new string[] { "2x05", "0" } );
                base.Closing();
            } catch( Exception ex ) { MainWindow.ShowError( ex, this ); throw; }
        }
        public override void AfterGeneration() {
            ToggleButton b = null;
            try {
                // IsChecked is set before the handlers are attached, so the initial state raises
                // no Checked event; the explicit message below covers that case.
                b = new ToggleButton() {
                    Content = "Toggle Seamless Preview",
                    Style = (System.Windows.Style)this.FindResource( "ToggleButton" ),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsChecked = MainWindow.isSeamlessEnabled
                };
                b.Checked += B_Checked;
                b.Unchecked += B_Unchecked;
                panel.Children.Add( b );

                Update();

                if( MainWindow.isSeamlessEnabled ) {
                    gaeaWindow.previewWindow.SendMessage( new string[] { "2x05", "1" } );
                }
            } catch( Exception ex ) { MainWindow.ShowError( ex, this, b); throw; }
        }
        /// <summary>
        /// These handlers are static because they touch only static state, which every
        /// SeamlessEditor shares.
        /// </summary>
        private static void B_Unchecked( object sender, RoutedEventArgs e ) {
            try {
                MainWindow.isSeamlessEnabled = false;
                gaeaWindow.previewWindow.SendMessage( new string[] { "2x05", "0" } );
            } catch( Exception ex ) { MainWindow.ShowError( ex, sender, e); throw; }
        }

        private static void B_Checked( object sender, RoutedEventArgs e ) {
            try {
                MainWindow.isSeamlessEnabled = true;
                gaeaWindow.previewWindow.SendMessage( new string[] { "2x05", "1" } );
            } catch( Exception ex ) { MainWindow.ShowError( ex, sender, e); throw; }
        }
    }
}
