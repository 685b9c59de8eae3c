using System;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using NLog;

namespace A
{
	public class MQE
	{
		/// <summary>The core Map.</summary>
		internal UHE E;

		private PQE M;

		internal float[] S;

		/// <summary>Is this drawing now?</summary>
		/// <value>
		///   <c>true</c> if this instance is rendering; otherwise, <c>false</c>.
		/// </value>
		private bool IsRendering
		{
			get
			{
				return WRZ.C.Invoke(this);
			}
			set
			{
				LRZ.C.Invoke(this, value);
			}
		}

		/// <summary>Gets/sets the type this overlay represents.</summary>
		/// <value>The type of the overlay.</value>
		public PQE OverlayType
		{
			get
			{
				return NRZ.C.Invoke(this);
			}
			set
			{
				BRZ.C.Invoke(this, value);
			}
		}

		private bool I;

		private static Logger C = LogManager.GetCurrentClassLogger();

		/// <summary>
		///   <para>Initializes a new instance of the <see cref="MQE" /> class.</para>
		/// </summary>
		public MQE()
		{
		}

		/// <summary>Draws the view tile map overly an image data.</summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="imageData">The image data.</param>
		/// <param name="isRealistic">Draw realistic?</param>
		/// <param name="viewTileId">The view tile identifier.</param>
		/// <param name="isWaterMapActive">State of the is water map active.</param>
		internal unsafe byte[] D(ref float[] bytes, float[] imageData = null, bool isRealistic = false, Guid viewTileId = default(Guid), bool isWaterMapActive = false)
		{
			return JRZ.C.Invoke(this, ref bytes, imageData, isRealistic, viewTileId, isWaterMapActive);
		}

		/// <summary>Draws the specified target image.</summary>
		/// <param name="resolution">The resolution.</param>
		internal unsafe void U(int resolution)
		{
			RCZ.C.Invoke(this, resolution);
		}

		/// <summary>Draws the map product channel.</summary>
		/// <param name="channelsToDraw">The channels to draw.</param>
		internal unsafe void O(int channelsToDraw = -1)
		{
			CCZ.C.Invoke(this, channelsToDraw);
		}

		/// <summary>Validates the layer name.</summary>
		/// <param name="name">The name.</param>
		/// <returns><c>true</c> if ok.</returns>
		internal static bool N(string name)
		{
			return SCZ.C.Invoke(name);
		}

		/// <summary>Gets the z distance from the name format z???m.</summary>
		/// <param name="name">The name.</param>
		private static float W(string name)
		{
			return ECZ.C.Invoke(name);
		}

		/// <summary>Gets the sue order by parsing first 3 digits of default formate: name_###_???</summary>
		/// <param name="name">The name.</param>
		internal static int J(string name)
		{
			return ACZ.C.Invoke(name);
		}

		/// <summary>Gets the image data as 8bit unsigned with 4 channel (r,g,b,a).</summary>
		/// <param name="realScale">The real scale.</param>
		/// <param name="vertexOffset">The vertex offset.</param>
		/// <param name="viewScale">The view scale.</param>
		internal static unsafe byte[] RC(ref float[] realScale, int vertexOffset, int viewScale)
		{
			return TCZ.C.Invoke(ref realScale, vertexOffset, viewScale);
		}

		/// <summary>Converts 16 bit real coloration scale data -&gt; image.</summary>
		/// <param name="realScale">The real scale.</param>
		/// <param name="viewScale">The view scale.</param>
		/// <param name="vertexOffset">The vertex offset.</param>
		/// <param name="resolution">The resolution.</param>
		private static unsafe void RC(ref float[] realScale, ref byte[] viewScale, int vertexOffset, int resolution)
		{
			ZCZ.C.Invoke(ref realScale, ref viewScale, vertexOffset, resolution);
		}

		/// <summary>Gets image for the view scale.</summary>
		/// <param name="target"></param>
		/// <param name="bytesPerVertexRowLine"></param>
		/// <param name="resolution"></param>
		/// <param name="resolutionExtended"></param>
		public static BitmapSource CC(ref byte[] target, int bytesPerVertexRowLine, int resolution, int resolutionExtended)
		{
			return MCZ.C.Invoke(ref target, bytesPerVertexRowLine, resolution, resolutionExtended);
		}

		[CompilerGenerated]
		private sealed class EQE
		{
			public byte[] C;

			public EQE()
			{
			}

			internal void S()
			{
				ZOV.C.Invoke(this);
			}
		}

		[CompilerGenerated]
		private sealed class AQE
		{
			public MQE.EQE I;

			public byte[] S;

			public byte[] C;

			public float M;

			public float E;

			public AQE()
			{
			}

			internal void D(int j)
			{
				MOV.C.Invoke(this, j);
			}
		}

		[CompilerGenerated]
		private sealed class TQE
		{
			public MQE.AQE S;

			public byte[] C;

			public TQE()
			{
			}

			internal void E(int i)
			{
				POV.C.Invoke(this, i);
			}
		}

		[CompilerGenerated]
		private sealed class ZQE
		{
			public unsafe byte* C;

			public int S;

			public int E;

			public unsafe float* M;

			public int I;

			public ZQE()
			{
			}

			internal void D(int j)
			{
				VOV.C.Invoke(this, j);
			}

			internal void U(int i)
			{
				IOV.C.Invoke(this, i);
			}

			internal void O(int j)
			{
				QOV.C.Invoke(this, j);
			}

			internal void N(int i)
			{
				DOV.C.Invoke(this, i);
			}
		}
	}
}
