/*
 * A WinForms control, hidden from IntelliSense, that keeps one settings object and draws a fixed
 * text at its top-left corner in its own font.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Gaea.Script
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class SettingsControl : Control
    {
        private GLF settings = new GLF();

        public SettingsControl()
        {
        }

        /// <summary>
        /// There is no setter, so the instance created with the control cannot be swapped, and the
        /// designer property grid does not show it.
        /// </summary>
        [Browsable(false)]
        public GLF Settings => this.settings;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(LYU.D(43867), Font, SystemBrushes.WindowText, new PointF(0f, 0f));
        }
    }
}
