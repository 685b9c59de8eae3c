/*
 * Runs a command-line build tool. Main either prints help or hands off to RunBuild. The helpers
 * here edit layer parameters, build a preview and serialize its cached port outputs, run a
 * numbered volume of builds with shifted seeds, and draw all console output. The fields here are
 * static and shared: displayMode gates the printing helpers, BuildPreview fills buildLayers and
 * SerializeOutputs then walks it, BuildVolume raises seedOffset and OffsetSeeds reads it, and
 * InitializeImaging sets imageCacheFolder that OnProcessExit empties. Parameters are matched by
 * Title when restored after RefreshLayers, but by Description when edited from the command line.
 */
#region

using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Core.World;
using ImageMagick;
using Microsoft.VisualBasic.Devices;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using static Gaea.Services.Renderer.BuildService;
using LogManager = NLog.LogManager;

#endregion

namespace Gaea.Build {
    internal sealed partial class CommandLineBuilder {
        /// <summary>
        /// Total number of builds requested, parsed from the "--c=" argument by BuildVolume.
        /// </summary>
        private static int buildCount;
        /// <summary>
        /// Raised by one on each BuildVolume pass and added to the seed parameter by OffsetSeeds.
        /// Each addition lands on a value that was already shifted, so the shifts accumulate. For
        /// --c=4: pass 1 skips OffsetSeeds and leaves the offset at 1, pass 2 adds 1 and leaves 2,
        /// and pass 3 adds 2, so seeds end 3 above their start.
        /// </summary>
        private static int seedOffset;
        /// <summary>
        /// ID of the layer that BuildPreview treats as the end of the graph; its inputs are
        /// collected for serialization.
        /// </summary>
        private static Guid endNodeId;
        /// <summary>
        /// When true, OnLayerBuilt draws a preview bar and prints each built layer's calculated
        /// seed.
        /// </summary>
        private static bool showLayerProgress;
        private static string commandArgument;
        private static string projectPath;
        private static bool turboMode;
        private static bool debugMode;
        /// <summary>
        /// Time stamp taken at the start of BuildPreview and shown in its "Requested" line.
        /// </summary>
        private static DateTime previewRequested;
        private static Spinner spinner;
        private static List<Type> nodeTypes;
        /// <summary>
        /// Output folder as it was before the volume loop. Each pass derives its folder from this
        /// value, so the suffixes replace one another instead of piling up.
        /// </summary>
        private static string baseOutputFolder;
        /// <summary>
        /// Controls every printing helper. Normal and above use colored Colorful.Console output.
        /// Simple writes plain text through System.Console. Silent makes Print and PrintField write
        /// nothing.
        /// </summary>
        private static DisplayMode displayMode = DisplayMode.Normal;
        /// <summary>
        /// Shared palette. Labels use the muted color, results and bars the success color, values
        /// the value color, details the info color, section rules the section color and failures
        /// the error color.
        /// </summary>
        private static Color mutedColor = Color.Gray;
        private static Color successColor = Color.PaleGreen;
        private static Color valueColor = Color.PaleGoldenrod;
        private static Color infoColor = Color.PaleTurquoise;
        private static Color sectionColor = Color.MediumSlateBlue;
        private static Color errorColor = Color.PaleVioletRed;
        private static StringBuilder helpBuilder = new StringBuilder();
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Folder given to Magick.NET for temporary files. InitializeImaging sets it, and
        /// OnProcessExit deletes the files inside it.
        /// </summary>
        private static string imageCacheFolder = "";
        /// <summary>
        /// Layers whose cached outputs SerializeOutputs writes to disk. BuildPreview appends the
        /// end layer's non-bypassed inputs to it.
        /// </summary>
        private static List<LayerBase> buildLayers = new List<LayerBase>();

        private static void Prepare() {
        }

