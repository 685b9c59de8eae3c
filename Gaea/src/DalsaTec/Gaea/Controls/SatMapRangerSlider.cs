/*
 * Paints a slider's track with the colors the library holds for the edited node's CLUT value,
 * reversed when its Reverse property is true. Template application and each node update queue dse
 * on the dispatcher at Render priority instead of running it inline.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
  internal class SatMapRangerSlider : SliderY, IEditorControl
  {
    public SatMapRangerSlider(IPropable node, PropertyInfo prop)
    {
      Target = node;
      Property = prop;
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      UpdateSatMap();
    }

    internal void UpdateSatMap()
    {
      // The lambda runs later on the control's dispatcher thread, not inside the caller.
      Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => dse()));
    }

    public void NodeUpdated(string property = "")
    {
      UpdateSatMap();
    }

    private void dse()
    {
      try
      {
        Node node = Target as Node;
        // A gradient the library no longer holds leaves the track as it is.
        if (SatMapListBox.Library.GetColors((Guid)node.GetPropertyValue("CLUT")) is not { } colors) return;
        var reverse = node.GetPropertyValue("Reverse");
        // Anything other than a true bool, including null, keeps the library order.
        if ((reverse is bool rv) && rv) colors = colors.Reverse().ToArray();
        Background = new ImageBrush(Byte3BitmapHelper.CreateBitmapSource(colors));
      }
      catch (IndexOutOfRangeException) { }
    }
  }
}
