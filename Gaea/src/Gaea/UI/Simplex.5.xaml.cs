/*
 * Sets up parts of the Simplex UI: a build-format menu, a reading of the display scale, and a
 * toolbox of layer buttons that add nodes to sg when clicked. SortToolboxLayers fills the shared
 * static list GlobalUI.acz in a fixed group order. InitializeToolboxLayers reads that list, caches
 * tooltips in GlobalUI.acy through GetLayerToolTip, then calls CreateLayerButton for each layer
 * and places the buttons into panels. Each button's Tag holds a preview visual carrying the
 * layer's Type and plain name. B_MouseLeftButtonUp uses that Type to create a node, and
 * B_ContextMenuOpening copies the name into mp for the favorites toggle in MnuFav_Click. Each
 * method's outer catch passes the exception and its locals to an A.CV method and rethrows with
 * throw;, which keeps the original stack trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.UI.Controls;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Graph.Internal;
using Telerik.Windows.DragDrop;

namespace Gaea.UI
{
    public partial class Simplex
    {
        /// <summary>
        /// Adds one MenuItem to rf for each pair from A.LNJ.LY(), in enumeration order, using only
        /// the Key as the header and ignoring the Value. Tag gets a running integer: the k-th entry
        /// carries start + (k - 1) × step, where the start and the step both come from A.ZV.N.
        /// MiBuildFormat_Click unboxes Tag as int, so Tag must stay a boxed int.
        /// </summary>
        internal void InitializeBuildFormats()
        {
            // The locals are declared before the try so that the catch block can report their
            // values at the moment of failure.
            int i = 0;
            IEnumerator<KeyValuePair<string, string>> enumerator = null;
            KeyValuePair<string, string> kvp = default;
            MenuItem mi = null;

            try
            {
                i = A.ZV.N(9244);

                // The enumerator is disposed in the finally below even when creating or adding an
                // item throws partway through.
                enumerator = A.LNJ.LY().GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        kvp = enumerator.Current;

                        mi = new MenuItem
                        {
                            Header = kvp.Key,
                            Tag = i
                        };

                        // All format items share this one handler and are told apart only by their
                        // Tag.
                        mi.Click += MiBuildFormat_Click;

                        rf.Items.Add(mi);

                        // Advances the tag value after each item, so every entry gets a distinct
                        // value as long as the step is non-zero.
                        i += A.ZV.N(9248);
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }
            catch (Exception exc)
            {
                A.CV.W(exc, this, i, enumerator, kvp, mi);
                throw;
            }
        }

        /// <summary>
        /// Reacts to a build-format item by reading back the integer that InitializeBuildFormats
        /// stored in Tag and passing it to A.GJY.N and possibly to se.W.
        /// </summary>
        void MiBuildFormat_Click(object sender, RoutedEventArgs e)
        {
            int n = 0;

            try
            {
                // Throws if sender is not a MenuItem, because the as cast yields null and .Tag
                // then fails, or if Tag holds something other than an int, because the unboxing
                // cast fails.
                n = (int)(sender as MenuItem).Tag;

                A.GJY.N(A.XCZ.KY, n);

                // The confirmation dialog is shown only while se.bis is false. se.W(n) runs only
                // when the dialog's result equals the value from A.ZV.N(9264).
                if (!se.bis)
                {
                    if ((int)A.VA.N(Gaea.Internals.MboxService.N(Window.GetWindow(this),
                            A.YV.N(26940), A.YV.N(27045), (MessageBoxButton)A.ZV.N(9252), (TaskDialogIcon)A.ZV.N(9256),
                            string.Empty, (TaskDialogIcon)A.ZV.N(9260))) == A.ZV.N(9264))
                    {
                        se.W(n);
                    }
                }

                // se.O() runs on every click, whether or not the dialog was shown and whatever the
                // user chose.
                se.O();
            }
            catch (Exception exc)
            {
                A.CV.I(exc, this, sender, e, n);
                throw;
            }
        }

        /// <summary>
        /// Reads the device transform of the visual's presentation source and passes its horizontal
        /// scale factor to A.RJY.N. Any failure is logged and does not propagate.
        /// </summary>
        internal void InitializeScale()
        {
            PresentationSource ps = null;
            Matrix m = default;
            Exception ex = null;

            try
            {
                try
                {
                    // FromVisual returns null while the visual is not connected to a presentation
                    // source, for example before its window is shown. In that case nothing is
                    // passed on.
                    ps = PresentationSource.FromVisual(this);

                    if (ps != null)
                    {
                        m = ps.CompositionTarget.TransformToDevice;
                        // M11 is the horizontal ratio of device pixels to device-independent
                        // units. At 144 DPI it is 144 / 96 = 1.5, and at 96 DPI it is 1.0.
                        A.RJY.N((float)m.M11);
                    }
                }
                catch (Exception exc)
                {
                    // The inner catch logs the exception and swallows it, so the outer catch only
                    // sees failures that happen inside this handler itself.
                    ex = exc;

                    log.Error(ex.ToString);
                }
            }
            catch (Exception exc)
            {
                A.CV.I(exc, this, ps, m, ex);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds GlobalUI.acz as an ordered list of layers. Layers are grouped by a fixed
        /// sequence of predicates on f.bnj, and within each group they keep the order given by the
        /// key f.bnj.fht. InitializeToolboxLayers reads this list, so this method must have
        /// populated it first.
        /// </summary>
        static void SortToolboxLayers()
        {
            IEnumerable<LayerBase> layers = null;
            List<LayerBase>.Enumerator enumerator = default;

            try
            {
                // OrderBy and Where are deferred, so this query is re-sorted and re-filtered on
                // every Where/AddRange below. The new A.NXZ() instance and its N are fetched only
                // once, here.
                layers = new A.NXZ().N
                    .OrderBy(f.bnj.fht)
                    .Where(f.bnj.OZ);

                // Runs before the query is first enumerated, so the sorting and filtering below
                // happen after this call.
                A.QJY.N();

                // Assigning a fresh list on each call keeps repeated calls from adding layers on
                // top of an earlier result.
                GlobalUI.acz = new List<LayerBase>();

                // Groups are appended in the order written. A layer that matches more than one
                // predicate appears once per match, and a layer that matches none is left out.
                GlobalUI.acz.AddRange(layers.Where(f.bnj.VZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.KZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.AZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.TZ));

                GlobalUI.acz.AddRange(layers.Where(f.bnj.FZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.LZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.BZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.SZ));

                GlobalUI.acz.AddRange(layers.Where(f.bnj.IZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.UZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.MZ));
                GlobalUI.acz.AddRange(layers.Where(f.bnj.HZ));

                // A.YM.N is applied to every layer gathered so far, which is the twelve groups
                // above. Nothing must add to or remove from acz during this loop, or MoveNext
                // throws InvalidOperationException.
                enumerator = GlobalUI.acz.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        A.YM.N(enumerator.Current);
                    }
                }
                finally
                {
                    enumerator.Dispose();
                }

                // The DZ group is appended after the loop, so its layers are not passed to A.YM.N
                // and always come last in acz.
                GlobalUI.acz.AddRange(layers.Where(f.bnj.DZ));
            }
            catch (Exception exc)
            {
                A.CV.S(exc, layers, enumerator);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the toolbox panels from GlobalUI.acz. Once kp is true, calls with clear false
        /// return at once. The one-time setup of mn, mq and mh runs only while kp is false. Each
        /// layer gets a button that is added to a panel chosen by its NodeClass and A.PJY.N value,
        /// or to wg for every layer when vo is true.
        /// </summary>
        void InitializeToolboxLayers(bool clear = false)
        {
            DispatcherProcessingDisabled ppd = default;
            int n = 0;
            IEnumerable<LayerBase> od = null;
            int cnt = 0;
            bool vo = false;
            List<LayerBase>.Enumerator lrEnumerator = default;
            ToolboxConfiguration config = default;
            IEnumerator<LayerBase> layerEnumerator = null;
            LayerBase tipLayer = null, layer = null;
            LayerButton b1 = null;
            NodeClass type = default;

            try
            {
                // Dispatcher processing stays off until ppd is disposed in the finally below, so
                // queued dispatcher work cannot re-enter this method while the panels are half
                // rebuilt.
                ppd = Dispatcher.CurrentDispatcher.DisableProcessing();

                try
                {
                    // The early returns still pass through the finally that re-enables dispatcher
                    // processing, but they skip the final A.JAJ.MY call and leave kp unchanged.
                    if (kp && !clear)
                    {
                        return;
                    }

                    // This block runs on any call made while kp is false. Once a full build has
                    // set kp, calls with clear true skip it and only rebuild the buttons.
                    if (!kp)
                    {
                        A.TXZ.I();

                        // For each layer in acz, passes the layer to A.KJY.N together with A.TXZ.D
                        // of its name. acz must already be populated, because a null list throws
                        // here.
                        lrEnumerator = GlobalUI.acz.GetEnumerator();
                        try
                        {
                            while (lrEnumerator.MoveNext())
                            {
                                var lr = lrEnumerator.Current;
                                A.KJY.N(lr, A.TXZ.D(A.LL.N(lr)));
                            }
                        }
                        finally
                        {
                            lrEnumerator.Dispose();
                        }

                        // mn ends up holding only mq. Every button created below uses mn as its
                        // context menu, so mq, whose Click goes to MnuFav_Click, appears on all of
                        // them.
                        mn.Items.Clear();
                        mn.Items.Add(mq);

                        // The bool from A.VJY.N is mapped to 1 or 0 and compared with a constant,
                        // and the result of that comparison becomes mh.
                        mh = (A.VJY.N(GlobalUI.Preferences) ? 1 : 0) == A.ZV.N(9268);

                        mq.Click += MnuFav_Click;
                        wd.IsChecked = (mh ? 1 : 0) == A.ZV.N(9272);
                    }

                    // clear all containers
                    wg.Children.Clear();
                    wo.Children.Clear();
                    wm.Children.Clear();
                    xe.Children.Clear();
                    xc.Children.Clear();
                    wu.Children.Clear();
                    ww.Children.Clear();
                    wy.Children.Clear();
                    xa.Children.Clear();
                    ws.Children.Clear();
                    wq.Children.Clear();
                    xg.Children.Clear();
                    xi.Children.Clear();
                    wi.Children.Clear();
                    wk.Children.Clear();
                    xk.Children.Clear();

                    // config decides the button width mt and the style mo. Both must be set before
                    // CreateLayerButton runs, because it reads them.
                    config = A.OJY.N(GlobalUI.Preferences);

                    // Casting both sides to uint makes any negative config value very large, so
                    // only values from 0 up to the threshold take this branch.
                    if ((uint)config <= (uint)A.ZV.N(9276))
                    {
                        mt = A.ZV.ffw(9300);
                        vz.IsChecked = A.ZV.N(9308) != 0;
                        vy.IsChecked = A.ZV.N(9312) != 0;
                        mo = (Style)FindResource(A.YV.N(27088));
                    }
                    else if ((int)config == A.ZV.N(9280))
                    {
                        mt = A.ZV.ffw(9284);
                        vz.IsChecked = A.ZV.N(9292) != 0;
                        vy.IsChecked = A.ZV.N(9296) != 0;
                        mo = (Style)FindResource(A.YV.N(27088));
                    }
                    else
                    {
                        // Any other configuration builds no buttons at all. Because the panels
                        // were cleared above, they stay empty.
                        return;
                    }

                    // n is a running counter passed with cnt to A.JAJ.MY once per layer.
                    n = A.ZV.N(9316);
                    // od refers to the same list as GlobalUI.acz rather than a copy, so the list
                    // must not change while the loops below enumerate it.
                    od = GlobalUI.acz;
                    cnt = od.Count();
                    // vo is derived from the same preference as config, compared against another
                    // constant, and decides both the panel visibilities and where the buttons go.
                    vo = (int)A.OJY.N(GlobalUI.Preferences) == A.ZV.N(9320);

                    if (vo)
                    {
                        wg.Visibility = (Visibility)A.ZV.N(9324);
                        wn.Visibility = (Visibility)A.ZV.N(9328);
                        wl.Visibility = (Visibility)A.ZV.N(9332);
                        xd.Visibility = (Visibility)A.ZV.N(9336);
                        xb.Visibility = (Visibility)A.ZV.N(9340);
                        wt.Visibility = (Visibility)A.ZV.N(9344);
                        wv.Visibility = (Visibility)A.ZV.N(9348);
                        wr.Visibility = (Visibility)A.ZV.N(9352);
                        wp.Visibility = (Visibility)A.ZV.N(9356);
                        xj.Visibility = (Visibility)A.ZV.N(9360);
                        xh.Visibility = (Visibility)A.ZV.N(9364);
                        wx.Visibility = (Visibility)A.ZV.N(9368);
                        wz.Visibility = (Visibility)A.ZV.N(9372);
                        xf.Visibility = (Visibility)A.ZV.N(9376);
                        wh.Visibility = (Visibility)A.ZV.N(9380);
                        wj.Visibility = (Visibility)A.ZV.N(9384);
                    }
                    else
                    {
                        wg.Visibility = (Visibility)A.ZV.N(9388);
                        wn.Visibility = (Visibility)A.ZV.N(9392);
                        wl.Visibility = (Visibility)A.ZV.N(9396);
                        xd.Visibility = (Visibility)A.ZV.N(9400);
                        xb.Visibility = (Visibility)A.ZV.N(9404);
                        wt.Visibility = (Visibility)A.ZV.N(9408);
                        wv.Visibility = (Visibility)A.ZV.N(9412);
                        wr.Visibility = (Visibility)A.ZV.N(9416);
                        wp.Visibility = (Visibility)A.ZV.N(9420);
                        xj.Visibility = (Visibility)A.ZV.N(9424);
                        xh.Visibility = (Visibility)A.ZV.N(9428);
                        wx.Visibility = (Visibility)A.ZV.N(9432);
                        wz.Visibility = (Visibility)A.ZV.N(9436);
                        xf.Visibility = (Visibility)A.ZV.N(9440);
                        wh.Visibility = (Visibility)A.ZV.N(9444);
                        wj.Visibility = (Visibility)A.ZV.N(9448);
                    }

                    // The tooltip pass runs before any button is made, because CreateLayerButton
                    // indexes GlobalUI.acy by layer name and throws KeyNotFoundException for a
                    // missing key.
                    layerEnumerator = od.GetEnumerator();
                    try
                    {
                        while (layerEnumerator.MoveNext())
                        {
                            tipLayer = layerEnumerator.Current;

                            // Tooltips are cached by layer name across rebuilds. A name already
                            // present keeps its first text, even if the preference that
                            // GetLayerToolTip checks changes later.
                            if (!GlobalUI.acy.ContainsKey(A.LL.N(tipLayer)))
                            {
                                GlobalUI.acy.Add(A.LL.N(tipLayer), GetLayerToolTip(tipLayer));
                            }
                        }
                    }
                    finally
                    {
                        if (layerEnumerator != null)
                        {
                            layerEnumerator.Dispose();
                        }
                    }

                    layerEnumerator = od.GetEnumerator();
                    try
                    {
                        while (layerEnumerator.MoveNext())
                        {
                            layer = layerEnumerator.Current;

                            A.UH.N(layer, A.LL.N(layer));

                            // The Type passed here ends up in the preview visual's Tag, and
                            // B_MouseLeftButtonUp instantiates it later.
                            b1 = CreateLayerButton(layer, layer.GetType());
                            b1.ContextMenu = mn;

                            // In vo mode every button gets this fixed margin. Otherwise the margin
                            // comes from the style mo.
                            if (vo)
                            {
                                b1.Margin = new Thickness(A.ZV.ffw(9452),
                                    A.ZV.ffw(9460),
                                    A.ZV.ffw(9468),
                                    A.ZV.ffw(9476));
                            }

                            b1.MouseLeftButtonUp += B_MouseLeftButtonUp;
                            b1.ContextMenuOpening += B_ContextMenuOpening;

                            type = A.BH.N(layer);

                            // A NodeClass with no case here, or a Base, Modifier or SpeedGraph
                            // layer whose A.PJY.N value matches neither branch, still gets a
                            // button built and its handlers attached, but the button is added to
                            // no panel.
                            switch (type)
                            {
                                case NodeClass.Base:
                                    if (A.PJY.N(layer) == 0)
                                    {
                                        if (vo)
                                        {
                                            wg.Children.Add(b1);
                                        }
                                        else
                                        {
                                            wi.Children.Add(b1);
                                        }
                                    }
                                    else if (A.PJY.N(layer) == A.ZV.N(9484))
                                    {
                                        if (vo)
                                        {
                                            wg.Children.Add(b1);
                                        }
                                        else
                                        {
                                            wk.Children.Add(b1);
                                        }
                                    }

                                    break;

                                case NodeClass.Modifier:
                                    if (A.PJY.N(layer) == A.ZV.N(9488))
                                    {
                                        if (vo)
                                        {
                                            wg.Children.Add(b1);
                                        }
                                        else
                                        {
                                            wm.Children.Add(b1);
                                        }
                                    }
                                    else if (A.PJY.N(layer) == 0)
                                    {
                                        if (vo)
                                        {
                                            wg.Children.Add(b1);
                                        }
                                        else
                                        {
                                            wo.Children.Add(b1);
                                        }
                                    }

                                    break;

                                // Adjustment layers share panel wo with Modifier layers whose
                                // A.PJY.N value is 0.
                                case NodeClass.Adjustment:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        wo.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.SpeedGraph:
                                    if (A.PJY.N(layer) == A.ZV.N(9492))
                                    {
                                        if (vo)
                                        {
                                            wg.Children.Add(b1);
                                        }
                                        else
                                        {
                                            wq.Children.Add(b1);
                                        }
                                    }
                                    else if (A.PJY.N(layer) == 0)
                                    {
                                        if (vo)
                                        {
                                            wg.Children.Add(b1);
                                        }
                                        else
                                        {
                                            ws.Children.Add(b1);
                                        }
                                    }

                                    break;

                                case NodeClass.Stratify:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        wu.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.ColorLibrary:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        ww.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.ColorMatch:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        wy.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.ColorReduce:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        xa.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.Blender:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        xc.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.MapMasking:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        xe.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.Selector:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        xg.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.GradientFixerTerraces:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        xi.Children.Add(b1);
                                    }

                                    break;

                                case NodeClass.Exporter:

                                    if (vo)
                                    {
                                        wg.Children.Add(b1);
                                    }
                                    else
                                    {
                                        xk.Children.Add(b1);
                                    }

                                    break;
                            }

                            // favorites
                            if (GlobalUI.Preferences.Favorites.Contains(A.LL.N(layer)))
                            {
                                // Favorites are marked by a linear-dodge blend effect and a
                                // changed opacity. MnuFav_Click rebuilds the toolbox so that these
                                // marks follow the current Favorites set.
                                b1.Effect = new BlendModeEffects.LinearDodgeEffect();
                                b1.Opacity = A.ZV.ffw(9496);
                            }

                            // Called once per layer, with n advanced by a fixed step after each
                            // call.
                            A.JAJ.MY(n, cnt);
                            n += A.ZV.N(9504);
                        }
                    }
                    finally
                    {
                        if (layerEnumerator != null)
                        {
                            layerEnumerator.Dispose();
                        }
                    }

                    // JW runs while dispatcher processing is still disabled, after all the buttons
                    // are placed.
                    JW();
                }
                finally
                {
                    // Disposing ppd turns dispatcher processing back on, on both normal and
                    // exceptional exits.
                    ppd.Dispose();
                }

                A.JAJ.MY(A.ZV.ffw(9508));
                // kp is set only after a complete build. An exception or an early return leaves it
                // as it was.
                kp = A.ZV.N(9516) != 0;
            }
            catch (Exception exc)
            {
                // The array's size and slot positions both come from A.ZV.N. Each slot receives
                // one local for the A.CV.N report.
                var state = new object[A.ZV.N(9520)];
                state[A.ZV.N(9524)] = this;
                state[A.ZV.N(9528)] = clear;
                state[A.ZV.N(9532)] = ppd;
                state[A.ZV.N(9536)] = n;
                state[A.ZV.N(9540)] = od;
                state[A.ZV.N(9544)] = cnt;
                state[A.ZV.N(9548)] = vo;
                state[A.ZV.N(9552)] = lrEnumerator;
                state[A.ZV.N(9556)] = config;
                state[A.ZV.N(9560)] = layerEnumerator;
                state[A.ZV.N(9564)] = tipLayer;
                state[A.ZV.N(9568)] = layer;
                state[A.ZV.N(9572)] = b1;
                state[A.ZV.N(9576)] = type;
                A.CV.N(exc, state);
                throw;
            }
        }

        /// <summary>
        /// Records the clicked button's plain layer name in mp for MnuFav_Click, without the
        /// prefix CreateLayerButton may add.
        /// </summary>
        void B_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                mp = ((sender as LayerButton).Tag as NodeVisual).Content.ToString();
                mq.IsChecked = GlobalUI.Preferences.Favorites.Contains(mp);
            }
            catch (Exception exc)
            {
                A.CV.J(exc, this, sender, e);
                throw;
            }
        }

        /// <summary>
        /// Toggles mp in GlobalUI.Preferences.Favorites, passes the preferences to A.ZB.N, then
        /// rebuilds the toolbox so that the highlights match. mp is only meaningful after
        /// B_ContextMenuOpening has run for the button whose menu was opened.
        /// </summary>
        void MnuFav_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Contains followed by Remove or Add keeps each name in Favorites at most once
                // through this toggle.
                if (GlobalUI.Preferences.Favorites.Contains(mp))
                {
                    GlobalUI.Preferences.Favorites.Remove(mp);
                }
                else
                {
                    GlobalUI.Preferences.Favorites.Add(mp);
                }

                A.ZB.N(GlobalUI.Preferences, A.ZV.N(9580) != 0);

                // The argument passed as clear comes from A.ZV.N. With kp set, only a true value
                // makes the rebuild happen.
                InitializeToolboxLayers(A.ZV.N(9584) != 0);
            }
            catch (Exception exc)
            {
                A.CV.J(exc, this, sender, e);
                throw;
            }
        }

        /// <summary>
        /// Adds a node of the clicked button's layer type to sg. The node is placed beside the
        /// current selection or beside a fresh anchor visual. If either of two keys is held, the
        /// method also sets sg's connection fields and shifts the new node down by cnt rows.
        /// </summary>
        void B_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ba context;
            NodeVisual nv1 = null, nv2 = null;
            Point pt = default;
            Point? pt2 = null;
            int cnt = 0;

            try
            {
                context = new ba();
                context.bws = this;

                // The selected item is expected to be a NodeVisual. Anything else leaves nv1 null,
                // and reading nv1.Position below then throws.
                if (sg.SelectedItem != null)
                {
                    nv1 = sg.SelectedItem as NodeVisual;
                }
                else
                {
                    // With nothing selected, a new visual from A.AJY.N placed at a fixed point
                    // serves as the anchor for positioning.
                    var item = A.AJY.N();
                    pt = new Point(A.ZV.ffw(9588), A.ZV.ffw(9596));
                    item.Position = pt;
                    nv1 = item;
                }

                // The node type comes from the Tag of the sender's preview visual, created through
                // Activator. The type needs a public parameterless constructor.
                nv2 = A.PYY.N(sg, Activator.CreateInstance(((sender as LayerButton).Tag as NodeVisual).Tag as Type) as LayerBase,
                    A.ZV.N(9604) != 0, A.ZV.N(9608) != 0) as NodeVisual;

                // The new node starts at the anchor's Y coordinate, shifted right by a fixed
                // offset.
                nv2.Position = new Point(nv1.Position.X + A.ZV.ffw(9612), nv1.Position.Y);
                A.WD.N(nv2, A.ZV.N(9620) != 0);

                pt2 = null;
                sg.AddShape(nv2, pt2, A.ZV.N(9624) != 0);

                // Either of the two keys triggers the connection path. The from and to ports are
                // set by name from A.YV.N.
                if (Keyboard.IsKeyDown((Key)A.ZV.N(9628)) || Keyboard.IsKeyDown((Key)A.ZV.N(9632)))
                {
                    sg._fromShape = nv1;
                    sg._toShape = nv2;
                    sg._fromPort = A.YV.N(2983);
                    sg._toPort = A.YV.N(25335);

                    // context bwt is derived from nv1. context.N is the predicate used in the
                    // Count below.
                    context.bwt = A.CF.N(A.SH.N(nv1));

                    // cnt is the number of items from A.MF.N(A.SF.N()) that match context.N.
                    cnt = A.MF.N(A.SF.N()).Count(context.N);

                    // The row step and the X offset depend on the node style. For example, with
                    // cnt = 2 the node is placed two row steps below the anchor.
                    nv2.Position = A.WE.N(GlobalUI.Preferences) == NodeStyle.Simple
                        ? new Point(nv1.Position.X + A.ZV.ffw(9636), nv1.Position.Y + (A.ZV.N(9644) * cnt))
                        : new Point(nv1.Position.X + A.ZV.ffw(9648), nv1.Position.Y + (A.ZV.N(9656) * cnt));

                    A.QD.N(sg, A.ZV.N(9660) != 0, A.ZV.N(9664) != 0, A.ZV.N(9668) != 0, A.ZV.N(9672),
                        A.ZV.N(9676) != 0, A.ZV.N(9680) != 0);
                }

                // Selecting the new node makes it the anchor for the next button click.
                sg.SelectedItem = nv2;
            }
            catch (Exception exc)
            {
                A.CV.M(exc, this, sender, e, nv1, nv2, pt, pt2, cnt);
                throw;
            }
        }

        /// <summary>
        /// Builds a toolbox button whose Tag is a non-editable preview visual. The visual's Tag is
        /// the layer Type, its Content is the plain layer name, and its DataContext is the layer.
        /// The click, context-menu and drag handlers all read these values. mt, mo and the
        /// GlobalUI.acy entry for the layer must exist before this is called.
        /// </summary>
        LayerButton CreateLayerButton(LayerBase layer, Type t)
        {
            string n = null;

            try
            {
                // A prefix is added only when both A.GM.N(A.XCZ.VY) and A.BJY.N(layer) are true.
                // Otherwise the label is the bare name.
                n = A.GM.N(A.XCZ.VY)
                    ? $"{(A.BJY.N(layer) ? A.YV.N(27121) : string.Empty)}{A.LL.N(layer)}"
                    : A.LL.N(layer);

                var b = A.LJY.N();
                b.Content = n;
                // Throws KeyNotFoundException if the tooltip pass has not cached this layer's
                // name.
                b.ToolTip = GlobalUI.acy[A.LL.N(layer)];
                A.FJY.N(b, A.BH.N(layer));
                b.Style = mo;

                var vis = A.AJY.N();
                A.TJY.N(vis, A.BH.N(layer));
                // B_MouseLeftButtonUp passes this Type to Activator.CreateInstance.
                vis.Tag = t;
                // The preview visual keeps the unprefixed name, which B_ContextMenuOpening reads.
                vis.Content = A.LL.N(layer);
                vis.DataContext = layer;
                vis.ToolTip = A.LL.N(layer);
                vis.Margin = new Thickness(A.ZV.ffw(9684));

                // These flags set how far the preview visual can be resized, moved, edited or
                // dragged, each from its own constant.
                vis.IsResizingEnabled = A.ZV.N(9692) != 0;
                vis.IsManipulationEnabled = A.ZV.N(9696) != 0;
                vis.IsConnectorsManipulationEnabled = A.ZV.N(9700) != 0;
                vis.IsEditable = A.ZV.N(9704) != 0;
                vis.IsManipulationAdornerVisible = A.ZV.N(9708) != 0;
                vis.IsDraggingEnabled = A.ZV.N(9712) != 0;
                vis.LayoutTransform = new ScaleTransform(A.ZV.ffw(9716), A.ZV.ffw(9724));

                b.Tag = vis;
                b.Width = mt;

                // The drag settings apply to the button itself. What a drag carries is decided in
                // DragInitialized.
                DragDropManager.SetAllowCapturedDrag(b, A.ZV.N(9732) != 0);
                DragDropManager.AddDragInitializeHandler(b, DragInitialized);

                return b;
            }
            catch (Exception exc)
            {
                A.CV.I(exc, this, layer, t, n);
                throw;
            }
        }

        /// <summary>
        /// Returns the tooltip text for a layer. In one preference mode this is the bare name.
        /// Otherwise it is the string ms returns for the name, or the name itself if that lookup
        /// throws, with a suffix appended in either case when A.BJY.N(layer) is true.
        /// </summary>
        string GetLayerToolTip(LayerBase layer)
        {
            string str = null, str2 = null;
            string str3 = null;

            try
            {
                // This mode skips the lookup and the suffix completely.
                if ((int)A.OJY.N(GlobalUI.Preferences) == A.ZV.N(9736))
                {
                    return A.LL.N(layer);
                }

                try
                {
                    // If GetString returns null instead of throwing, the result is null, or just
                    // the suffix when it applies, rather than the layer name.
                    str = ms.GetString(A.LL.N(layer));

                    if (A.BJY.N(layer))
                    {
                        str += A.YV.N(27126);
                    }

                    str2 = str;
                }
                catch (Exception)
                {
                    // Any exception from the lookup is swallowed here, and the bare name is used
                    // instead.
                    str3 = A.LL.N(layer);

                    if (A.BJY.N(layer))
                    {
                        str3 += A.YV.N(27126);
                    }

                    str2 = str3;
                }

                return str2;
            }
            catch (Exception exc)
            {
                A.CV.W(exc, this, layer, str, str2, str3);
                throw;
            }
        }
    }
}
