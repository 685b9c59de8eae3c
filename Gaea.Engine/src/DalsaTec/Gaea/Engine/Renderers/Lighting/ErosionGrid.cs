/*
 * Builds a pyramid of height grids, each level half the side of the grid it was made from and
 * linked to it through Parent. SmoothAll fills a coarse level's Heights from the finer level with
 * a 4×4 weighted kernel. Passes run on a coarse level write the finer level's Output, Smoothed and
 * Previous by upsampling the coarse arrays. At the finest level, the erosion pass also scales
 * Output by how far each height sits from its smoothed value. Rows run in parallel, and each
 * writes only its own row.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Processing;
using EngineSession = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Renderers.Lighting
{
  internal class ErosionGrid
  {
    private int size;
    public ErosionGrid Parent;
    public float[] Heights;
    public float[] Smoothed;
    public float[] Output;
    public float[] Previous;

    /// <summary>
    /// Finest level, with no parent: a is used as Heights without copying and c is the side length.
    /// When b is given, its Z components fill Previous, and b must hold at least c × c entries;
    /// when b is null, Previous stays null.
    /// </summary>
    public ErosionGrid(float[] a, Vector3[] b, int c)
    {
      ErosionGrid.HeightRowWorker d = new ErosionGrid.HeightRowWorker();
      d.Size = c;
      d.Input = b;
      d.Owner = this;
      this.size = d.Size;
      this.Heights = a;
      this.Smoothed = new float[d.Size * d.Size];
      this.Parent = (ErosionGrid) null;
      if (d.Input == null)
        return;
      this.Previous = new float[d.Size * d.Size];
      Parallel.For(0, d.Size, new Action<int>(d.CopyZRow));
    }

    /// <summary>
    /// The side halves by a right shift, so odd sizes round down: 513 becomes 256. Output is left
    /// for a pass on the next coarser level, or for the caller, to fill.
    /// </summary>
    public ErosionGrid(ErosionGrid a)
    {
      this.size = a.size >> 1;
      this.Heights = new float[this.size * this.size];
      this.Smoothed = new float[this.size * this.size];
      this.Previous = new float[this.size * this.size];
      this.Parent = a;
    }

    public void SmoothAll()
    {
      Parallel.For(0, this.size, new Action<int>(this.SmoothRow));
    }

    /// <summary>
    /// Fine index a maps to coarse cell a &gt;&gt; 1 plus the neighbour on the side given by a's
    /// parity. The four cells are blended with weights hqi(53), hqi(38), hqi(38) and 1, over
    /// hqi(168). Example: a = 5 uses cells 2 and 3, and a = 4 uses cells 2 and 1. The other Sample
    /// methods repeat this on other arrays.
    /// </summary>
    private float SampleOutput(int a, int b)
    {
      int num1 = a >> 1;
      int num2 = b >> 1;
      int a1 = num1 - 1 + 2 * (a & 1);
      int a2 = num2 - 1 + 2 * (b & 1);
      return (NumericConstants.hqi(53) * this.GetOutput(num1, num2) + NumericConstants.hqi(38) * this.GetOutput(a1, num2) + NumericConstants.hqi(38) * this.GetOutput(num1, a2) + this.GetOutput(a1, a2)) / NumericConstants.hqi(168);
    }

    private float SampleHeights(int a, int b)
    {
      int num1 = a >> 1;
      int num2 = b >> 1;
      int a1 = num1 - 1 + 2 * (a & 1);
      int a2 = num2 - 1 + 2 * (b & 1);
      return (NumericConstants.hqi(53) * this.GetHeight(num1, num2) + NumericConstants.hqi(38) * this.GetHeight(a1, num2) + NumericConstants.hqi(38) * this.GetHeight(num1, a2) + this.GetHeight(a1, a2)) / NumericConstants.hqi(168);
    }

    private float SampleSmoothed(int a, int b)
    {
      int num1 = a >> 1;
      int num2 = b >> 1;
      int a1 = num1 - 1 + 2 * (a & 1);
      int a2 = num2 - 1 + 2 * (b & 1);
      return (NumericConstants.hqi(53) * this.GetSmoothed(num1, num2) + NumericConstants.hqi(38) * this.GetSmoothed(a1, num2) + NumericConstants.hqi(38) * this.GetSmoothed(num1, a2) + this.GetSmoothed(a1, a2)) / NumericConstants.hqi(168);
    }

    private float SamplePrevious(int a, int b)
    {
      int num1 = a >> 1;
      int num2 = b >> 1;
      int a1 = num1 - 1 + 2 * (a & 1);
      int a2 = num2 - 1 + 2 * (b & 1);
      return (NumericConstants.hqi(53) * this.GetPrevious(num1, num2) + NumericConstants.hqi(38) * this.GetPrevious(a1, num2) + NumericConstants.hqi(38) * this.GetPrevious(num1, a2) + this.GetPrevious(a1, a2)) / NumericConstants.hqi(168);
    }

    /// <summary>
    /// Clamping repeats the border cell for reads past any edge; arrays are row-major with b as the
    /// row. The other Get methods share this rule.
    /// </summary>
    private float GetPrevious(int a, int b)
    {
      if (a < 0)
        a = 0;
      else if (a > this.size - 1)
        a = this.size - 1;
      if (b < 0)
        b = 0;
      else if (b > this.size - 1)
        b = this.size - 1;
      return this.Previous[this.size * b + a];
    }

    private float GetHeight(int a, int b)
    {
      if (a < 0)
        a = 0;
      else if (a > this.size - 1)
        a = this.size - 1;
      if (b < 0)
        b = 0;
      else if (b > this.size - 1)
        b = this.size - 1;
      return this.Heights[this.size * b + a];
    }

    private float GetSmoothed(int a, int b)
    {
      if (a < 0)
        a = 0;
      else if (a > this.size - 1)
        a = this.size - 1;
      if (b < 0)
        b = 0;
      else if (b > this.size - 1)
        b = this.size - 1;
      return this.Smoothed[this.size * b + a];
    }

    private float GetOutput(int a, int b)
    {
      if (a < 0)
        a = 0;
      else if (a > this.size - 1)
        a = this.size - 1;
      if (b < 0)
        b = 0;
      else if (b > this.size - 1)
        b = this.size - 1;
      return this.Output[this.size * b + a];
    }

    /// <summary>
    /// Needs this level's Output already filled. It gives the finer level a new Output and
    /// overwrites that level's Smoothed and Previous; CellScale is terrain width over terrain
    /// height times this level's side.
    /// </summary>
    public void RunErosionPass()
    {
      ErosionGrid.ErosionRowWorker b = new ErosionGrid.ErosionRowWorker();
      b.Owner = this;
      b.CellScale = (float) EngineSession.Terrain.Width / ((float) EngineSession.Terrain.Height * (float) this.size);
      b.Size = this.Parent.size;
      this.Parent.Output = new float[b.Size * b.Size];
      Parallel.For(0, b.Size, new Action<int>(b.ProcessRow));
    }

    public void RunSmoothPass()
    {
      ErosionGrid.SmoothRowWorker c = new ErosionGrid.SmoothRowWorker();
      c.Owner = this;
      c.Size = this.Parent.size;
      this.Parent.Output = new float[c.Size * c.Size];
      Parallel.For(0, c.Size, new Action<int>(c.ProcessRow));
    }

    /// <summary>
    /// Fine cells 2i−1 to 2i+2 in each direction feed coarse cell i, weighted 1 at the corners,
    /// hqi(38) on the edges and hqi(53) in the centre, then divided by hqi(169).
    /// </summary>
    private void SmoothRow(int a)
    {
      for (int index = 0; index < this.size; index++)
      {
        int num1 = index << 1;
        int num2 = a << 1;
        float sum = this.Parent.GetHeight(num1 - 1, num2 - 1);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(num1, num2 - 1);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(num1 + 1, num2 - 1);
        sum += this.Parent.GetHeight(num1 + 2, num2 - 1);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(num1 - 1, num2);
        sum += NumericConstants.hqi(53) * this.Parent.GetHeight(num1, num2);
        sum += NumericConstants.hqi(53) * this.Parent.GetHeight(num1 + 1, num2);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(num1 + 2, num2);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(num1 - 1, num2 + 1);
        sum += NumericConstants.hqi(53) * this.Parent.GetHeight(num1, num2 + 1);
        sum += NumericConstants.hqi(53) * this.Parent.GetHeight(num1 + 1, num2 + 1);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(num1 + 2, num2 + 1);
        sum += this.Parent.GetHeight(num1 - 1, num2 + 2);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(num1, num2 + 2);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(num1 + 1, num2 + 2);
        sum += this.Parent.GetHeight(num1 + 2, num2 + 2);
        sum /= NumericConstants.hqi(169);
        this.Heights[a * this.size + index] = sum;
      }
    }

    private sealed class ErosionRowWorker
    {
      public ErosionGrid Owner;
      public int Size;
      public float CellScale;

      internal void ProcessRow(int a)
      {
        for (int b = 0; b < this.Size; b++)
        {
          float num1 = this.Owner.SampleOutput(b, a);
          float num2 = this.Owner.SampleSmoothed(b, a);
          float num3 = this.Owner.SamplePrevious(b, a);
          // Applies only when the finer level is the finest. x combines the height's offset from
          // the upsampled smoothed height, scaled by 90 / CellScale, with 100 times the change in
          // Previous. The factor is 2 − 1/(x + 1) for positive x and e^x otherwise, so x = 1 gives
          // 1.5 and x = −1 gives about 0.37; the product is capped at 1.
          if (this.Owner.Parent.Parent == null)
          {
            float num4 = (float) (((double) this.Owner.Parent.Heights[a * this.Size + b] - (double) num2) * (90.0 / (double) this.CellScale) + (this.Owner.Parent.Previous != null ? 100.0 * ((double) this.Owner.Parent.Previous[a * this.Size + b] - (double) num3) : 0.0));
            float num5 = (double) num4 > 0.0 ? 2f - 1f / (num4 + 1f) : MathF.Exp(num4);
            num1 *= num5;
            num1 = Math.Min(num1, 1f);
          }
          // The fine Previous at this index was read above before being overwritten here, so the
          // erosion factor sees its old value.
          this.Owner.Parent.Output[a * this.Size + b] = num1;
          this.Owner.Parent.Smoothed[a * this.Size + b] = num2;
          if (this.Owner.Parent.Previous != null)
            this.Owner.Parent.Previous[a * this.Size + b] = num3;
        }
      }
    }

    private sealed class SmoothRowWorker
    {
      public ErosionGrid Owner;
      public int Size;

      internal void ProcessRow(int a)
      {
        for (int index = 0; index < this.Size; index++)
          this.Owner.Parent.Output[a * this.Size + index] = this.Owner.SampleOutput(index, a);
      }
    }

    private sealed class HeightRowWorker
    {
      public int Size;
      public ErosionGrid Owner;
      public System.Numerics.Vector3[] Input;

      internal void CopyZRow(int a)
      {
        int num = a * this.Size;
        for (int index = 0; index < this.Size; index++)
          this.Owner.Previous[num + index] = this.Input[num + index].Z;
      }
    }
  }
}
