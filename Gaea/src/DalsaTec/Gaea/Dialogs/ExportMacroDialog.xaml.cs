/*
 * Collects the name, author, description, version and URL for a macro export. It restores the
 * last-used values from project metadata on load and writes them back on close. Edits refresh the
 * properties and an ID preview through UpdateProperties. The OK handler re-reads the boxes,
 * requires an export target, a license and a passing export check, and asks before replacing an
 * installed macro with the same ID. It then exports to a chosen file, or a temp file, and reloads
 * macro metadata and the toolbox.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Dark.Net;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Debug;
using mbox = DalsaTec.Gaea.MboxService;

namespace DalsaTec.Gaea.Dialogs
{
	/// <summary>
	/// Interaction logic for ExportMacroDialog.xaml
	/// </summary>
	public partial class ExportMacroDialog : Window
	{
		/// <summary>
		/// Setting txtMacro.Text in Loaded raises TxtMacro_OnTextChanged before the other boxes are
		/// filled; without this flag UpdateProperties would copy their stale text over Author,
		/// Description and the rest.
		/// </summary>
		private bool _isLoading = true;

		public ExportMacroDialog()
		{
			DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
			InitializeComponent();

			// The layout and the window size both follow the shell UI scale; for example, a scale
			// of 1.5 turns a 400-wide window into 600.
			UIScaler.ScaleX = O.Shell.UIScale;
			UIScaler.ScaleY = O.Shell.UIScale;

			Width *= O.Shell.UIScale;
			Height *= O.Shell.UIScale;

			Closing += ExportMacroDialog_Closing;
			Loaded += ExportMacroDialog_Loaded;
		}

		private void ExportMacroDialog_Loaded(object sender, RoutedEventArgs e)
		{
			// Each value falls back to the given default when the project metadata has no stored
			// "_Last..." entry.
			FriendlyName = ProjectSession.GetMetadataValue("_LastFriendlyName", "MacroName");
			Author = ProjectSession.GetMetadataValue("_LastAuthor", "YourName");
			Description = ProjectSession.GetMetadataValue("_LastDescription", "Describe your macro here. It will show up in the Toolbox tooltip.");
			Version = ProjectSession.GetMetadataValue("_LastVersion", "1.0");
			URL = ProjectSession.GetMetadataValue("_LastURL", "https://dalsatec.com");


			txtMacro.Text = FriendlyName;
			txtAuthor.Text = Author;
			txtDescription.Text = Description;
			txtURL.Text = URL;
			txtVersion.Text = Version;

			// Cleared only after every box is filled (see the field).
			_isLoading = false;

			// Queued on the dispatcher instead of called inline; it fills the ID preview from the
			// loaded text.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, UpdateProperties);
		}

		private void ExportMacroDialog_Closing(object? sender, CancelEventArgs e)
		{
			// Values are read back through ProjectSession.GetMetadataValue with the same "_Last..." keys on the next
			// open, so a rename here breaks that restore.
			I.This.Metadata["_LastFriendlyName"] = FriendlyName;
			I.This.Metadata["_LastAuthor"] = Author;
			I.This.Metadata["_LastDescription"] = Description;
			I.This.Metadata["_LastURL"] = URL;
			I.This.Metadata["_LastVersion"] = Version;
		}

		/// <summary>
		/// Joined with a dot; for example, Author "Studio" and FriendlyName "Erosion" give
		/// "Studio.Erosion". It is also the key checked against installed macros and the default
		/// save file name.
		/// </summary>
		public string MacroId => Author + "." + FriendlyName;

		public string FriendlyName { get; set; }
		public string Author { get; set; }
		public string Description { get; set; }
		public string Version { get; set; }
		public string URL { get; set; }

		private void BtnOK_OnClick(object sender, RoutedEventArgs e)
		{
			// At least one of the two targets, saving a file or installing, must be chosen.
			if (WPF.IsChecked(chkSaveFile) == false && WPF.IsChecked(chkInstallMacro) == false)
			{
				mbox.MBox(this, "You must select an export option.");
				return;
			}

			// Re-reads all boxes, since only the macro name box triggers UpdateProperties while
			// typing.
			UpdateProperties();

			DialogResult = true;				// Indicate success

			if (User.IsLicensed() == false)
			{
				mbox.MBox(this, "You must have Gaea Professional or higher to export macros.");
				return;
			}

			// MetadataSource records the Id of I.This alongside the user-entered fields.
			var metaData = new Dictionary<string,string>
							{
								{MacroMetadata.MetadataDescription, Description},
								{MacroMetadata.MetadataAuthor, Author},
								{MacroMetadata.MetadataURL, URL},
								{MacroMetadata.MetadataVersion, Version},
								{MacroMetadata.MetadataSource, I.This.Id }
							};

			// Create a new macro for this configuration
			var macro = new MacroMetadata(FriendlyName, metaData);

			(var canExport, string message) = M.CanExport(macro);
			// The returned message explains the refusal and is shown unchanged.
			if (canExport == false)
			{
				mbox.MBox(this, message);
				return;
			}

			// Check if we're about to overwrite a macro already installed
			if (PluginRegistry.Macros.ContainsKey(MacroId))
			{
				var result = mbox.MBox(this,
					"A macro with the same ID exists in your current installation. Would you like to overwrite it?",
					"Macro Exists", MessageBoxButton.YesNo, QTaskDialogIcon.Warning,
					"If you have a project open in Gaea with this macro being used, you should reload that file for it to take effect.",
					QTaskDialogIcon.Warning);

				// Either Cancel or No abandons the export; only Yes continues.
				if (result.Result is QTaskDialogButtonResult.Cancel or QTaskDialogButtonResult.No)
					return;
			}

			var save = new Microsoft.Win32.SaveFileDialog
			{
				Title = "Export Macro",
				Filter = "Gaea Macro (.macro)|*.macro",
				FileName = MacroId
			};

			// A starting folder that does not exist on disk is cleared.
			if (Directory.Exists(save.InitialDirectory) == false)
				save.InitialDirectory = null;

			string fileName = null;

			// When only installing, the export still needs a target path, so a new temp file from
			// Path.GetTempFileName is used instead of asking.
			if (WPF.IsChecked(chkSaveFile))
			{
				User.AssignCustomLocations(save);

				if (save.ShowDialog() == false)
					return;

				fileName = save.FileName;

				// This is a plain substring test on the full path, so any path containing the
				// macros folder path is refused.
				if (fileName.Contains(Paths.Macros))
				{
					mbox.MBox(this,
						"You cannot export a macro directly into the Macros folder. Check \"Install in Gaea\" to do this.\n\nPlease choose a different location.",
						"Invalid Location", MessageBoxButton.OK, QTaskDialogIcon.Error);
					return;
				}
			}
			else
				fileName = Path.GetTempFileName();

			// Export
			M.ExportMacro(fileName, macro, WPF.IsChecked(chkInstallMacro));

			// Load our macros
			M.LoadAllMetadata();
			// Runs after macro metadata has been reloaded, then the shell file is saved.
			O.Shell.GraphArea.Toolbox.LoadToolbox();
			O.Shell.SaveFile();
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			// Returns false to the caller that opened this dialog.
			DialogResult = false;
			Close();
		}

		private void TxtMacro_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			if (_isLoading) return;
			UpdateProperties();
		}

		private void UpdateProperties()
		{
			// Only the name and author pass through WPF.SafeString, because they make up MacroId
			// and the default file name; the other fields keep their raw text.
			FriendlyName = WPF.SafeString(txtMacro.Text);
			Author = WPF.SafeString(txtAuthor.Text);
			Description = txtDescription.Text;
			Version = txtVersion.Text;
			URL = txtURL.Text;

			macroName.Text = $"Macro ID preview: {MacroId}";
		}
	}
}
