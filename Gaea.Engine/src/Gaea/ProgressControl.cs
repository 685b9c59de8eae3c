/*
 * Builds a small WinForms panel with a caption label above a progress bar. The parameterized
 * constructor runs the designer layout first, then sets the caption and clamps the bar's value
 * into its range.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Gaea
{
  internal class ProgressControl : UserControl
  {
    private Label lblCaption;
    private ProgressBar prg;
    private IContainer components = (IContainer) null;

    internal ProgressControl()
    {
      this.InitializeComponent();
    }

    internal ProgressControl(string caption, int progress, int maximum)
      : this()
    {
      // Clamping before Value is assigned keeps the value inside 0..maximum, the range a
      // ProgressBar accepts. For example, progress 150 with maximum 100 shows 100, and -5 shows 0.
      if (progress > maximum)
        progress = maximum;
      if (progress < 0)
        progress = 0;
      this.lblCaption.Text = caption;
      this.prg.Minimum = 0;
      this.prg.Maximum = maximum;
      this.prg.Value = progress;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.lblCaption = new Label();
      this.prg = new ProgressBar();
      this.SuspendLayout();
      this.lblCaption.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.lblCaption.TextAlign = ContentAlignment.MiddleLeft;
      this.lblCaption.Location = new Point(9, 10);
      this.lblCaption.Name = nameof (lblCaption);
      this.lblCaption.Size = new Size(179, 34);
      this.lblCaption.TabIndex = 0;
      this.lblCaption.Text = "Label";
      this.lblCaption.TextAlign = ContentAlignment.MiddleLeft;
      this.prg.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.prg.Location = new Point(9, 45);
      this.prg.Name = "prg";
      this.prg.Size = new Size(179, 20);
      this.prg.TabIndex = 1;
      this.Controls.Add((Control) this.prg);
      this.Controls.Add((Control) this.lblCaption);
      this.Name = "ProgressControl";
      this.Size = new Size(201, 78);
      this.ResumeLayout(false);
    }
  }
}
