/*
 * Event handlers and helpers for the Simplex window that switch which editor panel shows, pick a
 * layout, refresh menus, the status strip and layers, and start quick builds. Timer callbacks run
 * off the UI thread, so each posts its work to the window's Dispatcher at Background priority, and
 * the posted method then refreshes the viewport or fits the graph. Layer refreshes invalidate
 * linked layers only for mask layers, then redraw the view.
 */
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Gaea.Core;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.RuntimeGenerated;
using Gaea.Serialization;
using Gaea.UI.Build;
using Gaea.UI.Controls;
using Gaea.UI.Core;
using Gaea.UI.Editors;
using Gaea.UI.Editors.Settings;
using Gaea.UI.Graph;
using Gaea.UI.Managers;
using Gaea.UI.MapPanel;
using Gaea.UI.Note;
using Gaea.UI.Utility;
using CursorType = Gaea.UI.Utility.CursorType;

namespace Gaea.UI
{
    #region SimpleX
    public partial class Simplex : Window
    {
        private bool HasOutputNode(LayerBase layer)
        {
            // True when any of the layer's ports connects to the current graph's node; a layer
            // with no ports gives false.
            return layer.Port.Any(x => x.Node == Mgr.Instance.CurrentGraph.Node);
        }

        private void ShowHeightRange(object sender, RoutedEventArgs e)
        {
            SetDisplayHeightRange();
        }

        private void ShowPrimaryEditor(object sender, RoutedEventArgs e)
        {
            // The DockPanel rn and Grid sa are mutually exclusive: showing one collapses the
            // other, and the secondary handler below does the reverse.
            rn.Visibility = Visibility.Visible;
            sa.Visibility = Visibility.Collapsed;
        }

        private void ShowSecondaryEditor(object sender, RoutedEventArgs e)
        {
            rn.Visibility = Visibility.Collapsed;
            sa.Visibility = Visibility.Visible;
        }

        private void Timer_Elapsed5(object ss, ElapsedEventArgs ee)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the viewport refresh
            // is queued on the dispatcher rather than run here.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(T5));
        }

        private void T5()
        {
            vh.Refresh();
        }

        private void BtnToggleGraphLock(object sender, RoutedEventArgs e)
        {
            BtnToggleNodeEditLock_OnClick(new Button(), new RoutedEventArgs());
        }

        private void LayoutOption1(object sender, RoutedEventArgs e)
        {
            ToggleLayout(1);
        }

        private void LayoutOption2(object sender, RoutedEventArgs e)
        {
            ToggleLayout(2);
        }

        private void ToggleLayout0(object sender, RoutedEventArgs e)
        {
            ToggleLayout(0);
        }

        private void MnuShowOutputFolder_OnClick(object sender, RoutedEventArgs e)
        {
            ShowOutputFolder();
        }

        private void MnuClearNotes_OnClick(object sender, RoutedEventArgs e)
        {
            ClearNote();
        }

        private void RefreshMenuStatusStrip()
        {
            RefreshStatus();
            var size = MgrEx.Instance.RenderSize;
            // Scale is render width over editing-preview width, and ratio is render height over
            // render width; a 2048×2048 render with a 512-wide preview shows "Preview Scale: 4,
            // Ratio: 1".
            sd.Text = string.Format(@"Preview Scale: {0}, Ratio: {1}",
                size.Width / MgrEx.Instance.Context.EditingPreview.Width,
                size.Height / size.Width);
        }

        private void EditBuildOptions(object sender, RoutedEventArgs e)
        {
            ShowSettingsEditor(SettingsType.Build);
        }

        #endregion

        private void RefreshMenu()
        {
            // The `as` casts yield null for content that is not an IEditor, so each scroll
            // viewer's layer selector is set up only when it hosts an editor.
            var editor = (rz.Content as IEditor);
            if (editor != null)
                editor.SetupLayerSelector();

            rt.Visibility = MgrEx.Instance.IsViewportLocked
                ? Visibility.Visible
                : Visibility.Collapsed;
            if ((ro.Content as IEditor) != null)
            {

                (ro.Content as IEditor).SetupLayerSelector();
            }
        }

        private void RefreshLayers(LayerBase layer)
        {
            // Only a mask layer invalidates the layers that IsLinkedLayer selects; every call
            // still ends with RefreshView(false).
            if (layer.Type == LayerType.Mask)
            {
                foreach (var item in Mgr.Instance.Layers.Where(IsLinkedLayer))
                {
                    item.Invalidate();
                }
            }

            RefreshView(false);
        }

        private void Timer_Elapsed4(object ss, ElapsedEventArgs ee)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(T4));
        }

        private void T4()
        {
            // Fits the graph view with a 30-unit margin on each side, the same work T3 does.
            sg.AutoFit(new Thickness(30), false);
        }

        private void Timer_Elapsed3(object ss, ElapsedEventArgs ee)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(T3));
        }

        private void T3()
        {
            sg.AutoFit(new Thickness(30), false);
        }

        private void QuickBuild()
        {
            se.QuickBuild();
        }
    }
}
