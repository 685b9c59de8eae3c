/*
 * Writes terrain heightmaps to disk as images, raw binary dumps and meshes. Image exports turn the
 * map into a texture with ToTexture, or go through LibTiff or TinyEXR, and only set alpha, bit
 * depth and color space from the session before writing. Raw exports flatten the map with
 * MapHelper.GetValues and write the bytes with no header. Mesh exports take their scale from
 * Session.Terrain, report each file to Build.NodeBuilt and update Progress. The LOD builders halve
 * settings.Vertices after each pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;
using ImageMagick;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Engine.Processing.Native;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;
using TinyEXR;
using Session = global::ProjectSession;
using Build = global::BuildOrchestrator;


namespace DalsaTec.Gaea.Engine.IO; 

/// <summary>
/// Handles all export methods for Gaea
/// </summary>
internal static class ExportService
{
    internal static string[] BuildLocations = { "", "", "", "", "", "", "", "" };

    /// <summary>
    /// Writes an uncompressed TIFF of 32-bit IEEE floats with channels interleaved per pixel, one
    /// scanline per map row; the using declaration disposes the Tiff handle when the method
    /// returns.
    /// </summary>
    internal static void ExportTiff(string fileName, Map map) 
    {
        using var output = Tiff.Open(fileName, "w");

        // Write the information to the file
        output.SetField(TiffTag.IMAGEWIDTH, map.Resolution.X);
        output.SetField(TiffTag.IMAGELENGTH, map.Resolution.Y);
        output.SetField(TiffTag.COMPRESSION, Compression.NONE);
        output.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
        output.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
        // A strip height equal to the image height puts the whole image in a single strip.
        output.SetField(TiffTag.ROWSPERSTRIP, map.Resolution.Y);
        output.SetField(TiffTag.XRESOLUTION, 0);
        output.SetField(TiffTag.YRESOLUTION, 0);
        output.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
        output.SetField(TiffTag.SAMPLESPERPIXEL, map.NumberOfChannels);
        output.SetField(TiffTag.BITSPERSAMPLE, 32);
        output.SetField(TiffTag.SAMPLEFORMAT, SampleFormat.IEEEFP);
        output.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        output.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
        output.SetField(TiffTag.SOFTWARE, "Gaea "+VersionInfo.Version);

        // Bytes per row: for example, 1024 pixels × 4 bytes × 3 channels gives 12288.
        var size = map.Resolution.X*sizeof(float)*map.NumberOfChannels;
        // Write the actual height data to disk
        var data = map.ToInterleavedArray();
        var val = new byte[size];
        for (int r = 0; r < map.Resolution.Y; ++r)
        {
            // Buffer.BlockCopy offsets are in bytes, so row r starts size × r bytes into the
            // interleaved array; the one row buffer is refilled for every scanline.
            var offset = size * r;
            Buffer.BlockCopy(data, offset, val, 0, val.Length);
            output.WriteScanline(val, r);
        }
    }
    
    /// <summary>
    /// Alpha is turned on for every channel count except 3, so one-channel and four-channel maps
    /// both get an alpha channel; only multi-channel maps take the session color space.
    /// </summary>
    internal static void ExportPng(string fileName, Map map)
    {
        var output = map.ToTexture();
        if (map.NumberOfChannels != 3) 
            output.Alpha(AlphaOption.On);
        if (map.NumberOfChannels > 1) 
            output.ColorSpace = Session.EnvironmentalSettings.ColorSpace;
        output.Write(fileName);
    }
    
    /// <summary>
    /// Same channel rules as ExportPng, but forced to 8 bits per channel and written as TGA
    /// whatever the file extension is.
    /// </summary>
    internal static void ExportTarga(string fileName, Map map)
    {
        var output = map.ToTexture();
        output.SetBitDepth(8);
        if (map.NumberOfChannels != 3) 
            output.Alpha(AlphaOption.On);
        if (map.NumberOfChannels > 1) 
            output.ColorSpace = Session.EnvironmentalSettings.ColorSpace;
        output.Write(fileName, MagickFormat.Tga);
    }



    /// <summary>
    /// Headerless 32-bit floats in the order that GetValues returns them.
    /// </summary>
    internal static void ExportR32(string fileName, Map map)
    {
        ExportRaw(fileName, MapHelper.GetValues(map));
    }
    
    /// <summary>
    /// Writes the array as raw bytes; the byte count is element count × marshalled size, so 1000
    /// ushorts become 2000 bytes. FileMode.Create truncates any existing file. Write errors are
    /// logged and then rethrown.
    /// </summary>
    internal static void ExportRaw<T>(string fileName, T[] data)
    {
        using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
        {
            var size = data.Length * Marshal.SizeOf(typeof(T));
            var buf = new byte[size];
            Buffer.BlockCopy(data, 0, buf, 0, size);
            try
            {
                fs.Write(buf);
            } catch (Exception e)
            {
                Log.Error(e, "Export(Raw) error @" + fileName);
                throw;
            }
            finally
            {
                fs.Close();
            }
        }
    }
    

    /// <summary>
    /// Reads the whole file into memory and reinterprets it as T; the element count is file bytes /
    /// element size, so a 4096-byte file read as float gives 1024 values. Returns null if the read
    /// throws.
    /// </summary>
    internal static T[]? ImportRaw<T>(string fileName)
    {
        var size = (int)new FileInfo(fileName).Length;
        var data = new byte[size];
        using (FileStream src = new FileStream(fileName, FileMode.Open, FileAccess.Read))
        {
            try
            {
                src.Read(data, 0, size);
            } catch (Exception e)
            {
                Log.Error(e, "Import(Raw) error @" + fileName);
                return null;
            }
        }
        var val = new T[size / Marshal.SizeOf(typeof(T))];
        Buffer.BlockCopy(data, 0, val, 0, size);
        return val;
    }

    
    /// <summary>
    /// Values are expected in 0..1 and are scaled to the full ushort range, then truncated: 0.5 ×
    /// 65535 gives 32767.
    /// </summary>
    internal static void ExportR16(string fileName, Map map)
    {
        var data = MapHelper.GetValues(map);
        var converted = new ushort[data.Length];
        Parallel.For(0, data.Length, a => converted[a] = (ushort)(ushort.MaxValue * data[a]));

        ExportRaw(fileName, converted);
    }
    
    internal static void ExportRHalf(string fileName, Map map)
    {
        var data = MapHelper.GetValues(map);
        var converted = new Half[data.Length];
        // Each value is cast to Half and then multiplied by Half.MaxValue (65504), so 0.5 becomes
        // 32752.
        Parallel.For(0, data.Length, a => converted[a] = (Half)data[a]*Half.MaxValue);
        
        //Convert to bytes
        var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        try 
        {
            // AsBytes reinterprets the Half array in place as 2 bytes per value, in platform byte
            // order, without building a separate byte array.
            var bytes = MemoryMarshal.AsBytes(converted.AsSpan());
            fs.Write(bytes);
        }
        finally
        {
            fs.Close();
        }
    }
    
    /// <summary>
    /// Same output path as ExportR32: headerless 32-bit floats.
    /// </summary>
    internal static void ExportFloat(string fileName, Map map)
    {
        var converted = MapHelper.GetValues(map);
        
        ExportRaw(fileName, converted);
    }

    /// <summary>
    /// Magick-based EXR: alpha is always on here, unlike the PNG and TGA paths.
    /// </summary>
    internal static void ExportExr(string fileName, Map map)
    {
        var output = map.ToTexture();
        output.Format = MagickFormat.Exr;
        if (map.NumberOfChannels > 1)
        {
            output.ColorSpace = Session.EnvironmentalSettings.ColorSpace;
        }
        output.Alpha(AlphaOption.On);
        output.Write(fileName);
    }
    
    /// <summary>
    /// A bitdepth of 8, 16 or 32 selects a TIFF variant and sets that bit depth. Any other value,
    /// including the default 0, keeps the texture's own format and depth.
    /// </summary>
    internal static void ExportCustom(string fileName, Map map, int bitdepth = 0)
    {
        var output = map.ToTexture();
        
        if (bitdepth > 0)
        {
        
            var tex = output;
            tex.Format = bitdepth switch
            {
                8 => MagickFormat.Tif,
                16 => MagickFormat.Tiff,
                32 => MagickFormat.Tiff64,
                _ => output.Format
            };
            if (bitdepth == 8) tex.SetBitDepth(8);
            else if (bitdepth == 16) tex.SetBitDepth(16);
            else if (bitdepth == 32) tex.SetBitDepth(32);
        }

        if (map.NumberOfChannels != 3)
        {
            output.Alpha(AlphaOption.On);
        }
        // Color space is applied only to multi-channel output below 32 bits.
        if (map.NumberOfChannels > 1 && bitdepth < 32)
        {
            output.ColorSpace = Session.EnvironmentalSettings.ColorSpace;
        }
        output.Write(fileName);
    }

    //Note - EXR with bit depth oddities can be implemented with some pain, but is hardly required given this has the most control
    //over each channel and format out of any FOSS format available while still supporting HDR.
    internal static void ExportExr(string fileName, Map map, int numchannels = 1, PixelType bitdepth = PixelType.FLOAT, CompressionType compression = CompressionType.COMPRESSIONTYPE_NONE)
    {//https://github.com/syoyo/tinyexr
        // Saves the flattened values through TinyEXR with the caller's channel count, pixel type
        // and compression.
        TinyEXR.TinyEXR.Save(MapHelper.GetValues(map),map.Resolution.X,map.Resolution.Y, numchannels, fileName, bitdepth, compression );
    }


    /// <summary>
    /// Builds the output folder from the session setting: with "C:\out", node "Erosion" and port
    /// "Out", NodeAndPortSubFolder gives C:\out\Erosion\Out. Unlisted settings fall back to the
    /// node subfolder. Backslashes are used as separators.
    /// </summary>
    internal static string OrganizeFiles(string fileName, string node, string port)
    {
        return Session.EnvironmentalSettings.OrganizeFiles switch
        {
            Fx.OrganizeFiles.None => fileName,
            Fx.OrganizeFiles.NodeSubFolder => fileName + @"\" + node,
            Fx.OrganizeFiles.NodeAndPortSubFolder => $@"{fileName}\{node}\{port}",
            _ => fileName + @"\" + node
        };
    }
    /// <summary>
    /// Passes the map to Raw.ExportRaw with an empty metadata list.
    /// </summary>
    public static void ExportRaw16(string fileName, Map map)
    {
        Raw.ExportRaw(fileName, map, Array.Empty<KeyValuePair<string, string>>());
    }

    /// <summary>
    /// Write obj
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="map"></param>
    /// <param name="type"></param>
    internal static void ExportObj(string fileName, Map map, Topology type, MeshExportOptions settings)
    {
        // Edge filling is applied to a copy, which is then used for normals, vertices and wall
        // flattening.
        var modifiedMap = Adjustments.FillEdges(map.Copy());
        //obj, ply, stl, triangular mesh, therefore a triangle is made out of each pair of 3 adjacent points on the terrain, with a 1 pad at the end
        var resX = modifiedMap.Resolution.X;
        var resY = modifiedMap.Resolution.Y;
        
        //generate normals, offsets, uvs first, then write all in sequence
        
        //write vertices, steps through each array point
        
        var posX = settings.Centered? -(resX - 1) / 2f + settings.PosX: settings.PosX;
        var posY = settings.Centered? (resY - 1) / 2f + settings.PosY: settings.PosY;
        var scale = 1f;
        var ratio = Session.Terrain.Ratio;
        // Normalized keeps horizontal units in 0..1 and scales height by the terrain ratio. Meter
        // uses terrain width for horizontal and height for vertical. Kilometer divides both by
        // 1000.
        switch (settings.Scale)
        {
            
            case MeshScale.Normalized:
                scale = 1f;
                ratio = Session.Terrain.Ratio;
                break;
            case MeshScale.Meter:
                scale = Session.Terrain.Width;
                ratio = Session.Terrain.Height;
                break;
            case MeshScale.Kilometer:
                scale = Session.Terrain.Width / 1000;
                ratio = Session.Terrain.Height / 1000;
                break;
            default:
                scale = 1f;
                ratio = Session.Terrain.Ratio;
                break;
        }

        // One zeroed normal accumulator per grid point, indexed y × resX + x, the same order in
        // which vertices are written later.
        var normals = new List<Vector3>(new Vector3[modifiedMap.Resolution.Area]);


        // Each grid cell gives two triangles, A-B-C and B-C-D. Their unit face normals are added
        // to the corners they touch, so B and C get both.
        for (var y = 0; y < resY - 1;
             y += 1)
        {
            for (var x = 0; x < resX - 1;
                 x += 1)
            {
                //pretty simple and sensible approach, generate based on 4 adjacent edges

                var offsetA = y * resX + x;
                var offsetB = (y * resX) + x + 1;
                var offsetC = ((y + 1) * resX) + x;
                var offsetD = ((y + 1) * resX) + x + 1;

                //start by finding the normal for both triangles
                var vertA = new Vector3((posX + x) / (resX - 1) * scale , modifiedMap[x, y] * ratio,  (posY - y) / (resY - 1) * scale);
                var vertB = new Vector3((posX + x + 1) / (resX - 1) * scale, modifiedMap[x+1, y] * ratio, (posY - y) / (resY - 1) * scale);
                var vertC = new Vector3((posX + x) / (resX - 1) * scale, modifiedMap[x, y+1] * ratio, (posY - y- 1) / (resY - 1) * scale);
                var vertD = new Vector3((posX + x + 1) / (resX - 1) * scale, modifiedMap[x+1, y+1] * ratio, (posY - y - 1) / (resY - 1) * scale);
                
                var normalA = Vector3.Normalize(Vector3.Cross(vertB - vertA, vertC - vertA));
                var normalB = Vector3.Normalize(Vector3.Cross(vertC - vertB, vertD - vertB));

                normals[offsetA] += normalA;
                normals[offsetB] += normalA + normalB;
                normals[offsetC] += normalA + normalB;
                normals[offsetD] += normalB;
            }
        }

        // Turns the summed face normals into unit vertex normals.
        for (var i = 0; i < normals.Count; i += 1)
        {
            normals[i] = Vector3.Normalize(normals[i]);
        }

        var offset = 0;
        // Expected line count for progress: one v and one vn line per grid point, plus one vt line
        // per point when UVs are requested.
        var offsetEnd = resY*resX*2;
        
        if (settings.CreateTextureCoordinates) 
            offsetEnd+=resY*resX;
        
        
        using StreamWriter output = new StreamWriter(fileName, false, System.Text.Encoding.Default, 256<<10);
        output.Write("#GaeaVersion"+VersionInfo.Version+Environment.NewLine);
        output.Write("o "+Path.GetFileNameWithoutExtension(fileName)+Environment.NewLine);

        
      
        // The border changes below happen after normals are computed, so the normals still follow
        // the unflattened heights. Walls drop every edge to zero; otherwise the first index-0 line
        // copies its neighbour at index 1.
        if (settings.CreateWalls)
        {
            //quickly flatten edges - this may require a performance review in the future
            for (var x = 0; x < resX; x += 1)
            {
                modifiedMap[0, x] = 0;
                modifiedMap[resX - 1, x] = 0;
                modifiedMap[x, 0] = 0;
                modifiedMap[x, resY - 1] = 0;
            }
        }
        else
        {
            for (var x = 0; x < resX; x += 1)
            {
                modifiedMap[0, x] = modifiedMap[1, x];
            }
        }
        
        for (var y = 0; y < resY; y += 1)
        {
            for (int x = 0; x < resX; x += 1)
            {
           
                //default starting point
                var val = new Vector3((posX + x)/(resX-1), modifiedMap[x,y], (posY - y)/(resY-1));
                //apply scale
                val.X *= scale;
                val.Y *= ratio;
                val.Z *= scale; //scale is uniform
                
                // Invariant formatting keeps '.' as the decimal separator whatever the culture,
                // which OBJ parsers need.
                output.Write(FormattableString.Invariant($"v {val.X} {val.Y} {val.Z}{Environment.NewLine}"));
                offset += 1;
            }
        
            Progress.SetProgress((offset / (float)offsetEnd));
        }

        // One vn per grid point in vertex order, so a vertex and its normal share an index.
        foreach (var normal in normals)
        {
            output.Write(FormattableString.Invariant($"vn {normal.X} {normal.Y} {normal.Z}{Environment.NewLine}"));
            offset += 1;
            Progress.SetProgress((offset / (float)offsetEnd));
        }
        
        if (settings.CreateTextureCoordinates)
        {
           
            for (var y = 0; y < resY; y += 1)
            {
                for (var x = 0; x < resX; x += 1)
                {
           
                    //default starting point
                    var val = new Vector2((float)x/(resX-1), (float)y/(resY-1));
                    output.Write(FormattableString.Invariant($"vt {val.X} {val.Y}{Environment.NewLine}"));
                    offset += 1;
                }
        
                Progress.SetProgress((offset / (float)offsetEnd));
            }
        }
        

        // vertoffset is the 0-based grid index. Points on the last column or row only advance it,
        // since they start no quad.
        int vertoffset = 0;
        for (var y = 0; y < resY; y += 1)
        {
            for (var x = 0; x < resX; x += 1)
            {
                if (x >= resX - 1 || y >= resY - 1) vertoffset += 1;
                else
                {
                    // Each quad runs through the points below, current, right and below-right, and
                    // adds 1 for OBJ's 1-based indices: with resX 4, point (0,0) gives f 5 1 2 6.
                    var p0 = vertoffset + resX;
                    var p1 = vertoffset;
                    var p2 = vertoffset + 1;
                    var p3 = vertoffset + resX + 1;
                    p0 += 1;
                    p1 += 1;
                    p2 += 1;
                    p3 += 1;

                    // v, vt and vn share the grid order, so one index serves all three; without
                    // UVs the texture slot stays empty (v//vn).
                    if (settings.CreateTextureCoordinates)
                        output.Write($"f {p0}/{p0}/{p0} {p1}/{p1}/{p1} {p2}/{p2}/{p2} {p3}/{p3}/{p3}{Environment.NewLine}");
                    else
                        output.Write($"f {p0}//{p0} {p1}//{p1} {p2}//{p2} {p3}//{p3}{Environment.NewLine}");
                    offset += 1;
                    vertoffset += 1;
                }
            }
            Progress.SetProgress((offset / (float)offsetEnd));
        }
    }

    /// <summary>
    /// For each LOD, a fresh copy is resampled with nearest-neighbour to
    /// NearestResolution(Vertices+1), its borders are copied out from the next row or column
    /// inward, and it is written as OBJ. Vertices is halved afterwards. The name assumes a
    /// 4-character extension: "terrain.obj" gives terrain-LOD.obj, then terrain_1-LOD.obj.
    /// </summary>
    internal static void BuildLODs(string fileName, Map map, Topology type, MeshExportOptions settings)
    {
        var suffix = "";
        for (int i = 0; i < settings.LODCount; i += 1)
        {
            var input = map.Copy();

            var size = settings.Vertices + 1; //edge case optimization
            input = Transformer.Resize(input, BasicFunctions.NearestResolution(size), Transformer.ResizeMethod.Nearest);
            Parallel.For(0, size, pos =>
            {
                input[pos, 0] = input[pos, 1];
                input[pos, size - 1] = input[pos, size - 2];
                input[0, pos] = input[1, pos];
                input[size - 1, pos] = input[size - 2, pos];
            });

            var name = fileName.Remove(fileName.Length - 4) + suffix + "-LOD" + fileName.Substring(fileName.Length - 4);
          
            Build.NodeBuilt(Build.nodeBeingBuilt, name);
            ExportObj(name, input, type, settings);
            settings.Vertices /= 2;
            suffix = $"_{i + 1}";
                
            
        }
    }

    /// <summary>
    /// With fill, returns a new map one sample larger per axis, duplicating the last column, then
    /// the last row, then the corner; otherwise returns a copy. With below, the border lines are
    /// set to 0 to form walls, using resolution.X as the loop bound for both axes.
    /// </summary>
    private static Map BorderExpander(Map a, bool fill, bool below = false)
    {
        var input = a;

        if (fill)
        {
            var resolution = input.Resolution;
            var output = new Map(resolution + 1, 1);
            Parallel.For(0, resolution.Y, y =>
            {
                for (var x = 0; x < resolution.X; x += 1) output[x, y] = input[x, y];
                output[resolution.X, y] = output[resolution.X - 1, y];
            });
            Parallel.For(0, resolution.X, x => output[x, resolution.Y] = output[x, resolution.Y - 1]);
            output[resolution.X, resolution.Y] = output[resolution.X - 1, resolution.Y - 1];
            input = output;
        }
        else
        {
            input = input.Copy();
        }

        if (below)
        {
            var resolution = input.Resolution;
            Parallel.For(0, resolution.X,
                xCoordinate =>
                {
                    input[0, xCoordinate] = 0;
                    input[resolution.X - 1, xCoordinate] = 0;
                    input[xCoordinate, 0] = 0;
                    input[xCoordinate, resolution.X - 1] = 0;
                });
        }

        return input;
    }

    /// <summary>
    /// TopLeft is scaled once, before the loop. Each LOD resamples a copy to
    /// NearestResolution(Vertices), optionally expands or walls it, then builds a native mesh and
    /// saves it as base, base_1, base_2 and so on. The mesh handle is disposed at the end of each
    /// iteration.
    /// </summary>
    internal static void BuildLODsGodotNative(string fileName, Map map, Topology type, MeshExportOptions settings)
    {
        float scale;
        switch (settings.Scale)
        {
            case MeshScale.Normalized:
                scale = 1f;
                break;
            case MeshScale.Meter:
                scale = Session.Terrain.Width;
                break;
            case MeshScale.Kilometer:
                scale = Session.Terrain.Width / 1000;
                break;
            default:
                scale = 1f;
                break;
        }
        settings.TopLeft *= scale;

        var suffix = "";
        for (int i = 0; i < settings.LODCount; i += 1)
        {
            var input = map.Copy();
            
            input = Transformer.Resize(input, BasicFunctions.NearestResolution(settings.Vertices), Transformer.ResizeMethod.Nearest);

            if (settings.PlusOne || settings.CreateWalls)
            {
                var original = input;
                input = BorderExpander(input, settings.PlusOne, settings.CreateWalls);
                // The resampled map is disposed only when BorderExpander has replaced it.
                original.Dispose();
            }

            var name = Path.GetDirectoryName(fileName) + "\\" + Path.GetFileNameWithoutExtension(fileName) + suffix + Path.GetExtension(fileName);
            using var meshHandle = MeshPort.CreateMesh(input, false, 0);
            
            Build.NodeBuilt(Build.nodeBeingBuilt, name);
            MeshPort.SaveMesh(name, meshHandle, scale, settings.Centered, settings.CreateNormals, type == Topology.SmoothMesh,  settings.CreateTextureCoordinates , settings.UVOrigin, settings.TopLeft, settings.BottomRight);
            settings.Vertices /= 2;
            suffix = $"_{i + 1}";
        }
    }
    
    //Generates a mesh using the sophia library (may or may not be considered the correct term)
    internal static void BuildLODsSophia(string fileName, Map map, MeshExportOptions settings)
    {
        // The polygon target is capped by the map area, then halved once per LOD: a size of 4096
        // with LODCount 3 gives 512.
        var size = Math.Min(BasicFunctions.NearestPowerOf2(settings.Vertices),map.Resolution.Area);
        
        for (var i = 0; i < settings.LODCount; i += 1)
        {
            size /= 2;
        }
        var value = map.ToArray();
        var mesh = new Sophia(ref value, size);
        
        
        // Errors are computed once. Each loop pass refines the same mesh toward a doubled target,
        // writing the coarsest LOD first under the highest suffix: 512 as _2, 1024 as _1, then
        // 2048 unsuffixed.
        mesh.CalculateErrors();
        mesh.TargetPolycount = size;
        
        for (var i = settings.LODCount - 1; i >= 0; i -= 1)
        {
            var suffix = i != 0 ? $"_{i}" : "";
            var name = Path.GetDirectoryName(fileName) + "\\" + Path.GetFileNameWithoutExtension(fileName) + suffix + Path.GetExtension(fileName);
            
            mesh.ProcessMesh();
            Build.NodeBuilt(Build.nodeBeingBuilt, name);
            mesh.SaveMesh(name, settings.Scale, settings.Centered, settings.CreateNormals, settings.CreateTextureCoordinates, settings.UVOrigin, settings.TopLeft, settings.BottomRight);
            mesh.TargetPolycount *= 2;
            
            Progress.IncrementProgress(1);
            
        }
    }

    /// <summary>
    /// One space-separated vertex per line, formatted in the current culture, unlike the invariant
    /// formatting in ExportObj.
    /// </summary>
    public static void ExportCGAL(string fileName, Vector3[] matchingVerts)
    {//may add winged edge specific to blender/unreal later on, but considering non-inverted, right-handed rotation of y-axis seems to be the standard

        using var output = new StreamWriter(fileName, false, System.Text.Encoding.Default, 1024<<10);
        for (var x = 0; x < matchingVerts.Length; x+=1)
        {
            var vals = matchingVerts[x];
            output.WriteLine($"{vals.X} {vals.Y} {vals.Z}"); //matching the script from Cinema4D
        }
    }
    
    /// <summary>
    /// Same as ExportCGAL but comma-separated.
    /// </summary>
    public static void ExportUnity(string fileName, Vector3[] matchingVerts)
    {//may add winged edge specific to blender/unreal later on, but considering non-inverted, right-handed rotation of y-axis seems to be the standard

        using var output = new StreamWriter(fileName, false, System.Text.Encoding.Default, 1024<<10);
        for (var x = 0; x < matchingVerts.Length; x+=1)
        {
            var vals = matchingVerts[x];
            output.WriteLine($"{vals.X},{vals.Y},{vals.Z}"); //matching the script from Unity
        }
    }

    /// <summary>
    /// Picks the horizontal scale as in the other mesh exporters. The path reported to the build is
    /// rebuilt with a backslash, while the native exporter gets the original fileName.
    /// </summary>
    internal static void ExportOBJConversion(string fileName, Vector3[] matchingVerts, MeshExportOptions settings, bool closeTopology = false)
    {//may add winged edge specific to blender/unreal later on, but considering non-inverted, right-handed rotation of y-axis seems to be the standard
        var scale = 1f;
        switch (settings.Scale)
        {
            
            case MeshScale.Normalized:
                scale = 1f;
                break;
            case MeshScale.Meter:
                scale = Session.Terrain.Width;
                break;
            case MeshScale.Kilometer:
                scale = Session.Terrain.Width / 1000;
                break;
            default:
                scale = 1f;
                break;
        }
        var modifier = Path.GetDirectoryName(fileName);
        var name = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var filepath = modifier + "\\" + name + extension;
        Build.NodeBuilt(Build.nodeBeingBuilt, filepath);
        MeshPort.ExportOBJFromBytes(fileName, matchingVerts,  scale,
            settings.Centered, closeTopology, settings.TopLeft, settings.BottomRight);
    }
}
