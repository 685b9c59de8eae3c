/*
 * Extends the Simplex partial class with graph-view behavior: resetting the viewport buffers,
 * randomizing or listing layer parameters, dimming and marking nodes along downstream or upstream
 * paths, enabling or disabling every diagram item, showing a layer's description, loading a
 * project file and refreshing the view for the current selection. The recursive walkers follow
 * OutgoingLinks or IncomingLinks and recurse through the matching overload, so a node reachable by
 * several paths is visited once per path. Several methods wrap their changes in
 * Dispatcher.DisableProcessing so no queued dispatcher work runs until the whole batch of changes
 * is done. Project loading reads a terrain and, optionally, a resource list, then either merges it
 * into the graph or copies values into already exposed layers, reporting the outcome through
 * Enterwell notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using Cursors = System.Windows.Input.Cursors;
using Mouse = System.Windows.Input.Mouse;
using RadDiagramConnection = Telerik.Windows.Controls.RadDiagramConnection;
using Gaea.Core.Resources;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.World;
using Gaea.Services.Renderer.BuildService;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Editors;
using Gaea.UI.Graph.Internal;
using Enterwell.Clients.Wpf.Notifications;

namespace Gaea.UI
{
    public partial class Simplex
    {
        /// <summary>
        /// Clear the viewport.
        /// </summary>
        public void ClearViewport()
        {
            // The float buffer has A.XCZ.C entries, and the byte buffer below is that same count
            // multiplied by a constant factor, so the two sizes stay tied together.
            var buffer = new float[A.XCZ.C];
            A.GXZ.RY(buffer, A.ZV.N(3844) != 0, A.ZV.N(3848) != 0);

            var heightMap = new byte[A.XCZ.C * A.ZV.N(3852)];
            // Runs only when W is null, so an existing W is kept and read unchanged on the next
            // line.
            if (A.KI.N().W == null) A.KI.N().U(A.XCZ.U);
            var col = A.VD.N(A.KI.N().W);
            // A new byte array starts all zero, so only the positions the loop reaches (the start
            // offset, then every stride after it) get the scaled color byte, and every other byte
            // stays 0; the float product is truncated by the byte cast.
            for (var j = A.ZV.N(3856); j < heightMap.Length; j += A.ZV.N(3868)) heightMap[j] = (byte)(A.ZV.ffw(3860) * col);

            // The filled byte buffer goes to the same A.GXZ.RY name as the float buffer, but
            // through its ref overload.
            A.GXZ.RY(ref heightMap);
            uk.bcp.Source = null;
        }

        /// <summary>
        /// Randomize an integer parameter of every layer.
        /// </summary>
        internal void PZ()
        {
            // One Random instance serves the whole loop; rand.Next returns a value from the lower
            // bound up to, but not including, the upper bound.
            var rand = new Random();
            foreach (var layer in A.XCZ.GY)
            {
                // Only the first PInt in each layer's list is changed; a layer without one is
                // skipped because the as cast leaves param null.
                var param = A.RU.N(layer).FirstOrDefault(p => p is PInt) as PInt;
                if (param != null) A.KD.N(param, rand.Next(A.ZV.N(3876), A.ZV.N(3880)));
            }
        }

        /// <summary>
        /// Displaying a parameter list from all layers.
        /// </summary>
        private void KZ()
        {
            // When either A.QXZ check is true, the method returns before building any editor, so
            // the current panel content stays as it is.
            if (A.QXZ.U() || A.QXZ.M())
                return;

            AQ();

            rc.Text = A.YV.N(15468);

            // gather all synced parameters
            ParamList syncedParams = A.RS.N();
            // Layer order here sets the order of groups in the editor: each qualifying layer adds
            // its title entry followed by its own matching parameters.
            foreach (var layer in A.MF.N(A.SF.N()))
            {
                // The list is null-checked before the Any call, which would otherwise throw on a
                // null list.
                if (A.RU.N(layer) != null)
                {
                    // A layer with no parameter flagged AIProperty.bgb contributes nothing, not
                    // even a title; for example, layers X (two flagged parameters) and Y (none)
                    // yield the list [title X, parameter, parameter].
                    if (A.RU.N(layer).Any(p => p.GH == AIProperty.bgb))
                    {
                        PTitle title = A.SD.N(A.OU.N(layer), A.ZV.N(3896) != 0);
                        A.BD.N(title, A.ZV.N(3900) != 0);
                        syncedParams.Add(title);
                        syncedParams.AddRange(A.RU.N(layer).Where(p => p.GH == AIProperty.bgb));
                    }
                }
            }

            ExposedEditor exposedEditor = A.LD.N();
            A.FD.N(exposedEditor, syncedParams);

            A.TD.N(exposedEditor);
            A.AD.N(exposedEditor, YY);

            // The same editor instance is stored in GlobalUI.adh and shown as rz.Content, so both
            // refer to one object.
            GlobalUI.adh = exposedEditor;
            rz.Content = exposedEditor;
        }

        /// <summary>
        /// Set the opacity of all connections and update the nodes to match.
        /// </summary>
        /// <param name="opacity">Opacity for the connections.</param>
        private void J(double opacity = 1.0)
        {
            // DisableProcessing holds off queued dispatcher work until the using block ends, so
            // all shapes and connections change in a single pass.
            using (Dispatcher.DisableProcessing())
            {
                foreach (var shape in sg.Shapes)
                {
                    // The bool passed is whether opacity falls below a threshold, so the default
                    // of 1.0 and a dimmed value can produce different flags; each shape is cast
                    // with as, so a shape that is not a NodeVisual is passed as null.
                    A.UD.N(shape as NodeVisual, opacity < A.ZV.ffw(3904));
                }

                // Every connection gets exactly the requested opacity.
                foreach (var connection in sg.Connections)
                {
                    (connection as RadDiagramConnection).Opacity = opacity;
                }
            }
        }

        /// <summary>
        /// Mark a node and all connections and nodes downstream of it.
        /// </summary>
        /// <param name="node">Node to start from.</param>
        private static void J(NodeVisual node)
        {
            // Each call marks the node first, then dims and follows each outgoing link; in a chain
            // A→B→C, J(A) marks A, sets A→B, then recurses into B and C. In a diamond A→B→D,
            // A→C→D, D is marked twice, and recursion ends at nodes that have no outgoing links.
            A.UD.N(node, A.ZV.N(3912) != 0);
            foreach (var link in node.OutgoingLinks)
            {
                (link as RadDiagramConnection).Opacity = A.ZV.ffw(3916);
                // link.Target is cast to NodeVisual, so this call resolves to the NodeVisual
                // overload, not J(double).
                J(link.Target as NodeVisual);
            }
        }

        /// <summary>
        /// Mark a node and all connections and nodes upstream of it.
        /// </summary>
        /// <param name="node">Node to start from.</param>
        private static void W(NodeVisual node)
        {
            // Mirrors the downstream walk: it follows IncomingLinks and recurses through each
            // link's Source.
            A.UD.N(node, A.ZV.N(3924) != 0);
            foreach (var link in node.IncomingLinks)
            {
                (link as RadDiagramConnection).Opacity = A.ZV.ffw(3928);
                W(link.Source as NodeVisual);
            }
        }

        /// <summary>
        /// Set the selection of a shape and of the shapes downstream of it.
        /// </summary>
        /// <param name="shape">Shape to start from.</param>
        private static void W(IShape shape)
        {
            // The shape's selection is set before its links are examined, so the starting shape is
            // always updated, even if the loop stops at once.
            shape.IsSelected = A.ZV.N(3936) != 0;
            foreach (var link in shape.OutgoingLinks)
            {
                var layer = A.SH.N(link.Target as NodeVisual);
                // break ends the whole loop, so once one target layer passes both tests, neither
                // that target nor any later outgoing link of this shape is visited.
                if ((int)A.BH.N(layer) == A.ZV.N(3940) && A.MD.N(layer))
                    break;

                W(link.Target);
            }
        }

        /// <summary>
        /// Set the selection of a shape and of the shapes upstream of it.
        /// </summary>
        /// <param name="shape">Shape to start from.</param>
        private static void O(IShape shape)
        {
            shape.IsSelected = A.ZV.N(3944) != 0;
            foreach (var link in shape.IncomingLinks)
            {
                var layer = A.SH.N(link.Source as NodeVisual);
                // The stop rule matches the downstream walk, except that A.MD.N must be false
                // here; the matching source and any later incoming links are left unchanged.
                if ((int)A.BH.N(layer) == A.ZV.N(3948) && !A.MD.N(layer))
                    break;

                O(link.Source);
            }
        }

        /// <summary>
        /// Forwards straight to PQ with no arguments or checks.
        /// </summary>
        private void AZ()
        {
            PQ();
        }

        /// <summary>
        /// Enable or disable all graph items.
        /// <para>While they are disabled the mouse cursor shows a waiting icon.</para>
        /// </summary>
        /// <param name="updating">True to enable the items and restore the cursor.</param>
        private void U(bool updating)
        {
            // AppStarting is the arrow-with-hourglass cursor, and setting OverrideCursor to null
            // hands cursor control back to the elements, so enabling the items and restoring the
            // cursor always happen together.
            Mouse.OverrideCursor = updating ? null : Cursors.AppStarting;
            using (Dispatcher.DisableProcessing())
            {
                // Every item is cast to RadDiagramItem, and the flag is applied to all of them
                // inside one suspended-dispatcher block.
                foreach (var item in sg.Items)
                {
                    ((RadDiagramItem)item).IsEnabled = updating;
                }
            }
        }

        /// <summary>
        /// Show the description of a layer, or hide the viewer when there is none.
        /// </summary>
        /// <param name="layer">Layer to describe.</param>
        private void JY(LayerBase layer)
        {
            // A layer whose description is null or empty is treated the same as no layer: the
            // viewer is hidden and nothing is decoded.
            if (layer == null || string.IsNullOrEmpty(A.HD.N(layer)))
            {
                ue.Visibility = (Visibility)A.ZV.N(3952);
                return;
            }

            // The stored text is HTML-decoded before use, for example "&lt;b&gt;" becomes "<b>",
            // so entity-escaped markdown reaches the viewer as plain characters.
            var markdown = HttpUtility.HtmlDecode(A.HD.N(layer));
            ue.Markdown = markdown;
            ue.Visibility = (Visibility)A.ZV.N(3956);
        }

        /// <summary>
        /// Load a specified project file.
        /// </summary>
        /// <param name="fileName"></param>
        private void D(string fileName)
        {
            // A.HI.N is called here with one flag and again in finally with another, so the pair
            // is completed even when loading throws or returns early.
            A.HI.N(this, A.ZV.N(3960) != 0);
            O(A.YV.N(15505));

            try
            {
                // The final argument is true only when the lower-cased file name ends with the
                // suffix from A.YV.N(7127).
                var terrain = A.LNJ.WY(typeof(Terrain), fileName, GlobalUI._types, fileName.ToLower().EndsWith(A.YV.N(7127))) as Terrain;
                List<IResource> resources = null;

                // The resource file sits beside the project, with the same name plus a suffix. It
                // is read when A.NU.N(terrain) is true or that file exists; otherwise resources
                // stays null and is passed on as null.
                if (A.NU.N(terrain) || File.Exists(fileName + A.YV.N(7136)))
                {
                    using (FileStream resourceFileStream = new FileStream(fileName + A.YV.N(7136), (FileMode)A.ZV.N(3964),
                        (FileAccess)A.ZV.N(3968), (FileShare)A.ZV.N(3972)))
                    {
                        // The as cast leaves resources null if the stream holds some other type,
                        // rather than throwing.
                        resources = new BinaryFormatter().Deserialize(resourceFileStream) as List<IResource>;
                    }
                }

                // preview gathers the IDs listed in the loaded terrain that also belong to current
                // layers marked IsExposed; every such ID exists in the current layer set, which
                // the reset branch relies on.
                var preview = new List<Guid>();
                foreach (var id in A.FI.N(terrain).LayerIDs)
                {
                    foreach (var layer in (from p in A.MF.N(A.SF.N()) where p.ID == id && p.IsExposed select p.ID))
                    {
                        preview.Add(layer);
                    }
                }

                // The user is asked only when the count is above this threshold; otherwise the
                // else branch merges the file directly.
                if (preview.Count > A.ZV.N(3976))
                {
                    var maxWarning = A.QF.N();
                    A.JF.N(maxWarning, A.YV.N(15528));
                    A.YF.N(maxWarning, A.YV.N(15553));
                    A.NF.N(maxWarning, (TaskDialogIcon)A.ZV.N(3980));
                    A.QE.N(maxWarning, A.ZV.N(3984) != 0);
                    A.RI.N(maxWarning, "");
                    A.JE.N(maxWarning, (TaskDialogIcon)A.ZV.N(3988));
                    A.ZE.N(maxWarning, A.ZV.N(3992) != 0);
                    A.YE.N(maxWarning, A.YV.N(2655));
                    A.NE.N(maxWarning, A.YV.N(15733));
                    A.VL.N(maxWarning, (TaskDialogButtonStyle)A.ZV.N(3996));
                    A.KL.N(maxWarning, A.ZV.N(4000) != 0);

                    // The two custom buttons are labelled with the same strings that the result is
                    // compared with later, so the choice is identified by its text.
                    TaskDialogButton groupButton = A.ET.N((ButtonType)A.ZV.N(4004));
                    A.CT.N(groupButton, A.YV.N(16121));
                    A.AA.J(maxWarning).Add(groupButton);

                    TaskDialogButton resetButton = A.ET.N((ButtonType)A.ZV.N(4008));
                    A.CT.N(resetButton, A.YV.N(16160));
                    A.AA.J(maxWarning).Add(resetButton);

                    TaskDialogButton maxResult = A.DK.J(maxWarning, this);
                    // A closed dialog (null) or the cancelling result type ends the method here;
                    // finally still runs, but the A.YL.N call after the try block is skipped.
                    if (maxResult == null || (int)A.VA.N(maxResult) == A.ZV.N(4012))
                        return;

                    var result = A.OA.N(maxResult);
                    if (result == A.YV.N(16121))
                    {
                        // This path merges the loaded terrain and resources, queues a timed
                        // success notification, then runs the Telerik Group command with sg as
                        // both parameter and target.
                        A.DD.N(sg, terrain, A.FI.N(terrain), resources, null);
                        // The builder calls are nested, so they read inside out: create the
                        // message, set the accent and background, add the badge and text, add a
                        // dismiss button, then set a delay before automatic dismissal, and queue
                        // it.
                        NotificationMessageBuilderLinq.WithDelay(
                            NotificationMessageBuilderLinq.Dismiss(
                                NotificationMessageBuilderLinq.WithButton(
                                    NotificationMessageBuilderLinq.Dismiss(
                                        NotificationMessageBuilderLinq.HasMessage(
                                            NotificationMessageBuilderLinq.HasBadge(
                                                NotificationMessageBuilderLinq.Background(
                                                    NotificationMessageBuilderLinq.Accent(
                                                        NotificationMessageBuilderLinq.CreateMessage(A.OF.N(this)),
                                                        (Brush) FindResource(A.YV.N(16193))),
                                                    A.YV.N(14310)), A.YV.N(16210)), A.YV.N(16213))),
                                    A.YV.N(16324), button => { })),
                            A.ZV.N(4016), null).Queue();

                        DiagramCommands.Group.Execute(sg, sg);
                    }
                    else if (result == A.YV.N(16160))
                    {
                        foreach (var id in preview)
                        {
                            foreach (var layer in (from p in A.MF.N(terrain) where p.ID == id select p))
                            {
                                // Both sides look up a parameter by the same name key: the outer
                                // lookup is on the current layer with this ID, the inner one on
                                // the loaded layer. FirstOrDefault finds a layer because preview
                                // holds only IDs of current layers.
                                A.KD.N(A.XD.N(A.RU.N(A.MF.N(A.SF.N()).FirstOrDefault(p => p.ID == id)), A.YV.N(16339), A.ZV.N(4020)),
                                    A.CD.N(A.XD.N(A.RU.N(layer), A.YV.N(16339), A.ZV.N(4024))));
                                // These steps repeat for each loaded layer that matches a preview
                                // ID; unlike the other paths, this branch never passes the terrain
                                // to A.DD.N and never groups anything.
                                ZZ();
                                A.ED.N(layer, A.ZV.N(4028) != 0);
                                A.CB.N(A.XCZ.VY, layer, (InvalidationMode)A.ZV.N(4032));
                                A.YL.N(this, A.ZV.N(4036) != 0);
                            }
                        }

                        NotificationMessageBuilderLinq.WithDelay(
                            NotificationMessageBuilderLinq.Dismiss(
                                NotificationMessageBuilderLinq.WithButton(
                                    NotificationMessageBuilderLinq.Dismiss(
                                        NotificationMessageBuilderLinq.HasMessage(
                                            NotificationMessageBuilderLinq.HasBadge(
                                                NotificationMessageBuilderLinq.Background(
                                                    NotificationMessageBuilderLinq.Accent(
                                                        NotificationMessageBuilderLinq.CreateMessage(A.OF.N(this)),
                                                        (Brush) FindResource(A.YV.N(16193))),
                                                    A.YV.N(14310)), A.YV.N(16210)), A.YV.N(16348))),
                                    A.YV.N(16324), button => { })),
                            A.ZV.N(4040), null).Queue();
                    }
                }
                else
                {
                    A.DD.N(sg, terrain, A.FI.N(terrain), resources, null);
                    NotificationMessageBuilderLinq.WithDelay(
                        NotificationMessageBuilderLinq.Dismiss(
                            NotificationMessageBuilderLinq.WithButton(
                                NotificationMessageBuilderLinq.Dismiss(
                                    NotificationMessageBuilderLinq.HasMessage(
                                        NotificationMessageBuilderLinq.HasBadge(
                                            NotificationMessageBuilderLinq.Background(
                                                NotificationMessageBuilderLinq.Accent(
                                                    NotificationMessageBuilderLinq.CreateMessage(A.OF.N(this)),
                                                    (Brush) FindResource(A.YV.N(16193))),
                                                A.YV.N(14310)), A.YV.N(16210)), A.YV.N(16213))),
                                A.YV.N(16324), button => { })),
                        A.ZV.N(4044), null).Queue();
                    DiagramCommands.Group.Execute(sg, sg);
                }
            }
            catch (Exception ex)
            {
                // The error notification has no WithDelay, so it stays until the user dismisses
                // it; its text ends with the name of the file that failed.
                NotificationMessageBuilderLinq.WithButton(
                    NotificationMessageBuilderLinq.Dismiss(
                        NotificationMessageBuilderLinq.HasMessage(
                            NotificationMessageBuilderLinq.HasBadge(
                                NotificationMessageBuilderLinq.Background(
                                    NotificationMessageBuilderLinq.Accent(
                                        NotificationMessageBuilderLinq.CreateMessage(A.OF.N(this)),
                                        (Brush) FindResource(A.YV.N(16401))),
                                    A.YV.N(14310)), A.YV.N(14319)), A.YV.N(16420) + fileName)),
                    A.YV.N(16324), button => { }).Queue();
                // The exception is logged after the notification is queued and is not rethrown, so
                // execution continues through finally to the call below the try block.
                log.Error(ex);
            }
            finally
            {
                A.HI.N(this, A.ZV.N(4048) != 0);
            }

            // Reached after a normal load or a caught exception, but not after the early return
            // from the dialog.
            A.YL.N(this, A.ZV.N(4052) != 0);
        }

        /// <summary>
        /// Update the view for the current node selection.
        /// </summary>
        private void TZ()
        {
            using (Dispatcher.DisableProcessing())
            {
                // kj and kl are cleared both before and after the branch, so each branch starts
                // with them empty and leaves them empty.
                kj.Clear();
                kl.Clear();
                int count = sg.SelectedItems.Count();
                // Which branch runs depends only on the selected item count compared with two
                // constants.
                if (count == A.ZV.N(4112))
                {
                    // GetType() equality lets only an exact NodeVisual through; a subclass of
                    // NodeVisual is skipped.
                    if (sg.SelectedItem.GetType() == typeof(NodeVisual))
                    {
                        O(sg.SelectedItem as NodeVisual, A.ZV.N(4116) != 0, A.ZV.N(4120) != 0);
                    }
                } 
                else if (count > A.ZV.N(4124))
                {
                    FZ();
                }
                else
                {
                    LZ();
                }
                kj.Clear();
                kl.Clear();

                // Runs inside the disabled-processing block, after both collections have been
                // cleared again.
                A.YL.N(this, A.ZV.N(4128) != 0);
            }
        }
    }
}
