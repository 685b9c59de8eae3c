/*
 * Runs a small Gaea support tool that opens, on load, a dialog offering four maintenance actions
 * and then ends the process. Log export gathers system info, recent logs, file lists and config
 * copies into a temporary staging folder, which also holds this tool's own NLog file, then zips
 * that folder to the desktop and deletes it. The export runs on a background task while a progress
 * dialog's timer polls shared fields to learn when it has finished. Reset waits for Gaea processes
 * to exit, exports logs, backs up the settings folder and deletes logs and cache. The benchmark
 * runs an external executable and writes a timed report to the desktop, and cleanup removes log
 * files older than 30 days.
 */
using Humanizer;
using Humanizer.Localisation;
using NLog;
using NLog.Config;
using NLog.Targets;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Watson.Hardware;

namespace Watson
{
    public partial class Tasker : Window
    {
        internal static string SettingsFolder;
        /// <summary>
        /// Set to %TEMP%\Gaea by the constructor. Every collector writes here, ConfigureLog puts
        /// the log file here, and CreateZip zips and then deletes the whole folder.
        /// </summary>
        private static string stagingFolder;
        /// <summary>
        /// Assigned only in ExportLogsData, so any code that reads it, such as ResetSettings'
        /// backup path, must run after that call.
        /// </summary>
        private static string DataPath;
        private static string logFilePath;
        /// <summary>
        /// The application's base directory. It is the root that CollectInstallFileList lists and
        /// strips from paths, and the place where the benchmark executable is looked up.
        /// </summary>
        internal static string CommonData = AppDomain.CurrentDomain.BaseDirectory;
        internal static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by any collector that catches an exception. CreateZip reads it only to choose which
        /// log line to write.
        /// </summary>
        private bool hadException = false;

        /// <summary>
        /// Set to true by RunExport on the background task once the export is done. The dialog
        /// timer clears it after updating the dialog, so the update happens once.
        /// </summary>
        private bool taskRunning = false;
        /// <summary>
        /// Written as 100 by RunExport just before taskRunning is set. The timer treats 100 as
        /// "export finished".
        /// </summary>
        private int progressBarValue;
        /// <summary>
        /// Name of the zip placed on the desktop. It is null when CreateZip throws, and the timer
        /// then shows the failure text.
        /// </summary>
        private string zippedFile;

        public Tasker()
        {
            InitializeComponent();
            // The dialog is shown from Loaded rather than here, so the window exists and can own
            // the dialogs.
            Loaded += Tasker_Loaded;
            // The folder must exist before ConfigureLog points the NLog file target at it.
            stagingFolder = Path.Combine(Path.GetTempPath(), @"Gaea");
            Directory.CreateDirectory(stagingFolder);
            ConfigureLog();
        }

        private void Tasker_Loaded(object sender, RoutedEventArgs e)
        {
            // The radio buttons form one group, so exactly one action runs. Export is checked by
            // default.
            TaskDialog td = new TaskDialog();
            td.WindowTitle = "Gaea";
            td.Content = "Gaea closed unexpectedly. Please help us fix this by sending a bug report.";
            td.ExpandedInformation = "Gaea will not collect any personal information, nor will it send any files.";
            td.AllowDialogCancellation = true;
            td.Width = 280;
            td.EnableHyperlinks = true;
            td.Footer = @"Report the bug here: <a href=""https://support.example/issues"">https://support.example/issues</a>";
            td.WindowIcon = new System.Drawing.Icon("Gaea.ico");
            td.MainIcon = TaskDialogIcon.Error;

            TaskDialogRadioButton radioExport = new TaskDialogRadioButton();
            radioExport.Text = "Export log files";
            radioExport.Checked = true;
            td.RadioButtons.Add(radioExport);
            TaskDialogRadioButton radioBenchmark = new TaskDialogRadioButton();
            radioBenchmark.Text = "Run a performance benchmark";
            td.RadioButtons.Add(radioBenchmark);
            TaskDialogRadioButton radioClean = new TaskDialogRadioButton();
            radioClean.Text = "Clean up old log files";
            td.RadioButtons.Add(radioClean);
            TaskDialogRadioButton radioReset = new TaskDialogRadioButton();
            radioReset.Text = "Reset Gaea to default settings";
            td.RadioButtons.Add(radioReset);

            td.Buttons.Add(new TaskDialogButton("Continue"));
            td.Buttons.Add(new TaskDialogButton(ButtonType.Cancel));

            TaskDialogButton pressedButton = td.ShowDialog();
            // Cancel skips every action, but the process still exits below.
            if (pressedButton.ButtonType != ButtonType.Cancel)
            {
                // Indexes follow the order the buttons were added: 0 export, 1 benchmark, 2
                // cleanup, 3 reset.
                if (td.RadioButtons[0].Checked)
                {
                    ExportLogs();
                }
                if (td.RadioButtons[1].Checked)
                {
                    RunBenchmark();
                }
                if (td.RadioButtons[2].Checked)
                {
                    CleanOldLogs();
                }
                if (td.RadioButtons[3].Checked)
                {
                    ResetSettings();
                }
            }

            // The window exists only to host these dialogs, so the process ends after any choice,
            // including Cancel.
            Environment.Exit(0);
        }

