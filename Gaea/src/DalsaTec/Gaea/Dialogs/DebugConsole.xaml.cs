/*
 * Runs a debug console window that lists a fixed set of command names on its console control and
 * acts on them once they are entered. After the window loads, every executed command goes through
 * one switch that prints help text, copies the log, echoes arguments, saves or reopens the session
 * project, adds a note to the graph or changes animation. Separate helpers read XML-serialized
 * Flub arrays from a folder tree into a dictionary grouped by subfolder.
 */
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Graph.Elements;
using Humanizer;

namespace DalsaTec.Gaea.Dialogs
{
    /// <summary>
    /// Interaction logic for DebugConsole.xaml
    /// </summary>
    public partial class DebugConsole : Window
    {
        public DebugConsole()
        {
            InitializeComponent();

            // The splash line is the app version followed by the fixed " Debug Console" suffix.
            con.SplashText = $"Gaea {App.GaeaVersion}";
            con.SplashText += " Debug Console";
            
            con.Commands.Add(new Command() { CommandString = "help" });
            foreach (var command in new[] { "make.json", "make.docs", "make.satmaps", "engine.save", "engine.load", "shout", "engine.animation.enable", "engine.animation.disable" })
                con.Commands.Add(new Command { CommandString = command });
            // Only this command is marked as requiring arguments; the others are registered with
            // the default.
            con.Commands.Add(new Command { CommandString = "make.satmaps.path", ArgumentsRequired = true });

            // The command handler is attached in Loaded rather than here, so commands are acted on
            // only once the window has loaded.
            this.Loaded += Console_Loaded;
            
            con.AnimationEnabled = !Features.DisableAnimations;
        }

        private void Console_Loaded(object sender, RoutedEventArgs e)
        {
            con.CommandExecuted += Con_CommandExecuted;
        }

        /// <summary>
        /// Every command runs inside the try, so a failure is printed to the log instead of escaping
        /// the handler.
        /// </summary>
        private void Con_CommandExecuted(object sender, CommandExecutionArgs e)
        {
            try
            {
                switch (e.ExecutedCommand.CommandString)
                {
                    case "help":
                        con.AppendLine("make.docs.path", false);
                        con.AppendLine("make.json", false);
                        break;
                    case "make.json":
                        MakeJSON();
                        break;
                    case "make.docs":
                        MakeDocs();
                        break;
                    case "make.satmaps":
                        Clipboard.SetText(con.txtLog.Text);
                        con.AppendLine("Content copied to clipboard!", false);
                        break;
                    case "make.satmaps.path":
                        // Arguments are joined with the console's own delimiter and echoed; with a
                        // space delimiter, arguments a and b print as "a b".
                        var str = string.Join(con.Delimiter, e.Arguments);
                        con.AppendLine(str, false);
                        break;
                    case "engine.save":
                        // Writes the session project under the name "Graph", the same name
                        // engine.load opens, so the two commands pair up.
                        IoHelpers.WriteJsonAtomically("Graph", ProjectSession.project);
                        break;
                    case "engine.load":
                        ProjectSession.OpenProject("Graph");
                        break;
                    case "shout":
                        // The new note is placed at one tenth of the graph's current
                        // translation on each axis.
                        O.Graph.AddNote(new Note { Markdown = "Shout!" }.AddNote(), new Float2((float)O.Graph.Transform.Value.OffsetX / 10, (float)O.Graph.Transform.Value.OffsetY / 10));
                        break;
                    case "engine.animation.enable":
                        Controls.Animator.Start();
                        break;
                    case "engine.animation.disable":
                        con.AnimationEnabled = false;
                        break;
                    default:
                        // Any command string not matched above falls through to this message
                        // rather than being ignored.
                        con.AppendLine($"\"{e.ExecutedCommand.CommandString}\" is not recognized as a command. Enter \"help\" for a list of commands.", false);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is printed; the stack trace is dropped.
                con.AppendLine(ex.Message, false);
            }
        }

        private static void MakeSatMaps(string mRefSatellite)
        {
        }

        private void MakeDocs()
        {
        }

        private void MakeJSON()
        {
        }

        /// <summary>
        /// Builds one entry per subdirectory, keyed by the directory name passed through Pascalize,
        /// holding the Flub arrays of all its files concatenated in file order.
        /// </summary>
        private Dictionary<string, Flub[]> GetFlubs()
        {
            var flubs = new Dictionary<string, Flub[]>();

            var dirs = Directory.GetDirectories("E:\\Twine\\Twine\\bin\\data\\flub\\");

            foreach (var dir in dirs)
            {
                var dirName = new DirectoryInfo(dir).Name.Pascalize();
                // Dictionary.Add throws if two directory names pascalize to the same key.
                flubs.Add(dirName, System.IO.Directory.GetFiles(dir).Select(s => GetFlubs(s).ToList()).SelectMany(p => p).ToArray());
            }
            return flubs;
        }

        /// <summary>
        /// Deserializes one file as a Flub array; the cast yields null if the root object is not
        /// that type.
        /// </summary>
        private static Flub[] GetFlubs(string file)
        {
            var serializer = new XmlSerializer(typeof(Flub[]));

            // OpenOrCreate creates the file empty if it does not exist before it is read.
            using (var fileStream = new FileStream(file, FileMode.OpenOrCreate))
            {
                return serializer.Deserialize(fileStream) as Flub[];
            }
        }

    }
}
