using Gaea.Internals;
using Gaea.UI.Dialogs;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Utils = Gaea.Internals.Utils;

namespace Gaea.UI.Editors
{
    internal class MesherEditor : EditorBase
    {
        private TextBlock lbl;

        public MesherEditor() : base()
        {
        }

        public override void AfterGeneration()
        {
            try
            {
                lbl = new TextBlock()
                {
                    Margin = new Thickness(24, 8, 8, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Opacity = 0.75,
                    TextAlignment = TextAlignment.Right,
                    FontFamily = FindResource("FixedWidth") as FontFamily,
                    Text = "",
                    TextWrapping = TextWrapping.Wrap
                };
                panel.Children.Add(lbl);
                CalculateVertices();
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }

        private void CalculateVertices()
        {
            int c = 0, l = 0;
            StringBuilder rx = null;
            int b = 0;

            try
            {
                // get resolution
                c = Converters.ToInt(Node.M("Vertex Count", 0)) + 1;
                l = Converters.ToInt(Node.S("LOD", 0)) + 1;

                rx = new StringBuilder();

                if (Converters.ToInt(Node.S("Structure", 0)) == 2)
                {
                    rx.AppendLine("⚠ Adaptive output may produce fewer vertices based on low detail areas that become optimized.\n");
                }

                for (b = 0; b < l; b++)
                {
                    rx.AppendLine(string.Format("LOD: {0}", b));
                    rx.AppendLine(string.Format("{0} x {1}", c, c));
                    rx.AppendLine(string.Format("{0:###,###,###,###} vertices", c * c));
                    rx.AppendLine(string.Format("{0:###,###,###,###} faces\n", (c - 1) * (c - 1) * 2));
                    c /= 2;
                }

                lbl.Text = rx.ToString();
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }

        public override void OnUpdate(bool softupdate = false)
        {
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    try
                    {
                        CalculateVertices();
                        if (Node.XM("Format", 0) == 2 && !System.IO.File.Exists(FBXWrapper.GetConverterPath()))
                        {
                            Ookii.Dialogs.Wpf.TaskDialog ee = Gaea.UI.Controls.Ookii.TaskDialog.UseMe();
                            Gaea.UI.Controls.Ookii.TaskDialog.SetContentTitle(ee, "Install FBX Converter?");
                            Gaea.UI.Controls.Ookii.TaskDialog.SetContentText(ee, "To save your mesh as an Autodesk® FBX file, you need to install the Autodesk® FBX Converter.\n\nClick YES to install it automatically. (~25MB download)");
                            Gaea.UI.Controls.Ookii.TaskDialog.SetIcon(ee, Gaea.UI.Controls.Ookii.TaskDialogIcon.Shield);
                            Gaea.UI.Controls.Ookii.TaskDialog.SetFooterText(ee, "To install manually or to read the EULA for this component, download it from <a href=\"http://images.autodesk.com/adsk/files/fbx20133_converter_win_x64.exe\">the Autodesk Website</a>.\n\nYou MUST install it to:\n" + Path.GetDirectoryName(FBXWrapper.GetConverterPath()).Replace("\\bin", ""));
                            Gaea.UI.Controls.Ookii.TaskDialog.SetExpanded(ee, true);
                            Gaea.UI.Controls.Ookii.TaskDialog.SetAllowCancel(ee, true);
                            Gaea.UI.Controls.Ookii.TaskDialog.SetEnableHyperlinks(ee, true);
                            Gaea.UI.Controls.Ookii.TaskDialog.Buttons(ee).Add(Utils.MakeQuestionOkCanel(Gaea.UI.Controls.Ookii.ButtonType.Yes));
                            Gaea.UI.Controls.Ookii.TaskDialog.Buttons(ee).Add(Utils.MakeQuestionOkCanel(Gaea.UI.Controls.Ookii.ButtonType.No));
                            Gaea.UI.Controls.Ookii.TaskDialog.SetHyperlinkClicked(ee, new EventHandler<Gaea.UI.Controls.Ookii.HyperlinkClickedEventArgs>((s, e) =>
                            {
                                try
                                {
                                    Process.Start("explorer.exe", e.HREF);
                                }
                                catch (Exception ex)
                                {
                                    LoggingService.LogError(ex);
#if DEBUG
                                    Console.WriteLine(ex.ToString());
#endif
                                    throw;
                                }
                            }));

                            if ((Gaea.UI.Controls.Ookii.ButtonType)ee.Show(Window.GetWindow(this)) == Gaea.UI.Controls.Ookii.ButtonType.Yes)
                            {
                                FBXDownloader d = new FBXDownloader();
                                d.Owner = Window.GetWindow(this);
                                d.ShowDialog();
                            }
                            else
                            {
                                MboxService.Msg(Window.GetWindow(this), "You have chosen not to install the Autodesk® FBX Converter. Please change the file format from FBX to another format to proceed.", "Gaea", MessageBoxButton.OK, Gaea.UI.Controls.Ookii.TaskDialogIcon.Information, "", Gaea.UI.Controls.Ookii.TaskDialogIcon.Information);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError(ex);
#if DEBUG
                        Console.WriteLine(ex.ToString());
#endif
                        throw;
                    }
                }));
                BatchWaiter.StartTask(this, softupdate);
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }
    }
}
