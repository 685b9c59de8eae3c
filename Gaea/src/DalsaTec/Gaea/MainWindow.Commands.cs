/*
 * Builds a batch script of command lines that run Gaea.Swarm.exe on the current terrain, shows it
 * in an editable text box, and can save it or run it. The script text and a seed counter are kept
 * in Store under "BatchFileContents" and "Seed", so the queue outlasts the window. Each add action
 * first copies the text box back into Store and then appends one line. Starting a build writes the
 * text to a .bat file and waits for it to finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dark.Net;
using Microsoft.Win32;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Resources.Localization;

namespace DalsaTec.Gaea
{
    public partial class BatchBuildWindow : Window
    {
        /// <summary>
        /// Shown as the first profile entry; AddProfileToQueue strips this text, so the entry
        /// yields an empty name that matches no build profile.
        /// </summary>
        private const string noProfile = "Current Settings (No Profile)";

        internal static int Seed
        {
            // A missing or non-int entry reads as 0, which leaves the --Seed argument out.
            get => Store.GetIndex("Seed") is int seed ? seed : 0;
            set => Store.SetIndex("Seed", value);
        }

        internal static string BatchFile
        {
            // When Store.Index is false, "" is returned and GetIndex is not called.
            get => !Store.Index("BatchFile") ? "" : Store.GetIndex("BatchFile").ToString();
            set => Store.SetIndex("BatchFile", value);
        }
        internal static string BatchCommand
        {
            get => !Store.Index("BatchFileContents") ? "" : Store.GetIndex("BatchFileContents").ToString();
            set => Store.SetIndex("BatchFileContents", value);
        }

        public BatchBuildWindow()
        {
            InitializeComponent();
            Loaded += BatchBuildWindow_Loaded;
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
        }

        /// <summary>
        /// The profile list is filled from Host.CurrentTerrain each time the window loads, so it
        /// reflects the terrain open at that moment.
        /// </summary>
        private void BatchBuildWindow_Loaded(object sender, RoutedEventArgs e)
        {
            cboProfiles.Items.Clear();
            cboProfiles.Items.Add(new ComboBoxItem { Content = noProfile });
            if (Host.CurrentTerrain.BuildProfiles != null && Host.CurrentTerrain.BuildProfiles.Any())
            {
                foreach (var profile in Host.CurrentTerrain.BuildProfiles)
                {
                    cboProfiles.Items.Add(new ComboBoxItem { Content = profile.Key });
                }
            }

            cboProfiles.SelectedIndex = 0;
            ReloadBatchQueue();
        }

        private void ReloadBatchQueue()
        {
            if (BatchCommand == string.Empty)
            {
                BatchCommand = $@"REM Gaea Batch Build Version {Meta.AssemblyVersion.ToString().Replace(".0.", ".")}";
                // A queue holding only the header has nothing to clear.
                btnClearBatchBuild.IsEnabled = false;
            }
            else
            {
                btnClearBatchBuild.IsEnabled = true;
            }

            batch.Text = BatchCommand;
        }

        private void btnAddProfile_Click(object sender, RoutedEventArgs e)
        {
            string profileName = (cboProfiles.SelectedItem as ComboBoxItem)?.Content.ToString();

            AddProfileToQueue(profileName);
        }

        private void BtnAddAllProfiles_OnClick(object sender, RoutedEventArgs e)
        {
            // Add All starts a fresh script and resets the seed, so its lines carry no --Seed
            // argument. The "Current Settings" entry also adds a line, and that line has no -p.
            EmptyBatchQueue();
            Seed = 0;
            foreach (ComboBoxItem item in cboProfiles.Items)
            {
                AddProfileToQueue(item?.Content.ToString());
            }
        }

        private void AddProfileToQueue(string profileName)
        {
            // Copies the text box into Store first, so hand edits in the box are kept when a line
            // is appended.
            BatchCommand = batch.Text;
            profileName = profileName.Replace(noProfile, string.Empty);
            // If no key matches, FirstOrDefault gives a default pair whose Value is null, so
            // neither -p nor -r is emitted.
            var profile = Host.CurrentTerrain.BuildProfiles?.FirstOrDefault(x => x.Key == profileName).Value;

            string profileParam = profile != null ? $" -p {$@"{profileName}".Enquote()}" : string.Empty;
            string regionParam = profile?.Scope.Portion != null
                ? $" -r {$@"{((Region)profile.Scope.Portion).Name}".Enquote()}"
                : string.Empty;

            // With Seed 3, this adds " --Seed 3"; with 0, it adds nothing.
            string seed = Seed > 0 ? $" --Seed {Seed}" : string.Empty;
            // TrimEnd drops the lone space when GenerateSwarmSettings returns an empty string.
            string settings = $" {SaveLoad.GenerateSwarmSettings()}".TrimEnd();

            string r = $"\n\"{Paths.Root}\\Gaea.Swarm.exe\" -f {Host.CurrentTerrain.Filename.Enquote()}" +
                       $"{profileParam}{regionParam}{seed}{settings}";

            BatchCommand = BatchCommand + r;
            batch.Text = BatchCommand;
            btnClearBatchBuild.IsEnabled = true;
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnSaveBatchFile_OnClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveDlg = new()
            {
                Filter = "Batch File (*.bat)|*.bat",
                InitialDirectory = MRULocations.GetLocation("save"),
            };
            // The stored folder may no longer exist; null lets the dialog pick its own start
            // folder.
            if (!Directory.Exists(saveDlg.InitialDirectory))
            {
                saveDlg.InitialDirectory = null;
            }

            saveDlg.ShowDialog();
            string file = saveDlg.FileName;
            // A cancelled dialog leaves FileName empty, which clears BatchFile, so a later start
            // writes to a temp file.
            BatchFile = file;

            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            File.WriteAllText(file, batch.Text);
            O.UpdateStatus(Statuses.Status_BatchBuild_Saved);
        }

        private void BtnStartBatchBuild_OnClick(object sender, RoutedEventArgs e)
        {
            O.UpdateStatus(Statuses.Status_BatchBuild_Started);
            if (string.IsNullOrEmpty(BatchFile) || !File.Exists(BatchFile))
            {
                // Example: <temp>\<guid>.bat. The new path is stored and reused while the file
                // exists.
                BatchFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".bat";
            }

            // Writes the current box text, unsaved edits included, over the file before running
            // it.
            File.WriteAllText(BatchFile, batch.Text);

            ProcessStartInfo processInfo = new ProcessStartInfo(BatchFile)
            {
                UseShellExecute = true,
                CreateNoWindow = true,
            };

            using Process process = new Process { StartInfo = processInfo };

            process.Start();

            // The handler does not return until the batch process exits, so the completed status
            // follows the whole run.
            process.WaitForExit();

            O.UpdateStatus(Statuses.Status_BatchBuild_Completed);
        }

        private void BtnClearBatchBuild_OnClick(object sender, RoutedEventArgs e)
        {
            EmptyBatchQueue();
        }

        private void EmptyBatchQueue()
        {
            BatchCommand = string.Empty;
            ReloadBatchQueue();
        }

        private void btnAddMutations_OnClick(object sender, RoutedEventArgs e)
        {
            // Each click raises the stored seed by one, so repeated clicks queue seeds 1, 2, 3 and
            // so on. The count resets only through Add All.
            Seed++;
            string profileName = (cboProfiles.SelectedItem as ComboBoxItem)?.Content.ToString();

            AddProfileToQueue(profileName);
        }
    }
}
