/*
 * Declares a user control whose busy flag, stroke brush and stroke thickness are WPF dependency
 * properties, so markup can bind, style and animate them. The visuals come from the XAML loaded by
 * InitializeComponent. Each CLR wrapper only reads or writes its registered property, passing any
 * exception through a filter call before it propagates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static A;

namespace Gaea.UI.Controls
{
    /// <summary>
    /// Interaction logic for BusyControl.xaml
    /// </summary>
    public partial class BusyControl : UserControl
    {
        /// <summary>
        /// Defaults to false, so the control starts idle until a binding or setter changes it.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty =
           DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyControl), new PropertyMetadata(false));

        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(BusyControl), new PropertyMetadata(null));

        /// <summary>
        /// Falls back to 3.0 when nothing sets it, while Stroke falls back to null.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(BusyControl), new PropertyMetadata(3.0));

        public bool IsBusy
        {
            // The when-filter receives the exception and this control, plus the new value in
            // setters. Whatever it returns, the exception still propagates: true leads to the
            // rethrow, and false leaves it uncaught.
            get { try { return (bool)GetValue(IsBusyProperty); } catch (Exception exc) when (CSPROC.CXLogException(exc, this)) { throw; } }
            set { try { SetValue(IsBusyProperty, value); } catch (Exception exc) when (CSPROC.CXLogException(exc, this, value)) { throw; } }
        }

        public Brush Stroke
        {
            get { try { return (Brush)GetValue(StrokeProperty); } catch (Exception exc) when (CSPROC.CXLogException(exc, this)) { throw; } }
            set { try { SetValue(StrokeProperty, value); } catch (Exception exc) when (CSPROC.CXLogException(exc, this, value)) { throw; } }
        }

        public double StrokeThickness
        {
            get { try { return (double)GetValue(StrokeThicknessProperty); } catch (Exception exc) when (CSPROC.CXLogException(exc, this)) { throw; } }
            set { try { SetValue(StrokeThicknessProperty, value); } catch (Exception exc) when (CSPROC.CXLogException(exc, this, value)) { throw; } }
        }

        public BusyControl()
        {
            InitializeComponent();
        }
    }
}
