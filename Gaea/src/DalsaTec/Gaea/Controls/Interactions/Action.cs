/*
 * Base class for one mouse interaction on a graph control. MouseDown stores the start point and
 * marks the action active, MouseUp stores the end point and clears it, and MouseMove does nothing
 * here, so subclasses override these three to add behaviour.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls.Interactions
{
    public class Action
    {
        public GraphControl Parent { get; set; }
        public Actions Type { get; set; }
        public bool IsActive { get; set; }

        public bool AllowMMB { get; set; }
        public bool AllowRMB { get; set; }

        public Point MouseStart { get; set; }
        public Point MouseEnd { get; set; }


        public void Dispose() { }

        public virtual void MouseDown(Point position, MouseButton button)
        {
            MouseStart     = position;
            IsActive      = true;
        }

        public virtual void MouseUp(Point position)
        {
            MouseEnd  = position;
            IsActive = false;
        }

        public virtual void MouseMove(Point position)
        {
        }
    }
}
