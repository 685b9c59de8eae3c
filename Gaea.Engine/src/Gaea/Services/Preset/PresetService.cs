/*
 * Manages parameter presets stored as XML files, together with a shared in-memory list of them.
 * Initialize has to run first: it records the source folder and the extra serializer types that
 * later calls read, and copies source files that are missing from the program Presets folder.
 * LoadAllPresets rebuilds the Presets list from that program folder, reading each file twice:
 * first as a PresetType to learn its type, then with a type-specific serializer. ImportPresets
 * copies chosen files into a staging folder, and BuildPresetFolders copies them on into the user's
 * Presets folder and deletes the staging folder. The lookup methods search the Presets list by
 * name or by applicable type.
 */
using Gaea.Engine.Core.Data;
using Gaea.Engine.Core.IO;
using Gaea.Engine.Core.Nodes;
using Gaea.Engine.Core.Parameters;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Documents;
using System.Xml.Serialization;

namespace Gaea.Services.Preset
{
    public static class PresetService
    {
        static Logger log = LogManager.GetCurrentClassLogger();
        public static string presetExt = ".gpr";
        public static string presetFolder;
        /// <summary>
        /// Extra types handed to XmlObjectSerializerPool.GetSerializer together with each file's
        /// preset type.
        /// </summary>
        public static Type[] _types;
        /// <summary>
        /// Filled only by LoadAllPresets, which clears it first. SavePreset updates existing
        /// entries in place but never adds any.
        /// </summary>
        public static List<Preset> Presets = new List<Preset>();

        /// <summary>
        /// Initializes the preset system.
        /// </summary>
        public static void Initialize(string location, Type[] types)
        {
            _types = types;
            presetFolder = location;
            XmlSerializer pSerializer = new XmlSerializer(typeof(PresetType));
            string _app = GaeaCore.GetCurrentAppLocation();
            string presetslocation = Path.Combine(PreferenceService.pref._programPresetsFolder, "Presets");
            // Copies only files that are not yet in the program Presets folder, so copies already
            // there are kept even when the source differs.
            foreach(string preset in Directory.EnumerateFiles(PresetService.presetFolder))
            {
                FileInfo info = new FileInfo(preset);
                string location2 = Path.Combine(presetslocation, info.Name);
                log.Debug("Location: " + location2);
                if(!File.Exists(location2))
                    File.Copy(preset, location2);
            }
            string userFolder = GaeaCore.GetGaeaUserFolder();
            if (!Directory.Exists(Path.Combine(userFolder, "PrefSets")))
            {
                Directory.CreateDirectory(Path.Combine(userFolder, "PrefSets"));
            }
        }

        /// <summary>
        /// Writes the preset as XML to presetFolder under the file name label, then looks for an
        /// in-memory preset with the same Name. A preset not yet in Presets is saved to disk but
        /// appears in the list only after the next LoadAllPresets.
        /// </summary>
        public static void SavePreset(Preset preset, string label)
        {
            XmlSerializer prefSerialize = new XmlSerializer(typeof(Preset));

            // File.Create truncates an existing file of that name, so saving under an existing
            // label replaces it.
            using (FileStream fs = File.Create(Path.Combine(presetFolder, label)))
            {
                prefSerialize.Serialize(fs, preset);
            }

            Preset p = Presets.Find(o => o.Name == preset.Name);

            if (p != null)
            {
                p.Name = preset.Name;
                p.Description = preset.Description;
                p.ApplicableType = preset.ApplicableType;
                p.Paramaters = preset.Paramaters;
            }
        }

        public static Preset[] GetAllPresets()
        {
            return Presets.ToArray();
        }

        public static void LoadAllPresets(bool startup = false)
        {
            // Clearing first means that presets whose files fail to load drop out of the list.
            Presets.Clear();
            string[] files = Directory.GetFiles(presetFolder);

            XmlSerializer prefSerialize = new XmlSerializer(typeof(PresetType));
            string _app = GaeaCore.GetCurrentAppLocation();
            string presetslocation = Path.Combine(PreferenceService.pref._programPresetsFolder, "Presets");
            string[] files_ = Directory.GetFiles(presetslocation);
            // Reads the program Presets folder, not presetFolder itself. Source files reach this
            // folder through the copy in Initialize.
            foreach (string file in files_)
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    PresetType p;
                    try
                    {
                        // The first pass reads only the PresetType wrapper. A file that is not
                        // PresetType XML is logged and skipped.
                        p = prefSerialize.Deserialize(fs) as PresetType;
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex, "Failed to initialize preset" + file);
                        continue;
                    }
                    
