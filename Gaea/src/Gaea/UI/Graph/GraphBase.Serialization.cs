/*
 * Saves and loads the diagram's graph files, node libraries and clipboard copies, and rebuilds
 * shapes and connections from loaded data. Save picks a writer from the graph mode. Each writer
 * collects the layers in _iNodeItems, runs them through the dependency lookup, serialises them and
 * writes them through GaeaProject. Graph saves also pack referenced terrain files into the
 * archive. Open picks a loader from the file extension; graph files pass a version check,
 * ResetGraph, DeserializeNodes to create shapes, then UpdateLinks to rebuild connections from
 * _graphProperties.LinkData, so nodes must exist before links. ResetConnect and RemoveLink keep
 * connection ends and the diagram's link stores in step when a node is rebuilt.
 */
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Presets;
using Gaea.UI.Graph.Helpers;
using Gaea.UI.Graph.Internal;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Diagrams.Core;

namespace Gaea.UI.Graph
{
	/// <summary>
	/// PartialClass: Serialization
	/// </summary>
	public partial class GraphBase : RadDiagram
	{
		#region PartialMethods
	    /// <summary>
	    /// Returns false without writing when the extension is not the graph extension, or when the
	    /// mode is Unknown or unrecognised. Only Properties mode passes newLayout on, so only it
	    /// can also capture the docking layout.
	    /// </summary>
	    private bool Save(string filepath, bool newLayout = false)
		{
			FileInfo fInfo = new FileInfo(filepath);
            if (fInfo.Extension != Resources.GraphExtension) { return false; }
	        switch (_mode)
	        {
	            case GraphMode.Unknown:
	                return false;
	            case GraphMode.Graph:
	                return SaveGraph(filepath);
	            case GraphMode.Properties:
	                return SaveGraph(filepath, newLayout);
	            case GraphMode.Library:
	                return SaveLibrary(filepath);
	            default:
	                return false;
	        }
		}

        /// <summary>
        /// Any exception, including a duplicate layer Id thrown by Dictionary.Add, is logged and
        /// reported as false. Each layer is serialised and passed through AttemptEncrypt
        /// separately, and the library is stamped with the product version rather than the short
        /// version string that graph saves use.
        /// </summary>
        private bool SaveLibrary(string filepath)
		{
			try
			{
				CaptureGraphProperties();
				LayerBaseData lbd = new LayerBaseData();
				Dictionary<Guid, LayerBase> t = new Dictionary<Guid, LayerBase>();
				foreach (LayerBase layer in _iNodeItems)
				{
					t.Add(layer.Id, layer);
				}
				Dictionary<Guid, LayerBase> n = lbd.GetDependLayers(t);
				n.Remove(Guid.Empty);
				List<LayerBase> lbs = new List<LayerBase>();
				lbs.AddRange(n.Values);
				Library l = new Library();
				l._iNodes.AddRange(lbs.Select(o => GraphLayout.AttemptEncrypt(Serializer.Serialize(o))));
                l.SagaVersion = GaeaVersion.GetProductVersion();
                GaeaProject.SaveProjectMetadata(filepath, l);
				return true;
			}
			catch (Exception e)
			{
				log.Error(e);
				return false;
			}
		}

		/// <summary>
		/// Selected layers go first, then each layer returned by the dependency lookup whose Id is
		/// not already listed; the lookup is given all nodes, not only the selection. There is no
		/// try/catch, so a duplicate Id or clipboard error reaches the caller. The clipboard text
		/// is the whole library serialised and encrypted again over the already encrypted per-layer
		/// strings.
		/// </summary>
		public void CopyToClipboard()
		{
			CaptureGraphProperties();
			LayerBaseData lbd = new LayerBaseData();
			Dictionary<Guid, LayerBase> nodesById = new Dictionary<Guid, LayerBase>();
			List<LayerBase> selectedLayers = new List<LayerBase>();
			foreach (LayerBase layer in _iNodeItems)
			{
				nodesById.Add(layer.Id, layer);
				var nvs = GetShape(layer);
				if (nvs.IsSelected)
				{
					selectedLayers.Add(layer);
				}
			}
			Dictionary<Guid, LayerBase> dependentLayers = lbd.GetDependLayers(nodesById);
			dependentLayers.Remove(Guid.Empty);
			List<LayerBase> lbs = new List<LayerBase>();
			lbs.AddRange(selectedLayers);
			foreach (var dl in dependentLayers.Where(o => lbs.All(p => p.Id != o.Key)))
			{
				lbs.Add(dl.Value);
			}
			Library l = new Library();
			l._iNodes.AddRange(lbs.Select(o => GraphLayout.AttemptEncrypt(Serializer.Serialize(o))));
			Clipboard.SetText(GraphLayout.AttemptEncrypt(Serializer.Serialize(l)));
		}

