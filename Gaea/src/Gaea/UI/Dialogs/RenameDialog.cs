/*
 * Prompts for a text value, showing a caller-supplied message, title, starting text and
 * confirm-button label, and the caller reads Input after the dialog closes. On load, the text box
 * takes focus with all its text selected, so typing replaces it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gaea.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for RenameDialog.xaml
    /// </summary>
    public partial class RenameDialog
    {
        public RenameDialog(string dialogText, string dialogTitle, string inputText, bool checkOption = false, bool checkValue = false, string defaultButtonText = "_Rename")
        {
            InitializeComponent();
            Loaded += RenameDialog_Loaded;
            BtnRename.Click += BtnRename_Click;
            BtnCancel.Click += BtnCancel_Click;

            DialogText.Text = dialogText;
            InputText.Text = inputText;
            BtnRename.Content = defaultButtonText;
            Title = dialogTitle;
        }

        public string Input => InputText.Text;

        private void RenameDialog_Loaded(object sender, RoutedEventArgs e)
        {
            InputText.Focus();
            InputText.SelectAll();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false, so the caller
            // should ignore Input in that case.
            Close();
        }

        private void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            // Confirming closes with a true result and leaves the global always-replace
            // preference as the user set it.
            DialogResult = true;
        }
    }
}
