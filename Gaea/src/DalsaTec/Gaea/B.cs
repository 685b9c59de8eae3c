/*
 * Drives the editor's preview renderer, overlay blending and node builds. Preview renders go
 * through Current: InitializeRenderer attaches Renderer_RenderCompleted, which records LastRender,
 * pushes the terrain to the viewport through TransmitTerrain and re-raises RenderCompleted. Build
 * requests share one pending slot guarded by BuildRequestLock and are drained by
 * ProcessBuildRequests, so a newer request replaces an older one that has not started.
 * VerifyAndBuild saves the project, then either exports cached results node by node or starts an
 * external build process. The remaining helpers map resolutions to list indices and report height
 * ranges.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Render;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.Resources.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Serilog;
// ReSharper disable AccessToDisposedClosure

#pragma warning disable VSTHRD200, VSTHRD100

namespace DalsaTec.Gaea
{
	// Build Engine
	
	// ReSharper disable once InconsistentNaming
	internal static partial class B
	{
		#region Fields

		/// <summary>
		/// Backing field for ShowOverlay; it is read directly by ApplyOverlay through the property.
		/// </summary>
		private static bool _showOverlay;
		
		internal static RenderIntent Intent;
		internal static RendererBase Current;
		/// <summary>
		/// Holds the loaded overlay at the 3D viewport's resolution; PreviewOverlayMap is the copy
		/// that ApplyOverlay crops and resizes to match the current preview.
		/// </summary>
		internal static Map OverlayMap;
		internal static Map PreviewOverlayMap;

		#endregion

		#region Properties

		/// <summary>
		/// While true, Render and Rerender return without rendering.
		/// </summary>
		internal static bool IsWaiting { get; set; } = false;
		
		internal static System.Numerics.Vector3[] HeightfieldClut { get; set; }
		internal static Color[] MaskClut { get; set; }
		public static bool Invert { get; set; } = false;
		public static bool UseFullRange { get; set; } = false;
		public static bool ColorErosion { get; set; } = false;
		
		internal static bool ShowOverlay
		{
			get => _showOverlay;
			set
			{
				_showOverlay = value;
				// Re-renders on the thread pool, so the overlay appears or disappears without
				// another user action.
				Task.Run(Rerender);
			}
		}
		
		/// <summary>
		/// Blend weight used by ApplyOverlay: 0 leaves the render as it is, 1 applies the full
		/// product with the overlay.
		/// </summary>
		public static float OverlayOpacity { get; set; } = 1f;
		
		#endregion
		
		#region Events

		public delegate void RenderCompletedHandler((Map map, PoolArray<byte> ldr) output, Node node);

		public static event RenderCompletedHandler RenderCompleted;

		/// <summary>Raised when the preview renderer is suspended or resumed.</summary>
		internal static event Action EngineSuspended;
		internal static event Action EngineResumed;

		/// <summary>The total build time of the graph, for the status bar.</summary>
		internal static string Elapsed => ProjectSession.TotalBuildTime;

		/// <summary>Suspends (or resumes) the preview renderer.</summary>
		internal static void SetSuspend(bool suspend = true)
		{
			// The events are raised even when no renderer exists yet.
			if (Current != null) Current.IsSuspended = suspend;
			(suspend ? EngineSuspended : EngineResumed)?.Invoke();
		}

		/// <summary>
		/// With no renderer, the state counts as not suspended, so a toggle fires EngineSuspended.
		/// </summary>
		internal static void ToggleSuspend() => SetSuspend(!(Current?.IsSuspended ?? false));
		
		#endregion

		/// <summary>
		/// Saves the file, then either exports a fully cached build or launches a build.
		/// </summary>
		internal static async Task VerifyAndBuild()
		{
			try
			{
				// The save runs on the UI dispatcher and is awaited; if the project file still
				// does not exist afterwards, nothing is built.
				await O.Shell.Dispatcher.BeginInvoke(O.Shell.SaveFile, DispatcherPriority.Render);

				if (!File.Exists(PGraph.Filename))
				{
					return;
				}

				O.ViewportArea.HideProgress();
				// A cached export is offered only when the build node is selected, the output is
				// EXR at 8192 or less, and every node is Exported or Error.
				if (PGraph.CurrentNode?.Id == PGraph.BuildNodeId && EngineFacade.BuildDefinition.Output.Type == OutputType.EXR && EngineFacade.BuildDefinition.Sizing.Resolution <= 8192 &&
				    G.Nodes.All(x => x.State is NodeState.Exported or NodeState.Error))
				{
					var saveCachedResult = await O.Shell.Dispatcher.InvokeAsync(() =>
						MboxService.MBox(O.Shell, Messages.B_SaveCachedBuild_Msg, Messages.B_SaveCachedBuild_Title,
							MessageBoxButton.YesNo, QTaskDialogIcon.Information, Messages.B_SaveCachedBuild_Footer));
					// Answering No skips the export and falls through to LaunchBuild.
					if (saveCachedResult.Result == QTaskDialogButtonResult.Yes)
					{
						DalsaTec.Gaea.Dialogs.ProgressDialog progress = null;
						await O.Shell.Dispatcher.InvokeAsync(() =>
						{
							// The dialog is created and later disposed on the UI dispatcher,
							// because it is a WPF object bound to that thread.
							progress = new DalsaTec.Gaea.Dialogs.ProgressDialog("Exporting Cached Build",
								"Exporting all assets, please wait this may take a while...");
						});
						try
						{
							try
							{
								await ExportCurrentBuild();
								// A successful export ends here without launching a build.
								return;
							}
							catch (Exception ex)
							{
								Log.Error("Cached export failed.");
								Log.Error(ex.ToString().StripColors());
								var retryResult = await O.Shell.Dispatcher.InvokeAsync(() =>
									MboxService.MBox(O.Shell, Messages.B_SaveCachedBuild_Failed_Msg,
										Messages.B_SaveCachedBuild_Failed_Title, MessageBoxButton.YesNo,
										QTaskDialogIcon.Information));
								// Answering Yes leaves the catch and falls through to LaunchBuild,
								// so a full build replaces the failed export.
								if (retryResult.Result == QTaskDialogButtonResult.Cancel ||
								    retryResult.Result == QTaskDialogButtonResult.No)
								{
									return;
								}
							}
						}
						finally
						{
							await O.Shell.Dispatcher.InvokeAsync(() =>
							{
								progress?.Dispose();
							});
						}
					}
				}
				
				// Launch build

				LaunchBuild();
			}
			catch (Exception ex)
			{
				// Any exception, including one from LaunchBuild, is shown to the user as a warning
				// rather than thrown.
				await O.Shell.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
					MboxService.MBox(O.Shell, ex.Message, "Validation failed", MessageBoxButton.OK,
						QTaskDialogIcon.Warning)));
			}
		}

		/// <summary>
		/// Picks the executable by runner type and passes the quoted project path; only the UI
		/// runner gets the -build flag. With waitForExit true, the calling thread blocks until the
		/// process ends.
		/// </summary>
		private static void LaunchBuild(SwarmRunnerType type = SwarmRunnerType.UI, bool waitForExit = true)
		{
			// Launch Process
			var startInfo = type switch
			{
				SwarmRunnerType.UI => new ProcessStartInfo($@"{Paths.Root}\Gaea.exe",
					$"-build \"{PGraph.Filename}\""),
				SwarmRunnerType.CLI => new ProcessStartInfo($@"{Paths.Root}\Gaea.Swarm.exe",
					$"\"{PGraph.Filename}\""),
				SwarmRunnerType.SwarmHost => new ProcessStartInfo($@"{Paths.Root}\Gaea.SwarmHost.exe",
					$"\"{PGraph.Filename}\""),
				_ => null
			};

			// An unknown runner type starts nothing.
			if (startInfo == null) return;

			Log.Information($"Runner set to {type}");
			Log.Information(startInfo?.FileName);
			Log.Information(startInfo?.Arguments);
			var process = Process.Start(startInfo);
			process.EnableRaisingEvents = true;

			// Wait for process to complete
			if (waitForExit)
			{
				process.WaitForExit();
				// After WaitForExit this is true, so the exit code can be read.
				if (process.HasExited)
				{
					Log.Information($@"Runner exited with: {process.ExitCode}");
				}
			}
		}

		// Exports the current build
		static async Task ExportCurrentBuild()
		{
			// Build order numbers are assigned before any node exports.
			AssignBuildOrder();
			
			if (EngineFacade.BuildDefinition.Runtime.CopyTerrain)
			{
				// copy project file
				try
				{
					Log.Debug("Copying Terrain File");
					// File.Copy does not overwrite, so an existing copy throws; the error is
					// logged and the export goes on.
					File.Copy(PGraph.Filename, $@"{PGraph.BuildDirectory}\{Path.GetFileName(PGraph.Filename)}");
				}
				catch (Exception ex)
				{
					Log.Error(ex.Message);
				}
			}

			var allNodes = G.Nodes.ToArray();
			var index = 1;
			
			foreach (var node in allNodes)
			{
				// The index starts at 1, so the last node reads 100%; for example, the 3rd of 12
				// nodes shows 25%.
				O.ViewportArea!.ViewportProgress.Progress = (float)index / (float)allNodes.Length * 100f;
				O.ViewportArea!.ViewportProgress.ProgressCompleteText = string.Format(Statuses.Progress_ExportingXofY, index, allNodes.Length, node.Name);
				// Each export runs on the thread pool and is awaited, so nodes export one after
				// another in G.Nodes order.
				await Task.Run(node.StartExport);
				index++;
			}
			
			O.UpdateStatus(Statuses.Status_BuildExported, false);
			// open output folder if option is set
			if (EngineFacade.BuildDefinition.Runtime.OpenFolder)
			{
				Process.Start("explorer.exe", PGraph.BuildDirectory);
			}
		}
		
		internal static void LoadOverlay(string filename)
		{
			OverlayMap = FileUtils.LoadHeightmap(filename, true, true);
			// Resized to the 3D viewport's resolution so that ApplyOverlay's size check can match
			// full-terrain renders.
			OverlayMap = Transformer.Resize(OverlayMap, O.Viewport3DArea.GetActual(false).Resolution);
			Task.Run(Rerender);
		}

		internal static Map ApplyOverlay(Map hdrRender)
		{
			PreviewOverlayMap = OverlayMap;
			// For a region preview, the overlay is cropped to the region and resized to the 2D
			// viewport's resolution.
			if (PGraph.CurrentPortion == CurrentPortion.Region)
			{
				PreviewOverlayMap = TileMapper.CropRegionMap(OverlayMap, (Region)Terrain.Region);
				if (PreviewOverlayMap.Resolution != O.Viewport2DArea.CurrentResolution)
				{
					PreviewOverlayMap = Transformer.Resize(PreviewOverlayMap, O.Viewport2DArea.CurrentResolution);
				}
			}

			// The overlay is blended only when shown and equal in size to the render; otherwise
			// the render is returned unchanged.
			if (ShowOverlay && PreviewOverlayMap?.Resolution == hdrRender.Resolution)
			{
				return Map.Generate(hdrRender, PreviewOverlayMap,
					(_a, _b) => MathV.Mix(_a, _a * _b, OverlayOpacity));
			}

			return hdrRender;
		}
		
		public static Float2 GetTerrainRange()
		{
			// Returns zero when there is no selected node or its cache has no data.
			if (PGraph.CurrentNode == null) return Float2.Zero;
			var map = EngineFacade.GetCache(PGraph.CurrentNode.Id)?.Data;
			if (map == null) return Float2.Zero;
			
			return GetTerrainRange(map);
		}

		public static Float2 GetTerrainRange(Map map)
		{
			map.Minimum(out var min, out var max);
			// The pair is built with the maximum first and the minimum second.
			return new Float2(max, min);
		}

		public static void ClearViewport()
		{
			if (Current == null) return;
			// Renders a fresh map at the preview resolution and sends it to the viewport, then
			// clears the 2D image.
			var map = new Map(ProjectSession.PreviewResolution, 1, 0.001f);
			var (_, ldr) = Current.GetRender(ref map, null, RenderIntent.SplinePreview);
			
			TransmitTerrain(map, ldr);
			O.View2D.image.Clear();
		}
		
		/// <summary>
		/// Maps the six build sizes to list indices 0 to 5; an unknown value gives 2, the 2048
		/// entry.
		/// </summary>
		public static int GetIndexFromResolution(BuildResolution resolution)
		{
			return resolution switch
			{
				BuildResolution.x512 => 0,
				BuildResolution.x1024 => 1,
				BuildResolution.x2048 => 2,
				BuildResolution.x4096 => 3,
				BuildResolution.x8192 => 4,
				BuildResolution.x16384 => 5,
				_ => 2
			};
		}

		public static int GetIndexFromResolution(int resolution)
		{
			return resolution switch
			{
				512 => 0,
				1024 => 1,
				2048 => 2,
				4096 => 3,
				8192 => 4,
				16384 => 5,
				_ => 2
			};
		}
		
		/// <summary>
		/// Extends the same index scheme up to 262144 (index 17); an unlisted value again gives 2.
		/// </summary>
		public static int GetIndexFromFullResolutionSet(int resolution)
		{
			return resolution switch
			{
				512 => 0,
				1024 => 1,
				2048 => 2,
				4096 => 3,
				8192 => 4,
				16384 => 5,
				24576 => 6,
				32768 => 7,
				49152 => 8,
				65536 => 9,
				73728 => 10,
				98304 => 11,
				131072 => 12,
				147456 => 13,
				163840 => 14,
				196608 => 15,
				229376 => 16,
				262144 => 17,
				_ => 2
			};
		}
		
		/// <summary>
		/// Inverse of GetIndexFromResolution for indices 0 to 5; any other index gives 2048,
		/// matching that default.
		/// </summary>
		public static int GetResolutionFromIndex(int index)
		{
			return index switch
			{
				0 => 512,
				1 => 1024,
				2 => 2048,
				3 => 4096,
				4 => 8192,
				5 => 16384,
				_ => 2048
			};
		}

		internal static void InitializeRenderer(RendererBase renderer)
		{
			if (Current != null)
			{
				// Detaches the old renderer first, so it no longer forwards its results once
				// replaced.
				Current.RenderCompleted -= Renderer_RenderCompleted;
			}
			B.Current = renderer;
			
			var map = O.Viewport3DArea.GetActual(false).Copy();
			// Renders a copy of the 3D viewport's map so the viewport data is not changed; the
			// handler is attached only after this call.
			Current.Render(ref map, null);
			
			renderer.RenderCompleted += Renderer_RenderCompleted;
		}

		private static void Renderer_RenderCompleted((Map map, PoolArray<byte> ldr) output, Node node)
		{
			// LastRender keeps the latest preview's size, channel count, node id and LDR bytes.
			LastRender.Width = output.map.Resolution.X;
			LastRender.Height = output.map.Resolution.Y;
			LastRender.Channels = output.map.NumberOfChannels;
			LastRender.Node = node.Id;
			LastRender.Bytes = output.ldr;
			
			TransmitTerrain(output.map, output.ldr);
			RaiseRenderCompleted(output, node);
		}

		internal static void Render(Node node, string Port = "Out")
		{
			// The default renderer is created on first use.
			if (Current == null)
			{
				InitializeRenderer(new RealisticRenderer());
			}

			// Requests made while waiting, rendering, loading or busy are dropped, not queued.
			if (IsWaiting ||
			    Current!.IsRendering ||
			    O.IsLoading ||
			    State.Engine == EngineState.Busy)
			{
				return;
			}

			if (node.IsHQ)
			{
				O.ViewportArea.ShowProgress();
			}

			// "Out" selects the output port; any other name is looked up among the input ports.
			Current.Render(node, Port == "Out" ? node.Out : node.FindInputPort(Port));

			if (node.IsHQ)
			{
				O.ViewportArea.HideProgress();
			}
		}
		
		public static void Rerender()
		{
			if (PGraph.CurrentNode == null) return;
			if (IsWaiting || O.IsLoading ) return;
			
			var tmpNode = PGraph.CurrentNode;
				
			if (tmpNode == null) return;
			// Node states are refreshed before rendering; the port is the one chosen in the 2D
			// viewport, or Out when that lookup gives null.
			PGraph.RefreshNodeStates();
			Current.Render(tmpNode,
				tmpNode?.GetPort(O.Shell.Viewport2DArea?.CurrentPort) ?? tmpNode?.Out);
		}

		internal static void TransmitTerrain(Map map, PoolArray<byte> ldr)
		{
			if (map == null || ldr == null) return;
			if (O.Viewport == null) return;
			// The LDR buffer must hold 3 bytes per pixel; for 1024×1024 that is 3,145,728 bytes.
			// On mismatch, the 2D viewport's map is shown with the given bytes.
			if (map.Resolution.Area * 3 != ldr.Length)
			{
				Log.Verbose("Black Render!");
				var fallbackMap = O.Shell.Viewport2DArea.GetActual();
				O.Viewport.Resolution = fallbackMap.Resolution;
				O.ViewportArea.Viewport.SetTerrain(fallbackMap, ldr, 
					new TerrainDefinition(PGraph.Document.CurrentTerrain.Terrain.Width, PGraph.Document.CurrentTerrain.Terrain.Height), true);
				O.annotationHost.OnTerrainRegenerated();
				return;
			}
			O.Viewport.Resolution = map.Resolution;
			O.ViewportArea.Viewport.SetTerrain(map, ldr, 
				new TerrainDefinition(PGraph.Document.CurrentTerrain.Terrain.Width, PGraph.Document.CurrentTerrain.Terrain.Height), true);
			O.annotationHost.OnTerrainRegenerated();
		}

		// Finds the build node if it is done, otherwise the last finished heightfield upstream of the node
		internal static Node FindNearestHeightfield(ref Node node)
		{
			// A finished build node, whether Exported or Error, takes priority over any upstream
			// node.
			if (PGraph.Nodes.ContainsKey(PGraph.BuildNodeId))
			{
				if (PGraph.Nodes[PGraph.BuildNodeId].State == NodeState.Exported ||
				    PGraph.Nodes[PGraph.BuildNodeId].State == NodeState.Error)
				{
					return PGraph.Nodes[PGraph.BuildNodeId];
				}
			}

			// The node itself is removed from its build order, so only upstream nodes are
			// searched, and the last matching one in build order wins.
			var ancestors = BuildOrchestrator.GetBuildOrder(node);
			if (ancestors.Contains(node))
			{
				ancestors.Remove(node);
			}

			return ancestors.LastOrDefault(x => x.State == NodeState.Exported && x.IsHeightfield && !x.IgnoreUnderlay);
		}

		public static void RaiseRenderCompleted((Map map, PoolArray<byte> ldr) output, Node node)
		{
			RenderCompleted?.Invoke(output, node);
		}
		
#region Safe Building

		/// <summary>
		/// One build job; Completion is set only when a caller asked to wait.
		/// </summary>
		private sealed record BuildRequest(Node Node, bool Invalidate, TaskCompletionSource? Completion = null);

		// Safely builds a node one at a time
		private static readonly Lock BuildRequestLock = new();
		/// <summary>
		/// Single slot: a new request replaces the pending one, and _buildProcessorRunning keeps to
		/// one processing loop at a time.
		/// </summary>
		private static BuildRequest? _pendingBuild;
		private static bool _buildProcessorRunning;

		internal static Task SafelyBuildNodeAsync(Node node, bool invalidate = true, bool wait = false)
		{
			// Requests made while busy or loading are dropped and report done at once.
			if (State.Engine == EngineState.Busy || O.IsLoading) return Task.CompletedTask;
			if (node == null) return Task.CompletedTask;

			// only force rendering for latest
			if (PGraph.Nodes.TryGetValue(PGraph.LastSelectedNodeId, out var activeNodeAtSubmitTime) &&
			    node.Id != activeNodeAtSubmitTime.Id)
			{
				// A non-selected node has its render tree and cache cleared, but the build goes to
				// the last selected node without invalidation.
				if (invalidate)
				{
					PGraph.InvalidateRenderTree(node);
					PGraph.CleanBuildcache(node);
				}

				node = activeNodeAtSubmitTime;
				invalidate = false;
			}

			// Continuations run asynchronously so awaiting code does not run inside the lock or on
			// the processing loop.
			var completion = wait ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
			using (BuildRequestLock.EnterScope())
			{
				// A replaced request's waiter completes successfully, though its node was not
				// built.
				_pendingBuild?.Completion?.TrySetResult();
				_pendingBuild = new BuildRequest(node, invalidate, completion);
				if (!_buildProcessorRunning)
				{
					_buildProcessorRunning = true;
					_ = Task.Run(ProcessBuildRequests);
				}
			}

			// Without wait, the caller gets a task that is already complete.
			return completion?.Task ?? Task.CompletedTask;
		}

		internal static void SafelyBuildNode(this Node node, bool invalidate = true, bool wait = false)
		{
			var task = SafelyBuildNodeAsync(node, invalidate, wait);
			if (wait)
			{
				// Blocks until the request is built, replaced, dropped or has failed; a failure is
				// rethrown here.
				task.GetAwaiter().GetResult();
			}
		}

		private static async Task ProcessBuildRequests()
		{
			try
			{
				while (true)
				{
					BuildRequest? request;
					using (BuildRequestLock.EnterScope())
					{
						// Taking and clearing the slot, and clearing the running flag on empty,
						// happen under one lock, so a submitter sees either a live loop or none.
						request = _pendingBuild;
						_pendingBuild = null;
						if (request == null)
						{
							_buildProcessorRunning = false;
							break;
						}
					}

					try
					{
						if (State.Engine == EngineState.Busy || O.IsLoading)
						{
							request.Completion?.TrySetResult();
							continue;
						}

						if (BuildOrchestrator.IsBuildPending)
						{
							// A running build is asked to cancel so the new request can start
							// sooner.
							Cancellation.RequestCancel();
						}

						// Polls about every 16 ms until the running build has ended; there is no
						// timeout, so the loop waits as long as the build takes.
						while (BuildOrchestrator.IsBuildPending)
						{
							await Task.Delay(16).ConfigureAwait(false);
						}

						using (BuildRequestLock.EnterScope())
						{
							// A newer request arrived during the wait, so this one finishes
							// without building.
							if (_pendingBuild != null)
							{
								request.Completion?.TrySetResult();
								continue;
							}
						}

						if (State.Engine == EngineState.Busy || O.IsLoading)
						{
							request.Completion?.TrySetResult();
							continue;
						}
						// Cancellation is restarted right before the build so the earlier cancel
						// request does not stop it.
						Cancellation.Restart();
						BuildOrchestrator.BuildNode(request.Node, request.Invalidate);
						request.Completion?.TrySetResult();
					}
					catch (OperationCanceledException)
					{
						// Cancellation and ArgumentNullException count as finished, not failed;
						// other errors are logged and passed to the waiter.
						request.Completion?.TrySetResult();
					}
					catch (ArgumentNullException)
					{
						request.Completion?.TrySetResult();
					}
					catch (Exception e)
					{
						Log.Error(e, $"{request.Node.Name} {request.Node.Id} >> ");
						request.Completion?.TrySetException(e);
					}
				}
			}
			finally
			{
				// If a request is left in the slot when the loop ends, a new processing loop is
				// started for it.
				using (BuildRequestLock.EnterScope())
				{
					_buildProcessorRunning = false;
					if (_pendingBuild != null)
					{
						_buildProcessorRunning = true;
						_ = Task.Run(ProcessBuildRequests);
					}
				}
			}
		}

#endregion

		// Assigns the build order
		internal static void AssignBuildOrder()
		{
			// Roots are nodes whose output is not connected. Each root's build order is numbered
			// on from the last, so a node shared by several roots keeps the number from the last
			// root visited; with roots A then B sharing X, X gets its number from B's sequence.
			var roots = PGraph.Nodes.Values.Where(x => x.Out.IsConnected == false);
			var buildOrder = 0;
			foreach (var node in roots)
			{
				var comprehensive = BuildOrchestrator.GetBuildOrder(node).ToArray();
				foreach (var orderedNode in comprehensive)
				{
					orderedNode.BuildOrder = buildOrder;
					buildOrder++;
				}
			}
		}
	}
}
