/*
 * Builds one heightfield from a folder of tile files whose names carry x and y indices, such as
 * "land_x0_y0.png". In the Gaea mode YC resolves the chosen file, scans its folder for sibling
 * tiles, loads them in row-major order and stitches them into one square array, which it writes
 * under a per-node cache folder together with the string DQE.J returns for the file list. While
 * the output file exists, BM(true) is unchanged and that saved string still matches, the stitched
 * array is read back instead of rebuilt. In BuildSwarm mode the tiles are either all stitched or,
 * for build mode 2, the current build tile and its grid neighbours are montaged and one window is
 * cropped out. ET and AT parse names into shared fields (xPart, yPart, rawFileName, fParts, the
 * index ranges, the name position and the static RC) that FindTileFiles, LoadTiles,
 * GetTileFileName and LoadTile then read, so ET must run on a tile path before any of those.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using A;
using BitMiracle.LibTiff.Classic;
using Gaea.Engine;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Services;
using ImageMagick;
using NLog;
using Brushes = System.Drawing.Brushes;
using ColorSpace = ImageMagick.ColorSpace;
using File = System.IO.File;
using FilterType = ImageMagick.FilterType;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;

namespace Gaea.Layers.Primitives
{
    /// <summary>
    /// Serializable node whose parse state lives in instance fields between calls, so the results
    /// of one YC call (files, index ranges, cache paths, layerHash) are what the next call compares
    /// against.
    /// </summary>
    [Serializable]
    public class TileInput : LayerBase
    {
        /// <summary>
        /// Tile paths from the latest FindTileFiles call; an empty array means no usable tile set
        /// was found.
        /// </summary>
        private string[] files = new string[0];
        private string filesHash;
        /// <summary>
        /// Smallest x and y tile index seen. They start at 1000 so that any index below 1000
        /// replaces them on the first parse.
        /// </summary>
        private int iX = 1000;
        private int iY = 1000;
        /// <summary>
        /// Empty until InitCachePath runs; YC initialises it only while it is empty, so the folder
        /// is fixed after the first Gaea-mode evaluation.
        /// </summary>
        private string cachePath = "";
        private string cacheFile;
        private string outputFile;
        private float[] data = new float[0];
        /// <summary>
        /// Value of BM(true) when the tiles were last stitched; YC restitches whenever the current
        /// value differs.
        /// </summary>
        private string layerHash;
        private string inPath;
        private string ext;
        /// <summary>
        /// Path of the last file parsed by ET with its extension removed; GetTileFileName builds
        /// every tile name by editing this string.
        /// </summary>
        private string rawFileName;
        private string[] fParts;
        private string xPart;
        private string yPart;
        /// <summary>
        /// Set by AT from where the base name sits relative to the x and y parts; they decide
        /// whether FindTileFiles puts an underscore before or after the name in its search pattern.
        /// </summary>
        private bool nameLast;
        private bool nameFirst;
        /// <summary>
        /// Largest x and y index seen since FindTileFiles last reset them.
        /// </summary>
        private int xMax;
        private int yMax;
        /// <summary>
        /// Span of indices, not the number of tiles: files x0 to x3 give xMax 3, iX 0 and xCount 3.
        /// HC compares the two spans.
        /// </summary>
        private int xCount;
        private int yCount;
        /// <summary>
        /// Cache folder handed out while no project file exists; HT moves it to the project-named
        /// location once one does.
        /// </summary>
        private string unsavedTiledCachePath = "";
        /// <summary>
        /// Set by ET from the extension of the path it parses. Being static, it is shared by all
        /// instances, so LoadTile follows whichever ET call ran last in any TileInput.
        /// </summary>
        internal static bool RC;

        public TileInput()
        {
            Name = "TileInput";
            NodeType = NodeClass.Primitive;
            IsCancellable = true;
            CannotTile = false;
            Keywords = "ti";
        }

        /// <summary>
        /// The parameter names set here are the strings later looked up through Parameters.N and
        /// QM, so they must stay in step with those calls.
        /// </summary>
        public override void DC()
        {
            Parameters  = new ParamList
            {
                new PTitle("Tile Processing", false) {IsOpen = true},
                new PString("File","")
                {
                    Type = OpenDialogType.Open,
                    Filter = "All image files|*.r32;*.pfm;*.raw;*.exr;*.png;*.tif;*.tiff;" +
                             "|RAW 32-bit|*.r32" +
                             "|RAW 16-bit|*.raw" +
                             "|Portable Float Map|*.pfm" +
                             "|OpenEXR|*.exr" +
                             "|PNG|*.png" +
                             "|TIFF|*.tif;*.tiff"
                },
                new PBoolean("Save as relative path", false),
                new PBoolean("Flip Y", false),
                new PBoolean("Linear Gamma", false) {DisplayName = "Enforce Linear Gamma"}
            };

            Ports.U(true);
            
            base.DC();
        }

        /// <summary>
        /// Reports the first problem found through MM and stops there, checking in order: no file,
        /// unequal index spans, then tile count against the build settings.
        /// </summary>
        public override void HC()
        {
            base.HC();

            if (string.IsNullOrEmpty(Parameters.N("File").Value.ToLower()))
            {
                MM("No input file, please select an input file.");
                return;
            }

            // xCount and yCount come from the last LoadTiles run, so before any load both are zero
            // and this check passes.
            if (xCount != yCount)
            {
                MM("The tile count must be equal on both axes.");
                return;
            }

            // Only a tiled build can fail here. Nine files give a square root of 3, which must
            // equal TVE.CC; a non-square count such as 8 truncates to 2.
            if (!(TVE.IC.IsTiledBuild && (int)Math.Sqrt(files.Length) != TVE.CC)) return;
            
            MM("Tile count must be the same as your build settings.");
        }


        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            // 2. Store parameters.
            String inFile = Parameters.N("File").Value.ToLower();
            
            // An empty File parameter is not treated as a failure: true is returned and no output
            // is written.
            if (string.IsNullOrEmpty(inFile))
            {
             return true;   
            }
            
            
            // 4. Check and/or cache stuff here:
            if (QPE.J == ApplicationMode.Gaea)
            {

                // The cache folder includes the node Id, so each instance caches in its own
                // folder.
                if (string.IsNullOrEmpty(cachePath))
                {
                    InitCachePath();
                }
                
                
                // Both paths hang off cachePath, so they point into that node's folder;
                // SaveFilesHash and FilesChanged rely on cacheFile being set here first.
                outputFile = cachePath + "\\output.bin";
                cacheFile = cachePath + "\\hash.bin";
                
                // ResolveFilePath may rewrite the File parameter to a relative form, while inFile
                // itself stays usable as a path for this call.
                inFile = ResolveFilePath(inFile);
                
                // Scanned every time, so that FilesChanged sees tiles added or removed since the
                // last stitch.
                files = FindTileFiles(inFile);

                // A single match is treated as no tile set; FindTileFiles already returns an empty
                // array in that case.
                if (files.Length <= 1) return false;
                
                if (TVE.IC.IsTiledBuild && ((int)Math.Sqrt(files.Length) != TVE.CC))
                {
                    return false;
                }

                
                // Rebuild when the stitched output is missing, when BM(true) has changed since the
                // last stitch, or when the set of tile files differs from the one saved in
                // hash.bin.
                if (!File.Exists(outputFile) || layerHash != BM(true) || FilesChanged())
                {
                    List<float[]> iData = LoadTiles();
                    
                    if (iData == null)
                    {
                        return false;
                    }

                    data = CombineTiles(iData);
                    
                    if (data == null)
                    {
                        return false;
                    }
                    
                    // Saved only after a successful stitch, so a failed load leaves the old saved
                    // value and the next call tries again.
                    SaveFilesHash();
                    
                    layerHash = BM(true);

                    // The test is on the side length of the stitched square: two by two tiles of
                    // 2048 give a side of 4096 and take this branch.
                    if (Math.Sqrt(data.Length) >= 4096)
                    {
                        TVE.LC(ref data, 4096);
                    }
                    HQE.O(outputFile, data);
                }
                else
                 {
                    // Cache hit path: the stitched array is read back from output.bin instead of
                    // loading every tile again.
                    data = (float[]) HQE.W(outputFile);
                }
            }
            else if (QPE.J == ApplicationMode.BuildSwarm)
            {
                // BuildSwarm evaluation never touches the cache folder; tiles are found and loaded
                // again on every call.
                inFile = ResolveFilePath(inFile);
                files = FindTileFiles(inFile);
                // Modes 0 and 1 stitch the whole tile set; mode 2 builds only the window around
                // the tile this worker is building.
                switch (TVE.QC.Build.Mode)
                {
                    case 0:
                    case 1:
                    {
                        List<float[]> iData = LoadTiles();

                        if (iData == null)
                        {
                            return false;
                        }

                        data = CombineTiles(iData);
                    
                        if (data == null)
                        {
                            return false;
                        }
                        break;
                    }
                    case 2:
                    {
                        
                        // Neighbourhood loading maps build positions straight onto file indices,
                        // so the tile grid must match the build grid in size.
                        if ((int)Math.Sqrt(files.Length) != TVE.CC)
                        {
                            return false;
                        }
                        Point16 position = JAA.BuildService.TilePosition;
                        
                        data = GetNeighbourhood(position);
                        break;
                    }
                }
            }
            
            
            // 5. Do the main function and store result in output Heightfield.
            
            TVE.LC(ref data, context.Size);
            // Every successful branch above sets data; in any other application mode data keeps
            // whatever an earlier call left, which starts as an empty array.
            RM(context, "Output", null, new Heightfield(data), output, true);
            return true;
        }

        /// <summary>
        /// With "Save as relative path" on, an existing file name is kept for this call but stored
        /// back into the parameter relative to the project folder. A name that does not exist is
        /// treated as relative to that folder and resolved to a local path. With the option off the
        /// name is returned unchanged.
        /// </summary>
        private string ResolveFilePath(string fileName)
        {
            if (QM("Save as relative path", false))
            {
                Uri pathUri = new Uri(Path.GetDirectoryName(JAA.VS));
                if (File.Exists(fileName))
                {
                    Parameters.N("File").Value = Uri.UnescapeDataString(pathUri.MakeRelativeUri(new Uri(fileName)).ToString());
                }
                else
                {
                    fileName=Uri.UnescapeDataString(new Uri(new Uri(Path.GetDirectoryName(JAA.VS), UriKind.Absolute), new Uri(fileName, UriKind.Relative)).LocalPath);
                }
            }

            return fileName;
        }


        /// <summary>
        /// Parses the chosen file, derives the shared base name, then lists every file in the same
        /// folder that contains that name and re-parses each one to collect the full index range.
        /// </summary>
        private string[] FindTileFiles(string fileName)
        {

            string[] paths = new string[0];
            inPath = Path.GetDirectoryName(fileName);

            ET(fileName);

            // A file without both an x and a y part cannot belong to a tile set, so no files are
            // returned.
            if (xPart == null || yPart == null)
            {
                return paths;
            }

            // Example: "c:\t\land_x0_y0" loses "x0", "y0", the folder "c:\t", the leftover "__"
            // and the backslash, leaving "land".
            var cleanRaw = rawFileName.Replace(xPart, "").Replace(yPart, "").Replace(inPath, "").Replace("__", "").Replace("\\", "");
            
            // AT needs the parse of the chosen file, which ET has just stored, to know where
            // "land" sits among the name parts.
            AT();

            // Reset before re-parsing so that min and max come only from the files found in this
            // scan.
            xMax = 0;
            yMax = 0;
            iX = 1000;
            iY = 1000;

            // For "land_x0_y0" the name comes first, so the pattern becomes "*land_*"; for
            // "x0_y0_land" it becomes "*_land*"; otherwise "*_land_*". The pattern has no
            // extension, so every file in the folder containing that text is counted.
            var ecks = nameLast ? "" : "_";
            var why = nameFirst ? "" : "_";

            // Only a set of two or more matches is kept; a single match leaves the empty array.
            if (Directory.GetFiles(inPath, "*" + why + cleanRaw + ecks + "*").Length>1)
            {
                paths = Directory.GetFiles(inPath, "*" + why + cleanRaw + ecks + "*");
            }
            
            // Each ET call overwrites xPart, yPart, rawFileName and ext, so afterwards they
            // describe the last path listed. GetTileFileName edits that path and pads new indices
            // to its digit count.
            foreach (string path in paths)
            {
                ET(path);
            }

            return paths;
        }

        /// <summary>
        /// Splits a path into name parts on '_' and finds the x and y index parts, widening iX, iY,
        /// xMax and yMax with the indices found.
        /// </summary>
        internal void ET(string path)
        {
            ext = Path.GetExtension(path);
            if (ext == ".raw" || ext == ".r32")
            {
                RC = true;
            }
            else
            {
                RC = false;
            }

            // Removes every occurrence of the extension text, not only the trailing one.
            rawFileName = path.Replace(ext, "");

            fParts = rawFileName.Split('_');
            
            // The first part holding a backslash is the folder plus the first name segment; it is
            // cut down to that segment so "c:\t\x0_y0_land" yields parts "x0", "y0", "land".
            var pPath = fParts.FirstOrDefault(c => c.Contains("\\"));
            
            var pName = pPath.Split('\\').Last();
            
            fParts[Array.IndexOf(fParts, pPath)] = pName;
            
            xPart = "";
            yPart = "";
            
            // The leading segment counts as an index only as a letter followed by a digit, so "x0"
            // qualifies while "xland" does not.
            if (pName.ToLower().StartsWith("x") && Regex.Match(pName, "^[a-zA-Z][0-9].*").Success)
            {
                xPart = pName;                
            }

            if (pName.ToLower().StartsWith("y") && Regex.Match(pName, "^[a-zA-Z][0-9].*").Success)
            {
                yPart = pName;
            }
                
            
            // Fallback takes the first part starting with x or y, with no digit check here.
            if (string.IsNullOrEmpty(xPart))
            {
                xPart = fParts.FirstOrDefault(c => c.ToLower().StartsWith("x"));
            }
            
            if (string.IsNullOrEmpty(yPart))
            {
                yPart = fParts.FirstOrDefault(c => c.ToLower().StartsWith("y"));
            }

            if (xPart != null)
            {
                // The prefix is stripped in either case.
                int xValue = Convert.ToInt32(xPart.Replace("x", "", StringComparison.OrdinalIgnoreCase));
                // iX and iY only ever decrease from 1000, giving the smallest index seen across
                // the parses since FindTileFiles last reset them along with xMax and yMax.
                if (xValue < iX)
                {
                    iX = xValue;
                }

                if (xValue > xMax)
                {
                    xMax = xValue;
                }
            }

            if (yPart != null)
            {
                // Same as for x: "y12" or "Y12" gives 12, and the y range is widened with it.
                int yValue = Convert.ToInt32(yPart.Replace("y", "", StringComparison.OrdinalIgnoreCase));
                if (yValue < iY)
                {
                    iY = yValue;
                }

                if (yValue > yMax)
                {
                    yMax = yValue;
                }
            }
        }

        /// <summary>
        /// Works on the fields left by the latest ET call and on inPath from FindTileFiles, so it
        /// must follow both.
        /// </summary>
        internal void AT()
        {
            var xIndex = Array.IndexOf(fParts, xPart);
            var yIndex = Array.IndexOf(fParts, yPart);
            
            // For "c:\t\my_land_x0_y0" this gives "my_land", which is not a single part of "my",
            // "land", "x0", "y0", so nameIndex is -1; that is below both indices and makes
            // nameFirst true.
            var cleanRaw = rawFileName.Replace(xPart, "").Replace(yPart, "").Replace("__", "").Replace(inPath, "").Replace("\\", "");
            var nameIndex = Array.IndexOf(fParts, cleanRaw);
            
            // For "x0_y0_land" the name sits at index 2, after the x part at 0 and the y part at
            // 1, so nameLast becomes true.
            if (nameIndex > xIndex && nameIndex > yIndex)
            {
                nameLast = true;
            }
            else
            {
                nameLast = false;
            }

            if (nameIndex < xIndex && nameIndex < yIndex)
            {
                nameFirst = true;
            }
            else
            {
                nameFirst = false;
            }
        }

        /// <summary>
        /// True means the tiles must be restitched: no files, no saved value, or a saved value
        /// differing from the one for the current list.
        /// </summary>
        private bool FilesChanged()
        {
            if (files == null || files.Length == 0)
            {
                return true;
            }
            
            filesHash = DQE.J(files);
            // Rebuilt here from cachePath so the check reads the same hash.bin that SaveFilesHash
            // writes.
            cacheFile = cachePath+"\\hash.bin";
            if (File.Exists(cacheFile))
            {
                string s = File.ReadAllText(cacheFile);
                return filesHash != s;
            }
            return true;
        }
        
        
        /// <summary>
        /// Writes into the node's cache folder, which InitCachePath created; it relies on YC having
        /// set cacheFile first.
        /// </summary>
        private void SaveFilesHash()
        {
        
            filesHash = DQE.J(files);
            File.WriteAllText(cacheFile, filesHash);
        }
        
        /// <summary>
        /// ".r32" files are read as 4-byte floats and anything else as unsigned 16-bit samples,
        /// both little-endian as BinaryReader reads them. A 4,194,304-byte .r32 file holds
        /// 1,048,576 samples, so dim is 1024; a non-square count truncates dim and leaves the
        /// unread samples at zero.
        /// </summary>
        private static float[] ReadRawHeightfield(string path)
        {
            float[] hfData;
            using (var reader = new BinaryReader(File.Open(path, FileMode.Open)))
            {
                if (path.EndsWith(".r32"))
                {
                    int hfSize = (int)(reader.BaseStream.Length / 4);
                    hfData = new float[hfSize];
                    int dim = (int)Math.Sqrt(hfSize);
                    for (int i = 0; i < dim; i++)
                    {
                        for (int j = 0; j < dim; j++)
                        {
                            hfData[i * dim + j] = reader.ReadSingle();
                        }
                    }
                }
                else
                {
                    int hfSize = (int)(reader.BaseStream.Length/2);
                    hfData = new float[hfSize];
                    // With a Q16 build of Magick.NET Quantum.Max is 65535, so a stored 65535
                    // becomes 1.0 and 32768 about 0.5.
                    float cvt = Quantum.Max;
                    int dim = (int)Math.Sqrt(hfSize);
                    for (int i = 0; i < dim; i++)
                    {
                        for (int j = 0; j < dim; j++)
                        {
                            hfData[i * dim + j] = ((float)(reader.ReadUInt16())) / cvt;
                        }
                    }
                }
            }
            return hfData;
        }

        /// <summary>
        /// Reads a raw file the same way as ReadRawHeightfield, then writes the samples into a
        /// black dim by dim grayscale image, passing them through TVE.UC unless skipConversion is
        /// true.
        /// </summary>
        static MagickImage LoadRawImage(string path, bool skipConversion=false)
        {
            MagickImage rMask;
            int dim;
            float[] hfData;
            using (var reader = new BinaryReader(File.Open(path, FileMode.Open)))
            {
                if (path.EndsWith(".r32"))
                {
                    int hfSize = (int)(reader.BaseStream.Length / 4);
                    hfData = new float[hfSize];
                    dim = (int)Math.Sqrt(hfSize);
                    for (int i = 0; i < dim; i++)
                    {
                        for (int j = 0; j < dim; j++)
                        {
                            hfData[i * dim + j] = reader.ReadSingle();
                        }
                    }
                }
                else
                {
                    int hfSize = (int)(reader.BaseStream.Length/2);
                    hfData = new float[hfSize];
                    float cvt = Quantum.Max;
                    dim = (int)Math.Sqrt(hfSize);
                    for (int i = 0; i < dim; i++)
                    {
                        for (int j = 0; j < dim; j++)
                        {
                            hfData[i * dim + j] = ((float)(reader.ReadUInt16())) / cvt;
                        }
                    }
                }
            }
            
            rMask = new MagickImage(MagickColors.Black, dim, dim)
            {
                VirtualPixelMethod = VirtualPixelMethod.Transparent,
                FilterType = FilterType.Spline,
                ColorType = ColorType.Grayscale
            };
            // Progress events of this image are forwarded to the shared LayerBase.TM handler.
            rMask.Progress += LayerBase.TM;
            rMask.Alpha(AlphaOption.Off);

            using IUnsafePixelCollection<float> pixels = rMask.GetPixelsUnsafe();
            pixels.SetPixels( skipConversion ? hfData : TVE.UC(hfData));

            return rMask;
        }

        /// <summary>
        /// The digit count of the current xPart sets the zero padding for both indices: with xPart
        /// "x03", (1, 2) becomes "x01" and "y02", so "c:\t\land_x03_y03" gives "c:\t\land_x01_y02"
        /// plus the extension.
        /// </summary>
        private string GetTileFileName(int x, int y)
        {
            var nCount = xPart.Count(char.IsDigit);
            var cPadding = "".PadRight(nCount, '0');
            string xPadded = "x" + x.ToString(cPadding);
            string yPadded = "y" + y.ToString(cPadding);

            var foundFile = rawFileName.Replace(xPart, xPadded).Replace(yPart, yPadded) + ext;

            return foundFile;
        }

        /// <summary>
        /// Loads every tile from (iX, iY) to (xMax, yMax), y outer and x inner, so the list is
        /// row-major, which is the order CombineTiles places them in. Any exception is logged and
        /// turns into null.
        /// </summary>
        private List<float[]> LoadTiles()
        {
            try
            {
                List<float[]> heightfields = new List<float[]>();
                // Refreshes nameFirst and nameLast from the fields left by the last ET call.
                AT();
                xCount = xMax - iX;
                yCount = yMax - iY;

                // A non-square index range is rejected here as well as reported by HC.
                if (xCount != yCount)
                {
                    return null;
                }

                for (int j = iY; j <= yMax; j++)
                {
                    for (int i = iX; i <= xMax; i++)
                    {
                        var foundFile = GetTileFileName(i, j);

                        heightfields.Add(LoadTile(foundFile, QM("Flip Y", false)));
                    }
                }
                return heightfields;
            }
            catch (Exception e)
            {
                CC.Error(e.ToString);
                return null;
            }
        }

        /// <summary>
        /// Reads one tile into a linear grayscale float array, optionally flipped vertically and,
        /// with "Linear Gamma", corrected towards gamma 1.
        /// </summary>
        private float[] LoadTile(string foundFile, bool fy)
        {
            MagickImage img;
            // The raw branch depends on the static RC, so the extension of the last parsed path,
            // not of foundFile, picks the reader.
            if (RC)
            {
                img = TVE.CS(ReadRawHeightfield(foundFile));
            }
            else
            {
                img = new MagickImage(foundFile) {ColorType = ColorType.Grayscale};
                if (img.ChannelCount==1)
                {
                    img.ColorType = ColorType.Grayscale;
                }
            }
            
            if (fy)
            {
                img.Flip();
            }

            img.Alpha(AlphaOption.Off);
            if (QM("Linear Gamma", false))
            {
                // A stored gamma below 0.5 (such as about 0.4545) is corrected by 2.2; one above
                // 2.0 by 1/2.2; values in between are left as they are.
                if (img.Gamma < 0.5)
                {
                    img.GammaCorrect(2.2);
                }
                else if (img.Gamma > 2.0)
                {
                    img.GammaCorrect(1d / 2.2d);
                }

                img.ColorSpace = ColorSpace.LinearGray;
            }

            img.Alpha(AlphaOption.Remove);
            img.ColorType = ColorType.Grayscale;
            img.ColorSpace = ColorSpace.LinearGray;
            float[] hfData = TVE.MS(img);
            // The image is disposed once its pixels have been copied out by TVE.MS.
            img.Dispose();
            return hfData;
        }
        
        
        /// <summary>
        /// Places count by count square tiles of side size into one square of side size*count.
        /// Every tile is expected to have the first tile's side.
        /// </summary>
        private float[] CombineTiles(List<float[]> hfData)
        {
            int size = (int)Math.Sqrt(hfData[0].Length);
            int count = (int)Math.Sqrt(hfData.Count);
            float[] combinedHeightField = new float[(size) * (size) * count * (count)];
            int heightFieldIndex = 0;
            int destStartX = 0;
            int destStartY = 0;

            for (int k = 0; k < count; k++)
            {
                for (int j = 0; j < count; j++)
                {
                    float[] srcHeightField = hfData[heightFieldIndex];

                    int destX = 0;
                    int srcY = 0;

                    int destYEnd = destStartY + size;
                    int destXEnd = destStartX + size;

                    for (int destY = destStartY; destY < destYEnd; destY++)
                    {
                        for (int destXIndex = destStartX; destXIndex < destXEnd; destXIndex++)
                        {
                            // Row stride is size*count. With size 2 and count 2, tile 1 starts at
                            // column 2 of row 0, so its pixel at row 1, column 0 lands at 1*4+2 =
                            // 6.
                            combinedHeightField[destY * size * count + destXIndex] =
                                srcHeightField[srcY * size + destX];
                            destX++;
                        }
                        destX = 0;
                        srcY++;
                    }

                    destStartX += size;
                    heightFieldIndex++;
                }

                // After a full row of tiles the next row starts size rows lower and back at column
                // 0.
                destStartY += size;
                destStartX = 0;
            }

            return combinedHeightField;
        }

        /// <summary>
        /// Lists the grid positions around the current build tile, clipped at the grid edges, in
        /// row-major order so that the montage grid in YT matches. A TopMiddle tile at (2, 0)
        /// yields (1,0), (2,0), (3,0), (1,1), (2,1), (3,1).
        /// </summary>
        private float[] GetNeighbourhood(Point16 position)
        {
            Point16 point = position;
            var matchingTile = JAA.BuildService.Tiles.FirstOrDefault(y => y.Position.X == point.X && y.Position.Y == point.Y);
            var tileType = matchingTile.TileType;
            var neighbouringTiles = new List<Point16>();
            switch (tileType)
            {
                case TileType.TopLeft:
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X, point.Y+1));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y+1));
                    break;
            
                case TileType.TopMiddle:
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y+1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y+1));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y+1));
                    break;
            
                case TileType.TopRight:
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y+1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y+1));
                    break;
            
                case TileType.MiddleLeft:
                    neighbouringTiles.Add(new Point16(point.X, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X, point.Y+1));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y+1));
                    break;
            
                case TileType.MiddleRight:
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y+1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y+1));
                    break;
            
                case TileType.BottomLeft:
                    neighbouringTiles.Add(new Point16(point.X, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y));
                    break;
            
                case TileType.BottomMiddle:
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y));
                    break;
            
                case TileType.BottomRight:
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    break;
            
                // Any other tile type takes the full three by three block.
                default:
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y-1));
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X, point.Y));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y));
                    neighbouringTiles.Add(new Point16(point.X-1, point.Y+1));
                    neighbouringTiles.Add(new Point16(point.X, point.Y+1));
                    neighbouringTiles.Add(new Point16(point.X+1, point.Y+1));
                    break;
            }
            
            return YT(neighbouringTiles, matchingTile.TileType);
        }
        
        /// <summary>
        /// Loads each listed position as a tile file, scales it to TVE.EC pixels if needed,
        /// montages the tiles in a grid and crops a window of TVE.IC.JC pixels from it. Build
        /// positions are used directly as file indices: position (2, 1) loads the file named with
        /// x2 and y1.
        /// </summary>
        internal float[] YT(List<Point16> tiles, TileType tileType)
        {
            var index = JAA.BuildService.RS;
            var tileSize = TVE.EC;
            
            var neighbours = new List<MagickImage>();
            var fy = QM("Flip Y", false);
            foreach (Point16 point16 in tiles)
            {
                var foundFile = GetTileFileName(point16.X, point16.Y);
                
                var found = TVE.CS(LoadTile(foundFile, fy));
                
                if (found.Width != tileSize)
                {
                    found.Resize(tileSize,tileSize);
                    found.Alpha(AlphaOption.Off);
                    found.ColorType = ColorType.Grayscale;
                    found.ColorSpace = ColorSpace.LinearGray;
                }
                
                neighbours.Add(found);
            }
            
            MagickImageCollection imgColl = new MagickImageCollection();

            MagickGeometry resGeo = new MagickGeometry();
            MagickGeometry gridGeo = new MagickGeometry();
            
            foreach (var image in neighbours)
            {
                imgColl.Add(image);
            }

            // All cells take the width of the first neighbour; the grid shape is 3x2 for top and
            // bottom middles, 2x3 for left and right middles and 3x3 otherwise.
            var newWidth = neighbours[0].Width;
            switch (tileType)
            {
                case TileType.TopLeft:
                case TileType.TopRight:
                case TileType.BottomLeft:
                case TileType.BottomRight:
                    resGeo.Width = newWidth;
                    resGeo.Height = newWidth;
                    break;
                case TileType.TopMiddle:
                case TileType.BottomMiddle:
                    resGeo.Width = newWidth;
                    resGeo.Height = newWidth;
                    gridGeo = new MagickGeometry(3, 2);
                    break;
                case TileType.MiddleLeft:
                case TileType.MiddleRight:
                    resGeo.Width = newWidth;
                    resGeo.Height = newWidth;
                    gridGeo = new MagickGeometry(2, 3);
                    break;
                default:
                    resGeo.Width = newWidth;
                    resGeo.Height = newWidth;
                    gridGeo = new MagickGeometry(3, 3);
                    break;
            }

            var montage = new MagickImage
            {
                VirtualPixelMethod = VirtualPixelMethod.Mirror
            };
            
            montage.Dispose();
            montage =
                (MagickImage)imgColl.Montage(new MontageSettings
                {
                    Geometry = resGeo,
                    BackgroundColor = MagickColor.FromRgb(255, 255, 255),
                    TileGeometry = gridGeo
                });


            // The source images are no longer needed once the montage exists, so they and the
            // collection are disposed here.
            foreach (MagickImage cimg in neighbours)
            {
                cimg.Dispose();
            }
            
            imgColl.Dispose();
            
            int startX;
            int startY;

            // Each case puts the crop origin index pixels above and left of the current tile's
            // cell. With tileSize 1024 and index 64, TopLeft starts at (-64, -64); MiddleRight,
            // whose tile sits in the second column and row, starts at (960, 960).
            switch (tileType)
            {
                case TileType.TopLeft:
                    startX = -index;
                    startY = -index;
                    break;
                case TileType.TopRight:
                    startX = tileSize - index;
                    startY = -index;
                    break;
                case TileType.BottomLeft:
                    startX = -index;
                    startY = tileSize - index;
                    break;
                case TileType.BottomRight:
                    startX = tileSize - index;
                    startY = tileSize - index;
                    break;
                case TileType.TopMiddle:
                    startX = tileSize - index;
                    startY = -index;
                    break;
                case TileType.BottomMiddle:
                    startX = tileSize - index;
                    startY = tileSize - index;
                    break;
                case TileType.MiddleLeft:
                    startX = -index;
                    startY = tileSize - index;
                    break;
                case TileType.MiddleRight:
                    startX = tileSize - index;
                    startY = tileSize - index;
                    break;
                default:
                    startX = tileSize - index;
                    startY = tileSize - index;
                    break;
            }

            // This gamma step runs on every montage, whether or not "Linear Gamma" is set.
            if (montage.Gamma < 0.5)
            {
                montage.GammaCorrect(2.2);
            }
            else if (montage.Gamma > 2.0)
            {
                montage.GammaCorrect(1d / 2.2d);
            }

            montage.ColorSpace = ColorSpace.LinearGray;
            
            montage.VirtualPixelMethod = VirtualPixelMethod.Mirror;

            montage.Alpha(AlphaOption.Off);
            montage.ColorType = ColorType.Grayscale;
            montage.ColorSpace = ColorSpace.LinearGray;

            using var cropped = montage.Clone(startX, startY, TVE.IC.JC, TVE.IC.JC);
            float[] datas = TVE.MS(cropped);

            montage.Dispose();
            return datas;
        }
        
        
        /// <summary>
        /// Appends the node Id to the folder from HT, which ends in a backslash, so each node gets
        /// its own subfolder.
        /// </summary>
        private void InitCachePath()
        {
            cachePath = HT();
            cachePath += Id.ToString();
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }
        }
        
         /// <summary>
         /// Once JAA.VS names an existing file, the cache lives under the repository's TiledCache
         /// folder named from TVE.QC.Name and TVE.I(true); any folder handed out earlier while
         /// untitled is moved there once. If the move throws, the untitled path is forgotten and
         /// the new path is still returned.
         /// </summary>
         internal string HT()
        {
            if (File.Exists(JAA.VS))
            {
                var correctedCachePath = KT() + "\\TiledCache\\" + TVE.QC.Name +"-" + TVE.I(true) + "\\";
                try
                {
                    if (!string.IsNullOrEmpty(unsavedTiledCachePath))
                    {
                        Directory.Move(unsavedTiledCachePath, correctedCachePath);
                        unsavedTiledCachePath = "";
                    }
                    return correctedCachePath;
                }
                catch (Exception)
                {
                    unsavedTiledCachePath = "";
                    return correctedCachePath;
                }
                
            }

            // Remembered so a later call, after JAA.VS exists, can move this folder to the
            // project-named one.
            unsavedTiledCachePath = KT() + "\\TiledCache\\Untitled-" + TVE.I(true) + "\\";
            return unsavedTiledCachePath;
        }
         
        internal static string KT()
        {
            return PreferencesEx.LoadFile().CacheRepo;
        }
         
    }
}
