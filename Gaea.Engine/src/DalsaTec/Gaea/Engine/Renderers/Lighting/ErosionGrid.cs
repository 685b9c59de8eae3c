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
    /// Finest level, with no parent: heights is used as Heights without copying and side is the
    /// side length. When positions is given, its Z components fill Previous, and positions must
    /// hold at least side × side entries; when positions is null, Previous stays null.
    /// </summary>
    public ErosionGrid(float[] heights, Vector3[] positions, int side)
    {
      ErosionGrid.HeightRowWorker worker = new ErosionGrid.HeightRowWorker();
      worker.Size = side;
      worker.Input = positions;
      worker.Owner = this;
      this.size = worker.Size;
      this.Heights = heights;
      this.Smoothed = new float[worker.Size * worker.Size];
      this.Parent = null;
      if (worker.Input == null)
        return;
      this.Previous = new float[worker.Size * worker.Size];
      Parallel.For(0, worker.Size, new Action<int>(worker.CopyZRow));
    }

    /// <summary>
    /// The side halves by a right shift, so odd sizes round down: 513 becomes 256. Output is left
    /// for a pass on the next coarser level, or for the caller, to fill.
    /// </summary>
    public ErosionGrid(ErosionGrid finer)
    {
      this.size = finer.size >> 1;
      this.Heights = new float[this.size * this.size];
      this.Smoothed = new float[this.size * this.size];
      this.Previous = new float[this.size * this.size];
      this.Parent = finer;
    }

    public void SmoothAll()
    {
      Parallel.For(0, this.size, new Action<int>(this.SmoothRow));
    }

    /// <summary>
    /// Fine index x maps to coarse cell x &gt;&gt; 1 plus the neighbour on the side given by x's
    /// parity. The four cells are blended with weights hqi(53), hqi(38), hqi(38) and 1, over
    /// hqi(168). Example: x = 5 uses cells 2 and 3, and x = 4 uses cells 2 and 1. The other Sample
    /// methods repeat this on other arrays.
    /// </summary>
    private float SampleOutput(int x, int y)
    {
      int cx = x >> 1;
      int cy = y >> 1;
      int nx = cx - 1 + 2 * (x & 1);
      int ny = cy - 1 + 2 * (y & 1);
      return (NumericConstants.hqi(53) * this.GetOutput(cx, cy) + NumericConstants.hqi(38) * this.GetOutput(nx, cy) + NumericConstants.hqi(38) * this.GetOutput(cx, ny) + this.GetOutput(nx, ny)) / NumericConstants.hqi(168);
    }

    private float SampleHeights(int x, int y)
    {
      int cx = x >> 1;
      int cy = y >> 1;
      int nx = cx - 1 + 2 * (x & 1);
      int ny = cy - 1 + 2 * (y & 1);
      return (NumericConstants.hqi(53) * this.GetHeight(cx, cy) + NumericConstants.hqi(38) * this.GetHeight(nx, cy) + NumericConstants.hqi(38) * this.GetHeight(cx, ny) + this.GetHeight(nx, ny)) / NumericConstants.hqi(168);
    }

    private float SampleSmoothed(int x, int y)
    {
      int cx = x >> 1;
      int cy = y >> 1;
      int nx = cx - 1 + 2 * (x & 1);
      int ny = cy - 1 + 2 * (y & 1);
      return (NumericConstants.hqi(53) * this.GetSmoothed(cx, cy) + NumericConstants.hqi(38) * this.GetSmoothed(nx, cy) + NumericConstants.hqi(38) * this.GetSmoothed(cx, ny) + this.GetSmoothed(nx, ny)) / NumericConstants.hqi(168);
    }

    private float SamplePrevious(int x, int y)
    {
      int cx = x >> 1;
      int cy = y >> 1;
      int nx = cx - 1 + 2 * (x & 1);
      int ny = cy - 1 + 2 * (y & 1);
      return (NumericConstants.hqi(53) * this.GetPrevious(cx, cy) + NumericConstants.hqi(38) * this.GetPrevious(nx, cy) + NumericConstants.hqi(38) * this.GetPrevious(cx, ny) + this.GetPrevious(nx, ny)) / NumericConstants.hqi(168);
    }

    /// <summary>
    /// Clamping repeats the border cell for reads past any edge; arrays are row-major with y as the
    /// row. The other Get methods share this rule.
    /// </summary>
    private float GetPrevious(int x, int y)
    {
      if (x < 0)
        x = 0;
      else if (x > this.size - 1)
        x = this.size - 1;
      if (y < 0)
        y = 0;
      else if (y > this.size - 1)
        y = this.size - 1;
      return this.Previous[this.size * y + x];
    }

    private float GetHeight(int x, int y)
    {
      if (x < 0)
        x = 0;
      else if (x > this.size - 1)
        x = this.size - 1;
      if (y < 0)
        y = 0;
      else if (y > this.size - 1)
        y = this.size - 1;
      return this.Heights[this.size * y + x];
    }

    private float GetSmoothed(int x, int y)
    {
      if (x < 0)
        x = 0;
      else if (x > this.size - 1)
        x = this.size - 1;
      if (y < 0)
        y = 0;
      else if (y > this.size - 1)
        y = this.size - 1;
      return this.Smoothed[this.size * y + x];
    }

    private float GetOutput(int x, int y)
    {
      if (x < 0)
        x = 0;
      else if (x > this.size - 1)
        x = this.size - 1;
      if (y < 0)
        y = 0;
      else if (y > this.size - 1)
        y = this.size - 1;
      return this.Output[this.size * y + x];
    }

    /// <summary>
    /// Needs this level's Output already filled. It gives the finer level a new Output and
    /// overwrites that level's Smoothed and Previous; CellScale is terrain width over terrain
    /// height times this level's side.
    /// </summary>
    public void RunErosionPass()
    {
      ErosionGrid.ErosionRowWorker worker = new ErosionGrid.ErosionRowWorker();
      worker.Owner = this;
      worker.CellScale = (float) EngineSession.Terrain.Width / ((float) EngineSession.Terrain.Height * (float) this.size);
      worker.Size = this.Parent.size;
      this.Parent.Output = new float[worker.Size * worker.Size];
      Parallel.For(0, worker.Size, new Action<int>(worker.ProcessRow));
    }

    public void RunSmoothPass()
    {
      ErosionGrid.SmoothRowWorker worker = new ErosionGrid.SmoothRowWorker();
      worker.Owner = this;
      worker.Size = this.Parent.size;
      this.Parent.Output = new float[worker.Size * worker.Size];
      Parallel.For(0, worker.Size, new Action<int>(worker.ProcessRow));
    }

    /// <summary>
    /// Fine cells 2i−1 to 2i+2 in each direction feed coarse cell i, weighted 1 at the corners,
    /// hqi(38) on the edges and hqi(53) in the centre, then divided by hqi(169).
    /// </summary>
    private void SmoothRow(int row)
    {
      for (int index = 0; index < this.size; index++)
      {
        int fineX = index << 1;
        int fineY = row << 1;
        float sum = this.Parent.GetHeight(fineX - 1, fineY - 1);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(fineX, fineY - 1);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(fineX + 1, fineY - 1);
        sum += this.Parent.GetHeight(fineX + 2, fineY - 1);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(fineX - 1, fineY);
        sum += NumericConstants.hqi(53) * this.Parent.GetHeight(fineX, fineY);
        sum += NumericConstants.hqi(53) * this.Parent.GetHeight(fineX + 1, fineY);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(fineX + 2, fineY);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(fineX - 1, fineY + 1);
        sum += NumericConstants.hqi(53) * this.Parent.GetHeight(fineX, fineY + 1);
        sum += NumericConstants.hqi(53) * this.Parent.GetHeight(fineX + 1, fineY + 1);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(fineX + 2, fineY + 1);
        sum += this.Parent.GetHeight(fineX - 1, fineY + 2);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(fineX, fineY + 2);
        sum += NumericConstants.hqi(38) * this.Parent.GetHeight(fineX + 1, fineY + 2);
        sum += this.Parent.GetHeight(fineX + 2, fineY + 2);
        sum /= NumericConstants.hqi(169);
        this.Heights[row * this.size + index] = sum;
      }
    }

    private sealed class ErosionRowWorker
    {
      public ErosionGrid Owner;
      public int Size;
      public float CellScale;

      internal void ProcessRow(int row)
      {
        for (int column = 0; column < this.Size; column++)
        {
          float output = this.Owner.SampleOutput(column, row);
          float smoothed = this.Owner.SampleSmoothed(column, row);
          float previous = this.Owner.SamplePrevious(column, row);
          // Applies only when the finer level is the finest. x combines the height's offset from
          // the upsampled smoothed height, scaled by 90 / CellScale, with 100 times the change in
          // Previous. The factor is 2 − 1/(x + 1) for positive x and e^x otherwise, so x = 1 gives
          // 1.5 and x = −1 gives about 0.37; the product is capped at 1.
          if (this.Owner.Parent.Parent == null)
          {
            float x = (float) (((double) this.Owner.Parent.Heights[row * this.Size + column] - (double) smoothed) * (90.0 / (double) this.CellScale) + (this.Owner.Parent.Previous != null ? 100.0 * ((double) this.Owner.Parent.Previous[row * this.Size + column] - (double) previous) : 0.0));
            float factor = (double) x > 0.0 ? 2f - 1f / (x + 1f) : MathF.Exp(x);
            output *= factor;
            output = Math.Min(output, 1f);
          }
          // The fine Previous at this index was read above before being overwritten here, so the
          // erosion factor sees its old value.
          this.Owner.Parent.Output[row * this.Size + column] = output;
          this.Owner.Parent.Smoothed[row * this.Size + column] = smoothed;
          if (this.Owner.Parent.Previous != null)
            this.Owner.Parent.Previous[row * this.Size + column] = previous;
        }
      }
    }

    private sealed class SmoothRowWorker
    {
      public ErosionGrid Owner;
      public int Size;

      internal void ProcessRow(int row)
      {
        for (int index = 0; index < this.Size; index++)
          this.Owner.Parent.Output[row * this.Size + index] = this.Owner.SampleOutput(index, row);
      }
    }

    private sealed class HeightRowWorker
    {
      public int Size;
      public ErosionGrid Owner;
      public System.Numerics.Vector3[] Input;

      internal void CopyZRow(int row)
      {
        int rowStart = row * this.Size;
        for (int index = 0; index < this.Size; index++)
          this.Owner.Previous[rowStart + index] = this.Input[rowStart + index].Z;
      }
    }
  }
}
