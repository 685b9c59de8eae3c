/*
 * Shows a window whose heading names the running App.GaeaVersion once it loads; its button closes
 * it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Dialogs;

/// <summary>
/// Interaction logic for ProjectWizard.xaml
/// </summary>
public partial class ProjectWizard : Window
{
    public ProjectWizard()
    {
        InitializeComponent();
        Loaded += ProjectWizard_Loaded;
    }

    private void ProjectWizard_Loaded(object sender, RoutedEventArgs e)
    {
        title.Text = $"What's new in Gaea {App.GaeaVersion.ToString()}?";
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
