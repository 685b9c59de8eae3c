/*
 * Runs ProjectValidator.Validate on Options.Project in a background thread, shows the outcome, and
 * lets the user save the project under a chosen file name. On load it fills texts, subscribes
 * OnValidated to ProjectValidator.Validated and shows the origin panel. A retry click swaps in the
 * status panel and starts the worker. Results from the event or from caught exceptions all pass
 * through OnValidated, which marshals them onto the UI thread. Closing unsubscribes the handler
 * and stops a running worker.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Gaea.Build
{
	internal sealed class OpenValidateDlg : Form
	{
		/// <summary>
		/// Stays null until the first retry click, so Cancel and FormClosing check it before
		/// stopping it.
		/// </summary>
		private Thread workerThread;

		/// <summary>
		/// Read by Load, retry and save, so it must be assigned before the form is shown.
		/// </summary>
		public ValidateOptions Options;

		/// <summary>
		/// Kept in a field so FormClosing removes the same delegate instance that InitializeTexts
		/// added.
		/// </summary>
		private ValidationEventHandler validatedHandler;

		private ValidationEventHandler resultHandler;

		private IContainer components;

		private Button btnRetry;

		private Button btnCancel;

		private Button btnSave;

		private Panel panel2;

		private Panel panel3;

		private Label lblTitle;

		private Label lblOrigin;

		private Label lblStatus;

		private Panel pnlOrigin;

		private Label lblRep;

		private Panel pnlStatus;

		private Label lblAttribute;

		private Label lblComments;

		private TextBox txtComment;

		public OpenValidateDlg()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Each click starts a new thread. A failure while starting is reported through
		/// OnValidated, just like a worker error.
		/// </summary>
		private void BtnRetry_Click(object sender, EventArgs args)
		{
			try
			{
				btnSave.Visible = ConstantPool.GetInt32(2436) != 0;
				btnRetry.Visible = ConstantPool.GetInt32(2440) != 0;
				lblComments.Visible = txtComment.Visible = ConstantPool.GetInt32(2444) != 0;
				btnCancel.Text = UiText.CancelText;
				ShowStatus();
				workerThread = new Thread(RunValidation);
				workerThread.Start();
			}
			catch (Exception ex)
			{
				OnValidated(null, new ValidationEventArgs(ConstantPool.GetInt32(2448) != 0, ex));
			}
		}

		/// <summary>
		/// Runs off the UI thread, so it never touches controls. Exceptions are wrapped into
		/// ValidationEventArgs and handed to OnValidated.
		/// </summary>
		private void RunValidation()
		{
			try
			{
				ProjectValidator.Validate(Options.Project);
			}
			catch (Exception ex)
			{
				OnValidated(null, new ValidationEventArgs(ConstantPool.GetInt32(2452) != 0, ex));
			}
		}

		/// <summary>
		/// May be called from any thread. Control.Invoke runs resultHandler on the UI thread and
		/// blocks the caller until it returns.
		/// </summary>
		private void OnValidated(object sender, ValidationEventArgs args)
		{
			try
			{
				object[] invokeArgs = new object[ConstantPool.GetInt32(2456)];
				invokeArgs[ConstantPool.GetInt32(2460)] = args;
				Invoke(resultHandler, invokeArgs);
			}
			catch
			{
			}
		}

		/// <summary>
		/// On success the cancel button becomes a close button. On failure the error message is
		/// shown and retry is offered again.
		/// </summary>
		private void ShowValidationResult(object sender, ValidationEventArgs args)
		{
			try
			{
				if (args.Succeeded)
				{
					btnCancel.Text = UiText.CloseText;
					lblAttribute.Text = UiText.ValidatedText;
				}
				else
				{
					lblAttribute.Text = args.Error.Message;
					btnRetry.Visible = ConstantPool.GetInt32(2464) != 0;
					btnRetry.Text = UiText.RetryText;
				}
			}
			catch
			{
			}
		}

		private void OpenValidateDlg_Load(object sender, EventArgs args)
		{
			try
			{
				InitializeTexts();
				ShowOrigin();
			}
			catch
			{
			}
		}

		private void InitializeTexts()
		{
			try
			{
				btnSave.Enabled = Options.CanSave;
				btnRetry.Enabled = Options.CanRetry;
				lblTitle.Text = string.Format(UiText.SaveAsTitleFormat, ProjectValidator.Title);
				btnSave.Text = UiText.SaveAsText;
				lblComments.Text = UiText.CommentsText;
				Text = string.Format(UiText.WindowTitleFormat, ProjectValidator.Title);
				// Wrapped on its own so that a failure here does not skip the handler setup below.
				try
				{
					TopMost = ConstantPool.GetInt32(2468) != 0;
				}
				catch
				{
				}
				validatedHandler = OnValidated;
				resultHandler = ShowValidationResult;
				// Subscribes only after both delegates exist, since OnValidated invokes
				// resultHandler.
				ProjectValidator.Validated += validatedHandler;
			}
			catch
			{
			}
		}

		/// <summary>
		/// ShowStatus toggles the same two panels the other way when validation starts.
		/// </summary>
		private void ShowOrigin()
		{
			try
			{
				pnlStatus.Visible = ConstantPool.GetInt32(2472) != 0;
				pnlOrigin.Visible = ConstantPool.GetInt32(2476) != 0;
				pnlOrigin.Dock = (DockStyle)ConstantPool.GetInt32(2480);
				lblRep.Text = Options.RepeatedOriginText;
				lblOrigin.Text = string.Format(UiText.OriginFormat, ProjectValidator.Origin);
				lblStatus.Text = string.Format(UiText.StatusFormat, ProjectValidator.Origin);
			}
			catch
			{
			}
		}

		private void ShowStatus()
		{
			try
			{
				pnlOrigin.Visible = ConstantPool.GetInt32(2484) != 0;
				pnlStatus.Visible = ConstantPool.GetInt32(2488) != 0;
				pnlStatus.Dock = (DockStyle)ConstantPool.GetInt32(2492);
				lblAttribute.Text = UiText.ValidatingText;
			}
			catch
			{
			}
		}

		private void OpenValidateDlg_FormClosing(object sender, FormClosingEventArgs args)
		{
			// Unsubscribes first, outside the try, so the validator stops calling into a form that
			// is closing.
			ProjectValidator.Validated -= validatedHandler;
			try
			{
				if (workerThread != null && workerThread.IsAlive)
				{
					workerThread.Abort();
				}
			}
			catch
			{
			}
		}

		private void BtnSave_Click(object sender, EventArgs args)
		{
			try
			{
				using SaveFileDialog saveFileDialog = new SaveFileDialog();
				saveFileDialog.Title = UiText.SaveAsText;
				saveFileDialog.DefaultExt = UiText.DefaultExtension;
				saveFileDialog.Filter = UiText.FileFilter;
				// The directory and file name are copied only when they are non-null and longer
				// than the pooled length.
				if (Options.InitialDirectory != null && Options.InitialDirectory.Length > ConstantPool.GetInt32(2496))
				{
					saveFileDialog.InitialDirectory = Options.InitialDirectory;
				}
				if (Options.FileName != null && Options.FileName.Length > ConstantPool.GetInt32(2500))
				{
					saveFileDialog.FileName = Options.FileName;
				}
				if ((int)saveFileDialog.ShowDialog() == ConstantPool.GetInt32(2504))
				{
					// The dialog closes only after SaveAs returns. Save errors are shown in a
					// message box instead.
					ProjectValidator.SaveAs(Options.Project, saveFileDialog.FileName);
					Close();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(string.Format(UiText.SaveErrorFormat, ex.Message), string.Format(UiText.WindowTitleFormat, ProjectValidator.Title), (MessageBoxButtons)ConstantPool.GetInt32(2508), (MessageBoxIcon)ConstantPool.GetInt32(2512));
			}
		}

		private void BtnCancel_Click(object sender, EventArgs args)
		{
			try
			{
				// Stops a running worker before closing. FormClosing then removes the event
				// handler.
				if (workerThread != null && workerThread.IsAlive)
				{
					workerThread.Abort();
				}
				Close();
			}
			catch
			{
			}
		}

		private void TxtComment_TextChanged(object sender, EventArgs args)
		{
			// Each keystroke copies the whole text into ProjectValidator.Comment.
			ProjectValidator.Comment = txtComment.Text;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Layout is suspended while controls are created, sized and nested, and resumed at the
		/// end. Every numeric setting comes from ConstantPool.
		/// </summary>
		[DebuggerStepThrough]
		private void InitializeComponent()
		{
			btnRetry = new Button();
			btnCancel = new Button();
			btnSave = new Button();
			panel2 = new Panel();
			txtComment = new TextBox();
			lblComments = new Label();
			panel3 = new Panel();
			lblTitle = new Label();
			lblOrigin = new Label();
			lblStatus = new Label();
			pnlOrigin = new Panel();
			lblRep = new Label();
			pnlStatus = new Panel();
			lblAttribute = new Label();
			panel2.SuspendLayout();
			panel3.SuspendLayout();
			pnlOrigin.SuspendLayout();
			pnlStatus.SuspendLayout();
			SuspendLayout();
			btnRetry.Anchor = (AnchorStyles)ConstantPool.GetInt32(2516);
			btnRetry.Location = new System.Drawing.Point(ConstantPool.GetInt32(2520), ConstantPool.GetInt32(2524));
			btnRetry.Margin = new Padding(ConstantPool.GetInt32(2528), ConstantPool.GetInt32(2532), ConstantPool.GetInt32(2536), ConstantPool.GetInt32(2540));
			btnRetry.Name = "BtnRetry";
			btnRetry.Size = new System.Drawing.Size(ConstantPool.GetInt32(2544), ConstantPool.GetInt32(2548));
			btnRetry.TabIndex = ConstantPool.GetInt32(2552);
			btnRetry.Text = "RETRY";
			btnRetry.UseVisualStyleBackColor = ConstantPool.GetInt32(2556) != 0;
			btnRetry.Click += BtnRetry_Click;
			btnCancel.Anchor = (AnchorStyles)ConstantPool.GetInt32(2560);
			btnCancel.DialogResult = (DialogResult)ConstantPool.GetInt32(2564);
			btnCancel.Location = new System.Drawing.Point(ConstantPool.GetInt32(2568), ConstantPool.GetInt32(2572));
			btnCancel.Margin = new Padding(ConstantPool.GetInt32(2576), ConstantPool.GetInt32(2580), ConstantPool.GetInt32(2584), ConstantPool.GetInt32(2588));
			btnCancel.Name = "BtnCancel";
			btnCancel.Size = new System.Drawing.Size(ConstantPool.GetInt32(2592), ConstantPool.GetInt32(2596));
			btnCancel.TabIndex = ConstantPool.GetInt32(2600);
			btnCancel.Text = "Cancel";
			btnCancel.UseVisualStyleBackColor = ConstantPool.GetInt32(2604) != 0;
			btnCancel.Click += BtnCancel_Click;
			btnSave.Anchor = (AnchorStyles)ConstantPool.GetInt32(2608);
			btnSave.Location = new System.Drawing.Point(ConstantPool.GetInt32(2612), ConstantPool.GetInt32(2616));
			btnSave.Margin = new Padding(ConstantPool.GetInt32(2620), ConstantPool.GetInt32(2624), ConstantPool.GetInt32(2628), ConstantPool.GetInt32(2632));
			btnSave.Name = "BtnSave";
			btnSave.Size = new System.Drawing.Size(ConstantPool.GetInt32(2636), ConstantPool.GetInt32(2640));
			btnSave.TabIndex = ConstantPool.GetInt32(2644);
			btnSave.Text = "Save As";
			btnSave.UseVisualStyleBackColor = ConstantPool.GetInt32(2648) != 0;
			btnSave.Click += BtnSave_Click;
			panel2.Controls.Add(txtComment);
			panel2.Controls.Add(lblComments);
			panel2.Controls.Add(btnRetry);
			panel2.Controls.Add(btnCancel);
			panel2.Controls.Add(btnSave);
			panel2.Dock = (DockStyle)ConstantPool.GetInt32(2652);
			panel2.Location = new System.Drawing.Point(ConstantPool.GetInt32(2656), ConstantPool.GetInt32(2660));
			panel2.Margin = new Padding(ConstantPool.GetInt32(2664), ConstantPool.GetInt32(2668), ConstantPool.GetInt32(2672), ConstantPool.GetInt32(2676));
			panel2.Name = "panel2";
			panel2.Size = new System.Drawing.Size(ConstantPool.GetInt32(2680), ConstantPool.GetInt32(2684));
			panel2.TabIndex = ConstantPool.GetInt32(2688);
			txtComment.Anchor = (AnchorStyles)ConstantPool.GetInt32(2692);
			txtComment.Location = new System.Drawing.Point(ConstantPool.GetInt32(2696), ConstantPool.GetInt32(2700));
			txtComment.Margin = new Padding(ConstantPool.GetInt32(2704), ConstantPool.GetInt32(2708), ConstantPool.GetInt32(2712), ConstantPool.GetInt32(2716));
			txtComment.Name = "txtComment";
			txtComment.Size = new System.Drawing.Size(ConstantPool.GetInt32(2720), ConstantPool.GetInt32(2724));
			txtComment.TabIndex = ConstantPool.GetInt32(2728);
			txtComment.TextChanged += TxtComment_TextChanged;
			lblComments.Location = new System.Drawing.Point(ConstantPool.GetInt32(2732), ConstantPool.GetInt32(2736));
			lblComments.Margin = new Padding(ConstantPool.GetInt32(2740), ConstantPool.GetInt32(2744), ConstantPool.GetInt32(2748), ConstantPool.GetInt32(2752));
			lblComments.Name = "label6";
			lblComments.Size = new System.Drawing.Size(ConstantPool.GetInt32(2756), ConstantPool.GetInt32(2760));
			lblComments.TabIndex = ConstantPool.GetInt32(2764);
			lblComments.Text = "Comments";
			lblComments.TextAlign = (ContentAlignment)ConstantPool.GetInt32(2768);
			panel3.BackColor = SystemColors.Highlight;
			panel3.Controls.Add(lblTitle);
			panel3.Dock = (DockStyle)ConstantPool.GetInt32(2772);
			panel3.ForeColor = SystemColors.HighlightText;
			panel3.Location = new System.Drawing.Point(ConstantPool.GetInt32(2776), ConstantPool.GetInt32(2780));
			panel3.Margin = new Padding(ConstantPool.GetInt32(2784), ConstantPool.GetInt32(2788), ConstantPool.GetInt32(2792), ConstantPool.GetInt32(2796));
			panel3.Name = "panel3";
			panel3.Size = new System.Drawing.Size(ConstantPool.GetInt32(2800), ConstantPool.GetInt32(2804));
			panel3.TabIndex = ConstantPool.GetInt32(2808);
			lblTitle.Font = new System.Drawing.Font("Segoe UI", ConstantPool.GetSingle(2812), (FontStyle)ConstantPool.GetInt32(2816), (GraphicsUnit)ConstantPool.GetInt32(2820), (byte)ConstantPool.GetInt32(2824));
			lblTitle.Location = new System.Drawing.Point(ConstantPool.GetInt32(2828), ConstantPool.GetInt32(2832));
			lblTitle.Margin = new Padding(ConstantPool.GetInt32(2836), ConstantPool.GetInt32(2840), ConstantPool.GetInt32(2844), ConstantPool.GetInt32(2848));
			lblTitle.Name = "label1";
			lblTitle.Size = new System.Drawing.Size(ConstantPool.GetInt32(2852), ConstantPool.GetInt32(2856));
			lblTitle.TabIndex = ConstantPool.GetInt32(2860);
			lblTitle.Text = "SaveAs";
			lblOrigin.Anchor = (AnchorStyles)ConstantPool.GetInt32(2864);
			lblOrigin.Font = new System.Drawing.Font("Segoe UI", ConstantPool.GetSingle(2868), (FontStyle)ConstantPool.GetInt32(2872), (GraphicsUnit)ConstantPool.GetInt32(2876), (byte)ConstantPool.GetInt32(2880));
			lblOrigin.Location = new System.Drawing.Point(ConstantPool.GetInt32(2884), ConstantPool.GetInt32(2888));
			lblOrigin.Margin = new Padding(ConstantPool.GetInt32(2892), ConstantPool.GetInt32(2896), ConstantPool.GetInt32(2900), ConstantPool.GetInt32(2904));
			lblOrigin.Name = "lblOrigin";
			lblOrigin.Size = new System.Drawing.Size(ConstantPool.GetInt32(2908), ConstantPool.GetInt32(2912));
			lblOrigin.TabIndex = ConstantPool.GetInt32(2916);
			lblOrigin.Text = "label2";
			lblStatus.Anchor = (AnchorStyles)ConstantPool.GetInt32(2920);
			lblStatus.Location = new System.Drawing.Point(ConstantPool.GetInt32(2924), ConstantPool.GetInt32(2928));
			lblStatus.Margin = new Padding(ConstantPool.GetInt32(2932), ConstantPool.GetInt32(2936), ConstantPool.GetInt32(2940), ConstantPool.GetInt32(2944));
			lblStatus.Name = "lblStatus";
			lblStatus.Size = new System.Drawing.Size(ConstantPool.GetInt32(2948), ConstantPool.GetInt32(2952));
			lblStatus.TabIndex = ConstantPool.GetInt32(2956);
			lblStatus.Text = "label3";
			pnlOrigin.Controls.Add(lblRep);
			pnlOrigin.Controls.Add(lblStatus);
			pnlOrigin.Controls.Add(lblOrigin);
			pnlOrigin.Location = new System.Drawing.Point(ConstantPool.GetInt32(2960), ConstantPool.GetInt32(2964));
			pnlOrigin.Margin = new Padding(ConstantPool.GetInt32(2968), ConstantPool.GetInt32(2972), ConstantPool.GetInt32(2976), ConstantPool.GetInt32(2980));
			pnlOrigin.Name = "pnlOrigin";
			pnlOrigin.Size = new System.Drawing.Size(ConstantPool.GetInt32(2984), ConstantPool.GetInt32(2988));
			pnlOrigin.TabIndex = ConstantPool.GetInt32(2992);
			lblRep.Anchor = (AnchorStyles)ConstantPool.GetInt32(2996);
			lblRep.Font = new System.Drawing.Font("Segoe UI", ConstantPool.GetSingle(3000), (FontStyle)ConstantPool.GetInt32(3004), (GraphicsUnit)ConstantPool.GetInt32(3008), (byte)ConstantPool.GetInt32(3012));
			lblRep.ForeColor = System.Drawing.Color.Red;
			lblRep.Location = new System.Drawing.Point(ConstantPool.GetInt32(3016), ConstantPool.GetInt32(3020));
			lblRep.Margin = new Padding(ConstantPool.GetInt32(3024), ConstantPool.GetInt32(3028), ConstantPool.GetInt32(3032), ConstantPool.GetInt32(3036));
			lblRep.Name = "lblRep";
			lblRep.Size = new System.Drawing.Size(ConstantPool.GetInt32(3040), ConstantPool.GetInt32(3044));
			lblRep.TabIndex = ConstantPool.GetInt32(3048);
			lblRep.Text = "* Repeated Origin";
			pnlStatus.Controls.Add(lblAttribute);
			pnlStatus.Location = new System.Drawing.Point(ConstantPool.GetInt32(3052), ConstantPool.GetInt32(3056));
			pnlStatus.Margin = new Padding(ConstantPool.GetInt32(3060), ConstantPool.GetInt32(3064), ConstantPool.GetInt32(3068), ConstantPool.GetInt32(3072));
			pnlStatus.Name = "pnlStatus";
			pnlStatus.Size = new System.Drawing.Size(ConstantPool.GetInt32(3076), ConstantPool.GetInt32(3080));
			pnlStatus.TabIndex = ConstantPool.GetInt32(3084);
			lblAttribute.Anchor = (AnchorStyles)ConstantPool.GetInt32(3088);
			lblAttribute.AutoSize = ConstantPool.GetInt32(3092) != 0;
			lblAttribute.Font = new System.Drawing.Font("Segoe UI", ConstantPool.GetSingle(3096), (FontStyle)ConstantPool.GetInt32(3100), (GraphicsUnit)ConstantPool.GetInt32(3104), (byte)ConstantPool.GetInt32(3108));
			lblAttribute.Location = new System.Drawing.Point(ConstantPool.GetInt32(3112), ConstantPool.GetInt32(3116));
			lblAttribute.Margin = new Padding(ConstantPool.GetInt32(3120), ConstantPool.GetInt32(3124), ConstantPool.GetInt32(3128), ConstantPool.GetInt32(3132));
			lblAttribute.Name = "lblAttribute";
			lblAttribute.Size = new System.Drawing.Size(ConstantPool.GetInt32(3136), ConstantPool.GetInt32(3140));
			lblAttribute.TabIndex = ConstantPool.GetInt32(3144);
			lblAttribute.Text = "status";
			base.AutoScaleDimensions = new System.Drawing.SizeF(ConstantPool.GetSingle(3148), ConstantPool.GetSingle(3152));
			base.AutoScaleMode = (AutoScaleMode)ConstantPool.GetInt32(3156);
			base.BackColor = SystemColors.Window;
			base.CancelButton = btnCancel;
			base.ClientSize = new System.Drawing.Size(ConstantPool.GetInt32(3160), ConstantPool.GetInt32(3164));
			base.ControlBox = ConstantPool.GetInt32(3168) != 0;
			base.Controls.Add(pnlOrigin);
			base.Controls.Add(pnlStatus);
			base.Controls.Add(panel3);
			base.Controls.Add(panel2);
			base.FormBorderStyle = (FormBorderStyle)ConstantPool.GetInt32(3172);
			base.Margin = new Padding(ConstantPool.GetInt32(3176), ConstantPool.GetInt32(3180), ConstantPool.GetInt32(3184), ConstantPool.GetInt32(3188));
			base.MaximizeBox = ConstantPool.GetInt32(3192) != 0;
			base.MinimizeBox = ConstantPool.GetInt32(3196) != 0;
			base.Name = "OpenValidateDlg";
			base.ShowInTaskbar = ConstantPool.GetInt32(3200) != 0;
			base.StartPosition = (FormStartPosition)ConstantPool.GetInt32(3204);
			Text = "OpenValidateDlg";
			base.Load += OpenValidateDlg_Load;
			base.FormClosing += OpenValidateDlg_FormClosing;
			panel2.ResumeLayout(ConstantPool.GetInt32(3208) != 0);
			panel2.PerformLayout();
			panel3.ResumeLayout(ConstantPool.GetInt32(3212) != 0);
			pnlOrigin.ResumeLayout(ConstantPool.GetInt32(3216) != 0);
			pnlStatus.ResumeLayout(ConstantPool.GetInt32(3220) != 0);
			pnlStatus.PerformLayout();
			ResumeLayout(ConstantPool.GetInt32(3224) != 0);
		}
	}
}