        /// <summary>
        /// Appends one help block per parameter. Each block has a "&lt;/Title&gt;" header, the
        /// owning layer's title looked up through Project.GetLayer(Owner), the description, and
        /// type-specific limits and defaults. Only the Double, Int, Choice, String and Boolean
        /// types are handled. Any other type adds nothing to the builder.
        /// </summary>
        private static void AppendParameterHelp(ParamList parameters, StringBuilder builder) {
            foreach ( Parameter parameter in parameters ) {
                switch ( parameter.ParameterType ) {
                    case ParamaterType.Double:
                        var doubleParameter = (PDouble) parameter;
                        // The pieces are joined with string.Concat. A Double titled "Scale" owned
                        // by a layer titled "Mountain" renders as "</Scale>", then "Mountain",
                        // then "Description: …", then the Min, Max and Default lines.
                        var doubleLines = new string[10];
                        doubleLines[0] = "</";
                        doubleLines[1] = doubleParameter.Title;
                        doubleLines[2] = ">" + Environment.NewLine;
                        doubleLines[3] = Project.GetLayer(doubleParameter.Owner).Title;
                        doubleLines[4] = Environment.NewLine + "Description: ";
                        doubleLines[5] = doubleParameter.Description;
                        doubleLines[6] = Environment.NewLine;
                        doubleLines[7] = string.Format("Min Value: {0}" + Environment.NewLine, doubleParameter.MinValue);
                        doubleLines[8] = string.Format("Max Value: {0}" + Environment.NewLine, doubleParameter.MaxValue);
                        doubleLines[9] = string.Format(@"Default Value: {0}", doubleParameter.DefaultValue);
                        builder.AppendLine(string.Concat(doubleLines));
                        break;
                    case ParamaterType.Int:
                        var intParameter = (PInt) parameter;
                        var intLines = new string[10];
                        intLines[0] = "</";
                        intLines[1] = intParameter.Title;
                        intLines[2] = ">" + Environment.NewLine;
                        intLines[3] = Project.GetLayer(intParameter.Owner).Title;
                        intLines[4] = Environment.NewLine + "Description: ";
                        intLines[5] = intParameter.Description;
                        intLines[6] = Environment.NewLine;
                        intLines[7] = string.Format("Min Value: {0}" + Environment.NewLine, intParameter.MinValue);
                        intLines[8] = string.Format("Max Value: {0}" + Environment.NewLine, intParameter.MaxValue);
                        intLines[9] = string.Format(@"Default Value: {0}", intParameter.DefaultValue);
                        builder.AppendLine(string.Concat(intLines));
                        break;
                    case ParamaterType.Choice:
                        var choiceParameter = (PChoice) parameter;
                        List<string> choices = choiceParameter.Choices;
                        // The aggregate adds a comma after every choice, and the Trim below
                        // removes it again. For example, ["Low","High"] becomes "Low,High," and
                        // then "Low,High".
                        string values = choices.Aggregate("", (current, choice) => current + choice + ",");
                        var choiceLines = new string[11];
                        choiceLines[0] = "</";
                        choiceLines[1] = choiceParameter.Title;
                        choiceLines[2] = ">" + Environment.NewLine;
                        choiceLines[3] = Project.GetLayer(choiceParameter.Owner).Title;
                        choiceLines[4] = Environment.NewLine + "Description: ";
                        choiceLines[5] = choiceParameter.Description;
                        choiceLines[6] = Environment.NewLine + "Values: ";
                        choiceLines[7] = values.Trim(new[] {','});
                        choiceLines[8] = Environment.NewLine;
                        // Choices are addressed by zero-based index, which is also what
                        // EditParameter parses for a Choice. Three choices therefore give a Max
                        // Value of 2.
                        choiceLines[9] = string.Format("Max Value: {0}" + Environment.NewLine, choiceParameter.Choices.Count - 1);
                        choiceLines[10] = string.Format(@"Default Value: {0}", choiceParameter.DefaultValue);
                        builder.AppendLine(string.Concat(choiceLines));
                        break;
                    // String parameters have no limits. Their block lists example text and the
                    // Special field instead, and ends with its own newline, so AppendLine leaves a
                    // blank line after it.
                    case ParamaterType.String:
                        var stringParameter = (PString) parameter;
                        var stringLines = new string[13];
                        stringLines[0] = "</";
                        stringLines[1] = stringParameter.Title;
                        stringLines[2] = ">" + Environment.NewLine;
                        stringLines[3] = Project.GetLayer(stringParameter.Owner).Title;
                        stringLines[4] = Environment.NewLine + "Example Text: ";
                        stringLines[5] = stringParameter.ExampleText;
                        stringLines[6] = Environment.NewLine + "Special: ";
                        stringLines[7] = stringParameter.Special;
                        stringLines[8] = Environment.NewLine + "Description: ";
                        stringLines[9] = stringParameter.Description;
                        stringLines[10] = Environment.NewLine + "Default Value: ";
                        stringLines[11] = stringParameter.DefaultValue;
                        stringLines[12] = Environment.NewLine;
                        builder.AppendLine(string.Concat(stringLines));
                        break;
                    case ParamaterType.Boolean:
                        var booleanParameter = (PBoolean) parameter;
                        var booleanLines = new string[8];
                        booleanLines[0] = "</";
                        booleanLines[1] = booleanParameter.Title;
                        booleanLines[2] = ">" + Environment.NewLine;
                        booleanLines[3] = Project.GetLayer(booleanParameter.Owner).Title;
                        booleanLines[4] = Environment.NewLine + "Description: ";
                        booleanLines[5] = booleanParameter.Description;
                        booleanLines[6] = Environment.NewLine;
                        booleanLines[7] = string.Format(@"Default Value: {0}", booleanParameter.DefaultValue);
                        builder.AppendLine(string.Concat(booleanLines));
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds each layer's parameter list from a newly constructed instance of the same
        /// runtime type, then copies the old values back by Title. Layers whose list is
        /// ParamList.None are skipped. Activator.CreateInstance needs each layer type to have a
        /// public parameterless constructor. Parameters that exist only in the old list are
        /// dropped, and new ones keep the fresh defaults. Every refreshed layer is also deselected.
        /// </summary>
        internal static void RefreshLayers(IList<LayerBase> layers) {
            foreach ( LayerBase layer in layers ) {
                if ( layer.ParameterList == ParamList.None ) {
                    continue;
                }

                // The clone must be taken before the list is swapped out below, because after the
                // swap it is the only place that still holds the old values.
                var saved = (ParamList) layer.ParameterList.Clone();
                var fresh = (LayerBase) Activator.CreateInstance(layer.GetType());
                // IsBuilding is copied before Initialize, so the fresh instance builds its
                // parameter list under the same mode as the layer it replaces.
                fresh.IsBuilding = layer.IsBuilding;
                fresh.Initialize();
                layer.ParameterList = fresh.ParameterList;
                RestoreParameters(saved, layer);
                layer.Selected = false;
            }
        }

        /// <summary>
        /// Returns true whenever Path.GetFullPath does not throw, for example on null, empty or
        /// malformed input. Only the throw matters: the resolved path is not used, and the method
        /// does not check whether the path exists.
        /// </summary>
        public static bool IsValidPath(string path) {
            try {
                string fullPath = Path.GetFullPath(path);
            }
            catch ( Exception ) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each saved parameter, finds the first parameter in the layer's current list with the
        /// same Title. Sources with no match are skipped. Description and Owner are copied for
        /// every match, and then the value field that fits the type. If a cast fails because the
        /// two parameters differ in type, the exception is swallowed for that parameter only.
        /// Description and Owner stay copied and the loop moves on.
        /// </summary>
        internal static void RestoreParameters(ParamList saved, LayerBase layer) {
            foreach ( Parameter source in saved ) {
                if ( layer.ParameterList.All(p => p.Title != source.Title) ) {
                    continue;
                }

                Parameter target = layer.ParameterList.First(p => p.Title == source.Title);
                target.Description = source.Description;
                target.Owner = source.Owner;
                try {
                    switch ( source.ParameterType ) {
                        case ParamaterType.Double:
                            ((PDouble) target).DefaultValue = ((PDouble) source).DefaultValue;
                            break;
                        case ParamaterType.Int:
                            ((PInt) target).DefaultValue = ((PInt) source).DefaultValue;
                            break;
                        case ParamaterType.Bezier:
                            ((PBezier) target).CollectionString = ((PBezier) source).CollectionString;
                            break;
                        case ParamaterType.String:
                            ((PString) target).DefaultValue = ((PString) source).DefaultValue;
                            break;
                        case ParamaterType.Choice:
                            ((PChoice) target).DefaultValue = ((PChoice) source).DefaultValue;
                            break;
                        case ParamaterType.Boolean:
                            ((PBoolean) target).DefaultValue = ((PBoolean) source).DefaultValue;
                            break;
                        case ParamaterType.Gradient:
                            ((PGradient) target).GColor = ((PGradient) source).GColor;
                            break;
                        case ParamaterType.Group:
                            ((PGroup) target).Open = ((PGroup) source).Open;
                            break;
                        case ParamaterType.AFGraph:
                            ((PAFGraph) target).CollectionString = ((PAFGraph) source).CollectionString;
                            break;
                    }
                }
                catch ( Exception ) {
                }
            }
        }

        /// <summary>
        /// Looks up a parameter by its Description across all layers of the current LayerManager.
        /// The loop does not break, so if several layers match, the last one wins; inside a layer,
        /// the first match is taken. The value is parsed by type. double.Parse and int.Parse follow
        /// the current culture, and bool.Parse accepts "true" or "false" in any case. Types without
        /// a case here, such as Gradient or Group, are left unchanged.
        /// </summary>
        private static void EditParameter(string name, string value) {
            Parameter parameter = Parameter.None;
            LayerBase owner = GlobalEmptyLayer.Instance;
            foreach ( LayerBase layer in LayerManager.Current.Layers ) {
                if ( !layer.ParameterList.Any(p => p.Description == name) ) {
                    continue;
                }

                owner = layer;
                parameter = layer.ParameterList.First(p => p.Description == name);
            }

            // Parameter.None is the sentinel left when no layer matched.
            if ( parameter == Parameter.None ) {
                Print("[ERR] - " + name + " - Parameter Not Found", errorColor);
                logger.Warn("[ERR] - " + name + " - Parameter Not Found");
            }
            else {
                try {
                    switch ( parameter.ParameterType ) {
                        case ParamaterType.Double:
                            ((PDouble) parameter).DefaultValue = double.Parse(value);
                            break;
                        case ParamaterType.Int:
                            ((PInt) parameter).DefaultValue = int.Parse(value);
                            break;
                        case ParamaterType.Bezier:
                            ((PBezier) parameter).CollectionString = CurveText.Normalize(value);
                            break;
                        case ParamaterType.Choice:
                            ((PChoice) parameter).DefaultValue = int.Parse(value);
                            break;
                        case ParamaterType.Boolean:
                            ((PBoolean) parameter).DefaultValue = bool.Parse(value);
                            break;
                        case ParamaterType.String:
                            ((PString) parameter).DefaultValue = value;
                            break;
                    }

                    if ( displayMode >= DisplayMode.Normal ) {
                        Print(string.Concat("[ERR] - ", name, " - New Value: ", value, " - Parameter Found"),
                            successColor);
                    }

                    logger.Info(string.Concat("[ERR] - ", name, " - New Value: ", value, " - Parameter Found"));
                    // When StatusUpdate is set, the owning layer is invalidated with
                    // RegeneratedWithValueChanges, so the next build uses the edited value.
                    if ( StatusUpdate ) {
                        IncrementLayer(Project.Current, owner, InvalidationMode.RegeneratedWithValueChanges);
                    }
                }
                catch ( Exception ) {
                    logger.Warn("[ERR] " + name + " - Parameter Found");
                    if ( displayMode >= DisplayMode.Normal ) {
                        Print("[ERR] " + name + " - Parameter Found", errorColor);
                    }
                }
            }
        }

        /// <summary>
        /// Prepares and runs a preview build of the end layer. It switches to Build mode, builds a
        /// square context at the preview width, collects the end layer's non-bypassed inputs
        /// without duplicates, and lets UpdateFinalLayersAsProjectOutput process the graph. It then
        /// serializes the cached outputs. PreVisualize is turned on here and turned off at the end
        /// of SerializeOutputs.
        /// </summary>
        private static void BuildPreview() {
            previewRequested = DateTime.Now;
            if ( displayMode >= DisplayMode.Normal ) {
                PrintField("Build Preview", string.Format(@"Requested: {0}", previewRequested), mutedColor, infoColor);
            }

            CurrentMode = ApplicationMode.Build;
            Resolution resolution = LayerManager.Current.TotalResolution();
            // PreWidth is used for both sides of the context. A preview width of 512 gives a
            // 512×512 build.
            int size = resolution.PreWidth;
            PreVisualize = true;
            GaeaServiceLocator.Current.Context =
                    new BuildContext(new Vector2D(size, size), CacheLevel.Default, false);
            LayerManager.Current.ToString();
            LayerBase end = Project.GetLayer(endNodeId);
            IEnumerable<LayerBase> inputs = LayerManager.GetInputs(GaeaServiceLocator.Current, end)
                    .Where(layer => !layer.IsBypassed).Distinct();
            if ( inputs.Any() ) {
                buildLayers.AddRange(inputs);
            }

            DrawProgress(0, 100, @"Gaea Render Pipeline", FitText(end.Title, 34), true, 32, '─', false);
            // end is passed by reference, so the call may replace which layer is treated as the
            // final one.
            bool updated = LayerManager.UpdateFinalLayersAsProjectOutput(GaeaServiceLocator.Current, ref end);
            SerializeOutputs();
        }

        /// <summary>
        /// Writes the cached data of every output port that has a non-empty cache entry to a file
        /// named "{layerID}.{portID}" in the cache folder. It uses BinaryFormatter, and
        /// FileMode.Create overwrites earlier files. ResetOutput(true) is called on each layer
        /// before its ports are checked. The data object must be serializable for BinaryFormatter.
        /// </summary>
        private static void SerializeOutputs() {
            string cacheFolder = Preferences.GetCacheFolder();
            DirectoryInfo directory = Directory.CreateDirectory(cacheFolder);
            var formatter = new BinaryFormatter();
            // The counter starts at 0 and is raised before printing. The number shown is the count
            // of layers still to go, and it reaches 0 on the last layer.
            double processed = 0;
            foreach ( LayerBase layer in buildLayers ) {
                processed += 1;
                // This moves the cursor up to 40 lines to overwrite earlier output, never above the
                // top row, because CursorTop cannot go negative.
                ClearLines(Math.Min(40, System.Console.CursorTop));
                Print(string.Format(@"[HLBuilder] - {0}", (int) (buildLayers.Count - processed)), successColor);
                layer.ResetOutput(true);
                IEnumerable<Port> ports = layer.Ports
                        .Where(port => port.Direction == PortDirection.Output)
                        .Where(port => CacheService.GetStatus(layer.ID, port.ID) != CacheStatus.Empty);
                foreach ( Port port in ports ) {
                    // The "/" separator is accepted as a directory separator by the Windows file
                    // APIs, so the mix with the preference path still resolves.
                    using ( var stream = new FileStream(
                            cacheFolder + string.Format(@"/{0}.{1}", layer.ID, port.ID),
                            FileMode.Create, FileAccess.Write) ) {
                        formatter.Serialize(stream, CacheService.Get(layer.ID, port.ID).Data);
                    }
                }
            }

            Print(@"[HLBuilder]--Completed", successColor);
            // Pairs with the PreVisualize = true set in BuildPreview.
            PreVisualize = false;
        }

        /// <summary>
        /// Prints three label/value lines. The node count uses the "N0" format, so 1234 layers show
        /// as "1,234" under an English culture.
        /// </summary>
        private static void WriteSummary() {
            System.Console.CursorVisible = false;
            int count = LayerManager.Current.Layers.Count;
            PrintField(@"File Name: ", Path.GetFileName(projectPath), mutedColor, valueColor);
            PrintField(@"Processing: ", count.ToString("N0") + @" Node(s)", mutedColor, infoColor);
            PrintField(@"Seeded: ", GaeaServiceLocator.Current.OutputFolder, mutedColor, valueColor);
        }

        /// <summary>
        /// Runs extra builds for a volume. The count comes from the first argument after the
        /// program path that contains "--c=". With no such argument, First throws, and a
        /// non-numeric value makes int.Parse throw. The loop runs for build = 1 through buildCount
        /// − 1, so --c=3 builds into folders suffixed _2 and _3, and --c=1 runs nothing.
        /// </summary>
        private static void BuildVolume() {
            buildCount = int.Parse(Environment.GetCommandLineArgs().Skip(1)
                    .First(argument => argument.Contains(@"--c="))
                    .Replace(@"--c=", ""));
            baseOutputFolder = GaeaServiceLocator.Current.OutputFolder;
            for ( int build = 1; build < buildCount; build++ ) {
                // Derived from the base folder each pass. An output folder "out" gives "out_2",
                // then "out_3", not "out_2_3".
                GaeaServiceLocator.Current.OutputFolder = baseOutputFolder + string.Format(@"_{0}", build + 1);
                DirectoryInfo directory = Directory.CreateDirectory(GaeaServiceLocator.Current.OutputFolder);
                // The first pass keeps the seeds as they are. Later passes shift them by the
                // running seedOffset; the trace is at the seedOffset field.
                if ( build > 1 ) {
                    OffsetSeeds();
                }

                seedOffset += 1;
                // This checks the raw command line text, so the flag is found anywhere in it, not
                // only as a whole argument.
                if ( Environment.CommandLine.Contains(@"--template=") ) {
                    try {
                        string templatePath = MacroFilePath;
                        string outputFolder = GaeaServiceLocator.Current.OutputFolder;
                        // TrimEnd avoids a doubled slash. The copy overwrites any earlier template
                        // in the folder, and a sibling file named with ".xml" appended is copied
                        // beside it when present. A failure is logged and reported, and the build
                        // still runs.
                        File.Copy(templatePath,
                            outputFolder.TrimEnd('/') + @"/" + Path.GetFileName(MacroFilePath), true);
                        if ( File.Exists(MacroFilePath + @".xml") ) {
                            string settingsPath = MacroFilePath + @".xml";
                            string settingsFolder = GaeaServiceLocator.Current.OutputFolder;
                            File.Copy(settingsPath,
                                settingsFolder.TrimEnd('/') + @"/" + Path.GetFileName(MacroFilePath) + @".xml", true);
                        }
                    }
                    catch ( Exception ex ) {
                        logger.Error(ex);
                        if ( displayMode >= DisplayMode.Normal ) {
                            Print(@"[MACRO - ERR] - Error: Template must be XML.", errorColor);
                        }
                    }
                }

                if ( displayMode >= DisplayMode.Normal ) {
                    WriteSection(string.Format(@"BUILD #: {0} [Reference: --c={1}]", build + 1, buildCount));
                }

                // The flag is true on every pass except the last. With --c=3, pass 1 passes true
                // and pass 2 passes false.
                Build(build < buildCount - 1);
            }
        }

        /// <summary>
        /// Sets the console window title in every mode. The colored header is drawn only in Normal
        /// and above. One newline is written in each palette color before Clear, so all six colors
        /// have gone through Colorful.Console before the screen is wiped and redrawn on the dark
        /// background.
        /// </summary>
        private static void WriteHeader() {
            System.Console.Title = @"Gaea(2022.11.3.0)";
            if ( displayMode < DisplayMode.Normal ) {
                return;
            }

            Colorful.Console.BackgroundColor = Color.FromArgb(255, 30, 30, 30);
            Colorful.Console.Write(Environment.NewLine, successColor);
            Colorful.Console.Write(Environment.NewLine, valueColor);
            Colorful.Console.Write(Environment.NewLine, infoColor);
            Colorful.Console.Write(Environment.NewLine, sectionColor);
            Colorful.Console.Write(Environment.NewLine, errorColor);
            Colorful.Console.Write(Environment.NewLine, mutedColor);
            Colorful.Console.Clear();
            WriteTitle(@"Gaea Comand Line Utilty", mutedColor, '─');
        }

        /// <summary>
        /// Draws a full-width rule: one dash, the text framed by spaces, then dashes padded to
        /// WindowWidth − 2. At width 80 the line is 79 characters, so it does not wrap. Text longer
        /// than that is printed whole.
        /// </summary>
        private static void WriteSection(string text) {
            if ( displayMode < DisplayMode.Normal ) {
                return;
            }

            text = " " + text + " ";
            Colorful.Console.WriteLine();
            Print("".PadLeft(1, '─') + text.PadRight(Colorful.Console.WindowWidth - 2, '─'), sectionColor);
            Colorful.Console.WriteLine();
        }

        /// <summary>
        /// Same rule layout as WriteSection, but drawn in the caller's color.
        /// </summary>
        private static void WriteRule(string text, Color color) {
            if ( displayMode < DisplayMode.Normal ) {
                return;
            }

            text = " " + text + " ";
            Colorful.Console.WriteLine();
            Print("".PadLeft(1, '─') + text.PadRight(Colorful.Console.WindowWidth - 2, '─'), color);
            Colorful.Console.WriteLine();
        }

        /// <summary>
        /// Draws a title rule whose text goes from errorColor to valueColor in a gradient. The
        /// trailing fill is WindowWidth − 2 minus the framed text length. Text wider than that
        /// makes the pad width negative, and PadRight rejects a negative width with an exception.
        /// </summary>
        private static void WriteTitle(string text, Color color, char fill = '─') {
            if ( displayMode < DisplayMode.Normal ) {
                return;
            }

            text = " " + text + " ";
            Colorful.Console.WriteLine();
            PrintInline("".PadLeft(1, fill), color);
            Colorful.Console.WriteWithGradient(text.ToCharArray(), errorColor, valueColor, 16);
            Print("".PadRight(Colorful.Console.WindowWidth - 2 - text.Length, fill), color);
            Colorful.Console.WriteLine();
        }

        /// <summary>
        /// Forces text to exactly width characters. Longer text keeps width − 3 characters plus
        /// "...", and shorter text is padded with spaces. At width 8, "Mountain Range" becomes
        /// "Mount..." and "Sea" becomes "Sea" plus five spaces. A width below 3 makes Substring
        /// throw on longer text.
        /// </summary>
        private static string FitText(string text, int width) {
            if ( text.Length > width ) {
                text = text.Substring(0, width - 3) + "...";
            }

            if ( text.Length < width ) {
                text = text.PadRight(width, ' ');
            }

            return text;
        }

        /// <summary>
        /// Moves the cursor up count lines and overwrites each with WindowWidth − 1 spaces. The
        /// missing column stops the line from wrapping. It then moves back up the same count, so
        /// the next output starts at the top of the cleared block, at column 2. Simple mode uses
        /// the plain console so no colors are written.
        /// </summary>
        private static void ClearLines(int count) {
            System.Console.CursorLeft = 0;
            System.Console.CursorTop -= count;
            for ( int line = 0; line < count; line++ ) {
                if ( displayMode == DisplayMode.Simple ) {
                    System.Console.WriteLine("".PadLeft(Colorful.Console.WindowWidth - 1));
                }
                else {
                    Colorful.Console.WriteLine("".PadLeft(Colorful.Console.WindowWidth - 1));
                }
            }

            System.Console.CursorTop -= count;
            System.Console.CursorLeft = 2;
        }

        /// <summary>
        /// Writes one line in a single color, or nothing in Silent mode. The newline goes through
        /// the same console object as the text for the current mode.
        /// </summary>
        private static void Print(string text, Color color) {
            if ( displayMode == DisplayMode.Silent ) {
                return;
            }

            WritePair(text, "", color, color);
            if ( displayMode == DisplayMode.Simple ) {
                System.Console.WriteLine();
            }
            else {
                Colorful.Console.WriteLine();
            }
        }

        /// <summary>
        /// Writes text without a newline, so the next write continues on the same line. WriteTitle
        /// uses it for the leading fill character.
        /// </summary>
        private static void PrintInline(string text, Color color) {
            WritePair(text, "", color, color);
        }

        /// <summary>
        /// Writes a label and a value in two colors on one line, or nothing in Silent mode.
        /// </summary>
        private static void PrintField(string label, string value, Color labelColor, Color valueColor) {
            if ( displayMode == DisplayMode.Silent ) {
                return;
            }

            WritePair(label, value, labelColor, valueColor);
            if ( displayMode == DisplayMode.Simple ) {
                System.Console.WriteLine();
            }
            else {
                Colorful.Console.WriteLine();
            }
        }

        /// <summary>
        /// Below Normal the two strings are written plainly and the colors are ignored. In Normal
        /// and above each string gets its own color.
        /// </summary>
        private static void WritePair(string first, string second, Color firstColor, Color secondColor) {
            if ( displayMode < DisplayMode.Normal ) {
                System.Console.Write(first);
                System.Console.Write(second);
                return;
            }

            Colorful.Console.Write(first, firstColor);
            Colorful.Console.Write(second, secondColor);
        }

        /// <summary>
        /// Draws one progress line in place. It records CursorLeft and restores it at the end, so
        /// the next call overwrites the same line. The line holds the label, the detail, the
        /// percentage before or after the bar depending on percentFirst, and a bar of width cells.
        /// Once the bar is full, the detail, percentage and bar switch to the muted color. force
        /// draws even below Normal.
        /// </summary>
        private static void DrawProgress(int current, int total, string label, string detail = "",
                bool percentFirst = false, int width = 32, char fill = '─', bool force = false) {
            bool skip = !force && displayMode < DisplayMode.Normal;
            if ( skip ) {
                return;
            }

            try {
                System.Console.CursorVisible = false;
                int left = System.Console.CursorLeft;
                // The ratio divides by total, so a call with total 100 reaches 100% at current
                // 100. A total of 0 divides by zero, and the catch swallows the error, so nothing
                // is drawn.
                decimal ratio = Convert.ToDecimal(current) / Convert.ToDecimal(total);
                // This is the number of filled cells out of width, rounded down. For example, 50
                // of 100 at width 32 gives 50/100, times 32, which is 16 cells.
                int filled = Convert.ToInt32(Math.Floor(ratio / (decimal.One / Convert.ToDecimal(width))));
                string bar = string.Empty;
                string rest = string.Empty;
                bar = bar.PadLeft(filled, fill);
                // Max prevents a negative pad when current goes past total and filled goes
                // past width.
                rest = rest.PadLeft(Math.Max(width - filled, 0), ' ');
                Colorful.Console.Write(label + " ", mutedColor);
                Colorful.Console.Write(detail + " ", filled >= width ? mutedColor : infoColor);
                if ( percentFirst ) {
                    // The "##.#" pattern prints 50 as "50", 12.5 as "12.5" and 100 as "100". An
                    // exact 0 has no digits under this pattern and prints as just "%".
                    Colorful.Console.Write(string.Format(@"{0:##.#}%", ratio * 100),
                        filled >= width ? mutedColor : valueColor);
                }

                Colorful.Console.Write(@" [", mutedColor);
                Colorful.Console.Write(bar, filled >= width ? mutedColor : successColor);
                Colorful.Console.Write(rest, mutedColor);
                Colorful.Console.Write(@"] ", mutedColor);
                if ( !percentFirst ) {
                    Colorful.Console.Write(string.Format(@"{0:##.#}%", ratio * 100),
                        filled >= width ? mutedColor : valueColor);
                }

                System.Console.CursorLeft = left;
            }
            catch ( Exception ) {
            }
        }

        private static void Main(string[] args) {
            // Relative paths then resolve against the executable's folder, whatever folder the
            // tool was started from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // Help opens only for an argument that is exactly "-h", "--h" or "--help". Fewer
            // than two arguments also opens help.
            bool showHelp = args.Contains("-h") ||
                            args.Contains("--h") ||
                            args.Contains("--help") ||
                            args.Length < 2;
            if ( showHelp ) {
                ShowHelp();
            }
            else {
                // Only the build path restores the default console colors afterwards. The help
                // path returns without doing so.
                RunBuild();
                Colorful.Console.ReplaceAllColorsWithDefaults();
            }
        }

        /// <summary>
        /// Prints the fixed list of flags and exit codes, then blocks in ReadKey until a key is
        /// pressed.
        /// </summary>
        private static void ShowHelp() {
            WriteHeader();
            Colorful.Console.WriteLine(@"Gaea.Build.CommandLine --help", valueColor);
            Colorful.Console.WriteLine(@"");
            Colorful.Console.Write(@"-h", successColor);
            Colorful.Console.WriteLine(@" - Displays this help screen.", infoColor);
            Colorful.Console.Write(@"--template=", successColor);
            Colorful.Console.WriteLine(@" - Specifies a file to be used as a template.", infoColor);
            Colorful.Console.Write(@"--t", successColor);
            Colorful.Console.WriteLine(@" - Speical flag used by Themes to prompt preview table generation.", infoColor);
            Colorful.Console.Write(@"--viewsettings", successColor);
            Colorful.Console.WriteLine(@" - Opens preference file.", infoColor);
            Colorful.Console.Write(@"--resetsettings", successColor);
            Colorful.Console.WriteLine(@" - Resets likley application breaking user preferences. Usually solves import file read errors.", infoColor);
            Colorful.Console.Write(@"--c", successColor);
            Colorful.Console.WriteLine(@" - Generates the volume of images with the file provided.", infoColor);
            Colorful.Console.Write(@"--paramedit", successColor);
            Colorful.Console.WriteLine(@" - Edits parameters on the fly. Apply to any command.", infoColor);
            Colorful.Console.Write(@"--debug", successColor);
            Colorful.Console.WriteLine(@" - Displays technical metrics and information.", infoColor);
            Colorful.Console.Write(@"--hideinfo", successColor);
            Colorful.Console.WriteLine(@" - Hides informational output when creating a render.", infoColor);
            Colorful.Console.Write(@"--showresult", successColor);
            Colorful.Console.WriteLine(@" - Previews the file either with a path or the active render.", infoColor);
            Colorful.Console.Write(@"-v", successColor);
            Colorful.Console.WriteLine(@" - Outputs a log of Gaea.Build.NET activities, exceptions, and more.", infoColor);
            Colorful.Console.Write(@"--turbo", successColor);
            Colorful.Console.WriteLine(@" - Skips unrequested render pipeline elemenets to produce render as fast as possible.", infoColor);
            Colorful.Console.WriteLine(@"");
            Colorful.Console.WriteLine(@"#Exit Codes", sectionColor);
            Colorful.Console.WriteLine(@"-1 = General Error > Check Logs", valueColor);
            Colorful.Console.WriteLine(@" 1 = Macro Cannot Find Template", infoColor);
            Colorful.Console.WriteLine(@"10 = HLBuilder Preprocessor Cannot Find Basegraph");
            System.Console.ReadKey();
        }

        /// <summary>
        /// Adds the current seedOffset to every Int parameter whose Title equals the fixed
        /// identifier string checked below. Layers without it are left alone. An error on one
        /// layer, such as a failed cast to PInt, is logged, and the loop goes on to the next layer.
        /// </summary>
        private static void OffsetSeeds() {
            foreach ( LayerBase layer in LayerManager.Current.Layers ) {
                try {
                    ParamList parameters = layer.ParameterList;
                    if ( parameters.Any(p => p.Title == @"13FFAD0D-1C89-4B30-91F5-617E8E709385") ) {
                        var seed = (PInt) layer.ParameterList.First(
                                p => p.Title == @"13FFAD0D-1C89-4B30-91F5-617E8E709385");
                        seed.DefaultValue = seed.DefaultValue + seedOffset;
                    }
                }
                catch ( Exception ex ) {
                    logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Deletes the files directly inside imageCacheFolder; subfolders are left. A file that
        /// cannot be deleted, for example because it is still open, is skipped. A folder-level
        /// failure skips the whole cleanup. The console colors and NLog are still handled after
        /// both cases, and the flush writes any buffered log entries out.
        /// </summary>
        private static void OnProcessExit(object sender, EventArgs e) {
            try {
                string[] files = Directory.GetFiles(imageCacheFolder);
                for ( int index = 0; index < files.Length; index++ ) {
                    try {
                        File.Delete(files[index]);
                    }
                    catch ( Exception ) {
                    }
                }
            }
            catch ( Exception ) {
            }

            Colorful.Console.ReplaceAllColorsWithDefaults();
            LogManager.Flush();
        }

        /// <summary>
        /// Points Magick.NET at the native libraries under the application root. It caps its memory
        /// at 70% of physical RAM, so 16 GiB allows about 11.2 GiB. It then sends its temporary
        /// files to an Image_Cache folder under the preference cache folder. A failure to set the
        /// limit is logged, and a failure with the folder is ignored.
        /// </summary>
        private static void InitializeImaging() {
            MagickNET.Initialize(ApplicationPaths.Root + @"\imagemagick\");
            long totalMemory = (long) new ComputerInfo().TotalPhysicalMemory;
            try {
                ResourceLimits.Memory = (ulong) (totalMemory * 0.7);
            }
            catch ( Exception ex ) {
                logger.Error(ex);
            }

            try {
                imageCacheFolder = Preferences.Current.CacheFolder + @"/Image_Cache";
                if ( !Directory.Exists(imageCacheFolder) ) {
                    DirectoryInfo directory = Directory.CreateDirectory(imageCacheFolder);
                }

                MagickNET.SetTempDirectory(imageCacheFolder);
            }
            catch ( Exception ) {
            }
        }

        /// <summary>
        /// Runs BuildTools.Prepare on the current service locator. When "--template=" appears on
        /// the command line, it copies the macro file, and its ".xml" sidecar if one exists, into
        /// the output folder, as BuildVolume does for each numbered folder. A copy failure is
        /// logged and reported and does not stop the method.
        /// </summary>
        private static void CopyTemplate() {
            bool prepared = BuildTools.Prepare(GaeaServiceLocator.Current, true);

            if ( Environment.CommandLine.Contains(@"--template=") ) {
                try {
                    string templatePath = MacroFilePath;
                    string outputFolder = GaeaServiceLocator.Current.OutputFolder;
                    File.Copy(templatePath,
                        outputFolder.TrimEnd('/') + @"/" + Path.GetFileName(MacroFilePath), true);
                    if ( File.Exists(MacroFilePath + @".xml") ) {
                        string settingsPath = MacroFilePath + @".xml";
                        string settingsFolder = GaeaServiceLocator.Current.OutputFolder;
                        File.Copy(settingsPath,
                            settingsFolder.TrimEnd('/') + @"/" + Path.GetFileName(MacroFilePath) + @".xml", true);
                    }
                }
                catch ( Exception ex ) {
                    logger.Error(ex);
                    if ( displayMode >= DisplayMode.Normal ) {
                        Print(@"[MACRO - ERR] - Error: Template must be XML.", errorColor);
                    }
                }
            }
        }

        /// <summary>
        /// Erases the full cache of each layer that is a library reference, is not a layer
        /// reference, has no fixed seed, and passes IsUnreferencedBy against every layer in the
        /// project, itself included. Those layers recompute their outputs on the next build.
        /// </summary>
        private static void EraseCaches() {
            IEnumerable<LayerBase> layers = LayerManager.Current.Layers
                    .Where(layer => layer.IsLibraryReference && !layer.IsLayerReference && !layer.HasFixedSeed)
                    .Where(layer => LayerManager.Current.Layers.All(other => IsUnreferencedBy(other, layer)));
            foreach ( LayerBase layer in layers ) {
                CacheService.Erase(layer.ID, CacheLevel.Full);
            }
        }

        private static void ReportProgress(string text, int progress) {
            // Progress is capped at 80, so the pipeline bar never passes 80% from this path.
            progress = Math.Min(80, progress);
            if ( displayMode >= DisplayMode.Normal ) {
                // Null or empty text draws nothing, so a bare progress number never shows up
                // alone.
                if ( !string.IsNullOrEmpty(text) ) {
                    DrawProgress(progress, 100, @"Gaea Render Pipeline", FitText(text, 20), true, 32, '─', false);
                }
            }
            else if ( displayMode == DisplayMode.Simple ) {
                if ( !string.IsNullOrEmpty(text) ) {
                    // Simple mode prints a plain line such as "Erosion, 45" for each call instead
                    // of redrawing a bar.
                    System.Console.WriteLine(string.Format(@"{0}, {1}", text, progress));
                }
            }
        }

        /// <summary>
        /// Logs the exception when the build of a layer failed. With showLayerProgress set, it
        /// draws a 0% preview bar with the title fitted to 8 characters. It then returns to column
        /// 0 and prints the layer's calculated seed over the start of that line.
        /// </summary>
        private static void OnLayerBuilt(LayerBase layer, bool failed, Exception error) {
            if ( failed ) {
                logger.Error(error);
            }

            if ( showLayerProgress ) {
                DrawProgress(0, 100, @"Preview", FitText(layer.Title, 8), true, 32, '─', false);
                System.Console.CursorLeft = 0;
                Print(string.Format(@"{0}", layer.CalculatedSeed), successColor);
            }
        }
    }
}
