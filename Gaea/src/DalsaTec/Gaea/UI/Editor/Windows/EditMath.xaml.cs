/*
 * A WPF dialog edits a MathX node's expression with live validation. Each edit restarts a one-shot
 * timer, and when it fires the expression is checked on the UI thread and an error or success
 * message is shown. OK commits the text; Close restores the expression captured on load.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dark.Net;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.UI.Utility;

namespace DalsaTec.Gaea.UI.Editor.Windows;

public partial class EditMath : Window
{
	private Timer debounceTimer;

	private const int debounceInterval = 500;

	private string oldExpression;

	public MathX Node;

	public EditMath()
	{
		DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark, null);
		InitializeComponent();
		UIScaler.ScaleX = O.Shell.UIScale;
		UIScaler.ScaleY = O.Shell.UIScale;
		Width = Width * O.Shell.UIScale;
		Height = Height * O.Shell.UIScale;
		Loaded += EditExpressionDialog_Loaded;
	}

	private void EditExpressionDialog_Loaded(object sender, RoutedEventArgs e)
	{
		oldExpression = Node.Expression;
		txtExpression.Text = Node.Expression;
		txtExpression.TextChanged += TxtExpression_TextChanged;
		// Created stopped, since both due time and period are Infinite, so it fires only after the
		// first edit.
		debounceTimer = new Timer(DebouncedEvent, null, Timeout.Infinite, Timeout.Infinite);
		Closed += (s, args) => debounceTimer.Dispose();
	}

	private void TxtExpression_TextChanged(object sender, TextChangedEventArgs e)
	{
		// Each keystroke pushes the single due time 500 ms ahead with no repeat, so validation
		// runs once typing pauses.
		debounceTimer.Change(500, Timeout.Infinite);
	}

	private void DebouncedEvent(object state)
	{
		// The timer callback runs off the UI thread, so validation is marshalled to the dispatcher
		// to read the text box.
		Dispatcher.Invoke(DispatcherPriority.Background, new Action(RunValidation));
	}

	private void BtnOK_OnClick(object sender, RoutedEventArgs e)
	{
		Node.Expression = txtExpression.Text;
		Close();
		O.PropertyArea.ApplyAndRegenerateControls(true);
	}

	private void btnClose_Click(object sender, RoutedEventArgs e)
	{
		// Validate writes Node.Expression, so cancelling restores the value saved at load.
		Node.Expression = oldExpression;
		Close();
	}

	private void BtnValidate_OnClick(object sender, RoutedEventArgs e)
	{
		MathX node = Node;
		node.Expression = txtExpression.Text;
		B.SafelyBuildNode(node, true, false);
	}

	private void RunValidation()
	{
		Engine.Fx.Map mapInputXFromGraphIndex = default(Engine.Fx.Map);
		mapInputXFromGraphIndex = O.Graph.GetMapInputXFromGraphIndex(((ProjectGraphPane)O.GraphPane).SelectedIndex);
		// The same map is passed for all three inputs.
		string text = Node.ValidateExpression(txtExpression.Text, mapInputXFromGraphIndex, mapInputXFromGraphIndex, mapInputXFromGraphIndex);
		Dispatcher.Invoke(DispatcherPriority.Background, (Action)delegate
		{
			if (WPF.IsEmpty(text))
			{
				result.Text = ProjectNodePane.NoErrors;
				result.Foreground = WPF.GetBrush(BrushName.Success);
			}
			else
			{
				result.Text = text;
				result.Foreground = WPF.GetBrush(BrushName.Error);
			}
		});
	}
}