		/// <summary>
		/// Order matters: LayerData must be replaced before GetDependentTerrainsDictionary reads
		/// it, and _gpfd and _gpfname are set before ResetGraphName uses the new file. On failure
		/// the exception is logged and false returned, but steps already run, such as the docking
		/// capture, stay applied.
		/// </summary>
		private bool SaveGraph(string filepath, bool newLayout = false)
		{
			try
			{
				CaptureGraphProperties();
				PresetSaveHelper.CaptureResourcePresetData(_resourcePage);
				if (newLayout) { SaveDockingContext(); }
				LayerBaseData lbd = new LayerBaseData();
				Dictionary<Guid, LayerBase> t = new Dictionary<Guid, LayerBase>();
				foreach (LayerBase layer in _iNodeItems)
				{
					t.Add(layer.Id, layer);
				}
				Dictionary<Guid, LayerBase> n = lbd.GetDependLayers(t);
				n.Remove(Guid.Empty);
				// The saved layer list is the dependency lookup's result, not the raw _iNodeItems.
				_graphProperties.LayerData = n.Values.ToList();
                _graphProperties.SagaVersion = GaeaVersion.GetVersionStringShort();
				CaptureGraphProjects();
				_thumbPath = CaptureThumbnails();
				_gpfd = filepath;
				_gpfname = Path.GetFileNameWithoutExtension(_gpfd);
                GaeaProject.SaveProjectMetadata(filepath, _graphProperties, Controller.DataTemplates, GetDependentTerrainsDictionary());
                _controller.GraphProperties = _graphProperties;
				ResetGraphName();
				return true;
			}
			catch (Exception e)
			{
				log.Error(e);
				return false;
			}
        }

        /// <summary>
        /// Maps each terrain layer's Id to its file name without extension, for example a
        /// TerrainFile of C:\maps\ridge.r16 gives "ridge", and adds the opened file stream to the
        /// archive at GaeaProject.TempFile under that name. Layers with an empty path or a file no
        /// longer on disk are left out of both the map and the archive.
        /// </summary>
        private Dictionary<Guid, string> GetDependentTerrainsDictionary()
        {
	        Dictionary<Guid, string> fileNames = new Dictionary<Guid, string>();

	        foreach (var layer in _graphProperties.LayerData.Where(l => l.NodeType == NodeClass.Terrain))
	        {
		        var terrainFile = ((TerrainLayer)layer).TerrainFile;
                if (String.IsNullOrEmpty(terrainFile)) {continue;}
                if (!File.Exists(terrainFile)) continue;
                var stream = File.OpenRead(terrainFile);
                if (fileNames.ContainsKey(layer.Id))
                {
                    // should not be able to hit this
                    fileNames[layer.Id] = Path.GetFileNameWithoutExtension(terrainFile);
                }
                else
                {
                    fileNames.Add(layer.Id, Path.GetFileNameWithoutExtension(terrainFile));
                }
                GaeaProject.AddTerrainToArchive(GaeaProject.TempFile,
                                                Path.GetFileNameWithoutExtension(terrainFile),
                                                stream);
            }

	        return fileNames;
        }

