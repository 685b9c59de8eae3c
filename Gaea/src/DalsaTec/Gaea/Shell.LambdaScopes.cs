/*
 * Holds the helper objects that Shell hands out as callbacks and predicates. LambdaCache keeps no
 * state: each method reads only its argument or static session, build and UI state, so one
 * instance can serve any caller. Every other class is a scope object whose public fields the
 * caller fills in before passing one of its methods on as a delegate. HQBuildScope needs its
 * methods in order: Prepare saves node states into shell.oldStates, Build restores them after a
 * successful run, and Finish then updates the UI on the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using Hardware.Info;
using Humanizer;
using ImageMagick;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using Serilog.Events;
using static DalsaTec.Gaea.Engine.Sycl;

namespace DalsaTec.Gaea
{
	public partial class Shell : Window
	{
		/// <summary>
		/// Every member reads only its parameter or static state, so any number of callers can
		/// share one instance.
		/// </summary>
		private sealed class LambdaCache
		{
			/// <summary>
			/// Any element that is not a NodeElement, such as a connection, gives false before the
			/// node is read.
			/// </summary>
			internal bool IsStubNodeElement(Element x)
			{
				if (!(x is NodeElement nodeElement))
				{
					return false;
				}
				return nodeElement.Node.StateOverride == StateOverride.Bypassed;
			}

			internal void ResetCursor()
			{
				// Setting OverrideCursor to null lets WPF use each element's own cursor again.
				global::System.Windows.Input.Mouse.OverrideCursor = null;
			}

			internal bool RequiresBaking(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				return x.Metadata.RequiresBaking;
			}

			internal bool IsNotBypassed(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				return x.StateOverride != StateOverride.Bypassed;
			}

			internal bool HasNoGraphTab(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				// All returns true on an empty tab list, so if the terrain has no graph tabs every
				// node counts as having none.
				return global::System.Linq.Enumerable.All(ProjectSession.Terrain.GraphTabs, (DalsaTec.Gaea.Engine.Fx.GraphTab g) => g.Index != x.GraphIndex);
			}

			internal int NodeId(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				return x.Id;
			}

			internal int NodeGraphIndex(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				return x.GraphIndex;
			}

			internal int TabIndex(DalsaTec.Gaea.Engine.Fx.GraphTab x)
			{
				return x.Index;
			}

			internal void OpenDownloadPage(QTaskDialogLinkClick a)
			{
				global::System.Diagnostics.Process.Start("explorer.exe", "https://downloads.example/download");
			}

			internal void RefreshPreviews()
			{
				NodeUtility.Refresh(false);
			}

			internal void RestoreCamera()
			{
				// A zero orbit is taken to mean no saved camera, so the viewport keeps its current
				// view.
				if (ProjectSession.Document.CurrentTerrain.State.Viewport.Camera.Orbit != Float3.Zero)
				{
					CameraPreset camera = ProjectSession.Document.CurrentAsset.State.Viewport.Camera;
					// The orbit is passed as Y, X, Z, so an orbit of (10, 20, 30) becomes
					// CameraPosition(20, 10, 30, ...); if no viewport exists, the null-conditional
					// call does nothing.
					O.Viewport?.SetCamera(new CameraPosition(camera.Orbit.Y, camera.Orbit.X, camera.Orbit.Z, new System.Numerics.Vector3(camera.Settings.X, camera.Settings.Y, camera.Settings.Z)));
				}
			}

			internal void RefreshGraph()
			{
				O.Graph.RefreshAll();
			}

			internal int NodeIdOf(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				return x.Id;
			}

			internal string PortName(DalsaTec.Gaea.Engine.Fx.Port x)
			{
				return x.Name;
			}

			internal string PortNameOf(DalsaTec.Gaea.Engine.Fx.Port x)
			{
				return x.Name;
			}

			internal bool IsNotConnection(Element x)
			{
				return !(x is ConnectionElement);
			}

			internal bool IsNode(Element x)
			{
				return x is NodeElement;
			}

			internal bool IsConnection(Element x)
			{
				return x is ConnectionElement;
			}

			internal bool IsCurrentGraph(DalsaTec.Gaea.Controls.TVIGraph x)
			{
				return x.Id == PropertiesView.SelectedDocumentId;
			}

			internal bool IsExactNodeA(Element x)
			{
				// Comparing exact types leaves out subclasses of NodeElement, which the `is`
				// checks such as IsNodeA accept.
				return x.GetType() == typeof(NodeElement);
			}

			internal bool IsNodeA(Element x)
			{
				return x is NodeElement;
			}

			internal float PositionYA(Element x)
			{
				return x.Position.Y;
			}

			internal float PositionXA(Element x)
			{
				return x.Position.X;
			}

			internal bool IsExactNodeB(Element x)
			{
				return x.GetType() == typeof(NodeElement);
			}

			internal bool IsNodeB(Element x)
			{
				return x is NodeElement;
			}

			internal float PositionYB(Element x)
			{
				return x.Position.Y;
			}

			internal float PositionXB(Element x)
			{
				return x.Position.X;
			}

			internal bool IsExactNodeC(Element x)
			{
				return x.GetType() == typeof(NodeElement);
			}

			internal bool IsNodeC(Element x)
			{
				return x is NodeElement;
			}

			internal float PositionYC(Element x)
			{
				return x.Position.Y;
			}

			internal float PositionXC(Element x)
			{
				return x.Position.X;
			}

			internal bool IsBypassedBakingNode(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				// Together with IsActiveBakingNode this splits the nodes that need baking by their
				// bypass state, so no node matches both.
				if (x.StateOverride == StateOverride.Bypassed)
				{
					return x.Metadata.RequiresBaking;
				}
				return false;
			}

			internal async Task RunPendingAsync()
			{
				await B.SafelyBuildNodeAsync(ProjectSession.ActiveNode, false, true);
			}

			internal decimal MemoryCapacity(Memory x)
			{
				return x.Capacity;
			}

			internal bool IsNotStubCached(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				return x.State != NodeState.Stubbed;
			}

			internal bool IsStubNode(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				return x.StateOverride == StateOverride.Bypassed;
			}

			internal bool IsMacro(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				return x is DalsaTec.Gaea.Nodes.Macro;
			}

			internal bool IsNotConnectionType(Element x)
			{
				return x.Type != ElementType.Connection;
			}

			internal void LogRecovery(string message)
			{
				Log.Debug("[Serialization Recovery] " + message);
			}

			internal KeyValuePair<string, double> MaxByValue(KeyValuePair<string, double> l, KeyValuePair<string, double> r)
			{
				// l wins only when it is strictly greater, so ties go to r: with l=("a",2) and
				// r=("b",2) the result is ("b",2).
				if (!(l.Value > r.Value))
				{
					return r;
				}
				return l;
			}

			internal bool IsGpu(DeviceInfo x)
			{
				// Only discrete GPUs match; integrated and CPU devices are left out.
				return x.DeviceType == DeviceType.GpuDiscrete;
			}

			internal void UpdateAboutButton()
			{
				O.Shell.bAbout.Content = $"Gaea {App.GaeaVersion} ({App.GaeaVersion.Revision}) {ProjectSession.GetLicenseEdition()}";
			}

			internal bool IsActiveBakingNode(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				if (x.Metadata.RequiresBaking)
				{
					return x.StateOverride != StateOverride.Bypassed;
				}
				return false;
			}
		}

		/// <summary>
		/// The caller must set lastNode before Build runs, because Build reads the field at call
		/// time.
		/// </summary>
		private sealed class BuildNodeScope
		{
			public DalsaTec.Gaea.Engine.Fx.Node lastNode;

			internal BuildResult Build()
			{
				return BuildOrchestrator.BuildNode(lastNode, false, null);
			}
		}

		private sealed class GroupLookupScope
		{
			public NodeElement nodeElement;

			internal bool IsOwnerGroup(GroupElement x)
			{
				return x.Group.Id == nodeElement.Group;
			}
		}

		private sealed class FileNameScope
		{
			public string fileName;

			/// <summary>
			/// Both setters write the same field, so the last one called decides fileName.
			/// </summary>
			internal void StoreFileName(string f)
			{
				fileName = f;
			}

			internal void StoreFileNameAlt(string f)
			{
				fileName = f;
			}
		}

		private sealed class GraphTabScope
		{
			public DalsaTec.Gaea.Engine.Fx.Node x;

			internal bool IsOtherTab(DalsaTec.Gaea.Engine.Fx.GraphTab g)
			{
				return g.Index != x.GraphIndex;
			}
		}

		private sealed class ThumbnailScope
		{
			/// <summary>
			/// Read as packed 8-bit RGB, so it must hold resolution.X * resolution.Y * 3 bytes.
			/// </summary>
			public PoolArray<byte> rgb;

			public Resolution resolution;

			public string filename;

			internal async Task SaveThumbnailAsync()
			{
				// The buffer is read only after the 2.5 second delay, so it must stay valid until
				// then.
				await Task.Delay(2500);
				try
				{
					using MagickImage image = new MagickImage((ReadOnlySpan<byte>)rgb, new PixelReadSettings((uint)resolution.X, (uint)resolution.Y, StorageType.Char, PixelMapping.RGB));
					// ImageMagick geometry keeps the aspect ratio by default, so the thumbnail
					// fits inside 1024x1024 rather than being stretched to it.
					image.Resize(new MagickGeometry(1024u, 1024u));
					await image.WriteAsync(filename);
				}
				catch (Exception)
				{
				}
			}
		}

		private sealed class ImportedGroupScope
		{
			public KeyValuePair<int, int> importedGroup;

			internal bool IsImportedGroup(GroupElement x)
			{
				// Only the Value of the pair is compared with the group id; the Key is not used.
				return x.Id == importedGroup.Value;
			}
		}

		private sealed class GroupChildrenScope
		{
			public GroupElement groupElement;

			public Func<NodeElement, bool> nodeFilter;

			public Func<NoteElement, bool> noteFilter;

			internal bool ContainsNode(NodeElement nodeElement)
			{
				return groupElement.Group.Children.Contains(nodeElement.Id);
			}

			internal bool ContainsNote(NoteElement noteElement)
			{
				return groupElement.Group.Children.Contains(noteElement.Id);
			}
		}

		private sealed class ConnectionScope
		{
			public ConnectionElement ce;

			internal bool IsTarget(int i)
			{
				// Target is the input port, and its Parent is the node that receives the
				// connection.
				return i == ce.Connection.Target.Parent.Id;
			}

			internal bool IsSource(int i)
			{
				// Connection.Parent is the output port, and its Parent is the node that sends.
				return i == ce.Connection.Parent.Parent.Id;
			}
		}

		private sealed class ErrorScope
		{
			public Shell shell;

			public Exception ex;

			internal void ShowError()
			{
				shell.ShowAlert("Error!", ex.Message, AlertType.Error);
			}
		}

		private sealed class ModifierScope
		{
			public DalsaTec.Gaea.Engine.Fx.Node node;

			internal void SetParent(Modifier x)
			{
				x.Parent = node;
			}
		}

		private sealed class ConnectionRecordScope
		{
			public ConnectionRecord record;

			internal bool IsSourcePort(Port x)
			{
				// The name has to match and the port must carry the Out flag; HasFlag means a port
				// flagged both In and Out matches here and in IsTargetPort.
				if (x.Name == record.FromPort)
				{
					return x.Type.HasFlag(PortType.Out);
				}
				return false;
			}

			internal bool IsTargetPort(Port x)
			{
				if (x.Name == record.ToPort)
				{
					return x.Type.HasFlag(PortType.In);
				}
				return false;
			}
		}

		private sealed class RevealFileScope
		{
			public string filename;

			internal void Reveal()
			{
				// Explorer's /select switch opens the folder with the file highlighted; the quotes
				// keep paths with spaces whole.
				global::System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + filename + "\"");
			}
		}

		private sealed class PersistentErrorScope
		{
			public Exception ex;

			public Shell shell;

			internal void ShowError()
			{
				// With autoDismiss off, the alert stays until the user closes it, unlike
				// ErrorScope.
				shell.ShowAlert("Error!", ex.Message, AlertType.Error, autoDismiss: false);
			}
		}

		private sealed class OrphanScope
		{
			public IEnumerable<DalsaTec.Gaea.Engine.Fx.Node> orphans;

			internal bool IsBakingNonOrphan(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				// Orphans are matched by Id, so a different object that has the same Id still
				// counts as an orphan.
				return x.Metadata.RequiresBaking && global::System.Linq.Enumerable.All(orphans, (DalsaTec.Gaea.Engine.Fx.Node y) => y.Id != x.Id);
			}
		}

		private sealed class BookmarkScope
		{
			public int bookmark;

			public Shell shell;

			internal void Open()
			{
				shell.BookmarkClicked(bookmark, remove: false);
			}

			internal void Replace()
			{
				shell.BookmarkClicked(bookmark, remove: true);
			}
		}

		private sealed class ErrorScopeB
		{
			public Shell shell;

			public Exception ex;

			internal void ShowError()
			{
				shell.ShowAlert("Error!", ex.Message, AlertType.Error);
			}
		}

		private sealed class GoToBookmarkScope
		{
			public Shell shell;

			public int nodeId;

			internal void Go()
			{
				shell.GoToBookmark(nodeId);
			}
		}

		private sealed class LicenseReleaseScope
		{
			public Shell shell;

			public DispatcherFrame frame;

			internal async Task ReleaseAsync()
			{
				try
				{
					try
					{
						await ProjectSession.ReleaseLicenseAsync(false);
					}
					catch (Exception ex)
					{
						Log.Verbose("action-ACF88D" + ": " + ex);
						MboxService.MBox(shell, "Error releasing floating license: " + ex.Message, "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
					}
				}
				finally
				{
					frame.Continue = false;
				}
			}
		}

		private sealed class DeviceScope
		{
			public List<DeviceInfo> devices;

			public Shell shell;

			internal bool IsActive(DeviceInfo gpu)
			{
				// Devices are matched by Id, not by reference.
				return global::System.Linq.Enumerable.Any(devices, (DeviceInfo active) => active.Id == gpu.Id);
			}
		}

		private sealed class BestDeviceScope
		{
			public string bestDevice;

			public DeviceScope deviceScope;

			internal bool IsNotBest(DeviceInfo x)
			{
				return x.Id != bestDevice;
			}

			internal void ShowDisabledWarning()
			{
				WPF.Visible(deviceScope.shell.btnCPU);
				// The Id is split on "/" and the next-to-last segment is shown; for "a/b/c" the
				// button reads "[b] is disabled!".
				deviceScope.shell.btnCPU.Content = $"[{bestDevice.Split("/")[^2]}] is disabled!";
			}
		}

		private sealed class DiscreteGpuScope
		{
			public DeviceInfo[] discreteGpus;

			public bool anyActive;

			public DeviceScope deviceScope;

			internal void UpdateWarning()
			{
				// The warning appears only when discrete GPUs exist and none are active; a single
				// GPU is named, and two or more get the general message.
				if (discreteGpus.Length != 0 && !anyActive)
				{
					WPF.Visible(deviceScope.shell.btnCPU);
					deviceScope.shell.btnCPU.Content = ((discreteGpus.Length == 1) ? ("[" + discreteGpus[0].DeviceName + "] is disabled!") : "All Discrete GPUs are disabled!");
				}
				else
				{
					WPF.Collapse(deviceScope.shell.btnCPU);
				}
			}
		}

		private sealed class OrphanScopeB
		{
			public IEnumerable<DalsaTec.Gaea.Engine.Fx.Node> orphans;

			internal bool IsBakingNonOrphan(DalsaTec.Gaea.Engine.Fx.Node x)
			{
				if (x.Metadata.RequiresBaking)
				{
					return global::System.Linq.Enumerable.All(orphans, (DalsaTec.Gaea.Engine.Fx.Node y) => y.Id != x.Id);
				}
				return false;
			}
		}

		private sealed class PersistentErrorScopeB
		{
			public Exception ex;

			public Shell shell;

			internal void ShowError()
			{
				shell.ShowAlert("Error!", ex.Message, AlertType.Error, autoDismiss: false);
			}
		}

		private sealed class HQBuildScope
		{
			public DalsaTec.Gaea.Engine.Fx.Node[] tree;

			public Shell shell;

			public Action finishAction;

			/// <summary>
			/// Prepare must run before Build, because Build restores the states saved here.
			/// </summary>
			internal void Prepare()
			{
				foreach (DalsaTec.Gaea.Engine.Fx.Node node in tree)
				{
					// Bypassed nodes always refresh; other nodes refresh only in the Finished or
					// Script state.
					bool needsRefresh = node.StateOverride == StateOverride.Bypassed;
					if (!needsRefresh)
					{
						switch (node.State)
						{
						case NodeState.Finished:
						case NodeState.Script:
							needsRefresh = true;
							break;
						default:
							needsRefresh = false;
							break;
						}
					}
					// The 8K preview is rebuilt only when Refresh reports true.
					if (needsRefresh && NodeUtility.Refresh(node))
					{
						Shell.Recreate8KPreview(node);
					}
					// A node with no "Out" output has its state saved and is set to Ready so the
					// build includes it.
					if (ProjectSession.GetOutput(node.Id, "Out") == null)
					{
						shell.oldStates.Add(node, node.State);
						node.State = NodeState.Ready;
					}
				}
			}

			internal void Build()
			{
				// Nodes are marked and states restored only when the build returns OK; on any
				// other result the nodes keep the Ready state set in Prepare.
				if (BuildOrchestrator.RunBuild(ProjectSession.ActiveNode, BuildOrchestrator.CurrentContext) == BuildResult.OK)
				{
					foreach (DalsaTec.Gaea.Engine.Fx.Node node in tree)
					{
						if (ProjectSession.GetOutput(node.Id, "Out") != null)
						{
							node.IsHQ = true;
						}
						if (shell.oldStates.ContainsKey(node))
						{
							node.State = shell.oldStates[node];
						}
					}
				}
				// The Finish delegate is made once and reused, and it runs on the UI thread at
				// Render priority; isHQBuild is cleared as soon as it is queued, before Finish
				// runs.
				shell.Dispatcher.BeginInvoke(DispatcherPriority.Render, finishAction ?? (finishAction = Finish));
				shell.isHQBuild = false;
			}

			internal void Finish()
			{
				// The progress window is closed and the field cleared before the HQ flags are
				// copied to the node elements.
				shell._px?.Close();
				shell._px = null;
				foreach (DalsaTec.Gaea.Engine.Fx.Node node in tree)
				{
					if (node.IsHQ)
					{
						ElementHelper.NodeElement(node).IsHQ = true;
					}
				}
				NodeUtility.RefreshNodes();
				// A new BuildContext keeps the next build from reusing this run's context.
				BuildOrchestrator.CurrentContext = new BuildContext();
			}
		}

		private sealed class CacheClearScope
		{
			public Shell shell;

			public long memAll;

			internal void OnElapsed(object a, ElapsedEventArgs b)
			{
				// The timer raises Elapsed off the UI thread, so the alert is sent to the
				// dispatcher.
				shell.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ShowResult));
			}

			internal void ShowResult()
			{
				long memNow = Process.GetCurrentProcess().WorkingSet64;
				// memAll is the working set taken earlier; 800 MB then and 600 MB now reports 200
				// MB freed, while 5000 bytes or less, or a negative value, gives the negative
				// message.
				long freed = memAll - memNow;
				shell.ShowAlert("Cache", (freed > 5000) ? string.Format(Messages.Shell_ClearCache_ResultPositive, freed.Bytes().Humanize()) : Messages.Shell_ClearCache_ResultNegative, AlertType.Information, autoDismiss: false);
			}
		}

		private sealed class SaveCopyScope
		{
			public Shell shell;

			public string old;

			internal void SaveAs(string f)
			{
				// FileName is switched to f only for the save, then set back so the open project
				// keeps its own path.
				ProjectSession.FileName = f;
				shell.SaveFile();
				ProjectSession.FileName = old;
				shell.UpdateProjectName(null);
			}
		}
	}
}
