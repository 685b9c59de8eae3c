/*
 * Edits one named variable, looked up by the Variable key. On load it fills the name box and the
 * type-specific controls from the stored variable. On OK it checks the name, writes the control
 * values back onto the same object, renames it if needed and saves it. Variable must be set before
 * the window loads, because both RecreateUI and BtnOK_OnClick fetch the variable with
 * Variables.GetNamedVariable(Variable).
 */
using System.Windows;
using Dark.Net;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Dialogs;

/// <summary>
/// Interaction logic for EditVariableDialog.xaml
/// </summary>
public partial class EditVariableDialog : Window
{
  /// <summary>
  /// The OK handler still looks the variable up by this key, so it must keep holding the old name;
  /// the rename happens later in that handler.
  /// </summary>
  public string Variable { get; set; }

  public EditVariableDialog()
  {
    DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
    InitializeComponent();
    UIScaler.ScaleX = O.Shell.UIScale;
    UIScaler.ScaleY = O.Shell.UIScale;
    // Scaling comes after InitializeComponent so the XAML sizes are in place; for example, a
    // 400-wide window at scale 1.5 opens 600 wide.
    Width *= O.Shell.UIScale;
    Height *= O.Shell.UIScale;
    Loaded += EditVariableDialog_Loaded;
  }

  private void EditVariableDialog_Loaded(object sender, RoutedEventArgs e)
  {
    // Controls are filled on Loaded rather than in the constructor, because a caller can only set
    // Variable after construction.
    RecreateUI();
    // Selecting and focusing the name lets typing replace it at once.
    varName.SelectAll();
    varName.Focus();
  }

  private void RecreateUI(bool ignoreType = false)
  {
    // Dispatcher processing is suspended while many controls change, and resumes when the using
    // block disposes.
    using (Dispatcher.DisableProcessing())
    {
      var v = Variables.GetNamedVariable(Variable);
      // Both optional panels start collapsed, and only the matching case below shows one of them
      // again.
      WPF.Collapse(dockChoices);
      WPF.Collapse(cboStringType);

      varName.Text = v.Name;
      Title = $"Edit Variable ({v.Type})";
      switch (v.Type)
      {
        case VarType.Float:
          // Float and Percent share the same setup: a range of -65535 to 65535, with the bounds
          // converted to float.
          numMax.Minimum = numMin.Minimum = -65535;
          numMax.Maximum = numMin.Maximum = 65535;
          numMin.Value = Convert.ToSingle(v.Min);
          numMax.Value = Convert.ToSingle(v.Max);
          numMin.NumericType = Controls.NumericType.Float;
          numMax.NumericType = Controls.NumericType.Float;
          break;
        case VarType.Percent:
          numMax.Minimum = numMin.Minimum = -65535;
          numMax.Maximum = numMin.Maximum = 65535;
          numMin.Value = Convert.ToSingle(v.Min);
          numMax.Value = Convert.ToSingle(v.Max);
          numMin.NumericType = Controls.NumericType.Float;
          numMax.NumericType = Controls.NumericType.Float;
          break;
        case VarType.Int:
          numMax.Minimum = numMin.Minimum = -65535;
          numMax.Maximum = numMin.Maximum = 65535;
          numMin.Value = Convert.ToInt32(v.Min);
          numMax.Value = Convert.ToInt32(v.Max);
          numMin.NumericType = Controls.NumericType.Int;
          numMax.NumericType = Controls.NumericType.Int;
          break;
        case VarType.String:
          WPF.Collapse(numMin);
          WPF.Collapse(numMax);
          WPF.Visible(cboStringType);
          // The string subtype is stored as the text of an index; "2" selects the third entry,
          // while null or non-numeric data selects entry 0.
          cboStringType.SelectedIndex = int.TryParse(v.ExtraData?.ToString(), out int value) ? value : 0;
          break;
        default:
          WPF.Collapse(numMin);
          WPF.Collapse(numMax);
          if (v.Type == VarType.Choice)
          {
            WPF.Visible(dockChoices);
            if (v.ExtraData is List<string> ls)
            {
              if (ls.Any())
              {
                // Joins the choices for display; ["a","b"] shows as "a, b".
                varChoices.Text = string.Join(", ", ls).Trim().Trim(',');
              }
            }
          }
          break;
      }
    }
  }

  private void BtnOK_OnClick(object sender, RoutedEventArgs e)
  {
    // Rejects reserved names and names shorter than two characters, such as "x", and leaves the
    // dialog open.
    if (Constants.ReservedVariables.Contains(varName.Text) || varName.Text. Length < 2)
    {
      TD.Ok("Automation", $"Variable name [{varName.Text}] not allowed",
            "This variable name is reserved for internal use. Please use a different variable name.");
      return;
    }
    var v = Variables.GetNamedVariable(Variable);
    switch (v.Type)
    {
      case VarType.Choice:
        if (v.ExtraData is List<string>)
        {
          // Replaces the list only when ExtraData already holds one; "a, ,b," becomes ["a","b"]
          // because empty entries are dropped and the rest are trimmed.
          v.ExtraData = varChoices.Text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
        break;
      case VarType.Float:
      case VarType.Percent:
        numMax.Minimum = numMin.Minimum = 0;
        numMax.Maximum = numMin.Maximum = 65535;
        v.Min = numMin.Value;
        v.Max = numMax.Value;
        break;
      case VarType.Int:
        // Int bounds are converted to int so that the stored values stay integral.
        v.Min = Convert.ToInt32(numMin.Value);
        v.Max = Convert.ToInt32(numMax.Value);
        break;
      case VarType.String:
        // Saved as index text, matching the parse in RecreateUI.
        v.ExtraData = cboStringType.SelectedIndex.ToString();
        break;
    }
    // The rename runs under the old name v.Name before UpdateNamedVariable stores the edited
    // object.
    if (v.Name != varName.Text)
    {
      Variables.RenameNamedVariable(v.Name, varName.Text);
    }
    Variables.UpdateNamedVariable(v);
    Close();
  }

  private void btnClose_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }
}
