/*
 * Edits the documents and projects folders, the custom locations, the JSON backup flag and the
 * thumbnail storage mode, which are stored partly in User.Current and partly in User.Options.
 * SaveSettings runs every check before it writes anything, so a failed check leaves all stored
 * values unchanged.
 */
using System;
using System.IO;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Options;

public partial class PathsTab : UserControl, IOptionsTab
{
    public PathsTab()
    {
        InitializeComponent();
    }

    public void LoadSettings()
    {
        fbcDocuments.SelectedItem = User.Current.Locations.Documents;
        fbcProjects.SelectedItem = User.Current.Locations.Projects;
        lstThumbnails.SelectedIndex = (int) User.Options.Build.ThumbnailStorage;
        chkJSONBackup.IsChecked = User.Current.SaveJSONBackup;

        // Custom locations.
        txtCustomLocations.Text = User.Current.Locations.Custom;
        chkOnlyCustomLocations.IsChecked = User.Current.Locations.ShowCustomOnly;
    }

    public void SaveSettings()
    {
        // A folder is rejected when its lowercased path contains the text of Paths.Root anywhere.
        // The message is shown and nothing is saved.
        if (fbcDocuments.SelectedItem.ToLower().Contains(Paths.Root) || fbcProjects.SelectedItem.ToLower().Contains(Paths.Root))
        {
            MboxService.MBox(this, Gaea.Resources.Localization.Messages.Options_PathNestingViolation_Msg, "Gaea");
            return;
        }

        if (!string.IsNullOrWhiteSpace(txtCustomLocations.Text))
        {
            // Validate that custom paths exist.
            string[] customPaths = txtCustomLocations.Text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string customPath in customPaths)
            {
                // Checking stops at the first line that is not an existing directory. That path is
                // named in the message, and the whole save is abandoned.
                if (!Directory.Exists(customPath))
                {
                    MboxService.MBox(this, string.Format(Gaea.Resources.Localization.Messages.Options_SaveSettings_PathIncorrect_Msg, customPath), Gaea.Resources.Localization.Messages.Options_SaveSettings_PathIncorrect_Title);
                    return;
                }
            }
        }

        User.Current.Locations.Projects = fbcProjects.SelectedItem;
        User.Current.Locations.Documents = fbcDocuments.SelectedItem;
        // The raw text of the box is stored, including the blank lines and surrounding spaces that
        // the validation split ignored.
        User.Current.Locations.Custom = txtCustomLocations.Text;
        User.Current.SaveJSONBackup = WPF.IsChecked(chkJSONBackup);
        User.Current.Locations.ShowCustomOnly = WPF.IsChecked(chkOnlyCustomLocations);
        User.Options.Build.ThumbnailStorage = (ThumbnailStorage) lstThumbnails.SelectedIndex;
    }

    public void ResetDefaults()
    {
        Options defaultOptions = new();
        // Locations and the JSON backup flag take their defaults from Engine.Preferences, and
        // thumbnail storage takes its default from Options. As in load and save, the list row is
        // the enum's integer value.
        Engine.Preferences defaultPreferences = new();

        // Paths.
        fbcDocuments.SelectedItem = defaultPreferences.Locations.Documents;
        fbcProjects.SelectedItem = defaultPreferences.Locations.Projects;
        lstThumbnails.SelectedIndex = (int) defaultOptions.Build.ThumbnailStorage;
        chkJSONBackup.IsChecked = defaultPreferences.SaveJSONBackup;

        // Custom locations.
        txtCustomLocations.Text = defaultPreferences.Locations.Custom;
        chkOnlyCustomLocations.IsChecked = defaultPreferences.Locations.ShowCustomOnly;
    }
}
