/*
 * A button that shows the value of the variable named by VariableKey and edits it in place. The
 * string constructor hooks Loaded, which fills the content and icon from V.Variables and
 * subscribes the popup's EditSuccess handler. A click left of x = 100 opens the popup to rename
 * the variable's display name, and a click elsewhere opens it to edit the value. OnClick records
 * which mode it chose in IsEditingVariable, and EditablePopup_EditSuccess reads that flag to
 * decide what to write. A right-click menu adds Edit and Delete, since a plain click is already
 * used.
 */
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    ///     This is the little variable button
    /// </summary>
    internal class UnboundVariableEditor: Button
    {
        /// <summary>
        ///  Stores the variable/function name
        /// </summary>
        public static readonly DependencyProperty VariableKeyProperty =
            DependencyProperty.Register("VariableKey", typeof(string), typeof(UnboundVariableEditor), new PropertyMetadata(null));

        /// <summary>
        /// When true, OnApplyTemplate builds no context menu, and clicks in the rename region
        /// return without opening the popup.
        /// </summary>
        public static readonly DependencyProperty DesignTimeProperty =
            DependencyProperty.Register("DesignTime", typeof(bool), typeof(UnboundVariableEditor), new PropertyMetadata(false));

        /// <summary>
        /// Set on Loaded to whether the variable's type is VarType.Decoration.
        /// </summary>
        public static readonly DependencyProperty IsDecorationProperty =
            DependencyProperty.Register("IsDecoration", typeof(bool), typeof(UnboundVariableEditor), new PropertyMetadata(false));

        /// <summary>
        /// Holds the icon key from GetIconFromVar, which is an empty string for decorations.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(string), typeof(UnboundVariableEditor), new PropertyMetadata(null));

        private ContextMenu ctx;

        public bool DesignTime { get => (bool)GetValue(DesignTimeProperty); set => SetValue(DesignTimeProperty, value); }

        public bool IsDecoration { get => (bool)GetValue(IsDecorationProperty); set => SetValue(IsDecorationProperty, value); }

        public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }

        /// <summary>
        /// Written by OnClick before each popup opens and read when the edit succeeds: true writes
        /// the value, false renames the display name.
        /// </summary>
        private bool IsEditingVariable = true;

        /// <summary>
        ///     This is the little popup editor for variables
        /// </summary>
        private readonly EditablePopup editablePopup = new(null);

        public UnboundVariableEditor()
        {
        }

        /// <summary>
        ///     This is the variable or function name, etc... it must be bound to do anything
        /// </summary>
        public string VariableKey { get => (string)GetValue(VariableKeyProperty); set => SetValue(VariableKeyProperty, value); }

        /// <summary>
        /// Only this constructor subscribes Loaded, so content, icon and the edit handler are set
        /// up once the control loads.
        /// </summary>
        public UnboundVariableEditor(string variable)
        {
            VariableKey = variable;
            Loaded += UnboundVariableEditor_Loaded;
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (DesignTime)
            {
                return;
            }

            // If this esoteric button will support delete or edit then it needs a secondary context menu
            // since CLICK is already taken
            ctx = new ContextMenu();
            ContextMenu = ctx;
            var mnuEdit = new MenuItem() { Header = "Edit..." };
            var mnuDelete = new MenuItem() { Header = "Delete" };

            // Setup the events
            mnuEdit.Click += MnuEdit_Click;
            mnuDelete.Click += MnuDelete_Click;

            // Add them to the ctx
            ctx.Items.Add(mnuEdit);
            ctx.Items.Add(mnuDelete);
        }

        private void MnuDelete_Click(object sender, RoutedEventArgs e)
        {
            // Waits on the dialog's Result, so the UI thread blocks until the user answers. Only
            // No cancels; any other result goes on to delete.
            if (TD.YesNo("Delete Variable", $"Are you sure you want to delete the [{VariableKey}] variable?",
                    "All node properties linked to this variable will revert to normal.").Result == QTaskDialogButtonResult.No)
            {
                return;
            }

            _ = O.Doc.DeleteVariable(VariableKey);
        }

        private void MnuEdit_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and its result is ignored, so this button's content is not
            // refreshed here after an edit.
            var dialog = new EditVariableDialog { Variable = VariableKey };
            _ = dialog.ShowDialog();
        }

        private void UnboundVariableEditor_Loaded(object sender, RoutedEventArgs e)
        {
            // For a key not in V.Variables, the content and icon stay as they were, but the edit
            // handler is still attached below.
            if (V.Variables.ContainsKey(VariableKey))
            {
                var variable = V.Variables[VariableKey];
                SetContentFromVariable();

                IsDecoration = variable.Type == VarType.Decoration;
                Icon = GetIconFromVar(variable.Type);
            }

            // The handler is detached before it is attached on every Loaded event, so a control
            // that is loaded more than once still runs each edit once.
            editablePopup.EditSuccess -= EditablePopup_EditSuccess;
            editablePopup.EditSuccess += EditablePopup_EditSuccess;
        }

        /// <summary>
        /// Unlisted enum values throw ArgumentOutOfRangeException, so a new VarType needs a case
        /// here before Loaded can handle it.
        /// </summary>
        private string GetIconFromVar(VarType vType)
        {
            switch (vType)
            {
                case VarType.Text: return "txt";
                case VarType.Decimal: return "decimal";
                case VarType.Integer: return "number-123";
                case VarType.Array: return "brackets-contain";
                case VarType.Selector: return "selector";
                case VarType.Boolean: return "toggle-left";
                case VarType.Color: return "color-picker";
                case VarType.Decoration: return "";
                default: throw new ArgumentOutOfRangeException(nameof(vType), vType, null);
            }
        }

        private void EditablePopup_EditSuccess(object sender, string text)
        {
            // Only the value path refreshes Content. A rename leaves the shown value as it is.
            if (IsEditingVariable == true)
            {
                V.SetVariableValue(VariableKey, text);
                SetContentFromVariable();
            }
            else
            {
                O.Doc.RenameVariableDisplayName(VariableKey, text);
            }
        }

        private void SetContentFromVariable()
        {
            var variable = V.Variables[VariableKey];

            // A float is shown with two decimals: 3.14159f becomes "3.14" and 2f becomes "2.00".
            // Any other value uses its ToString, and a null value gives null content.
            if (variable.Value is float)
            {
                var floatValue = (float)variable.Value;
                Content = floatValue.ToString("#0.00");
            }
            else
            {
                Content = variable.Value?.ToString();
            }
        }

        protected override void
            OnClick()
        {
            editablePopup.PlacementTarget = this;
            editablePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
            editablePopup.VerticalOffset = 0;
            editablePopup.TextBox.FontSize = 16;
            editablePopup.TextBox.FontFamily = FontFamily;

            var mousePosition = Mouse.GetPosition(this);

            // The position is relative to the button's left edge. A click at x = 40 opens a
            // 96-wide rename popup at offset 48. A click at x = 150 on a 300-wide button opens a
            // value popup at offset 112 with width 300 − 128 = 172.
            if (mousePosition.X < 100)
            {
                if (DesignTime)
                {
                    return;
                }

                IsEditingVariable = false;
                editablePopup.HorizontalOffset = 48;
                editablePopup.Width = 96;
                // The rename popup starts with the variable key as its text.
                editablePopup.ShowPopup(VariableKey);
            }
            else
            {
                IsEditingVariable = true;
                editablePopup.Width = ActualWidth - 128;
                editablePopup.HorizontalOffset = 112;
                // The value popup starts with the value's text, or an empty string when there is
                // no value.
                editablePopup.ShowPopup(V.Variables[VariableKey]?.Value?.ToString() ?? "");
            }
        }
    }
}
