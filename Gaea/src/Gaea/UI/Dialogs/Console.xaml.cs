/*
 * Hosts a debugger console window. The constructor prints a welcome line with the calling
 * assembly's version. Once the window has loaded, it subscribes to the embedded console control's
 * command event. Each executed command is lowercased and matched against shared string constants.
 * Matches print a reply, purge memory, hide wires or copy the output to the clipboard, and an
 * unmatched command does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Gaea.UI.Controls.wpfConsole;
using NLog;
using System.Reflection;
using static A;

namespace Gaea.UI.Dialogs
{
    public partial class Console : Window
    {
        public Console()
        {
            InitializeComponent();
            wpfConsole.WriteLine(
                string.Format("Welcome to the {0} Debugger Console for {0} v_{1}", "Gaea",
                Assembly.GetCallingAssembly().GetName().Version));
            Loaded += Console_Loaded;
        }


        void Console_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Command handling is attached in the Loaded handler rather than in the
                // constructor.
                wpfConsole.CommandExecuted += new wpfConsole.CommandExecutedHandler(Command_Executed);
            }
            catch (Exception exc) when (CSPROC.CXLogException(exc, this, sender, e)) { throw; }
        }

        private static Logger log = LogManager.GetCurrentClassLogger();

        void Command_Executed(object sender, CommandExecutionArgs e)
        {
            // Declared outside the try so the exception filter can report the command. It is still
            // null if the failure happens before ToLower has run.
            string cmd = default;

            try
            {
                // Lowercasing makes the match ignore the user's casing. A null Command throws
                // here, reaching the filter with cmd still null.
                cmd = e.Command.ToLower();
                switch (cmd)
                {
                    case SharedStrings.PREVIEW:
                        wpfConsole.Write("Preview rendering is controlled from the graph and cannot be run from here.", true);
                        break;

                    case SharedStrings.NO:
                        wpfConsole.Write("No, whatever.", true);
                        break;

                    case SharedStrings.UPSCALE:
                        wpfConsole.Write("Upscaling is not available here.", true);
                        break;

                    case SharedStrings.MEMORYCLEAR:
                        Gaea.Process.Memory.Purge();
                        wpfConsole.Write("Memory has been purged.", true);
                        break;

                    case SharedStrings.SLOPEBLUR:
                        wpfConsole.Write(ConsoleFunctionality.SlopeBlur(), true);
                        // Only this branch and the YES branch write the gaea$ prompt again after
                        // their reply.
                        wpfConsole.Input("gaea$ ", 0);
                        break;

                    case SharedStrings.YES:
                        wpfConsole.Write("FINE, do it. And stop asking silly questions.", true);
                        wpfConsole.Input("gaea$ ", 0);
                        break;

                    case SharedStrings.HELP:
                        ShowHelp();
                        break;

                    case SharedStrings.WIREHIDE:
                        wpfConsole.ShowWires(false);
                        break;

                    case SharedStrings.COPY:
                        // Copies the whole accumulated output text, not just the most recent
                        // reply.
                        Clipboard.SetText(wpfConsole.Output.Text);
                        break;
                }
            }
            catch (Exception exc) when (CSPROC.CXLogException(exc, this, sender, e, cmd)) { throw; }
        }


        internal void ShowHelp()
        {
            try
            {
            }
            catch (Exception exc) when (CSPROC.CXLogException(exc, this)) { throw; }
        }
    }
}
