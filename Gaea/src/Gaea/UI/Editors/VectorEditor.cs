/*
 * Builds an editor panel for a vector layer that holds a single "Edit" toggle button and exchanges
 * string arrays through A.DTF. Generate must run first: it finds the layer at this editor's index
 * and adds the button. Checking the button sends "0x41" with "1" and, when the layer has one, its
 * "Vector" value under "0x43". Unchecking sends "0x41" with "0" and then "0x44". Ingest writes an
 * incoming string into the layer's "Vector" entry. Dispose sends the "0x41" "0" pair again and
 * empties the panel.
 */
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Layers.Primitives;
using Gaea.UI.Controls;
using Gaea.UI.Editors.Dialogs;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Gaea.UI.Editors {
    public class VectorEditor :StackPanel, IEditor , IDisposable  {
      /// <summary>
      /// Set by Generate; the as-cast leaves it null when the layer at this index is not a Vector,
      /// and Ingest and SculptMode_Checked read it afterwards.
      /// </summary>
      private  Gaea.Layers.Primitives.Vector VE;
      private  bool isExplicit;
      private  string undoReason;
      private  int layerIndex;
      private  Gaea.Engine.Core.Parameters.ParamList parameters;
      private  EditorUpdated update;
      private  RequestSendMessage requestSendMessage;
        public VectorEditor()
        {
        }
        /// <summary>
        /// Each accessor here and in the three properties below hands any exception to A.PX with
        /// this instance, plus the incoming value on set, then rethrows with throw; so the original
        /// stack trace is kept.
        /// </summary>
        public bool IsExplicit { get { try { return isExplicit; } catch (Exception ex) { A.PX.D(ex, this); throw; } } set { try { isExplicit=value; } catch (Exception ex) { A.PX.J(ex, this, value); throw; } } }

        public string UndoReason { get { try { return undoReason; } catch (Exception ex) { A.PX.D(ex, this); throw; } } set { try { undoReason=value; } catch (Exception ex) { A.PX.J(ex, this, value); throw; } } }

        public int LayerIndex { get { try { return layerIndex; } catch (Exception ex) { A.PX.D(ex, this); throw; } } set { try { layerIndex=value; } catch (Exception ex) { A.PX.J(ex, this, value); throw; } } }

        public ParamList Parameters { get { try { return parameters; } catch (Exception ex) { A.PX.D(ex, this); throw; } } set { try { parameters=value; } catch (Exception ex) { A.PX.J(ex, this, value); throw; } } }

        public void Generate()
        {
            ToggleButton button = default;
            try {
                // The collection returned by A.BH.D is indexed with A.FHD.D(this), so an index
                // outside its range throws ArgumentOutOfRangeException, which the catch passes on.
                VE = ((Collection<LayerBase>)A.BH.D(A.NZ.D()))[A.FHD.D(this)] as Gaea.Layers.Primitives.Vector;
                button = new ToggleButton {
                    Content = "Edit",
                    Style =this.FindResource("GradientToggleButton")as Style,
                    Margin = new Thickness(0, 8, 0, 4),
                    Padding = new Thickness(12),
                    Tag = "editor"
                };
                // A new ToggleButton starts unchecked, so neither handler runs until the user
                // toggles it.
                Children.Add(button);
                button.Checked += SculptMode_Checked;
                button.Unchecked += SculptMode_Unchecked;
            } catch (Exception ex) {
                // button is null here if the failure came before it was built, which tells the two
                // cases apart.
                A.PX.J(ex, this, button);
                throw;
            }
        }
        public void Closing()
        {
            try {
            } catch (Exception ex) {
                A.PX.D(ex, this);
                throw;
            }
        }
        public void Ingest(string msg)
        {
            try {
                // Replace removes every occurrence of "0x44|", not only a leading one: "0x44|a"
                // becomes "a". A null msg throws here.
                msg = msg.Replace("0x44|", string.Empty);
                A.GND.D(A.WND.D(A.ST.D(VE), "Vector"), msg);
            } catch (Exception ex) {
                A.PX.J(ex, this, msg);
                throw;
            }
        }
        public event EditorUpdated Update {
            // Subscribing is lock-free: read the delegate, build the combined list, and swap it in
            // only if the field still holds what was read. If another thread changed it meanwhile,
            // CompareExchange returns the newer value and the loop retries with it.
            add { EditorUpdated current = default, previous = default, combined = default; try {
                    current = update ;
                    do {
                    previous=current ;
                        combined = (EditorUpdated )Delegate.Combine(previous ,value );
                        current =Interlocked.CompareExchange(ref update ,combined ,previous );
                    }while((object)current != (object)previous);
                } catch (Exception ex) {
                    A.PX.U(ex, this, value, current , previous, combined );
                    throw;
                } }
            remove { EditorUpdated current = default, previous = default, combined = default; try {
                    current = update ;
                    do {
                    previous=current ;
                        // Removing a handler that was never added returns the same list, so the
                        // swap succeeds and nothing changes.
                        combined = (EditorUpdated )Delegate.Remove(previous ,value );
                        current =Interlocked.CompareExchange(ref update ,combined ,previous );
                    }while((object)current != (object)previous);
                } catch (Exception ex) {
                    A.PX.U(ex, this, value, current , previous, combined );
                    throw;
                } }
        }

        /// <summary>
        /// Uses the same compare-exchange loop as Update, on the requestSendMessage field.
        /// </summary>
        public event RequestSendMessage RequestSendMessage {
            add { RequestSendMessage current = default, previous = default, combined = default; try {
                    current = requestSendMessage ;
                    do {
                    previous=current ;
                        combined = (RequestSendMessage )Delegate.Combine(previous ,value );
                        current =Interlocked.CompareExchange(ref requestSendMessage ,combined ,previous );
                    }while((object)current != (object)previous);
                } catch (Exception ex) {
                    A.PX.U(ex, this, value, current , previous, combined );
                    throw;
                } }
            remove { RequestSendMessage current = default, previous = default, combined = default; try {
                    current = requestSendMessage ;
                    do {
                    previous=current ;
                        combined = (RequestSendMessage )Delegate.Remove(previous ,value );
                        current =Interlocked.CompareExchange(ref requestSendMessage ,combined ,previous );
                    }while((object)current != (object)previous);
                } catch (Exception ex) {
                    A.PX.U(ex, this, value, current , previous, combined );
                    throw;
                } }
        }

        public void Dispose()
        {
            try {
                // Sends the pair that unchecking the button sends; clearing the children below
                // does not change the button's IsChecked, so Unchecked is not raised.
                A.DTF.D(new[] { "0x41", "0" });
                A.BHD.D(this);
                Children.Clear();
                A.UHD.D(this, null);
            } catch (Exception ex) {
                A.PX.D(ex, this);
                throw;
            }
        }

        void UnbindAll()
        {
            IEnumerator children = default;
            IDisposable disposable = default;
            try {
                children = Children.GetEnumerator();
                try {
                    while (children.MoveNext())
                        A.NHD.D((DependencyObject)children.Current);
                } finally {
                    // The enumerator is disposed in finally, so it is released even when A.NHD.D
                    // throws partway through the children.
                    disposable = children as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
                // The panel's own bindings are cleared only after every child has been passed to
                // A.NHD.D.
                BindingOperations.ClearAllBindings(this);
            } catch (Exception ex) {
                A.PX.O(ex, this, children, disposable);
                throw;
            }
        }

        static void Unbind(DependencyObject o)
        {
            try {
                // GetType() == typeof(...) matches the exact type only, so a Grid or other
                // subclass is not treated as FrameworkElement here and a subclass of ComboBox
                // keeps its ItemsSource; every object still gets ClearAllBindings at the end.
                if (o.GetType() == typeof(FrameworkElement)) (o as FrameworkElement).DataContext = null;
                if (o.GetType() == typeof(SliderX)) {
                    SliderX c = o as SliderX;
                    // ClearAllBindings acts only on the object passed, so the bindings held by the
                    // slider's bcy and bcx members are cleared separately.
                    BindingOperations.ClearAllBindings(c.bcy);
                    BindingOperations.ClearAllBindings(c.bcx);
                }
                if (o.GetType() == typeof(ComboBox)) (o as ComboBox).ItemsSource = null;
                BindingOperations.ClearAllBindings(o);
            } catch (Exception ex) {
                A.PX.D(ex, o);
                throw;
            }
        }

        void SculptMode_Checked(object sender, RoutedEventArgs e)
        {
            try {
                A.DTF.D(new[] { "0x41", "1" });
                // "0x43" is sent only when the layer's "Vector" value is neither null nor empty;
                // the value is looked up twice, once for the check and once for the message.
                if (!string.IsNullOrEmpty(A.SND.D(A.WND.D(A.ST.D(VE), "Vector"))))
                    A.DTF.D(new[] { "0x43", A.SND.D(A.WND.D(A.ST.D(VE), "Vector")) });
            } catch (Exception ex) {
                A.PX.O(ex, this, sender, e);
                throw;
            }
        }

        /// <summary>
        /// Static because it reads no instance state; the instance event can still use it as a
        /// handler.
        /// </summary>
        static void SculptMode_Unchecked(object sender, RoutedEventArgs e)
        {
            try {
                A.DTF.D(new[] { "0x41", "0" });
                A.DTF.O("0x44");
            } catch (Exception ex) {
                A.PX.J(ex, sender, e);
                throw;
            }
        }

        protected virtual void OnUpdate( bool softupdate)
        {
            try {
                // Copying the field first keeps a concurrent unsubscribe from nulling it between
                // the check and the call to A.LJD.D.
                EditorUpdated handler = update;
                if (handler == null)
                    return;
                A.LJD.D(handler, softupdate);
            } catch (Exception ex) {
                A.PX.J(ex, this, softupdate);
                throw;
            }
        }
    }
}
