/*
 * Connects the build controls of the options dialog to the shared Options settings. LoadSettings
 * copies the stored values into the checkboxes, the numeric box, the folder chooser and three
 * import-format dropdowns. SaveSettings writes the control values back, and ResetDefaults fills
 * the controls from a new Preferences instance but saves nothing itself. SaveSettings reads each
 * format from the Tag that LoadFileFormats set, so LoadSettings must run first.
 */
namespace DalsaTec.Gaea.Dialogs.Options;

using Engine.IO;
using DalsaTec.Gaea.Engine;
using System;
using System.Collections;
using System.Windows.Controls;

public partial class BuildTab : UserControl, IOptionsTab
{
    public BuildTab()
    {
        this.InitializeComponent();
    }

    public void LoadSettings()
    {
        this.chkRemovePrimaryPortName.IsChecked = Options.StripPrimaryPortNames;
        this.numTCPTimeout.Value = Options.PipeConnectionTimeout;
        LoadFileFormats(this.cboFormatHeightfield, Options.GetImportFormat(ImageType.Height));
        this.chkPurgeCache.IsChecked = Options.PurgeCache;
        LoadFileFormats(this.cboFormatColor, Options.GetImportFormat(ImageType.Color));
        LoadFileFormats(this.cboFormatMasks, Options.GetImportFormat(ImageType.Mask));
        this.fbcBuilds.SelectedItem = Options.BuildsPath;
    }

    /// <summary>
    /// Rebuilds the dropdown with one item per FileFormats value, in enum order. Each item keeps
    /// the value as both its Content and its Tag, and the item equal to target is marked selected.
    /// </summary>
    private static void LoadFileFormats(UI.Editor.DropdownX dd, FileFormats target)
    {
        ComboBoxItem? selected = null;
        // Clearing first stops repeated loads from adding duplicate items.
        dd.Items.Clear();
        IEnumerator enumerator = Enum.GetValues(typeof(FileFormats)).GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                var item = enumerator.Current;

                var cboItem = new ComboBoxItem
                {
                    Content = item
                };
                cboItem.Tag = item;
                selected = cboItem;
                dd.Items.Add(cboItem);

                if ((FileFormats) item != target)
                {
                    continue;
                }

                selected.IsSelected = true;
            }
        }
        finally
        {
            if (enumerator is IDisposable d)
            {
                d.Dispose();
            }
        }
    }

    public void SaveSettings()
    {
        Options.StripPrimaryPortNames = WPF.IsChecked(this.chkRemovePrimaryPortName);
        // This Tag cast works only on items created by LoadFileFormats.
        Options.SetImportFormat(ImageType.Mask, (FileFormats) ((ComboBoxItem) this.cboFormatMasks.SelectedItem).Tag);
        Options.SetImportFormat(ImageType.Color, (FileFormats) ((ComboBoxItem) this.cboFormatColor.SelectedItem).Tag);
        Options.SetImportFormat(ImageType.Height, (FileFormats) ((ComboBoxItem) this.cboFormatHeightfield.SelectedItem).Tag);
        Options.BuildsPath = this.fbcBuilds.SelectedItem as string;
        Options.PurgeCache = WPF.IsChecked(this.chkPurgeCache);
        Options.PipeConnectionTimeout = (int) this.numTCPTimeout.Value;
    }

    public void ResetDefaults()
    {
        var p = new Preferences();
        this.numTCPTimeout.Value = p.PipeConnectionTimeout;
        // These indexes are positions in the enum-ordered list that LoadFileFormats builds, so
        // reordering FileFormats changes which format they select.
        this.cboFormatColor.SelectedIndex = 15;
        this.cboFormatHeightfield.SelectedIndex = 85;
        this.chkRemovePrimaryPortName.IsChecked = p.StripPrimaryPortNames;
        this.chkPurgeCache.IsChecked = p.PurgeCache;
        this.cboFormatMasks.SelectedIndex = 38;
        this.fbcBuilds.SelectedItem = p.BuildsPath;
    }
}