        /// <summary>
        /// Measures the old files first and deletes them afterwards. This matters because the
        /// counts and bytes shown in the summary come from the measuring pass.
        /// </summary>
        private void CleanOldLogs()
        {
            // The same 30-day limit is passed to both the measuring and deleting calls, so both
            // apply the same age test.
            var oldLogs = FindOldFiles(Globals.LogFolder, 30);
            var oldSystemLogs = FindOldFiles(Globals.SystemLogFolder, 30);
            // Passing true also removes subfolders left with no files after the old files are
            // gone.
            DeleteOldFilesAndFolders(Globals.LogFolder, 30, SearchOption.AllDirectories, true);
            DeleteOldFilesAndFolders(Globals.SystemLogFolder, 30, SearchOption.AllDirectories, true);

            TaskDialog summaryDialog = new TaskDialog();
            summaryDialog.WindowTitle = "Gaea";
            summaryDialog.Content = "Old log files removed.";
            // Item1 is the file count and Item2 the byte total. Humanizer's Bytes() turns the
            // summed bytes into a readable size such as "1.5 MB".
            summaryDialog.ExpandedInformation = string.Format("Files removed from the log folder: {0}\r\nFiles removed from the system log folder: {1}\r\nSpace freed: {2}", oldLogs.Item1, oldSystemLogs.Item1, (oldLogs.Item2 + oldSystemLogs.Item2).Bytes());
            summaryDialog.AllowDialogCancellation = true;
            summaryDialog.Width = 280;
            summaryDialog.MainIcon = TaskDialogIcon.Information;
            summaryDialog.Buttons.Add(new TaskDialogButton(ButtonType.Close));

            summaryDialog.ShowDialog(this);
        }