                    if (p != null)
                    {
                        try
                        {
                            XmlSerializer s = XmlObjectSerializerPool.GetSerializer(p.PresetT, _types);
                            // Rewinds the same stream so the type-specific serializer reads the
                            // file from the start. Without this, the second Deserialize would
                            // start at the end of the stream.
                            fs.Position = 0;
                            Preset opPreset = (Preset)s.Deserialize(fs);

                            // A preset read without parameters gets an empty ParamList, so later
                            // code can enumerate it.
                            if (opPreset != null && opPreset.Paramaters == null)
                                opPreset.Paramaters = new ParamList();
                            p.Preset = opPreset;
                            Presets.Add(opPreset);
                        }
                        catch(Exception ex)
                        {
                            log.Debug(ex, "Failed to initialize preset" + file);
                            // On failure the wrapper gets an empty Preset, but nothing is added to
                            // Presets, so the file is left out of the list.
                            p.Preset = new Preset();
                        }
                    }
                }
            }
            // Passing startup suppresses the message box, so start-up loading shows no UI.
            if (!startup)
                MessageBox.Show("Presets have been Updated");
        }

        public static List<Preset> GetPresetsByType(string type)
        {
            // Exact, case-sensitive match. Returns a new list, which is empty when nothing
            // matches.
            return Presets.FindAll(p => p.ApplicableType == type);
        }

        public static Preset GetPresetByName(string name)
        {
            // Returns the first preset in load order with exactly this Name, or null.
            return Presets.Find(p => p.Name == name);
        }

        public static Preset GetDefault(string type)
        {
            // OrderBy on a bool puts false before true, so presets with a null or empty Name sort
            // first; within each group one named Default sorts ahead. The first preset with the
            // matching ApplicableType is returned, or null if none matches.
            return
                Presets.
                OrderBy(p => !string.IsNullOrEmpty(p.Name)).
                ThenByDescending(p => p.Name == "Default")
                .FirstOrDefault(p => p.ApplicableType == type);
        }

        public static bool ImportPresets(string[] _presets, bool showCount = true)
        {
            // Counts files whose name-derived TypeName matches a loaded preset. Any such file
            // triggers the confirmation prompt.
            int installed = _presets.Count(p => GetPresetByName(ParseInfo(p, ParsePresets.TypeName)) != null);
            // Every input path counts toward the progress range, including files later skipped.
            int importing = _presets.Count();
            if (installed > 0)
            {
                string message = "Currently installed presets will be ignored and all added as new presets.  Are you sure you are ready to proceed with this process?";
                MessageBoxResult confirm = MessageBox.Show(message, "Overwrite Presets", MessageBoxButton.YesNo);
                if (confirm == MessageBoxResult.No)
                    return false;
            }

            // A relative path, so the staging folder lives under the process's current directory.
            // An existing folder of that name is deleted with its contents first, and then a fresh
            // one is created.
            string newFolder = "NewPresetFolder";
            if (Directory.Exists(newFolder))
                Directory.Delete(newFolder, true);
            if (!Directory.Exists(newFolder))
                Directory.CreateDirectory(newFolder);

            using (ProgressWindow.Show("Importing Presets..."))
            {
                // Only copied or failed files advance the step. Null presets and files whose
                // target already exists skip the step.
                ProgressWindow.SetStepRange(0, importing);
                int _StepCount = 0;
                foreach (string presetPath in _presets)
                {
                    try
                    {
                        Preset p;
                        using (FileStream fs1 = File.OpenRead(presetPath))
                        {
                            XmlSerializer s1 = new XmlSerializer(typeof(Preset));
                            p = (Preset)s1.Deserialize(fs1);
                            if (p == null)
                                continue;
                        }
                        // For presetFolder C:\P and file C:\P\Erosion\Soft.gpr this gives
                        // C:\P\Erosion\. A file directly in presetFolder, or outside it without a
                        // subfolder, gives an empty string.
                        string path = ParseInfo(presetPath, ParsePresets.Path);
                        // The staged file is named after the preset's Name plus .gpr, not after
                        // the source file. Two presets with the same Name land on one staged file,
                        // and the later copy overwrites the earlier one.
                        string fileName = string.IsNullOrEmpty(p.Name) ? p.NodeType.Name : p.Name;
                        fileName += presetExt;
                        // GetFileName drops any directory part in the name, so a Name such as a\b
                        // stages as b.gpr.
                        fileName = Path.GetFileName(fileName);
                        string newFile = Path.Combine(path, fileName);
                        // A file whose same-named target already exists in its category folder
                        // under presetFolder is skipped. When path is empty, the File.Exists check
                        // is not reached and the file is staged.
                        if (!string.IsNullOrEmpty(path) && File.Exists(newFile))
                        {
                            log.Debug("File Exists: " + fileName);
                            continue;
                        }
                        else
                            newFile = Path.Combine(newFolder, fileName);

                        File.Copy(presetPath, newFile, true);
                        _StepCount++;
                        ProgressWindow.SetStep(_StepCount, "Installing Preset: " + Path.GetFileNameWithoutExtension(presetPath));
                    }
                    catch(Exception ex)
                    {
                        log.Debug("Failed to import preset: " + presetPath);
                        log.Debug(ex.Message);
                        _StepCount++;
                        ProgressWindow.SetStep(_StepCount, "Installing Preset: " + Path.GetFileNameWithoutExtension(presetPath));
                    }
                }
            }

            // Runs even when nothing was staged. It then processes an empty staging folder and
            // deletes it.
            BuildPresetFolders(newFolder);

            // Returns true whenever the user did not cancel, regardless of how many files were
            // copied.
            return true;

        }

        /// <summary>
        /// Copies staged files into the user Presets folder and deletes the staging folder
        /// afterwards. An existing target is replaced only when the source's last write time is
        /// later.
        /// </summary>
        private static void BuildPresetFolders(string startingPath)
        {
            string userFolder = GaeaCore.GetGaeaUserFolder();
            string baseFolder = Path.Combine(userFolder, "Presets");
            DirectoryInfo dir = new DirectoryInfo(startingPath);

            // Counts only files at the top level of the staging folder, the same set the loop
            // below visits.
            int filecount = dir.GetFiles().Count();


            XmlSerializer sPreset = new XmlSerializer(typeof(Preset));
            using (ProgressWindow.Show("Creating Preset Folders..."))
            {
                ProgressWindow.SetStepRange(0, filecount - 1);
                int _step = 0;
                foreach (FileInfo file in dir.GetFiles())
                {
                    Preset appPreset;
                    using (FileStream fs = file.OpenRead())
                    {
                        appPreset = sPreset.Deserialize(fs) as Preset;
                        if (appPreset == null)
                            continue;
                    }

                    ProgressWindow.SetStep(_step, $"Creating Preset: {file.Name}");
                    string sourcePath = startingPath;
                    string targetPath = baseFolder;
                    // IsFromAsset rereads every file in presetFolder for each staged file.
                    if (IsFromAsset(appPreset.Name))
                    {
                        targetPath = baseFolder;
                    }
                    else
                    {

                        sourcePath = file.DirectoryName;
                        string relativePath = sourcePath.Substring(dir.FullName.Length).TrimStart(Path.DirectorySeparatorChar);
                        targetPath = Path.Combine(baseFolder, relativePath);
                        if (!Directory.Exists(targetPath))
                            Directory.CreateDirectory(targetPath);
                    }
                    string final = Path.Combine(targetPath, file.Name);
                    if (!File.Exists(final))
                        file.CopyTo(final, false);
                    else
                    {
                        DateTime time = File.GetLastWriteTime(final);
                        if (file.LastWriteTime > time)
                            file.CopyTo(final, true);
                    }
                    _step++;
                }
            }

            // Removes the staging folder and everything in it once every file has been handled.
            Directory.Delete(startingPath, true);
        }

        /// <summary>
        /// Returns true when any file in presetFolder deserializes to a Preset with exactly this
        /// Name. The scan stops at the first match.
        /// </summary>
        private static bool IsFromAsset(string name)
        {
            Preset preset;
            foreach (string file in Directory.GetFiles(presetFolder))
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    XmlSerializer sPreset = new XmlSerializer(typeof(Preset));
                    preset = sPreset.Deserialize(fs) as Preset;
                    if (preset != null && preset.Name == name)
                        return true;
                }
            }
            return false;

        }


        /// <summary>
        /// Splits a path below presetFolder, treating only backslash as a separator. For
        /// C:\P\Erosion\Soft.gpr the relative part is \Erosion\Soft.gpr, startIndex 1 and endIndex
        /// 8, giving Path C:\P\Erosion\, CategoryName Erosion and TypeName Soft.
        /// </summary>
        private static string ParseInfo(string presetFile, ParsePresets parseType)
        {
            string relativePath = presetFile.Replace(presetFolder, "");

            int startIndex = relativePath.StartsWith("\\") ? 1 : 0;
            int endIndex = relativePath.LastIndexOf("\\");
            if (endIndex > startIndex)
            {
                switch (parseType)
                {
                    case ParsePresets.Path:
                    {
                        return presetFolder + relativePath.Substring(0, endIndex + 1);
                    }
                    case ParsePresets.CategoryName:
                    {
                        return relativePath.Substring(startIndex, endIndex - startIndex);
                    }
                    case ParsePresets.TypeName:
                    {
                        return Path.GetFileNameWithoutExtension(relativePath);
                    }
                    default:
                    {
                        return "";
                    }
                }
            }
            else
            {
                // With no category folder, as in \Soft.gpr where endIndex 0 is not past startIndex
                // 1, only TypeName yields a value. Path and CategoryName fall through to an empty
                // string.
                switch (parseType)
                {
                    case ParsePresets.TypeName:
                    {
                        return Path.GetFileNameWithoutExtension(relativePath);
                    }
                }
            }
            return "";
        }

        private enum ParsePresets
        {
            Path,
            CategoryName,
            TypeName
        }
    }
}
