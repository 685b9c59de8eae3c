/*
 * Drives renders through B.Current and turns each RenderCompleted event into output:
 * AnimateProperty sweeps one float property of a node and saves each preview as a numbered PNG,
 * while CaptureAllNodes selects each distinct downstream node and sends a file name through Comms.
 * Each routine attaches its handler before its loop and detaches it after. The static FileName
 * field is the only link between a loop step and its handler, which uses whatever path was set
 * last when the event fires.
 */
namespace DalsaTec.Gaea.UI;

using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Logic;

internal static partial class Animator
{
	private const float degrees = 180.0f;

	internal static int CurrentFrame = 0;

	private static string FileName = "";

	internal static int Frames { get; set; } = 170;
	internal static bool Clockwise { get; set; } = true;
	internal static void Start()
	{
		// Removing before adding keeps repeated calls from attaching the handler twice.
		B.Current.RenderCompleted -= Current_RenderCompleted;
		B.Current.RenderCompleted += Current_RenderCompleted;

		CurrentFrame = 0;
		Log.Debug("Animator.Start: Animations completed {Degrees}", degrees.ToString());
	}

	internal static void AnimateProperty(Node Node, PropertyInfo Property)
	{
		if (Property.PropertyType != typeof(float))
			return;

		_ = Property.GetCustomAttribute(typeof(ParameterAttribute));
		var val1 = 0.0f;

		var min = 0.0f;
		var max = 1.0f;
		int loops = 100;
		// With loops at 100 over 0..1, incr is 0.01, so the values run from 0.00 to 0.99 and 1.0
		// itself is never set.
		float incr = (max - min) / loops;

		var folder = DC.WorkingFolder + "\\" + Node.Name + "\\";
		Directory.CreateDirectory(folder);

		B.Current.RenderCompleted -= Current_RenderCompleted1;
		B.Current.RenderCompleted += Current_RenderCompleted1;

		for (int x = 0; x < loops; x++)
		{
			FileName = $"{folder}{Property.Name} #{x:d4}.png";

			val1 = min + (x * incr);
			Property.SetValue(Node, val1);

			Node.Invalidate();
			Np.Purge(Node);

			B.Render(Node);
		}

		B.Current.RenderCompleted -= Current_RenderCompleted1;
	}

	private static void Current_RenderCompleted1((Map? main, byte[] preview) output)
	{
		BuildContext context = BuildContext.CreateContext();
		int edge = context.Resolution.X;

		var bitmap = new WriteableBitmap(edge, edge, 96, 96, PixelFormats.Bgra32, null);
		bitmap.Lock();
		// Bgra32 takes four bytes per pixel, so an edge of 512 gives a stride of 2048 and needs
		// 1,048,576 preview bytes; the bitmap is square and sized from Resolution.X only.
		int stride = edge * 4;

		bitmap.WritePixels(
			new Int32Rect(0, 0, edge, edge),
			output.preview,
			stride,
			0
		);

		bitmap.Unlock();

		Log.Debug(FileName);
		using var fileStream = new FileStream(FileName, FileMode.Create);
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(bitmap));
		encoder.Save(fileStream);
	}

	internal static void CaptureAllNodes()
	{
		var nodes = C.Current.SelectedNodes;
		if (nodes.Length == 0)
			nodes = [C.Current.Node];

		var allTypes = new List<Node>();
		string info;
		int index;

		// The random suffix gives each run its own folder, named after the current graph file.
		info = $"{DC.WorkingFolder}uptodate_{Path.GetFileNameWithoutExtension(C.Current.Filename)}_{Utils.RandomString(15)}\\";
		Directory.CreateDirectory(info);

		B.Current.RenderCompleted -= Current_RenderCompleted2;
		B.Current.RenderCompleted += Current_RenderCompleted2;

		index = 0;
		foreach (var node in nodes)
			foreach (var n in node.DownStreamNodes())
			{
				// Skipping visited nodes captures a shared downstream node only once, so index
				// counts distinct nodes.
				if (allTypes.Contains(n))
					continue;

				Node guy = n;
				FileName = $"{info}_{index:d4}_{n.Name}.png";
				O.Graph.Dispatcher.BeginInvoke(
					DispatcherPriority.Loaded,
					() => { O.Graph.Source[guy.Id].Select(false); }
				 );

				// Two blocking half-second waits follow each queued selection before FileName
				// moves on to the next node.
				Task.Run(() => Task.Delay(500)).Wait();
				allTypes.Add(n);
				Task.Run(() => Task.Delay(500)).Wait();
				index++;
			}

		B.Current.RenderCompleted -= Current_RenderCompleted2;
	}

	private static void Current_RenderCompleted2((Map? main, byte[] preview) output)
	{
		Comms.SendString(Comms.Registry.Notification, FileName, 1.ToString());
	}
}
