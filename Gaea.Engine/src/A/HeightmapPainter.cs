/*
 * Paints strokes onto a window of a one-dimensional heightmap and keeps a preview image of the
 * source. Load stores the heightmap, builds and renders the preview, and clears the stroke buffers
 * and undo history. SetRegion, or MoveTo, then takes a clamped regionSize-by-regionSize window
 * into region. ApplyStroke snapshots region for Undo, runs the stroke on it, and blends the result
 * back in parallel through the falloff weights. It then writes region into heightmap at regionX,
 * regionY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Engine.Tools;
using ImageMagick;
using NLog;

namespace A
{
	internal sealed class HeightmapPainter
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		internal Stroke brush;

		internal MagickImage previewImage;

		internal MagickImage sourceImage;

		internal MagickImage maskImage;

		internal List<float[]> strokeBuffers;

		internal float[] region;

		internal int regionSize;

		internal int regionX;

		internal int regionY;

		internal float[] heightmap;

		internal int strokeSpacing;

		internal List<float[]> undoStack;

		private int targetSize;

		private bool isReprocessing;
	
		private bool isBusy;
	
		private float[] falloff;

		private ulong seed;
	
		private static int counter;
	
		private static int generation;
	
		public HeightmapPainter()
		{
			brush = new CEtool();
			strokeBuffers = new List<float[]>();
			regionSize = KYU.D(86368);
			strokeSpacing = KYU.D(86372);
			undoStack = new List<float[]>();
			targetSize = KYU.D(86376);
			falloff = IBB.D(KYU.D(86380) != 0);
			brush.D();
			seed = (ulong)((float)ABB.D() * KYU.dld(86384));
		}
		
		internal int TargetSize
		{
			get
			{
				return targetSize;
			}
			set
			{
				targetSize = value;
			}
		}
		
		internal bool IsReprocessing
		{
			get
			{
				return isReprocessing;
			}
			set
			{
				isReprocessing = value;
			}
		}
		
		public bool IsBusy
		{
			get
			{
				return isBusy;
			}
			set
			{
				isBusy = value;
			}
		}
		
		public event PreviewHandler PreviewUpdated;
		
		protected void OnPreviewUpdated(BitmapSource image)
		{
			PreviewHandler handler = PreviewUpdated;
			if (handler != null)
			{
				HBB.D(handler, image);
			}
		}
		
		internal Stroke CreateStroke(int x, int y)
		{
			// Creates an instance of the brush's runtime type, so that type needs a public
			// parameterless constructor. MGU.O, LBB.D and TBB.D then give it parameters taken from
			// the brush, the click position and the region origin.
			Stroke stroke = Activator.CreateInstance(brush.GetType()) as Stroke;
			MGU.O(stroke, KBB.D(IFB.O(brush)) as ParamList);
			LBB.D(stroke, EBB.D(x, y));
			TBB.D(stroke, EBB.D(regionX, regionY));
			return stroke;
		}
	
		internal bool ApplyStroke(Stroke stroke)
		{
			HeightmapPainter.StrokeBlender blender = new HeightmapPainter.StrokeBlender();
			blender.owner = this;
			
			int x = BFB.D(XFB.O(stroke));
			int y = FFB.D(XFB.O(stroke));
			// Each conditional below replaces the offset with a fixed constant once it passes a
			// fixed limit. Subtracting the offset then gives the position that SBB.D stores on the
			// stroke.
			int offsetX = x - KYU.D(86224);
			int offsetY = y - KYU.D(86228);
			offsetX = offsetX + KYU.D(86232) > KYU.D(86236) ? KYU.D(86240) : offsetX;
			offsetY = offsetY + KYU.D(86244) > KYU.D(86248) ? KYU.D(86252) : offsetY;
			offsetX = offsetX - KYU.D(86256) < KYU.D(86260) ? KYU.D(86264) : offsetX;
			offsetY = offsetY - KYU.D(86268) < KYU.D(86272) ? KYU.D(86276) : offsetY;
			x = x - offsetX;
			y = y - offsetY;
			SBB.D(stroke, EBB.D(x, y));
			// The snapshot is a clone taken before stroke.O receives region by ref, so it keeps
			// the pre-stroke values even if the stroke writes into region or replaces it.
			undoStack.Add(region.Clone() as float[]);
			ClearBuffers();
			blender.strokeResult = stroke.O(ref region)[KYU.D(86280)];
			// Blend runs once per falloff entry, and each call reads and writes only its own
			// index, so iterations share no element. Region and the stroke result must be at least
			// falloff.Length long.
			Parallel.For(KYU.D(86284), falloff.Length, MOU.D(KYU.D(86288)), new Action<int>(blender.Blend));
			GBB.D(ref heightmap, region, regionX, regionY);
			return KYU.D(86292) != 0;
		}

		internal void ClearBuffers()
		{
			strokeBuffers.Clear();
		}

		internal void ClearUndo()
		{
			undoStack.Clear();
		}

		internal void Flush()
		{
		}

		internal void Undo()
		{
			if (undoStack.Count == 0)
			{
				return;
			}
			// Each ApplyStroke pushes a fresh clone, so Remove, which compares arrays by
			// reference, drops the last entry. An empty stack leaves region unchanged.
			region = undoStack.Last().Clone() as float[];
			undoStack.Remove(undoStack.Last());
		}

		public void SendLayer(string name, float value, Color color)
		{
			string format;
			object[] args;
			
			format = LYU.D(37061);
			args = AVB.D(KYU.D(86296));
			args[KYU.D(86300)] = LYU.D(37108);
			args[KYU.D(86304)] = name;
			args[KYU.D(86308)] = value / KYU.dld(86312);
			args[KYU.D(86316)] = color.ScR;
			args[KYU.D(86320)] = color.ScG;
			args[KYU.D(86324)] = color.ScB;
			DTF.O(string.Format(format, args));
		}

		internal void Load(float[] source)
		{
			heightmap = source;
			sourceImage = SNF.dne(source);
			sourceImage.Resize(KYU.D(86328), KYU.D(86332));
			Render();
			ClearBuffers();
			ClearUndo();
		}

		internal void Render()
		{
			float[] pixels = null;
			Guid renderId = default;
			Exception error = null;
			
			try
			{
				pixels = SNF.D(sourceImage);
				VIB.D(ref renderId);
				previewImage = WBB.D().D(ref pixels, (float[])null, KYU.D(86336) != 0, KYU.D(86340) != 0, KYU.D(86344) != 0, renderId, KYU.D(86348) != 0);
				OnPreviewUpdated(XIB.D);
			}
			catch (Exception ex)
			{
				// Failures while building the preview are logged and not rethrown, so Load still
				// goes on to clear the buffers and undo history.
				error = ex;
				logger.Error(new LogMessageGenerator(error.ToString));
			}
		}

		internal void MoveTo(Coord position)
		{
			SetRegion(BFB.D(position), FFB.D(position));
		}

		internal void SetRegion(int x = 0, int y = 0)
		{
			// x and y are pulled back so that x + regionSize stays within DNB.D(this). For
			// example, with 1024 there and regionSize 256, x = 900 becomes 768. The lower-bound
			// test runs second, so it wins when both apply.
			x = x + regionSize > DNB.D(this) ? DNB.D(this) - regionSize : x;
			x = x < KYU.D(86352) ? KYU.D(86356) : x;
			y = y + regionSize > DNB.D(this) ? DNB.D(this) - regionSize : y;
			y = y < KYU.D(86360) ? KYU.D(86364) : y;
			regionX = x;
			regionY = y;
			region = YNB.D(heightmap, x, y, regionSize, regionSize);
		}
	
		private sealed class StrokeBlender
		{
			public HeightmapPainter owner;

			public float[] strokeResult;
			
			internal void Blend(int index)
			{
				// The stroke result is weighted by falloff and the existing value by a constant
				// minus falloff. With falloff 0.25, the stroke supplies a quarter of its value.
				owner.region[index] = strokeResult[index] * owner.falloff[index] + owner.region[index] * (KYU.dld(100080) - owner.falloff[index]);
			}
		}

		public delegate void PreviewHandler(BitmapSource image);
	}
}
