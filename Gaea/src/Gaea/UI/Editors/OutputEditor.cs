/*
 * Shows a path preview under an output node's editor panel. AfterGeneration adds a
 * semi-transparent, fixed-width TextBlock and fills it at once, and OnUpdate refreshes it later
 * through the dispatcher. CalculateFilename builds the text from the node's folder, filename and
 * format settings, and it lists one file per export port when "Save all ports" is on.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
using Gaea.Core;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Properties;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Gaea.UI.Editors {
    internal class OutputEditor : EditorBase {
        private TextBlock lbl;
        public OutputEditor( ) {
        }

        public override void AfterGeneration() {
            try {
                this.lbl = new TextBlock( ) {
                    Margin = new Thickness( 0, 8, 8, 0 ),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Opacity = 0.5,
                    TextAlignment = TextAlignment.Left,
                    FontFamily = this.FindResource( "FixedWidth" ) as System.Windows.Media.FontFamily,
                    Text = "",
                    TextWrapping = TextWrapping.Wrap
                };
                panel.Children.Add( lbl );

                Update( );
            } catch( Exception ex ) { MainWindow.ShowError( ex, this ); throw; }
        }

        private void CalculateFilename() {
            try {
                // The build folder replaces the "Path" parameter only when "Save to Build Folder"
                // is true; a missing value counts as false.
                var dir = node.GetBool( "Save to Build Folder", false ) ? Map.Job.GetBuildOffsetFOlder() :
                                                          node.GetPath( "Path" ).GetFullPath();
                var cbNode = node.GetNode( "Format" ) as PChoice;
                var formats = UserSettings.AppSettings.Formats;
                // Value is the index of the chosen entry. That entry's text is the key into the
                // user's Formats table, and the result is appended directly after the file name.
                var format = formats[ cbNode.Values[ cbNode.Value ] ];
                if( node.GetBool( "Save all ports", false ) ) {
                    var o = new StringBuilder();

                    o.AppendLine( dir + "\\\n" );
                    var links = node.GetInputLink( "Generators" );
                    var name = node.GetString( "Filename" ) ?? "";
                    // Only the first node linked to "Generators" is listed; with no link, only the
                    // folder line appears. For the filename "terrain" and export ports "Height"
                    // and "Mask", the lines read " └─ terrain-Height" and " └─ terrain-Mask", each
                    // followed by the format. A null filename gives " └─ -Height".
                    if( links.Any() ) {
                        var corag = Map.GetByUID( links[ 0 ].UID );
                        var exportableOutputs =
                            corag.GetPorts( true ).Where( p => p.GetPortType() == PortType.Export );
                        foreach( var outPort in exportableOutputs ) {
                            o.AppendLine( " └─ " + name + "-" + outPort.GetName() + format + "\n" );
                        }
                    }
                    lbl.Text = o.ToString();
                } else {
                    lbl.Text = "Path preview:\n\n" + dir + "\\" + node.GetString( "Filename" ) + format;
                }
            } catch( Exception ex ) { MainWindow.ShowError( ex, this ); throw; }
        }
        public override void OnUpdate(bool softupdate = false) {
            try {
                // Update is queued at Render priority instead of being run here, so the label
                // refreshes after base.OnUpdate and the current dispatcher work have finished.
                this.Dispatcher.BeginInvoke( DispatcherPriority.Render, new Action( ( ) => {
                    try {
                        Update( );
                    } catch( Exception ex ) { MainWindow.ShowError( ex, this ); throw; }
                } ) );
                base.OnUpdate(softupdate);
            } catch( Exception ex ) { MainWindow.ShowError( ex, this, softupdate ); throw; }
        }

        private void Update( ) {
            try {
                CalculateFilename();
            } catch( Exception ex ) { MainWindow.ShowError( ex, this ); throw; }
        }
    }
}
