/*
 * Edits a node's gradient, which is stored in its "Data" string as alternating color and offset
 * entries separated by '|'. BeforeGeneration rebuilds the UI as an expander holding a ColorBox,
 * loads the stored stops into the box's vertical LinearGradientBrush, and hooks the box's change
 * events so that every edit calls FlagChange and OnChanged. UpdateData does the reverse, writing
 * the brush's stops back into "Data" while updateTimer is paused. UnbindAll and Unbind clear
 * bindings, data contexts and item sources from child elements. Each member passes exceptions and
 * its local values to MainWindow.ShowError and then rethrows.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
using Gaea.Core;
using Gaea.Engine.Core.Exceptions;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters.Dependents;
using Gaea.UI.Controls;
using Gaea.UI.Controls.ColorBox.Implementation;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Gaea.UI.Editors {
    internal class CLUTerEditor : EditorBase {
        /// <summary>
        /// Set by BeforeGeneration; UpdateData reads its brush, so it depends on BeforeGeneration
        /// having run first.
        /// </summary>
        private ColorBox box;
        private bool showAdvanced;
        public CLUTerEditor() {
        }
        private static Logger log = LogManager.GetCurrentClassLogger();
        public bool ShowAdvanced {
            get {
                try {
                    return showAdvanced;
                } catch( Exception ex ) { MainWindow.ShowError( ex, this ); throw; }
            }
            set {
                try {
                    showAdvanced = value;
                } catch( Exception ex ) { MainWindow.ShowError( ex, this, value ); throw; }
            }
        }
        public override void BeforeGeneration() {
            Expander expander = default;
            StackPanel stackPanel3 = default;
            Panel stackPanel = default;
            string data = default;
            string[] stops = default;
            LinearGradientBrush brush = default;
            int i = default;

            try {
                // Clearing first keeps a repeated generation from stacking a second expander
                // beside the old one.
                Children.Clear();

                expander = new Expander() { Header = node.NiceName, IsExpanded = true, Tag = "noline" };
                this.VerticalAlignment = VerticalAlignment.Top;
                stackPanel3 = new StackPanel();
                expander.Content = stackPanel3;
                // This is the same StackPanel, typed as Panel; the box is added through it at the
                // end.
                stackPanel = stackPanel3;
                Children.Add( expander );

                // The vertical black-to-white gradient is only the default, and it is kept only
                // when "Data" is null or empty.
                this.box = new ColorBox() {
                    Brush = new LinearGradientBrush() {
                        StartPoint = new Point( 0.5, 0 ),
                        EndPoint = new Point( 0.5, 1 ),
                        GradientStops = new GradientStopCollection() {
                            new GradientStop(Colors.Black, 0),
                            new GradientStop(Colors.White, 1)
                        }
                    }
                };

                data = node.GetString( "Data" );
                if (!(string.IsNullOrEmpty(data))) {
                    // Trailing separators produce empty entries, which RemoveEmptyEntries drops,
                    // so "c0|0|c1|1|" yields four entries and two stops, (c0, 0) and (c1, 1). An
                    // odd entry count makes stops[i + 1] go out of range, and that exception is
                    // shown and rethrown.
                    stops = data.Split( new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries );
                    brush = box.Brush as LinearGradientBrush;
                    // The stored stops replace the default ones instead of being added to them.
                    brush.GradientStops.Clear();
                    i = 0;
                    for (; i < stops.Length ; i+=2) {
                        brush.GradientStops.Add( new GradientStop( C.Convert( stops[ i ] ), Convert.ToDouble( stops[ i + 1 ] ) ) );
                    }
                }
                // The handlers are attached only after the stored stops are loaded, so loading
                // raises no change. Brush.Changed fires for edits to the brush or to its stops.
                box.Brush.Changed += ( sender, __ ) => {
                    try {
                        FlagChange( "Brush Changed" ); OnChanged();
                    } catch( Exception ex ) { MainWindow.ShowError( ex, this, sender, __ ); throw; }
                };
                box.ColorChanged += ( sender, __ ) => {
                    try {
                        FlagChange( "Color Changed" ); OnChanged();
                    } catch( Exception ex ) { MainWindow.ShowError( ex, this, sender, __ ); throw; }
                };
                box.GradientModified += ( ss ) => {
                    try {
                        FlagChange( "Gradient Modified" ); OnChanged();
                    } catch( Exception ex ) { MainWindow.ShowError( ex, this, ss ); throw; }
                };
                stackPanel.Children.Add( box );

            } catch( Exception ex ) { MainWindow.ShowError( ex, this, expander, stackPanel3, stackPanel, data, stops, brush, i ); throw; }
        }
        /// <summary>
        /// Writes each stop, in collection order, as color, '|', offset, '|', which is the format
        /// BeforeGeneration parses. The timer is stopped while the node is set and is started again
        /// afterwards.
        /// </summary>
        private void UpdateData() {
            StringBuilder str = default;
            GradientStopCollection.Enumerator e1 = default;
            GradientStop stop = default;
            Exception ex = default;
            try {
                try {
                    updateTimer.Stop();
                    LinearGradientBrush brush = box.Brush as LinearGradientBrush;
                    str = new StringBuilder();
                    e1 = brush.GradientStops.GetEnumerator();
                    try {
                        while( e1.MoveNext() ) {
                            stop = e1.Current;
                            str.Append( string.Format( "{0}|{1}|", stop.Color.To8DigitHex( true ), stop.Offset ) );
                        }
                    } finally {
                        e1.Dispose();
                    }
                    node.GetNode( "Data" ).Set( str.ToString() );
                    updateTimer.Start();
                } catch( Exception e ) {
                    ex = e;
                    log.Error( ex.ToString );
                }
            } catch( Exception ex2 ) { MainWindow.ShowError( ex2, this, str, e1, stop, ex ); throw; }
        }

        /// <summary>
        /// Clears bindings on each direct child first and then on the editor itself.
        /// </summary>
        private void UnbindAll() {
            System.Collections.IEnumerator e = default;
            IDisposable disposable = default;
            try {
                e = Children.GetEnumerator();
                try {
                    while( e.MoveNext() ) {
                        Unbind( (DependencyObject)e.Current );
                    }
                } finally {
                    disposable = ( e as IDisposable );
                    if( disposable != null ) {
                        disposable.Dispose();
                    }
                }
                BindingOperations.ClearAllBindings( this );
            } catch( Exception ex ) { MainWindow.ShowError( ex, this, e, disposable ); throw; }
        }

        private static void Unbind( DependencyObject o ) {
            try {
                // Each check compares the exact runtime type, so subclasses of FrameworkElement,
                // SliderX or ComboBox do not match these branches; ClearAllBindings at the end
                // still applies to any object.
                if( o.GetType() == typeof( FrameworkElement ) ) {
                    ( o as FrameworkElement ).DataContext = null;
                }
                if( o.GetType() == typeof( SliderX ) ) {
                    SliderX sliderX = o as SliderX;
                    // A SliderX also holds bindings on its inner spinner and slider, which
                    // clearing the SliderX itself does not touch.
                    BindingOperations.ClearAllBindings( sliderX.spinner );
                    BindingOperations.ClearAllBindings( sliderX.slider );
                }
                if( o.GetType() == typeof( ComboBox ) ) {
                    ( o as ComboBox ).ItemsSource = null;
                }
                BindingOperations.ClearAllBindings( o ); ;
            } catch( Exception ex ) { MainWindow.ShowError( ex, o ); throw; }
        }
    }
}
