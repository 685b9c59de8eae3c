/*
 * Runs a native erosion simulation on the second input heightfield and returns four maps: the
 * eroded terrain, deposit, wear and flow. InitializeLayer registers named parameters and three
 * extra output ports. Process copies the input into a working list, and Erode fills that list in
 * place. Erode paints two circular source images with ImageMagick, runs ErosionWrapper, rescales
 * the result to the source's height range, and blends the original back in through a circular
 * mask. BlendState carries the arrays and the owning layer that both the drawing and the per-pixel
 * blend read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Processors.Utilities;
using Gaea.Utility;
using ImageMagick;
using NLog;
using DalsaTec;

namespace Gaea.Layers.Water
{
	/// <summary>
	/// Erosion node flagged as heavy, native and multi-output, so the host treats it as an
	/// expensive node that produces several maps.
	/// </summary>
	[Serializable]
	public class Headwaters : LayerBase
	{
		public Headwaters()
		{
			base.Title = "Headwaters";
			base.NodeClass = NodeClass.Water;
			base.IsErosion = true;
			base.IsHeavy = true;
			base.Complexity = 3;
			base.UsesNativeCode = true;
			base.IsMultiOutput = true;
			base.IsExperimental = false;
		}

		/// <summary>
		/// Parameter names are the lookup keys for GetFloat, GetInt and GetBool in Erode and
		/// DrawSource, so renaming one here breaks the read that uses it.
		/// </summary>
		public override void InitializeLayer()
		{
			Headwaters headwaters = this;
			ParamList paramList = new ParamList();
			ParamList paramList1 = paramList;
			PTitle item = new PTitle("Main parameters", false);
			item.IsCollapsible = true;
			paramList1.Add((Parameter)item);
			ParamList paramList2 = paramList;
			PDouble item2 = new PDouble("Amount", 0.5, 0.0, 1.0, false);
			item2.Category = ParamCategory.Get("amount");
			item2.SmallChange = 0.01;
			item2.ToolTip = "Amount of terrain affected";
			paramList2.Add((Parameter)item2);
			ParamList paramList3 = paramList;
			PDouble item3 = new PDouble("Transport", 0.5, 0.0, 1.0, false);
			item3.Category = ParamCategory.Get("transport");
			paramList3.Add((Parameter)item3);
			ParamList paramList4 = paramList;
			PDouble item4 = new PDouble("Morphology", 0.5, 0.0, 1.0, false);
			item4.Category = ParamCategory.Get("morphology");
			paramList4.Add((Parameter)item4);
			ParamList paramList5 = paramList;
			PTitle item5 = new PTitle("Search Flow", false);
			item5.IsCollapsible = true;
			paramList5.Add((Parameter)item5);
			ParamList paramList6 = paramList;
			PDouble item6 = new PDouble("Search Flow", 0.5, 0.0, 1.0, false);
			item6.Category = ParamCategory.Get("flow");
			paramList6.Add((Parameter)item6);
			ParamList paramList7 = paramList;
			PDouble item7 = new PDouble("Initial Flow", 0.5, 0.0, 1.0, false);
			item7.Category = ParamCategory.Get("flow-init");
			paramList7.Add((Parameter)item7);
			ParamList paramList8 = paramList;
			PDouble item8 = new PDouble("Inertia", 0.5, 0.0, 1.0, false);
			item8.Category = ParamCategory.Get("inertia");
			paramList8.Add((Parameter)item8);
			paramList.Add((Parameter)new PTitle("Settings", false));
			// When Optimize is on, Erode takes task counts from hardware tuning and ignores the
			// two manual task parameters below.
			paramList.Add((Parameter)new PBool("Optimize", true));
			ParamList paramList9 = paramList;
			PInt item9 = new PInt("Iterations", 35, 1, 100);
			item9.Category = ParamCategory.Get("iterations");
			paramList9.Add((Parameter)item9);
			ParamList paramList10 = paramList;
			PInt item10 = new PInt("Parallel Tasks", 10, 1, 100);
			item10.Category = ParamCategory.Get("tasks");
			paramList10.Add((Parameter)item10);
			ParamList paramList11 = paramList;
			PInt item11 = new PInt("Parallel Task Iterations", 10, 1, 100);
			item11.Category = ParamCategory.Get("task-iterations");
			paramList11.Add((Parameter)item11);
			paramList.Add((Parameter)new PTitle("Flow", false));
			ParamList paramList12 = paramList;
			PDouble item12 = new PDouble("X", 0.5, 0.0, 1.0, false);
			item12.Category = ParamCategory.Get("source");
			paramList12.Add((Parameter)item12);
			ParamList paramList13 = paramList;
			PDouble item13 = new PDouble("Y", 0.5, 0.0, 1.0, false);
			item13.Category = ParamCategory.Get("source");
			paramList13.Add((Parameter)item13);
			ParamList paramList14 = paramList;
			PDouble item14 = new PDouble("Spread", 0.5, 0.0, 1.0, false);
			item14.Category = ParamCategory.Get("source");
			paramList14.Add((Parameter)item14);
			ParamList paramList15 = paramList;
			PDouble item15 = new PDouble("Erosion", 0.5, 0.0, 1.0, false);
			item15.Category = ParamCategory.Get("source");
			paramList15.Add((Parameter)item15);
			ParamList paramList16 = paramList;
			PDouble item16 = new PDouble("Channeling", 0.5, 0.0, 1.0, false);
			item16.Category = ParamCategory.Get("channeling");
			paramList16.Add((Parameter)item16);
			ParamList paramList17 = paramList;
			PTitle item17 = new PTitle("Advanced", false);
			item17.IsCollapsible = true;
			paramList17.Add((Parameter)item17);
			paramList.Add((Parameter)new PSeed("Seed", 0));
			paramList.Add((Parameter)new PBool("Dynamic Slope", false));
			headwaters.Parameters = paramList;
			// Default ports come first; the three mask outputs added after them are the names
			// Process writes besides Primary.
			base.SetupDefaultPorts();
			PortList portList = this.Outputs;
			Port port = new Port("Input", 0, PortType.Mask, false);
			port.Format = DisplayFormat.Standard;
			portList.Add(port);
			PortList portList2 = this.Outputs;
			Port port2 = new Port("Terrain", 0, PortType.Mask, false);
			port2.Format = DisplayFormat.Standard;
			portList2.Add(port2);
			PortList portList3 = this.Outputs;
			Port port3 = new Port("Flow", 0, PortType.Mask, false);
			port3.Format = DisplayFormat.Standard;
			portList3.Add(port3);
		}

		[HandleProcessCorruptedStateExceptions]
		public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
		{
			base.StartProgress();
			// Bails out when the first input holds more samples than the build resolution allows.
			int length = h[0].Data.Length;
			Vector2D size = context.Resolution;
			int width = size.X;
			size = context.Resolution;
			if (length > width * size.Y)
			{
				return false;
			}
			// The working copy comes from h[1], so erosion runs on the second input and the
			// incoming array stays unmodified.
			float[] cost = h[1].Data.Clone() as float[];
			// Slots 1 to 3 start zeroed. If ErodeTerrain throws, Erode returns early and these
			// zeros and the unmodified copy are what get written below.
			List<float[]> list = new List<float[]>() { cost, new float[cost.Length], new float[cost.Length], new float[cost.Length] };
			if (h.Length > 3)
			{
				// A fourth input is appended but is overwritten by Erode's flow result.
				list.Add(h[3].Data);
			}
			size = context.Resolution;
			// Erode replaces list entries 0 to 3 in place, so the writes below read the eroded
			// arrays.
			Erode(ref list, size.X);
			base.WriteOutput(context, "Primary", h[0], Heightfield.FromArray(list[0]), mask, false);
			base.WriteOutput(context, "Input", h[1], Heightfield.FromArray(list[1]), mask, false);
			base.WriteOutput(context, "Terrain", h[2], Heightfield.FromArray(list[2]), mask, false);
			// With no fourth input, the flow output falls back to h[0] as its reference.
			base.WriteOutput(context, "Flow", h.Length > 3 ? h[3] : h[0], Heightfield.FromArray(list[3]), mask, false);
			size = context.Resolution;
			// Forces a full compacting collection after very large builds to release the big
			// temporary arrays.
			if (size.X > 4096)
			{
				GC.Collect(2, GCCollectionMode.Forced, true, true);
			}
			return true;
		}

		private void Erode(ref List<float[]> heights, int resolution)
		{
			BlendState state = new BlendState();
			state.Owner = this;
			CppEvent cppEvent = new CppEvent();
			// The same handler chosen here must be detached at the end. Removal matches by
			// delegate equality on the static method.
			if (RuntimeSettings.Host == HostMode.Standalone)
			{
				cppEvent.E += new CppEvent.Del(ProgressHandlers.OnConsoleProgress);
			}
			else
			{
				cppEvent.E += new CppEvent.Del(ProgressHandlers.OnProgress);
			}
			ErosionWrapper erosionWrapper = new ErosionWrapper();
			erosionWrapper.SetEvent(cppEvent);
			int parallelTasks;
			int taskIterations;
			if (base.GetBool("Optimize", false))
			{
				// Both counts derive from the detected core count instead of the user's parallel
				// settings.
				parallelTasks = (int)Tuning.GetParallelTasks(Tuning.GetCoreCount(Hardware.Current()));
				taskIterations = (int)Tuning.GetTaskIterations(Tuning.GetCoreCount(Hardware.Current()));
			}
			else
			{
				parallelTasks = base.GetInt("Parallel Tasks");
				taskIterations = base.GetInt("Parallel Task Iterations");
			}
			// Assumes a square grid, for example 1,048,576 samples giving Size 1024.
			state.Size = (int)Math.Sqrt((double)heights[0].Length);
			// Several sliders are scaled before passing: Morphology and Search Flow by 2000 (0.5
			// gives 1000) and Channeling by 10 (0.5 gives 5). The remaining literals are fixed
			// settings for the native solver.
			erosionWrapper.SetVars(state.Size, base.GetInt("Seed"),
				(double)parallelTasks, (double)base.GetInt("Iterations"),
				(double)base.GetFloat("Amount"), (double)base.GetFloat("Transport"), (double)(base.GetFloat("Morphology") * 2000f), (double)(base.GetFloat("Search Flow") * 2000f), (double)base.GetFloat("Inertia"), (double)base.GetFloat("Initial Flow"), false, 1.0, 6.0, 1.0, 0.5,
				(double)base.GetFloat("Erosion"), true, false, 0, false, 30, false, 7.0, 0.0, 0.0, 0.0,
				false, (double)(base.GetFloat("Channeling") * 10f), 100.0, 0.0, false, 1.0,
				(double)taskIterations);
			ShaperCore shaper = new ShaperCore();
			state.Source = heights[0];
			float sourceMin;
			float sourceMax;
			// The source range is captured before erosion so the result can later be mapped back
			// onto it.
			shaper.GetRange(state.Source, state.Size, out sourceMin, out sourceMax);
			float[] sources;
			using (MagickImage magickImage = new MagickImage(MagickColors.Black, state.Size, state.Size))
			{
				// The small circle defines the erosion source points. For Spread 0.5 and Size
				// 1024, radius is 5120.
				float radius = base.GetFloat("Spread") * (state.Size * 10f);
				state.DrawSource(magickImage, radius);
				sources = new ArrayResampler().Normalize(ImageConverter.ToFloatArray(magickImage), state.Size, 255f, 0);
			}
			using (MagickImage magickImage2 = new MagickImage(MagickColors.Black, state.Size, state.Size))
			{
				// Same centre with a 20 times larger radius. This image becomes the blend mask,
				// not a source.
				float radius2 = base.GetFloat("Spread") * (state.Size * 200f);
				state.DrawSource(magickImage2, radius2);
				state.Mask = new ArrayResampler().Normalize(ImageConverter.ToFloatArray(magickImage2), state.Size, 255f, 0);
			}
			try
			{
				// The native call receives the working heights and source image by ref. Its
				// outputs are read afterwards from the wrapper's results, deposit, wear and flow
				// arrays.
				erosionWrapper.ErodeTerrain(ref state.Source, ref sources, base.GetBool("Dynamic Slope", false));
			}
			catch (Exception exception)
			{
				LayerBase.log.Error(new LogMessageGenerator(exception.ToString));
				return;
			}
			// Results are cloned before stretching so later edits don't touch the wrapper's
			// buffer.
			state.Result = Leveler.Stretch(erosionWrapper.results.Clone() as float[], 15f, 95f);
			float resultMin;
			float resultMax;
			shaper.GetRange(state.Result, state.Size, out resultMin, out resultMax);
			// Remap gets both the eroded range and the pre-erosion source range from the two
			// GetRange calls.
			shaper.Remap(state.Result, state.Size, resultMin, resultMax, sourceMin, sourceMax);
			// Each iteration writes only its own index, so the parallel blend needs no locking.
			Parallel.For(0, state.Source.Length, ParallelSettings.Limit(4), new Action<int>(state.Blend));
			if (RuntimeSettings.Host == HostMode.Standalone)
			{
				cppEvent.E -= new CppEvent.Del(ProgressHandlers.OnConsoleProgress);
			}
			else
			{
				cppEvent.E -= new CppEvent.Del(ProgressHandlers.OnProgress);
			}
			// The blended terrain and clones of the three auxiliary maps replace list slots 0 to
			// 3, which Process writes to the outputs.
			heights[0] = state.Result;
			heights[1] = erosionWrapper.deposit.Clone() as float[];
			heights[2] = erosionWrapper.wear.Clone() as float[];
			heights[3] = erosionWrapper.flow.Clone() as float[];
		}

		/// <summary>
		/// Shared state for one Erode call. DrawSource needs Owner and Size, and Blend needs
		/// Result, Mask and Source filled in first.
		/// </summary>
		private sealed class BlendState
		{
			public float[] Result;
			public float[] Mask;
			public float[] Source;
			public Headwaters Owner;
			public int Size;

			/// <summary>
			/// Linear mix per pixel. Mask 1 keeps the original Source and 0 keeps the eroded
			/// Result; for example, mask 0.25 gives 75% eroded and 25% source.
			/// </summary>
			internal void Blend(int index)
			{
				Result[index] = Result[index] * (1f - Mask[index]) + Source[index] * Mask[index];
			}

			/// <summary>
			/// Draws a white filled circle on black, centred at X and Y scaled to pixels.
			/// </summary>
			internal void DrawSource(IMagickImage image, float radius)
			{
				image.Settings.BackgroundColor = MagickColors.Black;
				image.Settings.BorderColor = MagickColors.Black;
				image.Settings.FillColor = MagickColors.White;
				float x = Owner.GetFloat("X") * Size;
				float y = Owner.GetFloat("Y") * Size;
				// DrawableCircle takes a centre and a perimeter point. The point offset by
				// radius/2 on both axes gives a true radius of about 0.707 × radius.
				image.Draw(new IDrawable[]
				{
					new DrawableCircle((double)x, (double)y, (double)(x + radius / 2f), (double)(y + radius / 2f))
				});
				// Converts to single-channel grayscale without alpha before ToFloatArray reads the
				// pixel values.
				image.ColorType = ColorType.Grayscale;
				image.Alpha(AlphaOption.Off);
			}
		}
	}
}
