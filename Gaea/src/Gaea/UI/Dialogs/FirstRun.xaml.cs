/*
 * A first-run window collects the navigation scheme, viewport quality, viewport type and documents
 * folder, and writes them into GlobalUI.Preferences. On load it fills the folder box from the
 * stored preference. Start maps combo-box indexes to config values, calls GlobalUI.InitTypes
 * before saving, and closes only if nothing throws.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Gaea.Services.Logging;
using Ookii.Dialogs.Wpf;

namespace Gaea.UI.Dialogs {
	public partial class FirstRun : Window {
		public FirstRun() {
			InitializeComponent();

			Loaded     += FirstRun_Loaded;
			BtnClose.Click    += BtnClose_Click;
			BtnStart.Click    += BtnStart_Click;
			BtnBrowseGaeaDocs.Click    += BtnBrowseGaeaDocs_Click;
			KeyUp      += FirstRun_KeyUp;

			// Pressing the left button anywhere on the window starts a drag that moves it.
			MouseLeftButtonDown += (sender, e) => { DragMove(); };
		}

		void BtnBrowseGaeaDocs_Click(object sender, RoutedEventArgs e) {
			var browser = new VistaFolderBrowserDialog {
				RootFolder               = Environment.SpecialFolder.Desktop,
				ShowNewFolderButton      = true,
				Description              = "Select the folder to store Gaea Documents.",
				UseDescriptionForTitle   = true,
				SelectedPath = TxtTorDocumentsPath.Text
			};
			bool? e1 = browser.ShowDialog();
			// Only an explicit false cancels, so a null result still copies the selected path into
			// the box.
			if (e1 == false) {
				return;
			}
			TxtTorDocumentsPath.Text = browser.SelectedPath;
		}
		private void FirstRun_Loaded(object sender, RoutedEventArgs e) {
			Activate();
            Focus();
			Cursor = new Cursor(AppDomain.CurrentDomain.BaseDirectory + @"\Resources\Cursors\Main Cursor.cur");
			
			TxtTorDocumentsPath.Text          = GlobalUI.Preferences.TorDocuments;
		}

		private void BtnStart_Click(object sender, RoutedEventArgs e) {
			var index = CboxNavigationScheme.SelectedIndex; 
			try {
				// Indexes outside 0–3, such as -1 with nothing selected, leave OrbitControls
				// unchanged.
				switch (index) {
					case 0: {
						GlobalUI.Preferences.OrbitControls = NavigationConfig.Maya;
						break;
					}
					case 1: {
						GlobalUI.Preferences.OrbitControls = NavigationConfig.Blender;
						break;
					}
					case 2: {
						GlobalUI.Preferences.OrbitControls = NavigationConfig.DefaultWinBabylon;
						break;
					}
					case 3: {
						GlobalUI.Preferences.OrbitControls = NavigationConfig.DefaultMacOSBabylon;
						break;
					}
				}

				GlobalUI.Preferences.ViewportQuality = CboxViewportQuality.SelectedIndex;

				index = CboxViewportType.SelectedIndex;
				// Index 0 maps to Classic and 1 to Recommended; any other index keeps the current
				// Viewport.
				switch (index) {
					case 1: {
						GlobalUI.Preferences.Viewport = ViewportConfig.Recommended;
						break;
					}
					case 0: {
						GlobalUI.Preferences.Viewport = ViewportConfig.Classic;
						break;
					}
				}

				GlobalUI.Preferences.TorDocuments = TxtTorDocumentsPath.Text;


				GlobalUI.InitTypes();
				GlobalUI.Preferences.SaveFile(false);

				Close();
			} catch (Exception ex) {
				
				// The window stays open after a logged failure, and the settings assigned before
				// the exception remain in memory unsaved.
				LogService.Log("Exception", ex, null, false, false);
			}
		}

		private static void FirstRun_KeyUp(object sender, KeyEventArgs e) {
			var key = e.Key;
			switch (key) {
				case Key.F2: {
					// Ctrl+F2 opens a Console window, but only the left Ctrl key is checked.
					if (Keyboard.IsKeyDown(Key.LeftCtrl)) {
						var c = new Console();
						c.Show();
					}

					break;
				}
			}
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e) {
			Close();
		}
	}
}