        /// <summary>
        /// Runs only when Continue is pressed. The order of steps matters: wait for Gaea to exit,
        /// export logs, back up settings, then delete.
        /// </summary>
        private void ResetSettings()
        {
            TaskDialog td = new TaskDialog();
            td.WindowTitle = "Gaea";
            td.Content = "Reset Gaea settings?";
            td.ExpandedInformation = "Log files and cached data will be deleted and your settings will be restored to their defaults. A backup of your current settings is kept in the data folder.";
            td.AllowDialogCancellation = true;
            td.Width = 280;
            td.FooterIcon = TaskDialogIcon.Warning;
            td.Footer = "Gaea must be closed before continuing.";
            td.MainIcon = TaskDialogIcon.Warning;
            td.Buttons.Add(new TaskDialogButton("Continue"));
            td.Buttons.Add(new TaskDialogButton(ButtonType.Cancel));

            if (td.ShowDialog().Text == "Continue")
            {
                // Blocks with no timeout until every gaea and gaea.webclient process has exited,
                // so the files below are not in use.
                WaitForProcesses();
                // Exports before anything is deleted, so the zip still holds the current logs.
                // This call also sets DataPath, which the next line uses.
                ExportLogsData("Gaea_Reset_");
                // The backup folder name carries a month-day-year, hour-minute-second stamp, so
                // repeated resets produce distinct folders.
                string backupPath = Path.Combine(DataPath, "Settings_" + DateTime.Now.ToString("MMddyyyy-HHmmss"));
                bool resetFailed = false;
                try
                {
                    log.Info("Backing up settings");
                    // Moving the folder both backs it up and removes it, so the defaults apply on
                    // the next start. If the target already exists, the move throws and the
                    // deletes below are skipped.
                    Directory.Move(Path.Combine(DataPath, "Settings"), backupPath);
                    log.Info("Done");
                    log.Info("Deleting log files");
                    // Passing false deletes the log files but keeps their folders. The cache
                    // folder below is removed entirely because true is passed.
                    DeleteFilesAndFolders(Globals.LogFolder, SearchOption.AllDirectories, false);
                    DeleteFilesAndFolders(Globals.SystemLogFolder, SearchOption.AllDirectories, false);
                    File.Delete(Globals.SettingsFile);
                    log.Info("Done");
                    log.Info("Deleting cached data");
                    DeleteFilesAndFolders(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gaea", "Cache"), SearchOption.AllDirectories, true);
                    log.Info("Done");
                }
                catch (Exception ex)
                {
                    log.Info("Exception");
                    log.Error(ex);
                    hadException = true;
                    resetFailed = true;
                }

                TaskDialog resultDialog = new TaskDialog();
                resultDialog.WindowTitle = "Gaea";
                resultDialog.Content = resetFailed ? "Gaea settings could not be reset." : "Gaea settings reset.";
                resultDialog.ExpandedInformation = resetFailed ? "The settings could not be fully reset. Make sure Gaea is closed and try again." : "Your settings were restored to their defaults. The log files were exported to your desktop before the reset.";
                resultDialog.AllowDialogCancellation = true;
                resultDialog.Width = 280;
                resultDialog.MainIcon = resetFailed ? TaskDialogIcon.Error : TaskDialogIcon.Information;
                resultDialog.Buttons.Add(new TaskDialogButton(ButtonType.Close));
                resultDialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Static, so it uses only the static fields, mainly stagingFolder and CommonData. Any
        /// exception, including a missing executable, is only logged.
        /// </summary>
        private static void RunBenchmark()
        {
            try
            {
                TaskDialog td = new TaskDialog();
                td.WindowTitle = "Gaea Benchmark";
                td.Content = "Select the benchmark to run.";
                td.ExpandedInformation = "The benchmark builds a test terrain and measures how long it takes. Gaea should be closed while the benchmark runs. The results are saved to your desktop.";
                td.AllowDialogCancellation = true;
                td.Width = 280;

                TaskDialogRadioButton radioSmall = new TaskDialogRadioButton();
                radioSmall.Text = "Small";
                td.RadioButtons.Add(radioSmall);
                TaskDialogRadioButton radioSmallExt = new TaskDialogRadioButton();
                radioSmallExt.Text = "Small (extended)";
                td.RadioButtons.Add(radioSmallExt);
                TaskDialogRadioButton radioMedium = new TaskDialogRadioButton();
                radioMedium.Text = "Medium";
                radioMedium.Checked = true;
                td.RadioButtons.Add(radioMedium);
                TaskDialogRadioButton radioMediumExt = new TaskDialogRadioButton();
                radioMediumExt.Text = "Medium (extended)";
                td.RadioButtons.Add(radioMediumExt);
                TaskDialogRadioButton radioLarge = new TaskDialogRadioButton();
                radioLarge.Text = "Large";
                td.RadioButtons.Add(radioLarge);
                TaskDialogRadioButton radioLargeExt = new TaskDialogRadioButton();
                radioLargeExt.Text = "Large (extended)";
                td.RadioButtons.Add(radioLargeExt);
                TaskDialogRadioButton radioHuge = new TaskDialogRadioButton();
                radioHuge.Text = "Huge";
                td.RadioButtons.Add(radioHuge);
                TaskDialogRadioButton radioHugeExt = new TaskDialogRadioButton();
                radioHugeExt.Text = "Huge (extended)";
                td.RadioButtons.Add(radioHugeExt);

                td.Buttons.Add(new TaskDialogButton("Run Benchmark"));
                td.Buttons.Add(new TaskDialogButton(ButtonType.Cancel));

                TaskDialogButton pressedButton = td.ShowDialog();
                // Sizes double per step: Small 1, Medium 2, Large 4, Huge 8. The extended variant
                // of each keeps the same size and only switches the mode.
                int size = 1;
                if (pressedButton.ButtonType != ButtonType.Cancel)
                {
                    bool extended = false;
                    // Only one radio is checked, so at most one branch below assigns. For example,
                    // choosing "Large (extended)" gives size 4 with extended true.
                    if (td.RadioButtons[0].Checked)
                    {
                        size = 1;
                    }
                    if (td.RadioButtons[1].Checked)
                    {
                        size = 1;
                        extended = true;
                    }
                    if (td.RadioButtons[2].Checked)
                    {
                        size = 2;
                    }
                    if (td.RadioButtons[3].Checked)
                    {
                        size = 2;
                        extended = true;
                    }
                    if (td.RadioButtons[4].Checked)
                    {
                        size = 4;
                    }
                    if (td.RadioButtons[5].Checked)
                    {
                        size = 4;
                        extended = true;
                    }
                    if (td.RadioButtons[6].Checked)
                    {
                        size = 8;
                    }
                    if (td.RadioButtons[7].Checked)
                    {
                        size = 8;
                        extended = true;
                    }

                    // The whole "--output=folder" argument is quoted below as one token, so a temp
                    // path with spaces stays intact.
                    string outputArg = "--output=" + stagingFolder;
                    string mode = extended ? "extended" : "standard";
                    string label = extended ? "Extended" : "Standard";

                    ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(CommonData, "Gaea.Benchmark.exe"));
                    // For the Large extended example the arguments become the quoted benchmark
                    // file, --mode=extended, the quoted output argument, and --size=4.
                    startInfo.Arguments = string.Format("\"{0}\" --mode={1} \"{2}\" --size={3}", Globals.BenchmarkFile, mode, outputArg, size);

                    // Timing is wall-clock around start and WaitForExit, so it includes process
                    // start-up and blocks the UI thread until the benchmark ends.
                    DateTime start = DateTime.Now;
                    Process process = new Process();
                    process.StartInfo = startInfo;
                    bool started = process.Start();
                    process.WaitForExit();
                    DateTime end = DateTime.Now;
                    TimeSpan elapsed = end - start;
                    double seconds = elapsed.TotalSeconds;
                    // The benchmark is expected to write benchmark.txt into the staging folder.
                    // Its absence is the only failure test, and the exit code is not checked.
                    string resultFile = Path.Combine(stagingFolder, "benchmark.txt");
                    string reportName = string.Format("Gaea_Benchmark_{0:MMddyyyy-HHmmss}.txt", end);

                    if (File.Exists(resultFile))
                    {
                        // The report starts with the label in upper case and the seconds to two
                        // decimals, for example "EXTENDED benchmark finished in 83.40 seconds".
                        // Hardware info and the raw results follow.
                        string report = string.Format("{0} benchmark finished in {1:0.00} seconds\r\n\r\n", label.ToUpper(), seconds) + HardwareInfo.GatherDeviceInfo(false) + "\r\n" + File.ReadAllText(resultFile);
                        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), reportName), report);

                        TaskDialog resultDialog = new TaskDialog();
                        resultDialog.WindowTitle = "Gaea";
                        resultDialog.ExpandedInformation = string.Concat(new string[]
                        {
                            "The ",
                            label,
                            " benchmark finished in ",
                            (end - start).Humanize(2, null, TimeUnit.Hour, TimeUnit.Second, ", ", false),
                            ".\r\nThe report was saved to your desktop as ",
                            reportName,
                            "."
                        });
                        resultDialog.Content = string.Format("{0} benchmark: {1:0.00} seconds", label, seconds);
                        resultDialog.Width = 280;
                        resultDialog.Footer = "Please attach the report to your support request.";
                        resultDialog.WindowIcon = new System.Drawing.Icon("Gaea.ico");
                        resultDialog.MainIcon = TaskDialogIcon.Information;
                        resultDialog.Buttons.Add(new TaskDialogButton(ButtonType.Close));
                        resultDialog.ShowDialog();
                    }
                    else
                    {
                        TaskDialog resultDialog = new TaskDialog();
                        resultDialog.WindowTitle = "Gaea";
                        resultDialog.ExpandedInformation = "The benchmark did not produce any results. Make sure Gaea is installed correctly and closed, then run the benchmark again. If the problem persists, export your log files and send them with your bug report.";
                        resultDialog.Content = "The benchmark failed.";
                        resultDialog.Width = 280;
                        resultDialog.WindowIcon = new System.Drawing.Icon("Gaea.ico");
                        resultDialog.MainIcon = TaskDialogIcon.Error;
                        resultDialog.Buttons.Add(new TaskDialogButton(ButtonType.Close));
                        resultDialog.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Starts the export on a background task and then shows a modal marquee dialog. The
        /// dialog's timer, not the task, updates the dialog, because only the dialog's own thread
        /// touches it.
        /// </summary>
        private void ExportLogs()
        {
            TaskDialog progressDialog = new TaskDialog();
            progressDialog.WindowTitle = "Gaea";
            progressDialog.Content = "Gaea log files are being exported.";
            progressDialog.ExpandedInformation = "Please wait while the log files are collected.";
            progressDialog.AllowDialogCancellation = true;
            progressDialog.Width = 280;
            progressDialog.WindowIcon = new System.Drawing.Icon("Gaea.ico");
            progressDialog.MainIcon = TaskDialogIcon.Information;
            progressDialog.ProgressBarMarqueeAnimationSpeed = 30;
            progressDialog.ProgressBarState = ProgressBarState.Normal;
            progressDialog.ProgressBarStyle = ProgressBarStyle.MarqueeProgressBar;
            progressDialog.RaiseTimerEvent = true;
            progressDialog.Buttons.Add(new TaskDialogButton(ButtonType.Close));

            // The task is started before the handler is attached, but the export only signals
            // through fields, so the timer will still see the result whenever it next fires.
            _ = Task.Run(new Action(RunExport));

            progressDialog.Timer += ProgressDialog_Timer;
            progressDialog.ShowDialog();
        }

        /// <summary>
        /// Fires periodically while the dialog is open. It does nothing until RunExport sets
        /// taskRunning, and then it switches the dialog to its final state once.
        /// </summary>
        private void ProgressDialog_Timer(object sender, TimerEventArgs e)
        {
            if (taskRunning)
            {
                TaskDialog td = (TaskDialog)sender;
                if (progressBarValue == 100)
                {
                    // zippedFile is null only when CreateZip threw, so the text tells success from
                    // failure.
                    td.Content = zippedFile != null ? "Log Files Exported" : "Log Files Could Not Be Exported";
                    td.ExpandedInformation = zippedFile != null ? "Gaea completed exporting files to your desktop:\r\n" + zippedFile + "\r\nPlease attach this file to your bug report." : "Gaea could not create the zip file on your desktop. Please try again.";
                    // Swaps the initial Close button for OK and changes the marquee into a full
                    // progress bar to show completion.
                    td.Buttons.Clear();
                    td.Buttons.Add(new TaskDialogButton(ButtonType.Ok));
                    td.ProgressBarState = ProgressBarState.Normal;
                    td.ProgressBarStyle = ProgressBarStyle.ProgressBar;
                    td.ProgressBarValue = td.ProgressBarMaximum;
                }
                // Clearing the flag keeps later timer ticks from rebuilding the buttons again.
                taskRunning = false;
            }
        }

        /// <summary>
        /// Builds the zip name from the prefix, a machine id, one MAC address and a timestamp. It
        /// then zips the entire staging folder to the desktop and deletes that folder.
        /// </summary>
        private void CreateZip(string prefix = "Gaea_Log_")
        {
            if (hadException)
            {
                log.Info("Because Exception exists, not creating log off listner - Start Console Backup");
            }
            else
            {
                log.Info("Creating log off listener - Start Console Backup");
            }
            string macAddress = "";
            string machineId;
            try
            {
                // Takes the address of the first interface that is Up and then stops. If none is
                // Up, the MAC part stays empty and the name contains two adjacent underscores.
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        macAddress += networkInterface.GetPhysicalAddress().ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // The fallback adds eight random hex characters so that names from failed lookups
                // still differ.
                macAddress = "FailedGetMacAddresses_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            }
            // "Studio" remains the id whenever machine.id is missing, unreadable or empty. An
            // empty file makes the [0] index throw, and that throw is swallowed.
            machineId = "Studio";
            try
            {
                machineId = File.ReadAllLines(Path.Combine(Globals.ConfigFolder, "machine.id"))[0];
            }
            catch (Exception)
            {
            }
            // The result has the form prefix, id, underscore, MAC, underscore, timestamp, then
            // ".zip". For example, "Gaea_Log_Studio_" plus the MAC, an underscore, the timestamp
            // and ".zip".
            this.zippedFile = $"{prefix}{machineId}_{macAddress}_{DateTime.Now:MMddyyyy-HHmmss}.zip";
            // CreateFromDirectory throws if a file with this name already exists on the desktop.
            // ExportLogsData's catch then sets zippedFile to null.
            ZipFile.CreateFromDirectory(stagingFolder, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), zippedFile));
            // Deletes the staging folder, including this tool's own log file. The log file can be
            // removed because the file target does not keep it open.
            Directory.Delete(stagingFolder, true);
        }

        /// <summary>
        /// Reads the log file in the staging folder, so it only works after ConfigureLog has run
        /// and before CreateZip removes the folder.
        /// </summary>
        internal static string ReadLogFile()
        {
            return File.ReadAllText(logFilePath);
        }

        /// <summary>
        /// Runs each collector in its own try block, so one failing step does not stop the rest.
        /// Zipping comes last because it packs and deletes everything staged before it.
        /// </summary>
        private void ExportLogsData(string prefix = "Gaea_Log_")
        {
            // Prefers a Gaea folder beside the executable and otherwise uses %LOCALAPPDATA%\Gaea.
            // Each collector below reads this value.
            DataPath = Directory.Exists(Path.Combine(CommonData, "Gaea"))
                ? Path.Combine(CommonData, "Gaea")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gaea");

            //grab system info (OS, Hardware)
            try
            {
                GatherSystemInfo();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            try
            {
                CollectRecentFiles();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            //pull down program data folder
            try
            {
                CollectProgramDataLogs();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            try
            {
                CollectInstallFileList();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            try
            {
                CollectDataFileList();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            try
            {
                CollectDataFolder();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            //zip everything to the desktop
            try
            {
                CreateZip(prefix);
            }
            catch (Exception e)
            {
                log.Error(e);
                // Clearing the name lets the timer show the failure message instead of a name for
                // a zip that was not created.
                zippedFile = null;
            }
        }

        internal static void ConfigureLog()
        {
            // Depends on stagingFolder, so it must run after the constructor sets it.
            logFilePath = Path.Combine(stagingFolder, @"nlog_done.txt");
            // Removes an nlog_done.txt left in the application log folder. New entries go to the
            // staging copy set above.
            if (File.Exists(Path.Combine(Globals.LogFolder, @"nlog_done.txt")))
            {
                File.Delete(Path.Combine(Globals.LogFolder, @"nlog_done.txt"));
            }
            var config = new LoggingConfiguration();

            var nlogFile = new FileTarget("File")
            {
                FileName = logFilePath,
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}",
                // Closed after each write, so CreateZip can zip the file and delete its folder.
                KeepFileOpen = false,
            };

            // Writes from Trace to Fatal for all loggers to the staging file.
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, nlogFile, "*");

            LogManager.Configuration = config;
        }

        /// <summary>
        /// Recursively copies DataPath\Config into staging\Data, so the zip holds the current
        /// configuration files.
        /// </summary>
        private void CollectDataFolder()
        {
            log.Info("Exporting Data folder ");
            try
            {
                // CopyAll throws if Config is missing. The throw is logged and flags hadException.
                CopyAll(Path.Combine(DataPath, @"Config"), Path.Combine(stagingFolder, @"Data"), true);
                log.Info("Finished Export ");
            }
            catch (Exception ex) { log.Info("Exception"); log.Error(ex); hadException = true; }
            log.Info("Done");
        }

        /// <summary>
        /// Recursively copies the machine-wide CommonApplicationData\Logs folder into
        /// staging\ProgramData.
        /// </summary>
        private void CollectProgramDataLogs()
        {
            log.Info("Exporting ProgramData folder ");
            try
            {
                // Created ahead of CopyAll, so the staged ProgramData folder exists even when
                // CopyAll throws because the source folder is missing.
                Directory.CreateDirectory(Path.Combine(stagingFolder, @"ProgramData"));
                CopyAll(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Logs"), Path.Combine(stagingFolder, @"ProgramData"), true);
                log.Info("Finished Export ");
            }
            catch (Exception ex)
            {
                log.Info("Exception");
                log.Error(ex);
                hadException = true;
            }
            log.Info("Done");
        }

        private void GatherSystemInfo()
        {
            log.Info("Exporting System & Hardware Info ");
            try
            {
                // Writes the hardware report to sys_info.txt in the staging folder.
                File.WriteAllText(Path.Combine(stagingFolder, @"sys_info.txt"), HardwareInfo.GatherDeviceInfo(true));
                log.Info("Finished Export ");
            }
            catch (Exception ex)
            {
                log.Info("Exception");
                log.Error(ex);
                hadException = true;
            }
            log.Info("Done");
        }

        /// <summary>
        /// Blocks until every running process named gaea or gaea.webclient has ended. The name test
        /// is case-insensitive because the name is lowered before comparing.
        /// </summary>
        private void WaitForProcesses()
        {
            try
            {
                log.Info("Waiting for Gaea to close");
                List<Process> TerminationWait = new List<Process>();
                TerminationWait.AddRange(Process.GetProcesses().Where((Process p) => p.ProcessName.ToLower().Equals("gaea.webclient")).ToList());
                TerminationWait.AddRange(Process.GetProcesses().Where((Process p) => p.ProcessName.ToLower().Equals("gaea")).ToList());
                if (TerminationWait.Count > 0)
                {
                    foreach (Process process in TerminationWait)
                    {
                        try
                        {
                            // WaitForExit has no timeout here, so this thread waits as long as the
                            // process keeps running. An exception from one process is ignored so
                            // the others are still awaited.
                            process.WaitForExit();
                        }
                        catch (Exception) { }
                    }
                }
                log.Info("Done");
            }
            catch (Exception ex)
            {
                log.Info("Exception");
                log.Error(ex);
                hadException = true;
            }
        }

        /// <summary>
        /// Copies only the top-level files in DataPath\Logs that were written within the last seven
        /// days.
        /// </summary>
        private void CollectRecentFiles()
        {
            log.Info("Exporting recent log files ");
            try
            {
                string[] files = Directory.GetFiles(Path.Combine(DataPath, @"Logs"), "*.*");
                foreach (string file in files)
                {
                    if (new FileInfo(file).LastWriteTime > DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)))
                    {
                        // File.Copy does not overwrite, so a name already present in staging
                        // throws. That throw ends the loop and is logged by the catch.
                        File.Copy(file, Path.Combine(stagingFolder, Path.GetFileName(file)));
                    }
                }
                log.Info("Finished Export ");
            }
            catch (Exception ex)
            {
                log.Info("Exception");
                log.Error(ex);
                hadException = true;
            }
            log.Info("Done");
        }

        /// <summary>
        /// Lists every file under the install folder, one per line. Executables and DLLs also get
        /// their version and description lines, and every file gets its size.
        /// </summary>
        private void CollectInstallFileList()
        {
            log.Info("Exporting installed files list ");
            try
            {
                StringBuilder sb = new StringBuilder();
                string[] files = Directory.GetFiles(CommonData ?? "", "*.*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    // Replaces the base path with a backslash. For example, with base C:\App\ the
                    // file C:\App\bin\x.dll is listed as \bin\x.dll.
                    sb.AppendLine(file.Replace(CommonData, @"\"));
                    string extension = Path.GetExtension(file).ToLower();
                    // The comparison is on the lowered extension, so .EXE and .Dll also get
                    // version lines.
                    if (extension == ".exe" || extension == ".dll")
                    {
                        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(file);
                        string info = versionInfo.FileVersion;
                        if (!string.IsNullOrEmpty(info))
                        {
                            sb.AppendLine("\t" + info);
                        }
                        info = versionInfo.ProductVersion;
                        if (!string.IsNullOrEmpty(info))
                        {
                            sb.AppendLine("\t" + info);
                        }
                        info = versionInfo.FileDescription;
                        if (!string.IsNullOrEmpty(info))
                        {
                            sb.AppendLine("\t" + info);
                        }
                    }
                    // The "#,##0 bytes" format groups thousands, so 1234567 becomes "1,234,567
                    // bytes" under an English culture.
                    sb.AppendLine("\t" + new FileInfo(file).Length.ToString("#,##0 bytes"));
                }
                File.WriteAllText(Path.Combine(stagingFolder, @"install_files.txt"), sb.ToString());
                log.Info("Finished Export ");
            }
            catch (Exception ex)
            {
                log.Info("Exception");
                log.Error(ex);
                hadException = true;
            }
            log.Info("Done");
        }

        /// <summary>
        /// Writes the full path of every file under DataPath, recursively, into data_files.txt.
        /// </summary>
        private void CollectDataFileList()
        {
            log.Info("Exporting data files list ");
            try
            {
                string[] files = Directory.GetFiles(DataPath ?? "", "*.*", SearchOption.AllDirectories);
                File.WriteAllLines(Path.Combine(stagingFolder, @"data_files.txt"), files);
                log.Info("Finished Export ");
            }
            catch (Exception ex)
            {
                log.Info("Exception");
                log.Error(ex);
                hadException = true;
            }
            log.Info("Done");
        }

        /// <summary>
        /// Runs on a thread-pool thread. progressBarValue is set before taskRunning so that, when
        /// the timer sees the flag, the value is already 100.
        /// </summary>
        private void RunExport()
        {
            ExportLogsData("Gaea_Log_");
            progressBarValue = 100;
            taskRunning = true;
        }

        /// <summary>
        /// Recursively copies a directory tree and overwrites files that already exist at the
        /// target. It throws DirectoryNotFoundException when the source is missing, and callers
        /// catch that.
        /// </summary>
        private static void CopyAll(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo source = new DirectoryInfo(sourceDirName);
            if (!source.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + sourceDirName);
            }

            // The subdirectories are read before the destination is created, so a destination
            // inside the source is not picked up as a subfolder.
            DirectoryInfo[] subDirs = source.GetDirectories();

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            FileInfo[] files = source.GetFiles();
            for (int j = 0; j < files.Length; j++)
            {
                FileInfo fileInfo = files[j];
                string destFile = Path.Combine(destDirName, fileInfo.Name);
                fileInfo.CopyTo(destFile, true);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo directoryInfo in subDirs)
                {
                    string dest = Path.Combine(destDirName, directoryInfo.Name);
                    // Each subdirectory is copied into a folder of the same name under the
                    // destination, always with recursion on.
                    CopyAll(directoryInfo.FullName, dest, true);
                }
            }
        }

        /// <summary>
        /// Returns the count and total size of files under mainPath older than daysBack. Files that
        /// raise IO or access errors are skipped, but a missing mainPath makes GetFiles throw.
        /// </summary>
        internal static Tuple<int, long> FindOldFiles(string mainPath, int daysBack)
        {
            int fileCount = 0;
            long totalBytes = 0;
            string[] files = Directory.GetFiles(mainPath, "*.*", SearchOption.AllDirectories);
            foreach (string fileName in files)
            {
                try
                {
                    // TimeSpan.Days counts whole days only, so with daysBack 30 a file 30 days and
                    // 23 hours old gives 30 and is not counted, while 31 full days is counted.
                    if ((DateTime.Now - File.GetLastWriteTime(fileName)).Days > daysBack)
                    {
                        fileCount += 1;
                        totalBytes += new FileInfo(fileName).Length;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return Tuple.Create(fileCount, totalBytes);
        }

        /// <summary>
        /// Deletes files older than daysBack using the same whole-day test as FindOldFiles. When
        /// ToDelete is true it then removes directories that no longer contain any file at any
        /// depth.
        /// </summary>
        internal static void DeleteOldFilesAndFolders(string mainPath, int daysBack, SearchOption SearchOptions = SearchOption.AllDirectories, bool ToDelete = false)
        {
            string[] files = Directory.GetFiles(mainPath, "*.*", SearchOptions);
            foreach (string fileName in files)
            {
                try
                {
                    if ((DateTime.Now - File.GetLastWriteTime(fileName)).Days > daysBack)
                    {
                        File.Delete(fileName);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            if (!ToDelete)
            {
                return;
            }

            files = Directory.GetDirectories(mainPath, "*.*", SearchOptions);
            for (int j = 0; j < files.Length; j++)
            {
                string dir = files[j];
                // A directory may already be gone because it was inside an emptied parent that was
                // deleted earlier in the loop, so it is checked for existence first.
                if (Directory.Exists(dir) && Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories).Length == 0)
                {
                    Directory.Delete(dir, recursive: true);
                }
            }
        }

        /// <summary>
        /// Deletes every file under mainPath, ignoring files that cannot be deleted. When ToDelete
        /// is true it then removes the whole folder recursively, and a missing folder is a no-op.
        /// </summary>
        internal static void DeleteFilesAndFolders(string mainPath, SearchOption SearchOptions = SearchOption.AllDirectories, bool ToDelete = false)
        {
            if (!Directory.Exists(mainPath))
            {
                return;
            }

            string[] files = Directory.GetFiles(mainPath, "*.*", SearchOptions);
            foreach (string fileName in files)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            if (ToDelete)
            {
                // This recursive delete is not guarded like the file deletes above, so an error
                // here reaches the caller, for example ResetSettings' catch.
                Directory.Delete(mainPath, recursive: true);
            }
        }
    }
}
