/*
 * Downloads an installer executable to a temporary path when the window loads, showing progress on
 * the bar. It then runs the installer with elevation, targeting the app's common data folder, and
 * closes the window.
 */
using System;
using System.Net;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using Enterwell.Clients.Wpf.Notifications;
using Gaea.Internals;
using Gaea.UI.Controls.Ookii;

namespace Gaea.UI.Dialogs
{
  public partial class FBXDownloader: Window
  {
    public FBXDownloader()
    {
      InitializeComponent();
      Loaded += FBXDownloader_Loaded;

    }

    private void FBXDownloader_Loaded(object xsender, RoutedEventArgs e)
    {
      WebClient wcDownload = new WebClient();
      string tempBase = Path.GetTempFileName();
      // GetTempFileName creates an empty .tmp file; only its name is reused, with the extension
      // swapped, so the download goes to a separate .exe path and both are deleted afterwards.
      string tempFile = tempBase.Replace(".tmp", ".exe");
      wcDownload.DownloadProgressChanged += (s, sp) => {
        ProgressBar.Maximum = (int)sp.TotalBytesToReceive;
        ProgressBar.Value = (int)sp.BytesReceived;
      };
      wcDownload.DownloadFileCompleted += (s, sp) => {
        wcDownload.Dispose();
        File.Delete(tempBase);
        // On error or cancellation nothing is run; the partial download is removed and the window
        // closes.
        if (sp.Error != null || sp.Cancelled) {
          File.Delete(tempFile);
          Close();
          return;
        }
        var apppath = Paths.CommonData + @"\FBX2glTF.exe";
        var processInfo = new ProcessStartInfo(tempFile, "/S /D=" + apppath) {
          Verb = "runas"
        };
        Process p = Process.Start(processInfo);
        // Blocks until the installer exits so its file can be deleted afterwards.
        p.WaitForExit();
        File.Delete(tempFile);
        MboxService.Show(this, Strings.txtNodeExportSuccess, string.Empty, MessageBoxButton.OK, TaskDialogIcon.Information, "", TaskDialogIcon.Custom);
        Close();
      };
      wcDownload.DownloadFileAsync(new Uri("https://github.com/facebookincubator/FBX2glTF/releases/download/NIGHTLY_BUILD/FBX2glTF.exe", UriKind.Absolute), tempFile);
    }
  }
}
