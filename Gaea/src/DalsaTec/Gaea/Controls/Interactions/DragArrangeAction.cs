/*
 * Runs the arrange drag that SelectAction starts with Ctrl+Shift on empty canvas. MouseDown starts
 * the arrange and prepares the push, each MouseMove pushes elements again, and MouseUp completes
 * the arrange and returns to Select.
 */
using System.Windows;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class DragArrangeAction : Action
    {
        public DragArrangeAction()
        {
            Type = Actions.DragArrange;
        }

        public override void MouseDown(Point position, MouseButton button)
        {
            base.MouseDown(position, button);

            Parent.DragArrangeStarted();
            Parent.PrepareToPushElements();
        }

        public override void MouseMove(Point position)
        {
            base.MouseMove(position);

            var mousePos = Mouse.GetPosition(Parent);

            Parent.PushElements();
        }

        public override void MouseUp(Point position)
        {
            base.MouseUp(position);

            Parent.DragArrangeCompleted();
            Parent.ChangeAction(Actions.Select);
        }
    }
}
