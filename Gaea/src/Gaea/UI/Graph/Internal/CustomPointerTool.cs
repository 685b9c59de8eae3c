/*
 * A diagram pointer tool that gives presses on empty canvas to the panning tool and switches the
 * pencil tool back to the pointer when the mouse is released.
 */
using System;

namespace Gaea.UI.Graph.Internal
{
    using System.Windows.Input;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Diagrams.Core;

    public class CustomPointerTool : PointerTool
    {
        public CustomPointerTool()
        {
        }

        public override bool MouseDown(PointerArgs e)
        {
            var ret = false;

            try
            {
                ret = base.MouseDown(e);

                // A press that hits no item switches to the tool named "QPanning Tool"; holding
                // Left Shift keeps the pointer tool's own handling instead.
                if (this.HitItem == null && !Keyboard.IsKeyDown(Key.LeftShift))
                {
                    this.ToolService.ActivateTool("QPanning Tool");
                    // Returns false so the press counts as unhandled by this tool.
                    return false;
                }

                return ret;
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, e, ret);
                throw;
            }
        }

        public override bool MouseUp(PointerArgs e)
        {
            try
            {
                var ret = base.MouseUp(e);

                // Once the mouse is released, the pencil tool gives way to the pointer tool, so
                // the pencil lasts for one gesture only.
                if (((RadDiagram) this.Graph).ActiveTool == MouseTool.PencilTool)
                {
                    ((RadDiagram) this.Graph).ActiveTool = MouseTool.PointerTool;
                }

                return ret;
            }
            catch (Exception ex)
            {
                ErrorReporting.Report(ex, this, e);
                throw;
            }
        }
    }
}
