/*
 * Edits the documents and projects folders and the thumbnail storage mode. SaveSettings stores
 * nothing unless both folders exist, and that includes the thumbnail choice.
 */
using Gaea.UI;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.UI;
using PeldaFen;

// ReSharper disable AccessToDisposedClosure
namespace DalsaTec.Gaea.Dialogs.Options;

/// <summary>
/// Interaction logic for PathsTab.xaml
/// </summary>
public partial class PathsTab : IOptionsTab
{
    public PathsTab() => this.InitializeComponent();

    #region IOptionsTab Members

    public void LoadSettings()
    {
        this.fbcDocuments.SelectedItem = Preferences.Active.Locations.Documents;
        this.fbcProjects.SelectedItem = Preferences.Active.Locations.Projects;
        // The list index is the enum's numeric value, so the list order must match
        // ThumbnailStorage; SaveSettings casts it back the same way.
        this.lstThumbnails.SelectedIndex = (int)User.Options.ThumbnailStorage;
    }

    public void SaveSettings()
    {
        // If either folder is missing, the method returns after the message, so all three settings
        // keep their previous values.
        if (!Directory.Exists(this.fbcDocuments.SelectedItem)
            || !Directory.Exists(this.fbcProjects.SelectedItem))
        {
            this.MBox("Paths are incorrect", "Options");
            return;
        }

        Preferences.Active.Locations.Projects = this.fbcProjects.SelectedItem;
        Preferences.Active.Locations.Documents = this.fbcDocuments.SelectedItem;
        User.Options.ThumbnailStorage = (UI.Options.ThumbnailStorage)this.lstThumbnails.SelectedIndex;
    }

    public void ResetDefaults()
    {
        // Defaults come from fresh instances, so the active settings are unchanged until
        // SaveSettings runs.
        UI.Options.Options tempOptions = new();
        Preferences temp = Preferences.NewDefault;
        this.fbcDocuments.SelectedItem = temp.Locations.Documents;
        this.fbcProjects.SelectedItem = temp.Locations.Projects;
        this.lstThumbnails.SelectedIndex = (int)tempOptions.ThumbnailStorage;
    }

    #endregion
}
