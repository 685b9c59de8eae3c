/*
 * Keeps a project and its open window in step. It refreshes loaded layers against fresh instances
 * of their types, saves with an optional bake, handles Save As and the resave prompt, exports
 * screenshots, rebuilds the recent-file menus and wires graph callbacks. GlobalUI.CurrentPath and
 * Project.Document are shared by all of these. ProceedLoad, CheckSave and CheckResave each read or
 * rewrite that path before writing nodes through UpdateDataContextHelper.SaveNodes. Recent-file
 * items store their path in Tag and lead to Mi_Click, which loads that file. Most methods log
 * failures through CoreLoggerEx.Error with their local state and rethrow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Dialogs;
using Gaea.UI.Graph;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Types;
using Gaea.Internals;
using Gaea.Layers.Primitives;
using Gaea.Services.Renderer;
using IHitTestService = Telerik.Windows.Diagrams.Core.IHitTestService;
using RadDiagram = Telerik.Windows.Controls.RadDiagram;
using RadDiagramItem = Telerik.Windows.Controls.Diagrams.RadDiagramItem;
using DragEventHandler = System.Windows.DragEventHandler;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Window = System.Windows.Window;

namespace Gaea
{
	namespace UI
	{
		public partial class Simplex : Window
		{
			/// <summary>
			/// Brings each loaded layer up to the shape of its current type. It builds a new
			/// instance of the same runtime type, takes its Version and matches output ports by
			/// Label. Ports only the fresh instance has are appended, and ports only the loaded
			/// layer has are removed. Example: loaded labels {Out, Flow} and fresh labels {Out,
			/// Wear} give {Out, Wear}, with Wear at the end.
			/// </summary>
			private void LoadLayers( IEnumerable<LayerBase> nodelist, GraphBase _graph )
			{
				try
				{
					foreach( var layer in nodelist )
					{
						try
						{
							// Activator.CreateInstance needs a public parameterless constructor.
							// If the type has none, it throws, and the per-layer catch below
							// reports that layer and moves on to the next.
							var newLayer = Activator.CreateInstance( layer.GetType() ) as LayerBase;
							
							newLayer.Initialize();
							layer.Version = newLayer.Version;
							layer.IsDirty = true;
							
							// Mask layers always get these three values, whatever was stored in
							// the file.
							if( layer is Mask )
							{
								layer.NodeClass = NodeClass.Mask;
								layer.Overlay = OverlayType.None;
								layer.DisplayOverride = DisplayFormat.Mask;
							}
							
							// The Port constructor copies type, position, ToTexture and
							// AllowMultiple, and the four properties after it are set one by one.
							// The result is a separate object rather than a shared reference to
							// the fresh layer's port.
							foreach( var P in newLayer.OutPorts.Where( p => !layer.OutPorts.Any( q => q.Label == p.Label ) ) )
							{
								var port = new Port( P.Type, P.Position, P.ToTexture, P.AllowMultiple );
								port.Label = P.Label;
								port.Name = P.Name;
								port.IsRequired = P.IsRequired;
								port.Note = P.Note;
								layer.OutPorts.Add( port );
							}

							// The loop walks backwards so that Remove does not shift the indexes
							// of ports still to be checked.
							for( int px = layer.OutPorts.Count - 1; px >= 0; px-- )
							{
								var port = layer.OutPorts[ px ];
								if( newLayer.OutPorts.All( p => p.Label != port.Label ) ) layer.OutPorts.Remove( port );
							}
							
							// An undo state with full invalidation is recorded for each layer
							// after its ports are reconciled.
							Project.Graph.SaveUndoState( layer, BuildService.InvalidationMode.Full );
						}
						catch (Exception F )
						{
							// A failure affects only this layer. Changes already made to it, such
							// as Version or IsDirty, stay as they are, and the loop continues with
							// the next layer.
							log.Error( F );
							MboxService.Show( this, "Cannot load layer: " + layer.Name + ".", "Gaea Error", MessageBoxButton.OK, TaskDialogIcon.Warning );
						}
					}
				}
				catch (Exception E )
				{
					// Reached only by errors outside the per-layer block, such as enumerating
					// nodelist or showing the warning itself.
					CoreLoggerEx.Error( E, this, nodelist, _graph );
					throw;
				}
			}
			
			#region Simplex Class
			/// <summary>
			/// Bakes the graph and then saves. The bake runs only when the current path exists on
			/// disk, ParametersToggleShown is false and the document is dirty; otherwise
			/// SaveProject runs directly. The texture check can stop everything: with IsFree, a
			/// value of 4096 is above 2048 and the method returns without saving. With IsPro, 4096
			/// is not above 4096, so the bake goes ahead.
			/// </summary>
			private void CheckBake_Check()
			{
				// Declared outside the try so that the catch can log whatever values were reached.
				var val = 0;
				var size = default( Vector2D );
				try
				{
					if( File.Exists( GlobalUI.CurrentPath ) && !ParametersToggleShown && Project.Document.IsDirty )
					{
						size = GlobalUI.GetTextureSize( ref Project.Graph.Layers );
						val = GlobalUI.GetTextureVal( ref size );
						if( ( GlobalUI.IsFree() && val > 2048 ) || ( GlobalUI.IsPro() && val > 4096 ) )
						{
							MboxService.Show( 
							                 this,
							                 "In order to use, Save As, or Bake with this texture size, you will need to upgrade to a full license.", 
							                 "Quickstart Version Notice", 
							                 MessageBoxButton.OK, TaskDialogIcon.Warning );
							return; //don't save
						} 
						// The passive baker window stays topmost while BakeGraph runs
						// synchronously, and it is closed right after. If BakeGraph throws, the
						// window is still closed before the exception continues.
						var PBa = new PassiveBaker();
						PBa.Topmost = true;
						PBa.Show();
						try
						{
							BakeCache.BakeGraph();
						}
						finally
						{
							PBa.Close();
						}
					}

					SaveProject();
				}
				catch (Exception e )
				{
					CoreLoggerEx.Error( e, this, val, size );
					throw;
				}
			}

			/// <summary>
			/// Finishes loading under the current path. An empty or "untitled" name falls back to
			/// CheckSave. Otherwise it normalises the path, records layout and resolution, gives
			/// the document a new ID, writes the nodes, copies the bake cache and refreshes the
			/// icon and the recent files.
			/// </summary>
			private void ProceedLoad()
			{
				string ext = null;
				string filename = null;
				string _outPath = null;
				try
				{
					// The extension test is case-insensitive, so both ".TGAEA" and ".tgaea" count
					// as ".tgaea"; anything else is treated as ".gaea".
					ext = GlobalUI.CurrentPath.ToLower().EndsWith( ".tgaea" ) ? ".tgaea" : ".gaea";
					// Replace removes every occurrence of ext. For example, "C:\maps\alps.gaea"
					// becomes "C:\maps\alps". Only a path that reduces to "" or exactly "untitled"
					// takes the CheckSave branch.
					filename = GlobalUI.CurrentPath.Replace( ext, "" );

					if( filename == "" || filename == "untitled" )
					{
						CheckSave();
					}
					else
					{
						// The cache location is read here, before CurrentPath is rewritten, and
						// read again after SaveNodes. The copy loop below moves files from the
						// first location to the second.
						_outPath = BakeCache.GetLocation();
						GlobalUI.CurrentPath = BuildService.FixPortableFilepath( GlobalUI.CurrentPath, false );
						og.Text = Path.GetFileName( GlobalUI.CurrentPath );

						SetToolbarState();
						ResetPropertiesEditor();

						Project.Document.Layout = sg.Layout;
						// Formatting with InvariantCulture keeps the stored text the same whatever
						// the user's regional settings are.
						Project.Document.Def = GraphLayout._rez.ToString( System.Globalization.CultureInfo.InvariantCulture );
						
						Project.Document.ID = Guid.NewGuid();
						
						// The recent-file entry is the full project path with ".rgaea" appended.
						UISettings.GetSettings().AddRecentFile( GlobalUI.CurrentPath + ".rgaea", false );

						// The last argument uses a case-sensitive ".gaea" suffix test, so a
						// ".tgaea" path passes false.
						UpdateDataContextHelper.SaveNodes( Project.Document, GlobalUI.CurrentPath, GlobalUI._types, GlobalUI.CurrentPath.EndsWith( ".gaea" ) );

						if( Directory.Exists( _outPath ) )
						{
							var _cachepath = BakeCache.GetLocation();
							Directory.CreateDirectory( _cachepath );
							var fileEntries = Directory.GetFiles( _outPath );
							foreach( string _currentFile in fileEntries )
							{
								// File.Copy without overwrite throws if the target file already
								// exists, so a file is skipped when both locations are the same folder. The
								// cache path is joined by plain concatenation, so it must end with
								// a separator.
								var target = _cachepath + Path.GetFileName( _currentFile );
								if( !string.Equals( Path.GetFullPath( _currentFile ), Path.GetFullPath( target ), StringComparison.OrdinalIgnoreCase ) )
								{
									File.Copy( _currentFile, target );
								}
							}
						}
						
						UpdateIcon( this, false );

						// The path is added before UpdateRecentFiles rebuilds the menu, so the
						// menu can list it; missing files are still left out.
						AppSettings.AddRecent( GlobalUI.CurrentPath, false, "PDGEnabled", -1 );
						
						UpdateRecentFiles();
						SStates();
					}
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, ext, filename, _outPath );
					throw;
				}
			}

			#endregion
			
			#region Core Methods
			/// <summary>
			/// Writes the project to disk. The Save As dialog opens when the file is missing, is
			/// read-only or forceName is set. Cancelling it returns before the build is stopped or
			/// the cursor is changed, so nothing is written. The third argument of the cache copy
			/// is true, so forceName copies overwrite files at the new cache location. A
			/// noautoupdate call leaves the recent lists untouched.
			/// </summary>
			internal void CheckSave( bool forceName = false, bool noautoupdate = false )
			{
				string _cachepath = null;
				var forUndo = false;
				Microsoft.Win32.SaveFileDialog saveFileDialog = null;
				try
				{
					// Read before any path change, so that after a Save As it still points at the
					// old cache location used as the copy source.
					_cachepath = BakeCache.GetLocation();

					if( !File.Exists( GlobalUI.CurrentPath ) || new FileInfo( GlobalUI.CurrentPath ).IsReadOnly || forceName )
					{
						saveFileDialog = new Microsoft.Win32.SaveFileDialog
							{
								Title = "Save As",
								Filter = Filter(),
								AddExtension = true,
								OverwritePrompt = true,
								InitialDirectory = AppSettings.GetString( "LastProjectFolder", "" ),
								CustomPlaces = Settings.CustomPlaces
							};
						
						if( forceName )
						{
							saveFileDialog.FileName = Path.GetFileNameWithoutExtension( GlobalUI.CurrentPath );						
						}

						if( saveFileDialog.ShowDialog() != true ) return;
						
						AppSettings.SetString( "LastProjectFolder", Path.GetDirectoryName( saveFileDialog.FileName ) );
						
						GlobalUI.CurrentPath = saveFileDialog.FileName;
						og.Text = Path.GetFileName( GlobalUI.CurrentPath );
						
						SetToolbarState();
						
						// A renamed project gets a fresh ID. CheckResave relies on this change to
						// tell a completed Save As from a cancelled one.
						Project.Document.ID = Guid.NewGuid();

						ResetPropertiesEditor();
					}
					
					if( Project.Document.ID == Guid.Empty )
					{
						Project.Document.ID = Guid.NewGuid(); //if proj is GUID-less
					}
					
					Project.Document.ProjectName = Path.GetFileNameWithoutExtension( GlobalUI.CurrentPath );
					
					se.ForceImmediateStop(); //stop build!
					
					// The wait cursor is reset at the end of a successful run, and in the catch
					// block if an exception is thrown.
					Mouse.OverrideCursor = Cursors.Wait;
					
					Project.Document.Layout = sg.Layout;
					Project.Document.Def = GraphLayout._rez.ToString( System.Globalization.CultureInfo.InvariantCulture );
					
					// IsChecked is a nullable bool, so an indeterminate or null state is stored as
					// false.
					var autoUpdate = Project.Document.Parameters.GetBoolean( "AutoUpdate", false );
					autoUpdate.Value = ( vj.IsChecked == true );
					var liveUpdate = Project.Document.Parameters.GetBoolean( "LiveUpdate", false );
					liveUpdate.Value = ( vk.IsChecked == true );
					var normalsByHeight = Project.Document.Parameters.GetBoolean( "NormalsByHeight", false );
					normalsByHeight.Value = ( vf.IsChecked == true );
					
					// The graph's dirty flag is forced true only while nodes and the recent entry
					// are written, then put back. The graph therefore reports the same dirty state
					// after a save as before it.
					forUndo = Project.Graph.IsDirty;
					
					Project.Graph.IsDirty = true;
					
					UpdateDataContextHelper.SaveNodes( Project.Document, GlobalUI.CurrentPath, GlobalUI._types, GlobalUI.CurrentPath.EndsWith( ".gaea" ) );
					
					UISettings.GetSettings().AddRecentFile( GlobalUI.CurrentPath + ".rgaea", forceName );
					
					Project.Graph.IsDirty = forUndo;
					
					if( RemoteHost.IsActive )
					{
						var args = new string[ 3 ];
						args[ 0 ] = "-E";
						// Removing the last backslash segment leaves the folder with its trailing
						// separator: "C:\maps\alps.gaea" gives "C:\maps\".
						args[ 1 ] = GlobalUI.CurrentPath.Replace( GlobalUI.CurrentPath.Split( '\\' ).Last(), "" );
						args[ 2 ] = "";
						GlobalUI.Execute( args );
					}
					
					if( forceName )
					{
						if( Directory.Exists( _cachepath ) )
						{
							var cachepath = BakeCache.GetLocation();
							Directory.CreateDirectory( cachepath );
							var fileEntries = Directory.GetFiles( _cachepath );
							foreach( string _currentFile in fileEntries )
							{
								var target = cachepath + Path.GetFileName( _currentFile );
								if( !string.Equals( Path.GetFullPath( _currentFile ), Path.GetFullPath( target ), StringComparison.OrdinalIgnoreCase ) )
								{
									File.Copy( _currentFile, target, true );
								}
							}
						}
					}
					
					BakeCache.Refresh();
					UpdateIcon( this, false );

					// CheckResave passes noautoupdate as true, so the resave flow does not add to
					// or rebuild the recent files.
					if( !noautoupdate && File.Exists( GlobalUI.CurrentPath ) )
					{
						AppSettings.AddRecent( GlobalUI.CurrentPath, false, "PDGEnabled", -1 );
						
						UpdateRecentFiles();	
					}

					SStates();

					Mouse.OverrideCursor = null;
				}
				catch (Exception F )
				{
					// The cursor is reset here as well, so a failed save does not leave the wait
					// cursor in place.
					CoreLoggerEx.Error( F, this, forceName, noautoupdate, _cachepath, forUndo, saveFileDialog );
					Mouse.OverrideCursor = null;
					throw;
				}
			}
			
			/// <summary>
			/// Asks whether a project from an older format should be resaved, using a three-button
			/// dialog that cannot be dismissed without a choice and has Cancel as the default.
			/// Cancel takes neither branch and only resets the cursor.
			/// </summary>
			internal void CheckResave()
			{
				TaskDialogButton CheckReloadMB1Button2 = null;
				TaskDialogButton CheckReloadMB1Button1 = null;
				TaskDialogButton CheckReloadMB1Button3 = null;
				try
				{
					var CheckReloadMB1 = new Ookii.Dialogs.Wpf.TaskDialog();
					CheckReloadMB1.WindowTitle = "New Version Notice";
					CheckReloadMB1.MainInstruction = 
						"This file needs to be resaved to work with the new version of Gaea.";
					CheckReloadMB1.Content = 
						"Would you like to do it now? Otherwise you won't be able to work on this file.";
					
					CheckReloadMB1.ButtonStyle = 
						TaskDialogButtonStyle.CommandLinks;
					CheckReloadMB1.AllowDialogCancellation = false;
					CheckReloadMB1Button2 = new TaskDialogButton( ButtonType.Yes );
					
					CheckReloadMB1Button2.Text = 
						"";
					CheckReloadMB1Button2.CommandLinkNote = 
						"This will save the project with a new GUIDs so the changes will be kept." ;
					CheckReloadMB1Button1 = new TaskDialogButton( ButtonType.No );
					
					CheckReloadMB1Button1.Text = 
						"";
					CheckReloadMB1Button1.CommandLinkNote = 
						"Will open the old file in a new window. You will not be able to work on this file.";
					CheckReloadMB1Button3 = new TaskDialogButton( ButtonType.Cancel );
					CheckReloadMB1Button3.IsDefault = true;
					CheckReloadMB1.Buttons.Add( CheckReloadMB1Button2 );
					CheckReloadMB1.Buttons.Add( CheckReloadMB1Button1 );
					CheckReloadMB1.Buttons.Add( CheckReloadMB1Button3 );
					
					var CheckReloadMB1Result = CheckReloadMB1.ShowDialog( this );

					// mm is set to false whichever button was chosen.
					mm = false;
					
					if( CheckReloadMB1Result == CheckReloadMB1Button2 )
					{
						GlobalUI.CurrentPath = ResaveInfo.FilePath;
						// An empty file is written only when none is there, so File.Exists holds
						// and the forced Save As starts with an existing path. An existing project
						// file is left as it is.
						if( !File.Exists( ResaveInfo.FilePath ) )
						{
							File.WriteAllText( ResaveInfo.FilePath, "" );
						}
						// forceName is true, so the Save As dialog opens and the project gets a
						// new ID. A cancelled Save As leaves the ID as it was; then nothing is
						// reported and the window stays open.
						var oldId = Project.Document.ID;
						CheckSave( true, true );
						
						if( Project.Document.ID != oldId )
						{
							MboxService.Show( this, "All set! You can continue working now.", "No Worries", MessageBoxButton.OK, TaskDialogIcon.Warning );
							
							this.Close( true );
						}
					}
					
					if( CheckReloadMB1Result == CheckReloadMB1Button1 )
					{
						// Declining deletes the file at ResaveInfo.FilePath if it exists, then
						// shows the notice.
						if( File.Exists( ResaveInfo.FilePath ) )
						{
							File.Delete( ResaveInfo.FilePath );
						}
						MboxService.Show( this, "This window will close now.", "Okay", MessageBoxButton.OK, TaskDialogIcon.Warning );
					}

					Mouse.OverrideCursor = null;
				}
				catch (Exception F )
				{
					CoreLoggerEx.Error( F, this, CheckReloadMB1Button2, CheckReloadMB1Button1, CheckReloadMB1Button3 );
					throw;
				}
			}


			/// <summary>
			/// Builds the Save As filter. The two results differ only in the first pattern. Without
			/// a full license, "*.gaea*" also matches longer extensions that begin with .gaea; with
			/// a full license, only "*.gaea" matches.
			/// </summary>
			static string Filter()
			{
				try
				{
					if( !GlobalUI.HasFullLicense() )
					{
						return "Gaea Projects|*.gaea*|Terragen Files|*.tgaea";
					}
					else
					{
						return "Gaea Projects|*.gaea|Terragen Files|*.tgaea";
					}
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C );
					throw;
				}
			}


			#endregion

			#region Screenshots
			/// <summary>
			/// Saves a screenshot to the chosen file and remembers the chosen folder. When
			/// RemoteHost is active, the filename goes to GlobalUI.Execute with "-E" and the method
			/// returns before uk.SaveScreenshot.
			/// </summary>
			private void McScreenshotViewport_Click( object sender, RoutedEventArgs e )
			{
				Microsoft.Win32.SaveFileDialog saveFileDialog = null;
				try
				{
					saveFileDialog = new Microsoft.Win32.SaveFileDialog
						{
							Title = "",
							Filter = "",
							CustomPlaces = Settings.CustomPlaces,
							AddExtension = true,
							OverwritePrompt = true,
							InitialDirectory = AppSettings.GetString( "", "" )
						};

					if( saveFileDialog.ShowDialog() != true ) return;

					AppSettings.SetString( "", Path.GetDirectoryName( saveFileDialog.FileName ) );

					if( RemoteHost.IsActive )
					{
						var args = new string[ 3 ];
						args[ 0 ] = "-E";
						args[ 1 ] = saveFileDialog.FileName;
						args[ 2 ] = "";
						GlobalUI.Execute( args );
						return;
					}

					uk.SaveScreenshot( saveFileDialog.FileName );
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, sender, e, saveFileDialog );
					throw;
				}
			}

			/// <summary>
			/// Exports the graph image into the stream opened from the chosen file, using TIFF
			/// encoding whatever extension was picked, a 10-unit margin and 96 DPI.
			/// </summary>
			private void McScreenshotGraph_Click( object sender, RoutedEventArgs e )
			{
				Microsoft.Win32.SaveFileDialog saveFileDialog = null;
				try
				{
					saveFileDialog = new Microsoft.Win32.SaveFileDialog
						{
							Title = "",
							Filter = "",
							CustomPlaces = Settings.CustomPlaces,
							AddExtension = true,
							OverwritePrompt = true,
							InitialDirectory = AppSettings.GetString( "", "" )
						};

					if( saveFileDialog.ShowDialog() != true ) return;

					AppSettings.SetString( "", Path.GetDirectoryName( saveFileDialog.FileName ) );

					// The using block disposes the stream once the export returns, including when
					// the export throws.
					using( var stream = saveFileDialog.OpenFile() )
					{
						sg.ExportToImage( stream, new TiffBitmapEncoder(), null, default( Size ), (Brush)FindResource( "" ), new Thickness( 10 ), 96 );
					}
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, sender, e, saveFileDialog );
					throw;
				}
			}
			#endregion
			
			#region Recent Files
			/// <summary>
			/// Rebuilds the recent-file items under nt. Files missing on disk are skipped, and
			/// index counts only the items added, so numbering has no gaps: existing a, missing b
			/// and existing c give "_1 a" and "_2 c". The underscore marks the number as the WPF
			/// access key. The separator and the clear item are appended even when no file is
			/// listed.
			/// </summary>
			private void UpdateRecentFiles()
			{
				var index = 1;
				var title = "";
				try
				{
					var RecentFiles = AppSettings.GetRecent( -1, false, "PDGEnabled" ).ToList();
					// jf is created once and reused on later rebuilds, so its Click handler is
					// attached only once.
					if( jf == null )
					{
						jf = new MenuItem { Header = "Clear Recents" };
						jf.Click += new RoutedEventHandler( MnuAutosave_Click );
					}
					nt.Header = "Recent Files";
					nt.Items.Clear();
					
					foreach (var file in RecentFiles )
					{
						if( !File.Exists( file ) )
						{
							continue;
						}
						if( index > 1 )
						{
							title = "";
						}
						var item = new MenuItem { Tag = file, 
							Header = string.Format( "{0} _{1} {2}",
							                       title, index, Path.GetFileName( file ) ), 
							ToolTip = file 
						};
						item.Click += Mi_Click;
						
						nt.Items.Add( item );
						index += 1;
					}
					
					nt.Items.Add( new Separator() );
					nt.Items.Add( jf );
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, index, title );
					throw;
				}
			}

			/// <summary>
			/// The ribbon variant starts with a disabled heading item and builds a new clear item
			/// on each call. The old one goes away when Items is cleared.
			/// </summary>
			private void UpdateRecentFilesRIBBON()
			{
				MenuItem clearItem = null;
				var index = 1;
				var title = "";
				try
				{
					var RecentFiles = AppSettings.GetRecent( -1, false, "PDGEnabled" ).ToList();
					clearItem = new MenuItem { Header = "Clear Recents" };
					clearItem.Click += MnuAutosave_Click;
					
					ot.Items.Clear();
					ot.Items.Add( new MenuItem { Header = "Recent Files", IsEnabled = false } );
					
					foreach (var file in RecentFiles )
					{
						if( !File.Exists( file ) )
						{
							continue;
						}
						if( index > 1 )
						{
							title = "";
						}
						var item = new MenuItem { Tag = file, 
							Header = string.Format( "{0} _{1} {2}",
							                       title, index, Path.GetFileName( file ) ), 
							ToolTip = file 
						};
						item.Click += Mi_Click;
						
						ot.Items.Add( item );
						index += 1;
					}
					
					ot.Items.Add( new Separator() );
					ot.Items.Add( clearItem );
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, clearItem, index, title );
					throw;
				}
			}

			/// <summary>
			/// Handles both clear items and forwards to RunMenuCommand.
			/// </summary>
			private void MnuAutosave_Click( object sender, RoutedEventArgs e )
			{
				try
				{
					RunMenuCommand( "" );
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, sender, e );
					throw;
				}
			}
			
			/// <summary>
			/// Loads the recent file stored in the clicked item's Tag. It stops if CheckReload
			/// returns false or if the file has disappeared since the menu was built. The path is
			/// re-added to the recents after loading, but neither menu is rebuilt here.
			/// </summary>
			private void Mi_Click( object sender, RoutedEventArgs e )
			{
				string path = null;
				try
				{
					if( !CheckReload() )
					{
						return;
					}
					
					path = ((MenuItem)sender).Tag.ToString();
					if( !File.Exists( path ) )
					{
						return;
					}
					
					Load( path, 0 );
					
					AppSettings.AddRecent( path, false, "PDGEnabled", -1 );
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, sender, e, path );
					throw;
				}
			}
			#endregion
			
			#region Build 2
			/// <summary>
			/// Clears the editor lists and puts a disabled placeholder into pd. Any exception is
			/// discarded, so callers such as ProceedLoad and CheckSave carry on.
			/// </summary>
			private void ResetPropertiesEditor()
			{
				try
				{
					kf.Clear();
					jc.Clear();
					pd?.Items.Clear();
					pd?.Items.Add( new MenuItem { Header = "No layer selected", IsEnabled = false } );
					ClearButtonSetup();
				}
				catch (Exception )
				{
				}
			}

			/// <summary>
			/// If pd is null, the separator is skipped but adding mi throws. That exception is
			/// logged and rethrown here, and then discarded by ResetPropertiesEditor.
			/// </summary>
			private void ClearButtonSetup()
			{
				MenuItem mi = null;
				try
				{
					pd?.Items.Add( new Separator() );
					mi = new MenuItem { Header = "Clear Recents" };
					mi.Click += ( o, __ ) =>
						{
							try
							{
								RunMenuCommand( "" );
							}
							catch (Exception E )
							{
								CoreLoggerEx.Error( E, this, o, __ );
								throw;
							}
						};
					pd.Items.Add( mi );
				}
				catch (Exception E )
				{
					CoreLoggerEx.Error( E, this, mi );
					throw;
				}
			}

			/// <summary>
			/// Selects the layer's diagram item first, then sets SelectedLayer and calls
			/// KeepLayerSelected. If no RadDiagramItem maps to the layer, setting IsSelected throws
			/// and the error is logged and rethrown.
			/// </summary>
			internal void UpdatePTR( LayerBase selectedLayer )
			{
				try
				{
					var tempPanel = ( (RadDiagramItem)sg.MapDiagramItemOf( selectedLayer ) );
					tempPanel.IsSelected = true;
					SelectedLayer = selectedLayer;

					KeepLayerSelected();
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, selectedLayer );
					throw;
				}
			}

			internal void UnSelect()
			{
				try
				{
					// SelectedLayer is cleared before the active adjustment is reset and before
					// sg.UnSelect is called.
					SelectedLayer = null;
					
					//intrinsic GlobalUI update
					GlobalUI.ActiveAdjustment = GlobalUI.DefaultAdjustment;
					
					sg.UnSelect();
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this );
					throw;
				}
			}

			/// <summary>
			/// Registers this window's handlers as sg callbacks and stores kx from sg's service
			/// locator. Each += adds a handler, so a second call would attach the mouse, drop and
			/// gesture handlers twice.
			/// </summary>
			private void InitGraphEvents()
			{
				try
				{
					sg.RequestRenamePopup( RenameLayerPopup );
					((UIElement)sg).MouseRightButtonUp += new MouseButtonEventHandler( Graph_MouseRightButtonUp );
					sg.RequestUpdate( UpdateSelectedLayer );
					sg.RequestPinNode( LayerPin );
					sg.RequestDuplicateNode( Duplicate );
					sg.RequestSaveNode( ExportLayer );
					sg.RequestBypassNode( Bypass );
					sg.RequestCollapseNode( NodeCollapse );
					sg.RequestBakeNode( Bake );
					sg.RequestSearchCreate( OnSearchCreate );
					sg.RequestReplaceNode( OnReplaceNode );
					sg.RequestCopyNodeSettings( CopyNodeSettings );
					sg.RequestPasteNodeSettings( PasteNodeSettings );
					sg.BeforeNodeAdded( OnSearchCreate );
					sg.ApplyPreset( PresetApply2 );
					sg.CreatePreset( PresetCreate );
					((UIElement)sg).Drop += new DragEventHandler( Graph_Drop );
					((UIElement)sg).MouseDown += new MouseButtonEventHandler( Graph_MouseDown );
					((UIElement)sg).MouseUp += new System.Windows.Input.MouseButtonEventHandler( Graph_MouseUp );
					((UIElement)sg).StylusSystemGesture += new StylusSystemGestureEventHandler( Graph_StylusSystemGesture );
					
					kx = sg.ServiceLocator.GetService<IHitTestService>();

					//link updates
					sg.AffectedLayer( LayerChanges );
					sg.RequestUndoEntry( ManageUndoEntries );
					sg.RequestAutoSave( Autosave_Save );
					// RegisterClassInputBinding applies to every instance of GraphBase and
					// RadDiagram, not only to sg. Both bindings pair Key.None with
					// ApplicationCommands.NotACommand.
					CommandManager.RegisterClassInputBinding( typeof ( GraphBase ),
					                                            new InputBinding( ApplicationCommands.NotACommand,
					                                                                new KeyGesture( Key.None ) ) );
					CommandManager.RegisterClassInputBinding( typeof ( RadDiagram ),
					                                            new InputBinding( ApplicationCommands.NotACommand,
					                                                                new KeyGesture( Key.None ) ) );
				}
				catch (Exception E )
				{
					CoreLoggerEx.Error( E, this );
					throw;
				}
			}

			private void OnReplaceNode( LayerBase selectedLayer )
			{
				try
				{
					ReplaceNode( selectedLayer );
				}
				catch (Exception E )
				{
					CoreLoggerEx.Error( E, this, selectedLayer );
					throw;
				}
			}

			/// <summary>
			/// Looks up the entry by name and creates a layer only when the result has a Type or is
			/// a macro; otherwise nothing happens. The same handler serves both RequestSearchCreate
			/// and BeforeNodeAdded.
			/// </summary>
			private void OnSearchCreate( string SimplexStyleMap )
			{
				// Initialised before the try so the catch can log the result even when FindNode
				// throws.
				var opt = new SearchResult();
				try
				{
					opt = FindNode( SimplexStyleMap, false );

					if( opt.Type != null || opt.Kind == SearchResultKind.Macro )
					{
						sg.CreateLayer( opt );
					}
				}
				catch (Exception C )
				{
					CoreLoggerEx.Error( C, this, SimplexStyleMap, opt );
					throw;
				}
			}
			#endregion
		}
	}
}
