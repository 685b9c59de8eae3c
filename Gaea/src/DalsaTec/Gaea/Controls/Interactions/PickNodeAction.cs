/*
 * Waits for a left click on a node, hands that node to the parent's PickNode, clears the cursor
 * override and returns to Select. Other buttons, or clicks that miss a node, leave this action
 * active.
 */
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.Controls.Elements;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class PickNodeAction : Action
    {
        public PickNodeAction()
        {
            Type = Actions.PickNode;
        }

        public override void MouseDown(Point position, MouseButton button)
        {
            base.MouseDown(position, button);

            if (button != MouseButton.Left)
            {
                return;
            }

            if (Parent.HitPoint(position) is NodeElement node)
            {
                Mouse.OverrideCursor = null;
                Parent.PickNode(node);
                Parent.ChangeAction(Actions.Select);
            }
        }
    }
}
