/*
 * Keeps per-user state in static properties: the Options object and two MRU lists whose files live
 * under App.Local. LoadOptions replaces Options from its settings file when one exists, then
 * copies its values into global toggles and the theme. SaveOptions writes Options back.
 * AssignCustomLocations fills a file dialog's sidebar from the settings.
 */
namespace DalsaTec.Gaea.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using Microsoft.Win32;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.UI.Themes;
using Serilog;

internal static class User
{
	public static Options.Options Options { get; set; } = new();
	public static MRUList MRU_TOR { get; set; }
	public static MRUList MRU_SUPER { get; set; }
	static User()
	{
		MRU_TOR = new MRUList(Path.Combine(App.Local, $"{DC.DALSATEC}{DC.MRU_TOR}"), 38);
		MRU_SUPER = new MRUList(Path.Combine(App.Local, $"{DC.DALSATEC}{DC.MRU_SUPER}"), 156);
	}

	/// <summary>
	/// Pickup new MRUs written by QDW Storage.
	/// </summary>
	public static void ConsumeSuperMRU()
	{
		var files = Directory.GetFiles(Env.LocalData, "SuperMapMRU*.txt", SearchOption.TopDirectoryOnly);
		// Each matching file's path, not its contents, is added to the list, which is then saved
		// once.
		for (int a = 0; a < files.Length; a++)
			User.MRU_SUPER.AddItem(files[a]);

		MRU_SUPER.Save();
	}

	internal static void AssignCustomLocations(FileDialog dlg)
	{
		try
		{
			var list = new List<FileDialogCustomPlace>
			{
				new FileDialogCustomPlace(App.MyDocuments)
			};

			if (App.Settings is not null && App.Settings.AdditionalDialogPlaces is not null)
			{
				string[] local;
				
				// Entries are separated by newlines; blank lines are dropped, and only paths that
				// exist as directories are added after My Documents.
				if (App.Settings.AdditionalDialogPlaces.Length > 0)
				{
					local = App.Settings.AdditionalDialogPlaces.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

					for (var x = 0; x < local.Length; x++)
					{
						var s = local[x];
						if (Directory.Exists(s))
							list.Add(new FileDialogCustomPlace(s));
					}
				}
			}

			if (App.IsInEditor == false)
				dlg.InitialDirectory = App.MyDocuments;
			// CustomPlaces is assigned last, so any earlier exception leaves the dialog's places
			// unchanged; exceptions are logged as warnings, not rethrown.
			dlg.CustomPlaces = list.AsReadOnly();
		} catch(Exception ex)
		{
			Log.Warning("User.EstablishUserHomes: unable to resolve home paths for FileDialog.");
			Log.Warning(ex.Message);
		}

	}
	public static void LoadOptions()
	{
		// Without a saved settings file, the Options already in memory, which are the defaults at
		// first, are applied unchanged.
		if (File.Exists(Path.Combine(App.Local, Options.ClassSettings)))
		{
			Log.Debug("User.LoadOptions: getting Options");
			Options = Storage.Load(Path.Combine(App.Local, Options.ClassSettings), new Options.Options()) as Options.Options;
		}

		App.BuildShine = Options.BuildShine;

		QD.Toggles.ShowAdvancedTools = Options.ShowAdvancedTools;
		QD.Toggles.HideTabs = Options.HideTabs;
		QD.Toggles.DoubleClickConnect = Options.DoubleClickConnect;
		QD.Toggles.ConfineShortcuts = Options.ConfineShortcuts;
		TabHelper.StackedSatMaps = Options.StackedSatMaps;
		QD.Toggles.DisableAnimations = Options.DisableAnimations;
		QD.Toggles.AdaptiveDebounce = Options.AdaptiveDebounce;
		QD.Toggles.AcceptOnLostFocus = Options.AcceptOnLostFocus;
		QD.Toggles.CompactUI = Options.CompactUI;
		QD.Toggles.RecordGraphMovementUndos = Options.RecordGraphMovementUndos;
		// Only a GizmoType of 1 selects the alternate gizmo; every other value leaves it off.
		QD.Toggles.AlternateGizmo = Options.GizmoType == 1;
		// This runs after CompactUI is copied, so the theme uses the loaded value.
		ThemeKeys.ApplyCompact(QD.Toggles.CompactUI);
	}

	public static void SaveOptions()
	{
		Log.Debug("User.SaveOptions: writing Options");

		Storage.Save(Path.Combine(App.Local, Options.ClassSettings), Options);
		// The version stamp is set after the write, so the saved file carries the version Options
		// had before this call.
		Options.OptionsVersion = new Options.Options().OptionsVersion;
	}
}
