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

            con.SplashText = $"{EngineInfo.Name} {EngineInfo.Version.ToString(3)}.{EngineInfo.Build}";
            con.SplashText += " Debug Console";
            
            con.Commands.Add(new Command() { CommandString = "help" });

            this.Loaded += Console_Loaded;
            
            con.AnimationEnabled = Settings.UI.EnableAnimation == 1;
        }

        /// <summary>
        /// The handler is attached only once the window has loaded, so commands are handled only
        /// after the console is shown.
        /// </summary>
        private void Console_Loaded(object sender, RoutedEventArgs e)
        {
            con.CommandExecuted += Con_CommandExecuted;
        }

        /// <summary>
        /// Async void is required for an event handler. Every command, including the awaited input
        /// prompt, runs inside the try, so a failure is printed to the log instead of escaping the
        /// handler.
        /// </summary>
        private async void Con_CommandExecuted(object sender, CommandExecutionArgs e)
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
                        Clipboard.SetText(con.Text);
                        con.AppendLine("Content copied to clipboard!", false);
                        break;
                    case "make.satmaps.path":
                        var str = await con.GetUserInput("Enter Satellite Imagery MRef:");
                        con.AppendLine(str, false);
                        break;
                    case "make.errors":
                        // The AddNodeStyle setting decides whether a fully created node or a node
                        // bag is added to the graph.
                        O.Graph.AddNode(Settings.UI.AddNodeStyle == AddNodeType.Created ? Nodes.NB_Error.Metadata.CreateNode() : Nodes.NB_Error.Metadata.ToNodeBag());
                        break;
                    case "engine.save":
                        O.Graph.FxGraph.Save("Graph");
                        break;
                    case "engine.load":
                        O.Graph.FxGraph.Load("Graph");
                        break;
                    case "shout":
                        {
                            // The new node is placed at one tenth of the graph's current
                            // translation on each axis.
                            var node = O.Graph.AddNode(Nodes.NB_Info.Metadata.CreateNode(), new Float2((float)O.Graph.Translation.X / 10, (float)O.Graph.Translation.Y / 10));
                            node.Node.SetPropertyValue("Text", "Shout!");
                            // This must come after setting Text so that the display name reflects
                            // the updated title.
                            node.DisplayName = node.Node.Title();
                            break;
                        }
                    case "engine.surface.update":
                        // Animation is switched off so the whole surface report is appended in one
                        // go. It is switched on again afterwards.
                        con.AnimationEnabled = false;
                        con.Append(UI.Views.MainWindow.UpdateContextualSurface());
                        con.AnimationEnabled = true;
                        break;
                    case "engine.surface.update.reset":
                        con.AnimationEnabled = false;
                        con.Append(UI.Views.MainWindow.ResetContextualSurface());
                        con.AnimationEnabled = true;
                        break;
                    case "engine.animation.enable":
                        Controls.Animator.Start();
                        break;
                    case "engine.animation.disable":
                        UI.Helpers.Animations.Abort(con.txtLog);
                        break;
                    default:
                        con.AppendLine($"\"{e.ExecutedCommand.CommandString}\" is not recognized as a command. Enter \"help\" for a list of commands.", false);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The message is shown in the console, and the window stays usable for further
                // commands.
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
        /// Keys are folder names converted to PascalCase. Two folders that convert to the same name
        /// make Add throw. Entries from all files in a folder are merged into one array.
        /// </summary>
        private Dictionary<string, Flub[]> GetFlubs()
        {
            var flubs = new Dictionary<string, Flub[]>();

            var dirs = Directory.GetDirectories("E:\\Twine\\Twine\\bin\\data\\flub\\");

            foreach (var dir in dirs)
            {
                var dirName = new DirectoryInfo(dir).Name.Pascalize();
                flubs.Add(dirName, System.IO.Directory.GetFiles(dir).Select(s => GetFlubs(s).ToList()).SelectMany(p => p).ToArray());
            }
            return flubs;
        }

        private static Flub[] GetFlubs(string file)
        {
            var serializer = new XmlSerializer(typeof(Flub[]));

            // OpenOrCreate creates a missing file as empty, and deserializing an empty stream
            // throws InvalidOperationException.
            using (var fileStream = new FileStream(file, FileMode.OpenOrCreate))
            {
                return serializer.Deserialize(fileStream) as Flub[];
            }
        }

    }
}
