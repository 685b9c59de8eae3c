/*
 * Fills a TextBlock with labelled details of a node. The item names given choose which lines
 * appear. With no names, all entries are shown when the advanced-tooltip feature is on, and
 * otherwise a fixed set of five.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls
{
  internal static class NodeTooltipBuilder
  {
    internal static void BuildTooltip(this TextBlock t, Node n, params string[] items)
    {
      var toolTipItems = new Dictionary<string, string>
      {
        { "ID", $"{n.Id}" },
        { "Name", n.Name },
        { "Type", n.Metadata.Name },
        { "Family", n.Metadata.Family },
        { "Cache", $"{n.CacheStatus}" },
        { "Requires Baking", $"{n.Metadata.RequiresBaking}" },
        { "Accumulation", $"{n.Metadata.AccumulationType}" },
        { "State", $"{n.State}" },
        { "Build Time", $"{TimeSpan.FromMilliseconds(n.BuildTime).TotalSeconds}" + "s"},
        { "Error", n.LastError },
      };
      WPF.ClearRuns(t);
      if (items == null || items.Length == 0)
      {
        if (Features.AdvancedTooltip)
          items = toolTipItems.Keys.ToArray();
        else
          items = ["Name", "Type", "State", "Build Time", "Error"];
      }
      // Lines follow the order of the requested names; any name not in the table is skipped.
      foreach (string toolTipItem in items)
      {
        if (toolTipItems.ContainsKey(toolTipItem))
        {
          if (toolTipItem == "Error")
          {
            // The error line appears only when the error has text besides newlines and spaces.
            if (n.LastError != null && !WPF.IsEmpty(n.LastError.Replace(Environment.NewLine, string.Empty).Trim()))
              WPF.AddWarning(t, toolTipItems[toolTipItem]);
          }
          else
            WPF.AddRun(t, toolTipItem, toolTipItems[toolTipItem]);
        }
      }
    }
  }
}
