/*
 * Holds one process-wide editing session in static fields: the terrain, the cache, the resource
 * manager, the renderer, the build service, the open file path, a process handle and several state
 * flags, all set once by the static constructor. Layer edits go through AddLayer, AddLayers and
 * RemoveLayer, which keep the layer list from XOU.D(YOU.D()), the per-layer cache dictionary from
 * COU.D() and the mask links between neighbouring layers in step, then raise LayerAdded or
 * LayerRemoved. Progress flows from the step counters into ReportLayerProgress and ReportProgress,
 * which limit updates to one per second except for the reset value -1, and then go out both as
 * text and as progress events. Most members hand any exception, with their arguments, to IDU and
 * rethrow it.
 */
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Models;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.World;
using Gaea.Services.Renderer;
using Gaea.Services.Unity;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace A
{
	/// <summary>
	/// Every piece of state is static, so the single instance from GetInstance carries only the
	/// instance methods AddLayers, Open and Save.
	/// </summary>
	internal sealed class EngineSession
	{
		internal delegate void LayerRemovedHandler(Guid id);

		internal delegate void LayerAddedHandler(LayerBase layer);

		internal delegate void RefreshHandler();

		internal delegate void MessageHandler(string msg);

		/// <summary>
		/// When ReportProgress raises this, total is -1, because only a percentage is known there.
		/// </summary>
		internal delegate void ProgressHandler(int current, int total);

		/// <summary>
		/// p is a truncated percentage, and layer is the current layer's name or null; see
		/// ReportProgress.
		/// </summary>
		internal delegate void LayerProgressHandler(string layer, int p);

		/// <summary>
		/// Lazy in its default mode builds the instance at most once, even when the first calls
		/// come from several threads at the same time.
		/// </summary>
		private static readonly Lazy<EngineSession> instance = new Lazy<EngineSession>(() => new EngineSession());

		private static Logger Log;

		/// <summary>
		/// Both throttle checks in ReportLayerProgress share this timestamp. Because it starts at
		/// DateTime.Now, any report other than -1 made within the first second after the class
		/// initialises is dropped.
		/// </summary>
		private static DateTime lastLayerProgress;

		/// <summary>
		/// Throttle timestamp for the Node-mode branch of ReportProgress, kept apart from
		/// lastLayerProgress.
		/// </summary>
		private static DateTime lastProgress;

		/// <summary>
		/// Current and total layer steps; BeginLayerSteps resets them and NextLayerStep advances
		/// them.
		/// </summary>
		internal static int LayerStep;

		internal static int LayerSteps;

		/// <summary>
		/// Current and total build steps; BeginBuildSteps resets them, NextBuildStep advances the
		/// current one and AddBuildStep raises the total.
		/// </summary>
		internal static int BuildStep;

		internal static int BuildSteps;

		private static Terrain terrain;

		private static GlobalCache cache;

		private static DLF resourceManager;

		private static RenderService renderer;

		private static BuildService buildService;

		private static bool isDirty;

		private static string filePath;

		private static Process unity;

		private static bool isViewport3D;

		private static bool cancellationPending;

		private static bool cancellationSucceeded;

		private static bool isPiped;

		private static LayerRemovedHandler layerRemoved;

		private static LayerAddedHandler layerAdded;

		private static RefreshHandler refresh;

		private static MessageHandler messageReceived;

		private static ProgressHandler progressChanged;

		private static LayerProgressHandler layerProgressChanged;

		private EngineSession()
		{
		}

		static EngineSession()
		{
			// Runs once, before the first use of any static member; isDirty, cancellationPending
			// and isPiped keep their default of false.
			Log = LogManager.GetCurrentClassLogger();
			lastLayerProgress = DateTime.Now;
			lastProgress = DateTime.Now;
			LayerSteps = 0;
			BuildSteps = 0;
			terrain = FSU.D();
			cache = OSU.D();
			resourceManager = new DLF();
			renderer = DSU.D();
			buildService = YSU.D();
			// filePath starts empty, so GetProjectFolder throws until a path of at least four
			// characters has been set.
			filePath = "";
			unity = BIB.D;
			isViewport3D = false;
			cancellationSucceeded = false;
		}

		/// <summary>
		/// Returns the same lazily built instance on every call.
		/// </summary>
		internal EngineSession GetInstance()
		{
			try
			{
				return instance.Value;
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		/// <summary>
		/// After VRU.D and QRU.D, sends the -1 reset on both progress channels; -1 passes both
		/// one-second throttles at once.
		/// </summary>
		internal static void Reset()
		{
			try
			{
				VRU.D(arg: false);
				QRU.D(arg: false);
				ReportLayerProgress(-1.0);
				ReportProgress(-1.0);
				return;
			}
			catch (Exception ex)
			{
				IDU.N(ex);
				throw;
			}
		}

		/// <summary>
		/// Does nothing unless RNF.J or RNF.M is set. Otherwise it registers OnTextReceived with
		/// BSU.D, so incoming text reaches MessageReceived listeners.
		/// </summary>
		internal static void StartBridge(int port = 3363)
		{
			try
			{
				if (RNF.J || RNF.M)
				{
					NSU.D(port, KYU.D(83288));
					BSU.D((string text) => OnTextReceived(text));
					USU.D(arg: false);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, port);
				throw;
			}
		}

		/// <summary>
		/// USU.D(false) runs only under RNF.J, but BFU.D runs in every case, even when StartBridge
		/// did no setup.
		/// </summary>
		internal static void StopBridge()
		{
			try
			{
				if (RNF.J)
				{
					USU.D(arg: false);
				}
				BFU.D();
				return;
			}
			catch (Exception ex)
			{
				IDU.N(ex);
				throw;
			}
		}

		/// <summary>
		/// Passes incoming bridge text to MessageReceived through OnMessage.
		/// </summary>
		private static void OnTextReceived(string text)
		{
			try
			{
				OnMessage(text);
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, text);
				throw;
			}
		}

		/// <summary>
		/// Sends only while QFU.D() is true and PipeService.kc is false; in any other state the
		/// message is dropped without notice.
		/// </summary>
		internal static void Send(string message)
		{
			try
			{
				if (QFU.D() && !PipeService.kc)
				{
					RSU.D(message);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, message);
				throw;
			}
		}

		/// <summary>
		/// Join leaves a trailing separator, so Send("a", "b") passes "a, b, ".
		/// </summary>
		internal static void Send(params string[] values)
		{
			try
			{
				Send(Join(values));
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, values);
				throw;
			}
		}

		/// <summary>
		/// Reports the current layer's percentage, or -1 to reset it. The outgoing text looks like
		/// "LAYER_PROGRESS:12.5", with the number formatted in the current culture.
		/// </summary>
		internal static void ReportLayerProgress(double progress)
		{
			DateTime now = default(DateTime);
			TimeSpan timeSpan = default(TimeSpan);
			try
			{
				// Both checks share lastLayerProgress. With QFU.D() true and 1200 ms elapsed, this
				// branch sends and resets the timestamp, so the Command check below then sees
				// about 0 ms and forwards to ReportProgress only for -1.
				if (QFU.D() && (progress == -1.0 || (timeSpan = (now = DateTime.Now).Subtract(lastLayerProgress)).TotalMilliseconds > 1000))
				{
					if (UOU.D().mv != null)
					{
						ENU.D(UOU.D().mv, progress);
					}
					RSU.D("LAYER_PROGRESS:" + progress);
					lastLayerProgress = DateTime.Now;
				}
				// In Command progress mode, layer progress is also routed into ReportProgress
				// under the same one-second limit.
				if (RNF.hs == EnumProgressType.Command)
				{
					if (progress == -1.0 || (timeSpan = (now = DateTime.Now).Subtract(lastLayerProgress)).TotalMilliseconds > 1000)
					{
						ReportProgress(progress);
						lastLayerProgress = DateTime.Now;
					}
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.O(ex, progress, now, timeSpan);
				throw;
			}
		}

		/// <summary>
		/// Converts a step into a percentage: step 3 of 4 gives 75. When steps is 0, the double
		/// division yields infinity or NaN rather than throwing.
		/// </summary>
		internal static void ReportProgress(int step, int steps)
		{
			try
			{
				ReportProgress((double)step / (double)steps * 100.0);
				return;
			}
			catch (Exception ex)
			{
				IDU.J(ex, step, steps);
				throw;
			}
		}

		/// <summary>
		/// The text channel here has no throttle: each call made while QFU.D() is true sends
		/// "PROGRESS:" followed by the value.
		/// </summary>
		internal static void ReportProgress(double progress)
		{
			DateTime now = default(DateTime);
			TimeSpan timeSpan = default(TimeSpan);
			try
			{
				if (QFU.D())
				{
					RSU.D("PROGRESS:" + progress);
				}
				if (RNF.hs == EnumProgressType.Node)
				{
					// In Node mode, listeners get at most one update per 1000 ms, or a reset (-1) at
					// once, and the update carries the current layer's name, or null when no layer is
					// current. The cast truncates, so 99.9 becomes 99 and -1 stays -1.
					if (progress == -1.0 || (timeSpan = (now = DateTime.Now).Subtract(lastProgress)).TotalMilliseconds > 1000)
					{
						LayerBase layer = UOU.D().mv;
						OnLayerProgress((layer != null) ? WNU.O(layer) : null, (int)progress);
						lastProgress = DateTime.Now;
						return;
					}
				}
				else
				{
					// Outside Node mode, every call raises ProgressChanged with the truncated
					// percentage and a total of -1, with no time limit.
					OnProgress((int)progress, -1);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.O(ex, progress, now, timeSpan);
				throw;
			}
		}

		/// <summary>
		/// Sends the name of the layer being rendered, but only while QFU.D() is true.
		/// </summary>
		internal static void ReportRenderingLayer(string layer)
		{
			try
			{
				if (QFU.D())
				{
					RSU.D("RENDERING_LAYER:" + layer);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, layer);
				throw;
			}
		}

		/// <summary>
		/// Sends the bare "RENDERING_FINISHED" marker, but only while QFU.D() is true.
		/// </summary>
		internal static void ReportRenderingFinished()
		{
			try
			{
				if (QFU.D())
				{
					RSU.D("RENDERING_FINISHED");
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.N(ex);
				throw;
			}
		}

		/// <summary>
		/// Starts a new layer count; nothing is reported until the first NextLayerStep.
		/// </summary>
		internal static void BeginLayerSteps(int steps)
		{
			try
			{
				LayerStep = 0;
				LayerSteps = steps;
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, steps);
				throw;
			}
		}

		/// <summary>
		/// The default of 1 lets a single NextBuildStep reach 100.
		/// </summary>
		internal static void BeginBuildSteps(int steps = 1)
		{
			try
			{
				BuildStep = 0;
				BuildSteps = steps;
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, steps);
				throw;
			}
		}

		/// <summary>
		/// After BeginLayerSteps(4), two calls report 2 / 4 * 100 = 50.
		/// </summary>
		internal static void NextLayerStep()
		{
			try
			{
				LayerStep++;
				ReportLayerProgress(LayerStep, LayerSteps);
				return;
			}
			catch (Exception ex)
			{
				IDU.N(ex);
				throw;
			}
		}

		/// <summary>
		/// Advances the build counter and reports it as a percentage through ReportProgress.
		/// </summary>
		internal static void NextBuildStep()
		{
			try
			{
				BuildStep++;
				ReportProgress(BuildStep, BuildSteps);
				return;
			}
			catch (Exception ex)
			{
				IDU.N(ex);
				throw;
			}
		}

		/// <summary>
		/// Raises the total without advancing, so the percentage can drop: step 2 of 4 reports 50,
		/// and after this call it reports 2 of 5, which is 40.
		/// </summary>
		internal static void AddBuildStep()
		{
			try
			{
				BuildSteps++;
				ReportProgress(BuildStep, BuildSteps);
				return;
			}
			catch (Exception ex)
			{
				IDU.N(ex);
				throw;
			}
		}

		/// <summary>
		/// Same conversion as ReportProgress(int, int), but sent to the layer channel.
		/// </summary>
		internal static void ReportLayerProgress(int step, int steps)
		{
			try
			{
				ReportLayerProgress((double)step / (double)steps * 100.0);
				return;
			}
			catch (Exception ex)
			{
				IDU.J(ex, step, steps);
				throw;
			}
		}

		/// <summary>
		/// QSU.D(layer, link) runs before the layer enters the list, and QZU.O runs only when
		/// initialize is true.
		/// </summary>
		internal static void AddLayer(LayerBase layer, bool link = true, int index = -1, bool initialize = true, bool notify = true, bool linkPrevious = false)
		{
			LayerBase item = default(LayerBase);
			Exception ex = default(Exception);
			try
			{
				QSU.D(layer, link);
				if (initialize)
				{
					QZU.O(layer);
				}
				// An empty list or an index of -1 appends. Otherwise the new layer goes after the
				// layer at index, so [A,B,C] with index 0 becomes [A,N,B,C].
				if (XOU.D(YOU.D()).Count == 0 || index == -1)
				{
					XOU.D(YOU.D()).Add(layer);
				}
				else
				{
					XOU.D(YOU.D()).Insert(index + 1, layer);
					try
					{
						// The layer that now follows the new one (B in that example) has its mask
						// output linked to the new layer, but only when KUU.D of it is non-zero.
						if (link && XOU.D(YOU.D()).Count > index + 2)
						{
							item = XOU.D(YOU.D())[index + 2];
							if (KUU.D(item) != 0)
							{
								LinkMask(item, layer);
							}
						}
					}
					catch (Exception ex2)
					{
						// A linking failure is logged and swallowed, so the layer stays in the
						// list.
						ex = ex2;
						Log.Error(ex.ToString);
					}
				}
				// linkPrevious links the new layer's mask output to the layer just before it;
				// after an append, that is the former last layer.
				if (linkPrevious && link && XOU.D(YOU.D()).Count > 1 && KUU.D(layer) != 0)
				{
					LinkMask(layer, XOU.D(YOU.D())[XOU.D(YOU.D()).IndexOf(layer) - 1]);
				}
				// An existing entry is kept, so adding a layer again with the same id does not
				// replace its cache manager.
				if (!COU.D().ContainsKey(POU.D(layer)))
				{
					COU.D().Add(POU.D(layer), JSU.D());
				}
				if (notify)
				{
					OnLayerAdded(layer);
				}
				return;
			}
			catch (Exception ex3)
			{
				IDU.I(ex3, layer, link, index, initialize, notify, linkPrevious, item, ex);
				throw;
			}
		}

		internal static void RemoveLayer(LayerBase layer)
		{
			int index = default(int);
			try
			{
				// A null layer only prunes orphaned cache entries.
				if (layer == null)
				{
					PruneCaches();
					return;
				}
				if (VUU.D(layer))
				{
					TRF.D(layer);
				}
				// LayerRemoved fires before the cache entry and the list entry are removed, so
				// handlers still find the layer in both.
				OnLayerRemoved(POU.D(layer));
				if (COU.D().ContainsKey(POU.D(layer)))
				{
					COU.D().Remove(POU.D(layer));
				}
				// The index is taken before removal; it marks the slot that the next layer moves
				// into.
				index = XOU.D(YOU.D()).IndexOf(layer);
				XOU.D(YOU.D()).Remove(layer);
				// When VSU.D(YOU.D()) is 0 and the removed layer had both a predecessor and a
				// successor, the gap is closed: removing B from [A,B,C] links C's mask output to
				// A. A layer that was not in the list gives -1 and nothing is relinked.
				if (VSU.D(YOU.D()) == 0 && index < XOU.D(YOU.D()).Count && index > 0)
				{
					LinkMask(XOU.D(YOU.D())[index], XOU.D(YOU.D())[index - 1]);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.J(ex, layer, index);
				throw;
			}
		}

		internal static void LinkMask(ILayer source, ILayer target)
		{
			try
			{
				// Acts only when the source has an OutputMask port and the target has an InputMask
				// port; in any other case it does nothing.
				if (ZNU.D(source).Any((Port o) => CRU.D(o) == PortType.OutputMask) && ZNU.D(target).Any((Port o) => CRU.D(o) == PortType.InputMask))
				{
					Port port = ZNU.D(source).First((Port o) => CRU.D(o) == PortType.OutputMask);
					CSU.D(port, PSU.D(target));
					// The link goes to the target's first Input port, not to the InputMask port
					// checked above; First throws if the target has no Input port.
					XSU.D(port, IUU.D(ZNU.D(target).First((Port o) => CRU.D(o) == PortType.Input)));
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.J(ex, source, target);
				throw;
			}
		}

		/// <summary>
		/// Drops every cache entry whose Guid matches no layer. An empty layer list removes all
		/// entries, because All is true on an empty sequence.
		/// </summary>
		internal static void PruneCaches()
		{
			List<Guid> list = default(List<Guid>);
			Dictionary<Guid, CacheManager>.KeyCollection.Enumerator enumerator = default(Dictionary<Guid, CacheManager>.KeyCollection.Enumerator);
			List<Guid>.Enumerator enumerator2 = default(List<Guid>.Enumerator);
			Guid item = default(Guid);
			try
			{
				list = new List<Guid>();
				enumerator = COU.D().Keys.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						Guid key = enumerator.Current;
						if (XOU.D(YOU.D()).All((LayerBase o) => POU.D(o) != key))
						{
							list.Add(key);
						}
					}
				}
				finally
				{
					enumerator.Dispose();
				}
				// Removal happens in this second pass because changing the dictionary while its
				// keys are being enumerated makes the enumerator throw.
				enumerator2 = list.GetEnumerator();
				try
				{
					while (enumerator2.MoveNext())
					{
						item = enumerator2.Current;
						COU.D().Remove(item);
					}
				}
				finally
				{
					enumerator2.Dispose();
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.C(ex, list, enumerator, enumerator2, item);
				throw;
			}
		}

		/// <summary>
		/// Keeps the given order when inserting: index 3 with [X,Y] puts X at 3 and Y at 4. Unlike
		/// AddLayer, it does no initialisation, linking or notification. Dictionary.Add throws on a
		/// duplicate id, and layers added before that point stay in the list.
		/// </summary>
		internal void AddLayers(LayerManager layers, int index = -1)
		{
			int num = default(int);
			try
			{
				num = 0;
				while (num < layers.Count)
				{
					if (index == -1)
					{
						XOU.D(YOU.D()).Add(layers[num]);
					}
					else
					{
						XOU.D(YOU.D()).Insert(index + num, layers[num]);
					}
					COU.D().Add(POU.D(layers[num]), JSU.D());
					num++;
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.C(ex, this, layers, index, num);
				throw;
			}
		}

		internal void Open(string path)
		{
			try
			{
				return;
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, path);
				throw;
			}
		}

		/// <summary>
		/// Forwards to Save(string) with the current FilePath.
		/// </summary>
		internal void Save()
		{
			try
			{
				Save(FilePath);
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal void Save(string path)
		{
			try
			{
				return;
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, path);
				throw;
			}
		}

		/// <summary>
		/// A plain get and set over the static field, as is every other property except FilePath.
		/// </summary>
		internal static Terrain Terrain
		{
			get
			{
				try
				{
					return terrain;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					terrain = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static GlobalCache Cache
		{
			get
			{
				try
				{
					return cache;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					cache = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static DLF ResourceManager
		{
			get
			{
				try
				{
					return resourceManager;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					resourceManager = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static RenderService Renderer
		{
			get
			{
				try
				{
					return renderer;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					renderer = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static BuildService BuildService
		{
			get
			{
				try
				{
					return buildService;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					buildService = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static bool IsDirty
		{
			get
			{
				try
				{
					return isDirty;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					isDirty = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static string FilePath
		{
			get
			{
				try
				{
					return filePath;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					filePath = value;
					// The setter also passes the file name without folder or extension to MSU.D
					// when YOU.D() is non-null, so "maps/world.abc" gives "world".
					if (YOU.D() != null)
					{
						MSU.D(YOU.D(), Path.GetFileNameWithoutExtension(filePath));
					}
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		/// <summary>
		/// Cuts the last four characters, adds "/" and creates the folder if it is missing, so
		/// "maps/world.abc" gives "maps/world/". A path shorter than four characters makes
		/// Substring throw ArgumentOutOfRangeException.
		/// </summary>
		internal static string GetProjectFolder()
		{
			string text = default(string);
			try
			{
				text = filePath.Substring(0, filePath.Length - 4) + "/";
				if (!Directory.Exists(text))
				{
					Directory.CreateDirectory(text);
				}
				return text;
			}
			catch (Exception ex)
			{
				IDU.D(ex, text);
				throw;
			}
		}

		/// <summary>
		/// Every value, the last one included, is followed by ", ", and no values gives an empty
		/// string.
		/// </summary>
		internal static string Join(params string[] values)
		{
			StringBuilder stringBuilder = default(StringBuilder);
			string[] array = default(string[]);
			int num = default(int);
			string text = default(string);
			try
			{
				stringBuilder = new StringBuilder();
				array = values;
				num = 0;
				while (num < array.Length)
				{
					text = array[num];
					stringBuilder.Append(text + ", ");
					num++;
				}
				return stringBuilder.ToString();
			}
			catch (Exception ex)
			{
				IDU.U(ex, values, stringBuilder, array, num, text);
				throw;
			}
		}

		internal static Process Unity
		{
			get
			{
				try
				{
					return unity;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					unity = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static bool IsViewport3D
		{
			get
			{
				try
				{
					return isViewport3D;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					isViewport3D = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static bool CancellationPending
		{
			get
			{
				try
				{
					return cancellationPending;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					cancellationPending = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static bool CancellationSucceeded
		{
			get
			{
				try
				{
					return cancellationSucceeded;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					cancellationSucceeded = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		internal static bool IsPiped
		{
			get
			{
				try
				{
					return isPiped;
				}
				catch (Exception ex)
				{
					IDU.N(ex);
					throw;
				}
			}
			set
			{
				try
				{
					isPiped = value;
				}
				catch (Exception ex)
				{
					IDU.D(ex, value);
					throw;
				}
			}
		}

		/// <summary>
		/// Lock-free subscription: the accessor reads the field, builds the combined delegate and
		/// swaps it in only if the field is unchanged; if not, it retries with the newer value, so
		/// concurrent subscribers never overwrite each other. RemoveLayer raises this with the
		/// layer's id.
		/// </summary>
		internal static event LayerRemovedHandler LayerRemoved
		{
			add
			{
				LayerRemovedHandler handler = layerRemoved;
				LayerRemovedHandler comparand;
				do
				{
					comparand = handler;
					LayerRemovedHandler value2 = (LayerRemovedHandler)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref layerRemoved, value2, comparand);
				}
				while ((object)handler != comparand);
			}
			remove
			{
				LayerRemovedHandler handler = layerRemoved;
				LayerRemovedHandler comparand;
				do
				{
					comparand = handler;
					LayerRemovedHandler value2 = (LayerRemovedHandler)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref layerRemoved, value2, comparand);
				}
				while ((object)handler != comparand);
			}
		}

		/// <summary>
		/// Uses the same lock-free pattern; AddLayer raises it when notify is true.
		/// </summary>
		internal static event LayerAddedHandler LayerAdded
		{
			add
			{
				LayerAddedHandler handler = layerAdded;
				LayerAddedHandler comparand;
				do
				{
					comparand = handler;
					LayerAddedHandler value2 = (LayerAddedHandler)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref layerAdded, value2, comparand);
				}
				while ((object)handler != comparand);
			}
			remove
			{
				LayerAddedHandler handler = layerAdded;
				LayerAddedHandler comparand;
				do
				{
					comparand = handler;
					LayerAddedHandler value2 = (LayerAddedHandler)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref layerAdded, value2, comparand);
				}
				while ((object)handler != comparand);
			}
		}

		/// <summary>
		/// Uses the same lock-free pattern; only OnRefresh raises it.
		/// </summary>
		internal static event RefreshHandler Refresh
		{
			add
			{
				RefreshHandler handler = refresh;
				RefreshHandler comparand;
				do
				{
					comparand = handler;
					RefreshHandler value2 = (RefreshHandler)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref refresh, value2, comparand);
				}
				while ((object)handler != comparand);
			}
			remove
			{
				RefreshHandler handler = refresh;
				RefreshHandler comparand;
				do
				{
					comparand = handler;
					RefreshHandler value2 = (RefreshHandler)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref refresh, value2, comparand);
				}
				while ((object)handler != comparand);
			}
		}

		/// <summary>
		/// Uses the same lock-free pattern; bridge text arrives here through OnTextReceived.
		/// </summary>
		internal static event MessageHandler MessageReceived
		{
			add
			{
				MessageHandler handler = messageReceived;
				MessageHandler comparand;
				do
				{
					comparand = handler;
					MessageHandler value2 = (MessageHandler)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref messageReceived, value2, comparand);
				}
				while ((object)handler != comparand);
			}
			remove
			{
				MessageHandler handler = messageReceived;
				MessageHandler comparand;
				do
				{
					comparand = handler;
					MessageHandler value2 = (MessageHandler)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref messageReceived, value2, comparand);
				}
				while ((object)handler != comparand);
			}
		}

		/// <summary>
		/// Uses the same lock-free pattern; ReportProgress raises it outside Node mode.
		/// </summary>
		internal static event ProgressHandler ProgressChanged
		{
			add
			{
				ProgressHandler handler = progressChanged;
				ProgressHandler comparand;
				do
				{
					comparand = handler;
					ProgressHandler value2 = (ProgressHandler)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref progressChanged, value2, comparand);
				}
				while ((object)handler != comparand);
			}
			remove
			{
				ProgressHandler handler = progressChanged;
				ProgressHandler comparand;
				do
				{
					comparand = handler;
					ProgressHandler value2 = (ProgressHandler)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref progressChanged, value2, comparand);
				}
				while ((object)handler != comparand);
			}
		}

		/// <summary>
		/// Uses the same lock-free pattern; ReportProgress raises it in Node mode, at most once per
		/// second except for resets.
		/// </summary>
		internal static event LayerProgressHandler LayerProgressChanged
		{
			add
			{
				LayerProgressHandler handler = layerProgressChanged;
				LayerProgressHandler comparand;
				do
				{
					comparand = handler;
					LayerProgressHandler value2 = (LayerProgressHandler)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref layerProgressChanged, value2, comparand);
				}
				while ((object)handler != comparand);
			}
			remove
			{
				LayerProgressHandler handler = layerProgressChanged;
				LayerProgressHandler comparand;
				do
				{
					comparand = handler;
					LayerProgressHandler value2 = (LayerProgressHandler)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref layerProgressChanged, value2, comparand);
				}
				while ((object)handler != comparand);
			}
		}

		internal static void OnRefresh()
		{
			try
			{
				// Copying the field to a local before the null check keeps an unsubscribe on
				// another thread from turning it null between the check and the call.
				RefreshHandler a = refresh;
				if (a != null)
				{
					ZSU.D(a);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.N(ex);
				throw;
			}
		}

		internal static void OnLayerAdded(LayerBase layer)
		{
			try
			{
				// Uses the same snapshot-then-check pattern as OnRefresh; AddLayer calls it.
				LayerAddedHandler b = layerAdded;
				if (b != null)
				{
					ASU.D(b, layer);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, layer);
				throw;
			}
		}

		internal static void OnLayerRemoved(Guid id)
		{
			try
			{
				// Uses the same snapshot pattern; it runs while the removed layer is still in the
				// list.
				LayerRemovedHandler b = layerRemoved;
				if (b != null)
				{
					ISU.D(b, id);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, id);
				throw;
			}
		}

		internal static void OnMessage(string msg)
		{
			try
			{
				// Uses the same snapshot pattern; OnTextReceived calls it with each incoming text.
				MessageHandler b = messageReceived;
				if (b != null)
				{
					HSU.D(b, msg);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.D(ex, msg);
				throw;
			}
		}

		internal static void OnProgress(int current, int total)
		{
			try
			{
				// Uses the same snapshot pattern; current is a truncated percentage.
				ProgressHandler b = progressChanged;
				if (b != null)
				{
					TSU.D(b, current, total);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.J(ex, current, total);
				throw;
			}
		}

		internal static void OnLayerProgress(string layer, int p)
		{
			try
			{
				// Uses the same snapshot pattern; layer may be null when no layer is current.
				LayerProgressHandler b = layerProgressChanged;
				if (b != null)
				{
					ESU.D(b, layer, p);
				}
				return;
			}
			catch (Exception ex)
			{
				IDU.J(ex, layer, p);
				throw;
			}
		}
	}
}
