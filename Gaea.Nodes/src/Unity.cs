/*
 * Publishes every connected input map at build time. Unless AppMode is default, it then writes a text
 * terrain definition to DefinitionFile, using a height derived from the primary input. ExportMap
 * stretches each exported map to the square edge from GetUnitySize(TargetSize) and writes it as
 * EXR, named after the connected source port. ExportBucket writes cached tiles for each connected
 * input. AddNewPort adds inputs in pairs and advances PortCount, which also numbers the pairs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gaea.Engine;
using Gaea.Engine.Fx;
using Gaea.Engine.Services.Export;
using Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes
{
	[Name("Unity")]
    [Family("Assets")]
	[Classification(Classification.Output)]
	[Toolbox(NodeCategory.Assets)]
	[Icon("x-Unity")]
    [ShortCode("un")]
    [CanCreatePorts(20)]
    public class Unity : Node
	{
	    public int PortCount
	    {
		    get => _portCount;
		    set => _portCount = value;
	    }

	    [Parameter(Engine.Fx.Parameters.Enumerator, UnitySizes.x2049, 0f, 1f)]
	    public UnitySizes TargetSize
	    {
		    get => _targetSize;
		    set => _targetSize = value;
	    }

	    [Parameter(Engine.Fx.Parameters.Bool1, "port-connect")]
	    [Name("Add Input")]
	    public bool AddInput
	    {
		    get => _addInput;
		    set => _addInput = value;
	    }

	    /// <summary>
	    /// Grows by Nv.Four - Nv.One for each added pair, and AddNewPort stops once it reaches
	    /// Nv.MaxAvailablePorts.
	    /// </summary>
	    private int _portCount;
	    private UnitySizes _targetSize;
	    private bool _addInput;

	    public Unity()
	    {
		    _portCount = Nv.One;
		    _targetSize = UnitySizes.x2049;
		    Name = Ns.sUnity;
		    CanMask = false;
	    }

	    internal override void UpdateUI()
	    {
		    // The ??= keeps an existing definition, so repeated UI updates do not replace it.
		    SaveDefinition ??= new SaveDefinition(Id, Name, FileFormats.EXR, isScaleable: true, canPause: false);

		    foreach (var port in Outs)
		    {
			    port.IsExporting = true;
		    }
	    }

	    internal override void Build()
	    {
		    // Nothing is committed while the primary input is unconnected, even if other inputs
		    // are connected.
		    if (!In.IsConnected)
		    {
			    return;
		    }

		    int i = Nv.Zero;
            foreach (var port in Ins)
		    {
			    if (!port.IsConnected)
			    {
				    continue;
			    }

			    var map = port.AsMap().Copy();
			    // Each map is committed under its port name with Ns.sSc stripped, keeping its own
			    // render intent.
			    Commit(port.Name.Replace(Ns.sSc, Ns.sEmpty), map, map.Info.RenderIntent);
			    i++;
            }

            if (AppMode == default)
			{
				return;
			}

			// Only the first out value of the outer call is kept, and it scales Terrain.Height for
			// the definition.
			MinMaxHeight(GetMap(MinMaxHeight(In.AsMap().Copy())), out float height, out _);
			// The definition combines the terrain id formatted with Ns.sx_L, the target edge size,
			// the width, the scaled height and the unscaled height.
			var rawGraph = Initialize(Terrain.Id.ToString(Ns.sx_L), GetUnitySize(TargetSize), Terrain.Width, height * Terrain.Height, Terrain.Height);
			File.WriteAllText(DefinitionFile, rawGraph);
		}

	    internal override Port AddNewPort()
	    {
		    // Returns null at the limit, so callers must handle a missing port.
		    if (PortCount >= Nv.MaxAvailablePorts)
		    {
			    return null;
		    }

            // Both ports of a pair share the same number suffix, taken from PortCount before it is
            // advanced.
            var port = new Port(this, $"{Nv.Pipe}{PortCount / Nv.Three + 1}")
		    {
			    Type = PortType.Destination
		    };

            var port2 = new Port(this, $"{Nv.Mirror}{PortCount / Nv.Three + 1}")
		    {
			    Type = PortType.Replace
		    };

            Ports.Add(port);
            Ports.Add(port2);
		    PortCount += Nv.Four - Nv.One;
            RaisePortCountChanged();
		    // Only the Destination port is returned; the Replace port is added alongside it.
		    return port;
	    }

	    internal string DefinitionFile => DataDirectory + Ns.s_ABC;

	    internal override void ExportBucket()
	    {
		    foreach (var port in Ins)
		    {
			    if (!port.IsConnected)
			    {
				    continue;
                }

			    var map = port.AsMap()?.Copy();
			    if (map == null)
			    {
				    throw ExHelper.NodeFailed(Ns.sNull_map_passed_to_Unity_export);
			    }

                // Each bucket directory is keyed by node id, name, port and history position, with
                // Y before X.
                var bktDirectory = ExportDirectory + Ns.sBucket
                                                 + $"{Id}{Ns.sHyphen}{Name}{Ns.sHyphen}"
                                                 + $"{port.Name.Replace(Ns.sSc, Ns.sEmpty)}{Ns.sHyphen}"
                                                 + $"{Engine.History.Position.Y}{Ns.sHyphen}"
                                                 + $"{Engine.History.Position.X}{Ns.s_KBR}";

			    MBVisualizer.Export(bktDirectory, map);
		    }
	    }

		internal override string GetExportFilename(string portName, string suffix = "", Dictionary<string, object> criteria = null)
		{
			// Ignores portName and criteria, so the file name is the suffix alone.
			var onlyIndex = suffix;
			return onlyIndex;
		}

		internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
	    {
		    // The port's index in Outs selects the matching input, so port must be one of Outs and
		    // the two lists must stay aligned.
		    int portIndex = Outs.ToList().IndexOf(port);
            string name = Path.GetFileNameWithoutExtension(filename);
            string extension = Export.FileFormatExtensions[FileFormats.EXR];
            if (map != null)
            {
	            map = AdjustForPreview(map);
                // Stretch ignores aspect ratio: with the default TargetSize, a 1024x512 map
                // becomes 2049x2049.
                map = Transformer.Resize(map, new Resolution(GetUnitySize(TargetSize)), Transformer.ResizeMethod.Stretch);
                var outputPort = Ins[portIndex];
                var connectedPortName = outputPort.Connection?.Target?.Name ?? string.Empty;
                // Drops the primary port name when the setting asks for it; otherwise the
                // delimiter joins the source port name.
                string vPortName = connectedPortName == Nv.One_Output && Settings.Output.RemovePrimaryPortName
                    ? string.Empty
                    : Defaults.FilenameDelimiter + connectedPortName;
                // The path joins the source map name, the port part, the name without its
                // extension and the EXR extension.
                CreateMap(Export.CreateExportFilePath(outputPort.AsMap().Name + vPortName + name + extension, null), map);
            }
	    }

	    /// <summary>
	    /// Every listed size is a power of two plus one, and any other value maps to Nv.Zero.
	    /// </summary>
	    internal static int GetUnitySize(UnitySizes size)
	    {
		    return size switch
		    {
				UnitySizes.x8193 => 8193,
                UnitySizes.x4097 => 4097,
                UnitySizes.x2049 => 2049,
                UnitySizes.x1025 => 1025,
                UnitySizes.x513 => 513,
			    _ => Nv.Zero,
		    };
	    }
    }
}