        /// <summary>
        /// Returns true when the caller should abort. No prompt appears when the file's version is
        /// equal to or newer than the running one. For example, running 1.3 with a file from 1.2
        /// shows the prompt, and any answer but Yes returns true. Version.Parse throws on a string
        /// it cannot parse, and nothing here catches that.
        /// </summary>
        private bool SagaVersionMismatch(string fileVersion)
        {
            string shortVersion = GaeaVersion.GetVersionStringShort();
            if (System.Version.Parse(shortVersion) <= System.Version.Parse(fileVersion)) { return false; }
            MessageBoxResult result = Core.Utility.Notify($"You are trying to open a saved graph from an earlier version of SAGA.\r\nFile Version: {fileVersion}\r\nThis version: {shortVersion}\r\n\r\nSAGA will make a best effort to open it, but we recommend backing up the file first just in case.\r\nContinue?", MessageBoxButton.YesNo);
            return result != MessageBoxResult.Yes;
        }

        /// <summary>
        /// Returns false only for an unknown extension or a declined version prompt. Project files
        /// go to OpenGaea, which is async void, so true comes back before that load finishes and
        /// its errors are only logged.
        /// </summary>
        private bool Open(string filePath, bool initialResource, bool pasteValue)
        {
	        var fInfo = new FileInfo(filePath);
	        switch (fInfo.Extension)
	        {
                case Resources.GraphExtension:
		            string jsonData;
		            bool justTextJson;
		            (jsonData, justTextJson) = GraphHelper.OpenCompressedFile(filePath);
		            Graph prevGraph = Serializer.Deserialize<Graph>(jsonData);
		            if (SagaVersionMismatch(prevGraph.SagaVersion)) { return false; }
		            // Logically serialised graphs load through LoadJson and return early, skipping
		            // node deserialisation, link rebuilding and layout below.
		            if (prevGraph.IsLogicalSerializer())
		            {
			            ResetGraph();
			            LoadJson(jsonData, justTextJson);
			            _logicalEvaluation = false;
			            return true;
		            }
		            ResetGraph();
		            DeserializeNodes(prevGraph.LayerData);
		            try
		            {
			            // A paste keeps the current graph's properties, merges only extents and
			            // resolution from the file and clears layout blueprints; otherwise the
			            // file's properties replace the current ones entirely.
			            if (pasteValue)
			            {
				            GraphProperties.Extents = GraphHelper.PasteGraphExtents(prevGraph, _graphProperties);
				            GraphProperties.Resolution = GraphHelper.PasteGraphResolution(prevGraph, _graphProperties);
				            _graphProperties.LayoutBlueprints = null;
			            }
			            else
			            {
				            GraphProperties = prevGraph;
			            }
		            }
		            catch (Exception ex)
		            {
			            Core.Utility.LogException(ex);
		            }
		            finally
		            {
                        // Runs in finally so links are rebuilt and the name reset even when
                        // assigning properties threw; the links need the shapes that
                        // DeserializeNodes added above.
                        UpdateLinks();
						ResetGraphName();
		            }

		            LayoutGraphNodes();
		            LoadDockingContext();
		            _controller.LockNodes();
                    break;
                case Resources.ProjectExtension:
                    OpenGaea(filePath);
                    break;
                case Resources.PresetExtension:
                    OpenPreset(filePath, initialResource);
                    break;
                default:
                    return false;
            }
	        return true;

        }

