/*
 * Fills in the name and description of a Preset supplied by the caller and saves it through
 * PresetService. After a save, DialogResult is true and presetFile holds the file name that was
 * used.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Dialogs;

public partial class CreatePresetWindow
{
	public Preset preset { get; set; }
	public string presetFile = string.Empty;

	public CreatePresetWindow(Preset InPreset)
	{
		InitializeComponent();

		preset = InPreset;

		UIScaler.ScaleX = O.Shell.UIScale;
		UIScaler.ScaleY = O.Shell.UIScale;
		Width *= O.Shell.UIScale;
		Height *= O.Shell.UIScale;

		Loaded += CreatePresetWindow_Loaded;
		MouseLeftButtonDown += (_, _) => DragMove();
	}

	private void CreatePresetWindow_Loaded(object sender, RoutedEventArgs e)
	{
		txbName.TextChanged += TxbName_TextChanged;
		txbName.Focus();
	}

	private void TxbName_TextChanged(object sender, TextChangedEventArgs e)
	{
		txtWarning.Text = "";
	}

	private void BtnCreate_OnClick(object sender, RoutedEventArgs e)
	{
		// Only an empty name is refused; a name made of spaces passes.
		if (!string.IsNullOrEmpty(txbName.Text))
		{
			preset.Name = txbName.Text;
			presetFile = MakeSafe(txbName.Text);
			preset.Description = txbDescription.Text;
			PresetService.SavePreset(preset, presetFile);
			DialogResult = true;
			Close();
		}
		else
		{
			txtWarning.Text = "Preset Name cannot be empty.";
		}
	}

	private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
	{
		Close();
	}

	internal string MakeSafe(string fileName)
	{
		char[] illegals = Path.GetInvalidFileNameChars();
		// Each invalid file name character becomes '_', so the length is kept, e.g. "a/b" gives
		// "a_b".
		var nf = fileName.Select(ch => illegals.Contains(ch) ? '_' : ch).ToArray(); 
		return new string(nf);
	}

	private void ChkDefault_OnChecked(object sender, RoutedEventArgs e)
	{
		// The name is set first because its TextChanged handler clears txtWarning; otherwise the
		// note written next would be wiped.
		txbName.Text = "_default";
		txtWarning.Text = "This will apply to all [" + preset.ApplicableType + "] nodes. Delete the \"_default.preset\" file in the presets folder to remove these defaults.";
	}
}
