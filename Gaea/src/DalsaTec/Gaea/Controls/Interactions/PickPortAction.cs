/*
 * Waits for a left click on a node's port, passes that port to ConnectPickedPort, clears the
 * cursor override and returns to Select. Other buttons, clicks off a node, and a node hit with no
 * port under the mouse all leave this action active.
 */
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.Controls.Elements;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class PickPortAction : Action
    {
        public PickPortAction()
        {
            Type = Actions.PickPort;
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
                var targetPort = node.GetPortUnderMouse();

                if (targetPort != null)
                {
                    Parent.ConnectPickedPort(targetPort);
                    Mouse.OverrideCursor = null;
                    Parent.ChangeAction(Actions.Select);
                }
            }
        }
    }
}