		/// <summary>
		/// Layers are created exposed first, then by ascending Seed. Each exposed layer overwrites
		/// selPair, so the result names the exposed layer with the highest Seed: exposed seeds 3
		/// and 7 yield the Seed 7 layer's Id and shape Id. With no exposed layer both Guids stay
		/// Empty, while a null layerData returns two fresh random Guids. Null entries are skipped.
		/// </summary>
		private KeyValuePair<Guid, Guid> DeserializeNodes(IList<LayerBase> layerData, Dictionary<Guid, Guid> ltlm = null)
		{
			ltlm.Debug(nameof(ltlm));
			KeyValuePair<Guid, Guid> selPair = new KeyValuePair<Guid, Guid>(Guid.Empty, Guid.Empty);
            if (layerData == null) {
                log.Error("No layer data in file.");
                return new KeyValuePair<Guid, Guid>(Guid.NewGuid(), Guid.NewGuid());
            }
			foreach (LayerBase layer in layerData.OrderByDescending(o => o.Expose).ThenBy(o => o.Seed))
			{
				if (layer == null)
				{
					log.Error(@"Error on DeserializeGraph:
					null layer.");
					continue;
				}
				// Ids are remapped through ltlm only when a non-empty map is given; Open passes
				// none, so loaded Ids stay as saved.
				if (!ltlm.IsNullOrEmpty())
				{
					layer.Id = LayoutAdvance.GetGuidFromLtlm(ltlm, layer.Id);
					layer.LibraryMatchedID = LayoutAdvance.GetGuidFromLtlm(ltlm, layer.LibraryMatchedID);
					if (!layer.SourceMask.IsNullOrEmpty())
					{
						layer.SourceMask = LayoutAdvance.GetGuidFromLtlm(ltlm, layer.SourceMask);
					}
					if (layer.NodeType == NodeClass.Terrain)
					{
						if (layer is TerrainLayer tl)
						{
							// A terrain file missing on disk is unpacked from the project archive
							// into the local terrain folder; if no file results, the old path is
							// kept and the miss is only logged.
							if (!File.Exists(tl.TerrainFile))
							{
								string tmpfile = GaeaProject.UnpackTerrainFromArchive(GaeaProject.TempFile,
								                                                      tl.TerrainFile,
								                                                      GaeaProject.LocalTerrainFolder,
								                                                      ltlm);
								if (File.Exists(tmpfile))
								{
									tl.TerrainFile = tmpfile;
								}
								else
								{
									log.OE("Terrain file not found", tl.TerrainFile);
								}
							}
						}
					}
				}
				RadDiagramShape rds = GraphHelper.CreateShape(_controller, layer);
				_iNodeItems.Add(layer);
				// Sizes the shape to 150 by 125, or 75 by 75 for portal nodes.
				UpdateLayout(rds);
				AttachedProperties.SetGraphIndex(rds, layer.Seed);
				Add(rds);
				if (layer.Expose)
				{
					selPair = new KeyValuePair<Guid, Guid>(layer.Id, rds.Id);
					rds.IsSelected = true;
					rds.IsEnabled = true;
					rds.Focus();
				}
			}
			return selPair;
		}

		/// <summary>
		/// Clears all existing links and creates one per LinkData entry by matching its Source and
		/// Target against NodeVisual NGuids. Only items whose exact type is NodeVisual are indexed,
		/// and a duplicate NGuid makes Dictionary.Add throw. Ports are found by name with First,
		/// which throws when a saved port name no longer exists on the layer.
		/// </summary>
		private void UpdateLinks()
		{
			Dictionary<Guid, RadDiagramShape> shapeLookup = new Dictionary<Guid, RadDiagramShape>();
			var shapes = from x in Items
					   where x.GetType() == typeof(NodeVisual)
					   select x as NodeVisual;
			Links.Clear();
			foreach (NodeVisual shape in shapes)
			{
				shapeLookup.Add(shape.NGuid, shape);
			}
			foreach (var linkData in _graphProperties.LinkData)
			{
				Port fromPort = null;
				Port toPort = null;
				LayerBase fromLayer = null;
				LayerBase toLayer = null;
				RadDiagramShape fromShape;
				RadDiagramShape toShape = null;
				// When either shape is missing, a warning is logged but a connection is still
				// generated, with the unresolved shape left null.
				if (shapeLookup.TryGetValue(linkData.Source, out fromShape) && shapeLookup.TryGetValue(linkData.Target, out toShape))
				{
					NodeVisual v = fromShape as NodeVisual;
					if (v != null) fromLayer = v.GetLayer();
					if (fromLayer != null)
					{
						fromPort = fromLayer.Ports.First(p => p.Name == linkData.SourceName);
					}
					v = toShape as NodeVisual;
					if (v != null) toLayer = v.GetLayer();
					if (toLayer != null)
					{
						toPort = toLayer.Ports.First(p => p.Name == linkData.TargetName);
					}
				}
				else
				{
					log.Warn("Generated connection with possible missing layers.");
				}
				RadDiagramConnection con = ConnectorFactory.Generate(fromShape, toShape);
				PortType portType = PortType.Input;
				if (fromPort != null) portType = fromPort.PortType;

				// With both ports resolved they are used as saved. Otherwise portType falls back
				// to Input when fromPort is null, and anything but an Output fromPort swaps the
				// ends, so a null fromPort makes toPort the source.
				if (fromPort != null && toPort != null)
				{
					AttachedProperties.SetSourcePort(con, fromPort);
					AttachedProperties.SetTargetPort(con, toPort);
				}
				else if (portType != PortType.Output)
				{
					AttachedProperties.SetSourcePort(con, toPort);
					AttachedProperties.SetTargetPort(con, fromPort);
				}
				else
				{
					AttachedProperties.SetSourcePort(con, fromPort);
					AttachedProperties.SetTargetPort(con, toPort);
				}
				// The saved ConnectionIndex links the connection to its LinkData entry, which
				// disconnect handling finds by this index.
				AttachedProperties.SetGraphIndex(con, linkData.ConnectionIndex);
				GraphHelper.ConvertConStyle(toLayer,toPort?.Name, linkData);
				Links.Add(con);
			}
		}

		/// <summary>
		/// Recolours and re-adds the node, then normalises each attached link so that an Input port
		/// never sits at the source end and an Output port never sits at the target end. Only the
		/// connector position names are swapped, not the attached shapes. Links with a missing
		/// node, layer or port list are skipped.
		/// </summary>
		private void ResetConnect(NodeVisual nv)
		{
			LayerBase layer = nv.GetLayer();
			nv.Shape.Background = GraphHelper.GetColorFromNodeClass(layer.NodeType);
			nv.ContentChildren.Clear();
			Add(nv, layer);
			// Materialised with ToList because the loop removes and re-adds entries in Links.
			var links = (from x in Links
						where x.Source.Equals(nv) || x.Target.Equals(nv)
						select x).ToList();
			foreach (IConnection link in links)
			{
				int idx = AttachedProperties.GetGraphIndex(link as RadDiagramConnection);
				NodeVisual source = link.Source as NodeVisual;
                if (source == null)
                {
					log.OQ("Source Node is missing in Link.", (RadDiagramConnection)link);
                    continue;
                }
                LayerBase src = source.GetLayer();
                if (src == null) { continue; }
                var srcPorts = src.Ports;
				if (srcPorts == null) { continue; }

				NodeVisual target = link.Target as NodeVisual;
				if (target == null)
                {
					log.OQ("Target Node is missing in Link.", (RadDiagramConnection)link);
				    continue;
                }
				LayerBase tgt = target.GetLayer();
				if (tgt == null) { continue; }
				var tgtPorts = tgt.Ports;
				if (tgtPorts == null) { continue; }

				// First throws if a connector position names a port the layer no longer has.
				PortType st = srcPorts.First(p => p.Name == link.SourceConnectorPosition).PortType;
				PortType tt = tgtPorts.First(p => p.Name == link.TargetConnectorPosition).PortType;
				if (st == PortType.Input)
				{
					var p = link.SourceConnectorPosition;
					link.SourceConnectorPosition = link.TargetConnectorPosition;
					link.TargetConnectorPosition = p;
				}
				else if (tt == PortType.Output)
				{
					var p = link.SourceConnectorPosition;
					link.SourceConnectorPosition = link.TargetConnectorPosition;
					link.TargetConnectorPosition = p; 
					
				}
				// Removing and re-adding makes the diagram take the swapped positions; the graph
				// index read before removal is written back so the link still matches its LinkData
				// entry.
				RemoveLink(link);
				AddLink(link);
				AttachedProperties.SetGraphIndex(link, idx);
			}
		}

		/// <summary>
		/// Removes the connection from the group container and the query tree manager when each
		/// exists, then from Links.
		/// </summary>
		public void RemoveLink(IConnection connectionToRemove)
        {
			if (base.GroupContainer != null)
				base.GroupContainer.RemoveLink(connectionToRemove);
			if (base.QueryTreeManager != null)
				base.QueryTreeManager.RemoveLink(connectionToRemove);
			base.Links.Remove(connectionToRemove);
        }

		#endregion
	}
}
