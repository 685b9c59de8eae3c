using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dark.Net;
using Serilog;

namespace DalsaTec.Gaea.Dialogs
{
    public partial class Share : Window
    {
        private readonly string _resourceType;
        private readonly string _ownerNamespace;
        /// <summary>
        /// Sent unchanged as the request Content and never shown in the window.
        /// </summary>
        private readonly string _data;

        public Share(string data, string resourceType, string ownerNamespace)
        {
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
            InitializeComponent();

            _data = data;
            _resourceType = resourceType;
            _ownerNamespace = ownerNamespace;

            txbType.Text = resourceType;
            // A GUID in "N" form is 32 hex digits, so this keeps the first 9 and upper-cases them,
            // e.g. 3F2A9C01B.
            txtName.Text = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper();
            UpdateResourceName();
            Controls.TextBoxFocusHelper.RegisterFocus(txtName);
            Controls.TextBoxFocusHelper.RegisterFocus(txtDescription);
        }

        public string ResourceName => txbResourceName.Text;

        public string DisplayName => txtName.Text.Trim();

        public string Description => txtDescription.Text.Trim();

        public string ResourceType => _resourceType;

        /// <summary>
        /// Falls back to CC0-1.0 when nothing is selected, the selection is not a ComboBoxItem, or
        /// its Tag is null.
        /// </summary>
        public string License =>
            (cmbLicense.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "CC0-1.0";

        /// <summary>
        /// The minimum version sent is the version that is running now.
        /// </summary>
        public string MinimumGaeaVersion => App.GaeaVersion.ToString();

        private void txtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateResourceName();
        }

        private void UpdateResourceName()
        {
            // Returns early for calls made before initialization finishes, such as a TextChanged
            // raised while InitializeComponent is still loading the XAML.
            if (!IsInitialized)
            {
                return;
            }

            // Trace: "My Cool  Map!" turns each run of other characters into one dot, giving
            // "My.Cool.Map.", and trimming dots leaves "My.Cool.Map".
            var sanitized = Regex.Replace(txtName.Text.Trim(), @"[^A-Za-z0-9]+", ".");
            sanitized = sanitized.Trim('.');

            // A name with no letters or digits, such as "!!", becomes empty and gets the
            // placeholder Resource, so the result never ends in a bare dot.
            var resourceName = string.IsNullOrWhiteSpace(sanitized)
                ? _ownerNamespace + ".Resource"
                : _ownerNamespace + "." + sanitized;

            txbResourceName.Text = resourceName;
            txbShareUri.Text = "gaea://" + resourceName;
        }

        private async void btnPublish_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var client = new global::DalsaTec.Gaea.Share.Client.GaeaShareClient(
                    "http://localhost:7071/", null, null, null
                );

                var request = new global::DalsaTec.Gaea.Share.Contract.PublishResourceRequest
                {
                    Name = ResourceName,
                    DisplayName = DisplayName,
                    Description = Description,
                    License = License,
                    MinimumGaeaVersion = MinimumGaeaVersion,
                    Type = ResourceType,
                    Content = _data
                };

                // The button is turned off only after the request is built and turned back on in
                // finally, so it stays disabled just while PublishAsync is pending, whatever the
                // outcome.
                btnPublish.IsEnabled = false;
                txbStatus.Text = "Publishing...";

                var result = await client.PublishAsync(request);

                txbStatus.Text = "Published successfully.";

                // The message uses the Name and DisplayName from the returned result, not the
                // values held in this window.
                MboxService.MBox(
                    O.Shell,
                    $"Published successfully.\n\n" +
                    $"{result.DisplayName}\n" +
                    $"{result.Name}\n\n" +
                    $"gaea://{result.Name}",
                    "Gaea",
                    MessageBoxButton.OK,
                    QTaskDialogIcon.Information,
                    "",
                    QTaskDialogIcon.Information);

                // Setting DialogResult closes a window opened with ShowDialog and returns true to
                // that caller; every failure path leaves the window open for another try.
                DialogResult = true;
            }
            catch (global::DalsaTec.Gaea.Share.Client.GaeaShareException ex)
            {
                // Errors reported by the share client are shown with the client's own message
                // text.
                txbStatus.Text = "Publishing failed.";

                MboxService.MBox(
                    O.Shell,
                    $"Unable to publish this resource.\n\n{ex.Message}",
                    "Gaea",
                    MessageBoxButton.OK,
                    QTaskDialogIcon.Information,
                    "",
                    QTaskDialogIcon.Information);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                txbStatus.Text = "Unable to contact the sharing service.";

                MboxService.MBox(
                    O.Shell,
                    $"Could not connect to the Gaea sharing service.\n\n{ex.Message}",
                    "Gaea",
                    MessageBoxButton.OK,
                    QTaskDialogIcon.Information,
                    "",
                    QTaskDialogIcon.Information);
            }
            catch (TaskCanceledException)
            {
                // Cancellation only updates the status line; unlike the other failures it shows no
                // message box.
                txbStatus.Text = "Publishing was cancelled.";
            }
            catch (Exception ex)
            {
                // Any other exception is shown to the user here instead of escaping this async
                // void handler.
                txbStatus.Text = "Publishing failed.";

                MboxService.MBox(
                    O.Shell,
                    $"An unexpected error occurred while publishing.\n\n{ex.Message}",
                    "Gaea",
                    MessageBoxButton.OK,
                    QTaskDialogIcon.Information,
                    "",
                    QTaskDialogIcon.Information);
            }
            finally
            {
                btnPublish.IsEnabled = true;
            }
        }
    }
}
