/*
 * Edits one expression string kept in V.Expressions under the key built from Node and Property,
 * and fills the box on load when an entry exists. OK stores or replaces non-blank text, and blank
 * text over an existing entry becomes a confirmed delete. The close and delete buttons can also
 * remove the entry after a yes/no prompt. Each change is followed by
 * O.PropertyArea.ApplyAndRegenerateControls(true), and Node and Property must be set before the
 * window loads.
 */
using System.Windows;
using Dark.Net;

namespace DalsaTec.Gaea.Dialogs;

public partial class EditExpressionDialog
{
	public EditExpressionDialog()
	{
		DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
		InitializeComponent();
		UIScaler.ScaleX = O.Shell.UIScale;
		UIScaler.ScaleY = O.Shell.UIScale;
		Width *= O.Shell.UIScale;
		Height *= O.Shell.UIScale;

		Loaded += EditExpressionDialog_Loaded;
	}

	private void EditExpressionDialog_Loaded(object sender, RoutedEventArgs e)
	{
		if (V.Expressions.ContainsKey(Expression))
		{
			txtExpression.Text = V.Expressions[Expression];
		}

	}

	/// <summary>
	/// Key into V.Expressions, e.g. Node 12 and Property "Scale" give "12_Scale".
	/// </summary>
	public string Expression => $"{Node}_{Property}";

	public int Node { get; set; }
	public string Property { get; set; }

	private void BtnOK_OnClick(object sender, RoutedEventArgs e)
	{
		// Blank means empty after trimming; the text that gets stored is kept untrimmed.
		if (string.IsNullOrEmpty(txtExpression.Text.Trim()) && V.Expressions.ContainsKey(Expression))
		{
			var dr = TD.YesNo("Delete Expression", "Are you sure you want to delete this expression?", "", "", QTaskDialogIcon.Warning);
			// Answering No keeps the entry and leaves the dialog open.
			if (dr.Result == QTaskDialogButtonResult.No)
			{
				return;
			}

			V.Expressions.Remove(Expression);
			O.PropertyArea.ApplyAndRegenerateControls(true);
		}
		else
		{
			// Blank text with no existing entry saves nothing and closes with DialogResult false.
			if (string.IsNullOrEmpty(txtExpression.Text.Trim()))
			{
				DialogResult = false;
				Close();
				return;
			}

			if (V.Expressions.ContainsKey(Expression))
			{
				V.Expressions[Expression] = txtExpression.Text;
			}
			else
			{
				V.Expressions.Add(Expression, txtExpression.Text);
			}
		}

		DialogResult = true;
		Close();
		O.PropertyArea.ApplyAndRegenerateControls(true);
	}

	private void btnClose_Click(object sender, RoutedEventArgs e)
	{
		// Closing with blank text over an existing entry offers the same delete as OK; otherwise
		// the typed text is discarded.
		if (string.IsNullOrEmpty(txtExpression.Text.Trim()) && V.Expressions.ContainsKey(Expression))
		{
			var dr = TD.YesNo("Delete Expression", "Are you sure you want to delete this expression?", "", "", QTaskDialogIcon.Warning);
			if (dr.Result == QTaskDialogButtonResult.No)
			{
				return;
			}

			V.Expressions.Remove(Expression);
			O.PropertyArea.ApplyAndRegenerateControls(true);
		}

		DialogResult = false;
		Close();
	}

	private void BtnDelete_OnClick(object sender, RoutedEventArgs e)
	{
		// Asks every time, whether or not an entry exists for this key.
		var dr = TD.YesNo("Delete Expression", "Are you sure you want to delete this expression?", "", "", QTaskDialogIcon.Warning);
		if (dr.Result == QTaskDialogButtonResult.No)
		{
			return;
		}

		V.Expressions.Remove(Expression);
		O.PropertyArea.ApplyAndRegenerateControls(true);
		Close();
	}

	private void ShowHelp_Click(object sender, RoutedEventArgs e)
	{
		TD.Ok("Expression Examples", "Expression Examples", """
			Some examples of expressions:

			Inverting the value:
			        1 - x

			Dividing by other variable:
			        x / Octaves

			Reducing the power:
			        x * 0.01

			Use functions:
			        median(Octaves, Ridge, Scale, Seed)

			Add with a random:
			        random() + x

			If statements:
			        if(SomeVar, 0.3, 0.6)
			""", "See documentation for more information.");
	}
}
