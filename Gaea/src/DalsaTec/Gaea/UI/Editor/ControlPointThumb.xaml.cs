/*
 * A user control for one spline control point. Its Position dependency property moves the control
 * on its parent Canvas through the attached Left and Top values, so Position is the control's
 * top-left corner in canvas coordinates. Spline1DCanvas reads the Terminal flag: a terminal point
 * is not removed by a click and can only move vertically.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.UI.Utilities;

namespace DalsaTec.Gaea.UI.Editor
{
    public partial class ControlPointThumb : UserControl
    {
        /// <summary>
        /// The change callback runs only when the value changes, so a thumb that stays at the
        /// default (0, 0) never has Left or Top set by it.
        /// </summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(Point), typeof(ControlPointThumb), new PropertyMetadata(new Point(0, 0), PositionProperty_Changed));
        public static readonly DependencyProperty TerminalProperty = DependencyProperty.Register(nameof(Terminal), typeof(bool), typeof(ControlPointThumb), new PropertyMetadata(false, TerminalProperty_Changed));

        public ControlPointThumb()
        {
            InitializeComponent();
        }

        [System.ComponentModel.Description("Position of Control Point")]
        [System.ComponentModel.Category("Common Properties")]
        public Point Position
        {
            get { return (Point)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public static void PositionProperty_Changed(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            ControlPointThumb cpt = (ControlPointThumb)dependencyObject;

            var position = (Point)e.NewValue;
            Canvas.SetLeft(cpt, position.X);
            Canvas.SetTop(cpt, position.Y);
        }

        [System.ComponentModel.Description("Terminal point")]
        [System.ComponentModel.Category("Common Properties")]
        public bool Terminal
        {
            get { return (bool)GetValue(TerminalProperty); }
            set { SetValue(TerminalProperty, value); }
        }

        public static void TerminalProperty_Changed(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
