/*
 * Writes a map as a float binary file with a metadata file beside it, and reads that pair back
 * into a map. For single-channel maps, Write remaps values using Build.Range and records the range
 * as Min and Max. Read undoes that remapping and restores Build.Range from the stored values. Meta
 * finds the metadata file by swapping the extension.
 */
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Engine.Fx;
using System.IO;
using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine.Fx.Structure.Logic;
using Build = global::BuildOrchestrator;
namespace DalsaTec.Gaea.Engine.IO
{
    internal static class Raw
    {
        internal static void Write(string filename, Map srcMap, params KeyValuePair<string, string>[] metaValues)
        {
            var normalized = false;
            if (srcMap.NumberOfChannels == 1)
            {
                // Remapping is skipped only for a build range of exactly X 0 and Y 1, in which
                // case values are written unchanged and no Min or Max keys are stored.
                if (Build.Range.X != 0 || Build.Range.Y != 1)
                {
                    normalized = true;
                    srcMap = Adjustments.Map(srcMap, 1, 0, Build.Range.Y, Build.Range.X);
                }
            }

            ExportService.WriteFloatBin(filename, srcMap);

            var metaFilename = Path.ChangeExtension(filename, SessionFile.Extensions[SessionType.Meta]);
            var meta = new MetaDictionary();
            meta.Add("Resolution", srcMap.Resolution.X.ToString());
            meta.Add("Channels", srcMap.NumberOfChannels.ToString());
            meta.Add("Intent", srcMap.Info.RenderIntent.ToString());

            // Min and Max are stored only when remapping happened, so they record what Read has to
            // reverse.
            if (normalized)
            {
                meta.Add("Min", Build.Range.X.ToString());
                meta.Add("Max", Build.Range.Y.ToString());
            }

            // Caller-supplied pairs are added after the standard keys.
            foreach (var (key, value) in metaValues)
            {
                meta.Add(key, value);
            }

            FileService.Save(metaFilename, meta);
        }

        internal static MetaDictionary Meta(string filename)
        {
            var metaFilename = Path.ChangeExtension(filename, SessionFile.Extensions[SessionType.Meta]);

            return File.Exists(metaFilename) ? FileService.Load<MetaDictionary>(metaFilename, new MetaDictionary()) as MetaDictionary : null;
        }

        internal static (Map map, MetaDictionary meta) Read(string filename)
        {
            if (File.Exists(filename) == false)
            {
                return (null, null);
            }

            // Meta changes the extension again, so passing it the metadata filename still leads to
            // the same metadata path.
            var meta = Meta(Path.ChangeExtension(filename, SessionFile.Extensions[SessionType.Meta]));
            // A raw file without a metadata file cannot be read.
            if (meta == null)
            {
                return (null, null);
            }
            var size = meta.Resolution;
            var channels = meta.Channels;
            var intent = meta.RenderIntent;

            var map = MapHelper.New(ExportService.ReadFloatBin<float>(filename), size, channels);

            if (meta.Min != 0 || meta.Max != 1)
            {
                // Reading sets the shared Build.Range as a side effect, so a later Write uses the
                // range of this file.
                Build.Range = new Float2(meta.Min, meta.Max);
                // The 1, 0 range Write produced is remapped back onto the stored max, min.
                map = Adjustments.Map(map, meta.Max, meta.Min, 1, 0);
            }

            map.Info.RenderIntent = intent;

            return (map, meta);
        }
    }
}
