/*
 * Shows a statistics dialog for the current layer graph: layer counts by type, total elapsed time,
 * estimated memory and cache sizes, and a pie chart picked from a combo box. The Loaded handler
 * attaches the chart-selection and Activated handlers, then LoadLayersCounts fills the labels and
 * the chart. Every later activation repeats that refresh, reading GaeaServices.Layers and the
 * StatisticsService lists again, so the figures follow changes made while the dialog was in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Gaea.Services.Statistics;
using Humanizer;
using Humanizer.Bytes;
using Telerik.Charting;

namespace Gaea.UI.Dialogs
{
  /// <summary>
  /// Interaction logic for Statistics.xaml
  /// </summary>
  public partial class Statistics
  {
    public List<NodeStat> Items { get; set; }

    public Statistics()
    {
      InitializeComponent();

      Loaded += Statistics_Loaded;
    }


    private void Statistics_Loaded(object sender, RoutedEventArgs e)
    {
      CboChart.SelectionChanged += CboChart_SelectionChanged;
      Activated += Statistics_Activated;

      LoadLayersCounts();
    }

    private void LoadLayersCounts()
    {
      LoadCounts();
      LoadStats();
      // Calls the selection handler directly with null arguments; the handler reads only
      // CboChart.SelectedIndex, so the nulls are never touched.
      CboChart_SelectionChanged(null, null);
    }

    /// <summary>
    /// event handler for activated
    /// </summary>
    private void Statistics_Activated(object sender, EventArgs e)
    {
      // Rebuilds every label and the chart; the handler clears the series first, so repeated
      // activations don't add duplicate points.
      LoadLayersCounts();
    }

    private void LoadStats()
    {
      int totPixels = 0;
      ByteSize size = default;
      ByteSize cache = default;

      // Counts output-direction nodes across all layers, so layers with 2 and 1 output nodes give
      // a total of 3.
      totPixels = GaeaServices.Layers.Sum(x => x.Nodes.Count(n => n.Direction == PortDirection.Output));
      // The product is formed in 64 bits before Math.Abs, so large totals stay in range. For
      // example, 3 outputs × Forks 2 × 1024 × 1024 gives
      // 6,291,456 bytes, which shows as 6MB.
      size = Math.Abs((long)totPixels * Constants.Forks * GaeaServices.WorkingResolution * GaeaServices.WorkingResolution).Bytes();
      // Uses the same product as the size estimate, but with the cache multiplier and the output
      // resolution.
      cache = Math.Abs((long)totPixels * Constants.CacheMultiplier * GaeaServices.OutputResolution * GaeaServices.OutputResolution).Bytes();

      // LargestWholeNumberValue uses the largest unit that keeps the value at least 1; the cache
      // label below adds thousands grouping and drops decimals.
      LblSize.Text = $"{size.LargestWholeNumberValue}{size.LargestWholeNumberSymbol}";
      LblCacheSize.Text = $"{cache.LargestWholeNumberValue:#,0}{cache.LargestWholeNumberSymbol}";
    }

    private void LoadCounts()
    {
      // Adds up each layer's elapsed milliseconds; the colons in the custom TimeSpan format must
      // be escaped.
      LblElapsed.Text = TimeSpan
        .FromMilliseconds(GaeaServices.Layers.Sum(x => x.StatElapsedTime.TotalMilliseconds)).ToString(@"hh\:mm\:ss");
      LblNodes.Text = GaeaServices.Layers.Count.ToString() + @" Nodes";
      LblFiles.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.File).ToString();
      // Generators and transformers share one label, as information and export layers do for
      // LblInfo.
      LblGenerators.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.Generator || x.Type == LayerType.Transformer).ToString();
      LblMaskers.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.Masker).ToString();
      LblSelectors.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.Selector).ToString();
      LblMergers.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.Merger).ToString();
      LblMasks.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.Mask).ToString();
      LblModifiers.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.Modifier).ToString();
      LblBlenders.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.Blender).ToString();
      LblInfo.Text = GaeaServices.Layers.Count(x => x.Type == LayerType.Information || x.Type == LayerType.Export).ToString();
    }

    private void CboChart_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      int index = default;
      double total = default;
      int otherCount = default;
      int limit = default;

      SerStats.DataPoints.Clear();

      // Star widths are relative to the grid's other columns, so the elapsed-time chart gets twice
      // the share that the other charts get.
      GSD.ColumnDefinitions[0]
        .Width = new GridLength(CboChart.SelectedIndex == 0 ? 200 : 100,
          GridUnitType.Star);

      index = CboChart.SelectedIndex;

      if (index == 0)
      {
        // With fewer than 15 layers, each layer gets its own slice, largest first.
        if (GaeaServices.Layers.Count < 15)
        {
          foreach (var node in GaeaServices.Layers.OrderByDescending(x => x.StatElapsedTime.TotalMilliseconds))
          {
            SerStats.DataPoints.Add(new PieDataPoint
            {
              Label =
                $@"{node.GetName()} ({TimeSpan.FromMilliseconds(node.StatElapsedTime.TotalMilliseconds).ToString()})"
              , Value = node.StatElapsedTime.TotalMilliseconds
            });
          }
        }
        else
        {
          // The 90% share is truncated. For example, 15 layers gives (int)13.5 = 13 named slices,
          // and the other 2 layers are summed into "Other".
          limit = (int)((GaeaServices.Layers.Count) * .90);

          foreach (var node in GaeaServices.Layers.OrderByDescending(x => x.StatElapsedTime.TotalMilliseconds).Take(limit))
          {
            SerStats.DataPoints.Add(new PieDataPoint
            {
              Label =
                $@"{node.GetName()} ({TimeSpan.FromMilliseconds(node.StatElapsedTime.TotalMilliseconds).ToString()})"
              , Value = node.StatElapsedTime.TotalMilliseconds
            });
          }

          total = 0;
          otherCount = 0;

          // Skip uses the same ordering as Take, so "Other" holds exactly the layers that have no
          // slice of their own.
          foreach (var node in GaeaServices.Layers.OrderByDescending(x => x.StatElapsedTime.TotalMilliseconds).Skip(limit))
          {
            total += node.StatElapsedTime.TotalMilliseconds;
            otherCount += 1;
          }

          // OffsetFromCenter pulls the combined slice out of the pie so that it stands apart.
          SerStats.DataPoints.Add(new PieDataPoint
          {
            Label = $@"Other ({otherCount}) ({TimeSpan.FromMilliseconds(total).ToString()})", Value = total,
            OffsetFromCenter = 0.25
          });
        }
      }
      else if (index == 1)
      {
        // Indexes 1 and 3 show the ten highest and ten lowest items by KeyCount; indexes 2 and 4
        // do the same for modifiers by Runs. Shorter lists show every entry.
        var nodes = StatisticsService.ItemStats.OrderByDescending(x => x.KeyCount).Take(10);

        foreach (var node in nodes)
        {
          SerStats.DataPoints.Add(new PieDataPoint
          {
            Label = $@"{node.NodeTitle} ({node.KeyCount})"
            , Value = node.KeyCount
          });
        }
      }
      else if (index == 2)
      {
        var nodes = StatisticsService.ModifierStats.OrderByDescending(x => x.Runs).Take(10);

        foreach (var node in nodes)
        {
          SerStats.DataPoints.Add(new PieDataPoint
          {
            Label = $@"{node.Key} {node.Modifier} ({node.Runs})"
            , Value = node.Runs
          });
        }
      }
      else if (index == 3)
      {
        var nodes = StatisticsService.ItemStats.OrderBy(x => x.KeyCount).Take(10);

        foreach (var node in nodes)
        {
          SerStats.DataPoints.Add(new PieDataPoint
          {
            Label = $@"{node.NodeTitle} ({node.KeyCount})"
            , Value = node.KeyCount
          });
        }
      }
      else if (index == 4)
      {
        var nodes = StatisticsService.ModifierStats.OrderBy(x => x.Runs).Take(10);

        foreach (var node in nodes)
        {
          SerStats.DataPoints.Add(new PieDataPoint
          {
            Label = $@"{node.Key} {node.Modifier} ({node.Runs})"
            , Value = node.Runs
          });
        }
      }

      // Forces the chart to measure and arrange again, so the new points show at once.
      ChtStats.UpdateLayout();
    }

    /// <summary>
    /// Converts bytes to megabytes. Up to 1024 MB it shows whole megabytes, with the fraction
    /// truncated. Above that it shows gigabytes with one decimal: 1,610,612,736 bytes is 1536 MB
    /// and shows as "1.5 gb".
    /// </summary>
    private static string GetUIString(long value)
    {
      float MB = default;

      MB = value / 1024f / 1024;
      if (MB <= 1024F)
      {
        return $"{(int)MB:0} MB";
      }

      return $"{MB / 1024d:0.0} gb";
    }
  }
}
