/*
 * A button that stands for one project variable by key. On load it shows the variable's default
 * value, flags decoration variables and picks a glyph for the variable type. A click opens a
 * shared EditablePopup in one of two modes, chosen by what the pointer is over. The popup's
 * EditSuccess callback reads the IsEditingVariable flag set by that click and either stores a new
 * value or renames the variable. Outside design time, a context menu offers a modal edit dialog
 * and a confirmed reset to default. Every action goes through Core.Project.CurrentProject with
 * VariableKey.
 */
using DalsaTec.Gaea;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Logic;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.UI.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RoutedEventArgs = System.Windows.RoutedEventArgs;

namespace DalsaTec.Gaea.UI.Editor
{
    class UnboundVariableEditor : Button
    {
        #region Dependency Properties

        /// <summary>
        /// When true, no context menu is built and a click does not open the popup.
        /// </summary>
        public bool DesignTime
        {
            get { return (bool)GetValue(DesignTimeProperty); }
            set { SetValue(DesignTimeProperty, value); }
        }

        public bool IsDecoration
        {
            get => (bool)(GetValue(IsDecorationProperty));
            set => SetValue(IsDecorationProperty, value);
        }
        public string Icon
        {
            get => (string)(GetValue(IconProperty));
            set => SetValue(IconProperty, value);
        }

        public string VariableKey
        {
            get { return (string)GetValue(VariableKeyProperty); }
            set { SetValue(VariableKeyProperty, value); }
        }

        public static readonly DependencyProperty VariableKeyProperty = DependencyProperty.Register(
        "VariableKey", typeof(string), typeof(UnboundVariableEditor), new PropertyMetadata(null));
        public static readonly DependencyProperty DesignTimeProperty = DependencyProperty.Register(
            "DesignTime", typeof(bool), typeof(UnboundVariableEditor), new PropertyMetadata(false));
        public static readonly DependencyProperty IsDecorationProperty = DependencyProperty.Register(
            "IsDecoration", typeof(bool), typeof(UnboundVariableEditor), new PropertyMetadata(false));
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(string), typeof(UnboundVariableEditor), new PropertyMetadata(null));
        #endregion

        /// <summary>
        /// One popup per editor, reused by every click; its success handler is hooked in the Loaded
        /// handler.
        /// </summary>
        private EditablePopup editablePopup = new(null);

        private ContextMenu ctx;
        /// <summary>
        /// Set by OnClick before the popup opens. False means the popup holds the key and a success
        /// renames the variable; true means it holds the value and a success stores it.
        /// </summary>
        bool IsEditingVariable = false;


        /// <summary>
        /// Hooks no Loaded handler, so this instance does not fill its content or icon, or hook the
        /// popup's success handler, on load.
        /// </summary>
        public UnboundVariableEditor()
        {

        }

        /// <summary>
        /// The key must be set before Loaded fires, since the handler looks it up in the project's
        /// variable definitions.
        /// </summary>
        public UnboundVariableEditor(string variable)
        {
            VariableKey = variable;

            Loaded += UnboundVariableEditor_Loaded; ;
        }



        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (!DesignTime)
            {
                ctx = new ContextMenu();
                var mnuEdit = new MenuItem {  Header = "Edit Variable..." };
                var mnuDelete = new MenuItem { Header = "Reset Variable" };

                mnuEdit.Click += MnuEdit_Click; ;
                mnuDelete.Click += MnuDelete_Click;


                ctx.Items.Add(mnuEdit);
                ctx.Items.Add(mnuDelete);

                ContextMenu = ctx;
            }
        }

        private void MnuDelete_Click(object sender, RoutedEventArgs e)
        {
            // Goes on only when the call returns true; a false or null result leaves the variable
            // as it is.
            if (TD.YesNo("Reset Variable", $"Are you sure you want to reset the unbound variable {VariableKey}?", "", "", System.Windows.Forms.TaskDialogIcon.ShieldWarningYellowBar) != true) return;

            Core.Project.CurrentProject.ResetVariableToDefault(VariableKey);
            
        }

        private void MnuEdit_Click(object sender, RoutedEventArgs e)
        {
            EditVariableDialog ev = new();
            ev.Variable = VariableKey;
            ev.ShowDialog();
        }

        private void UnboundVariableEditor_Loaded(object sender, RoutedEventArgs e)
        {

            // An unknown key skips content and icon setup but still hooks the popup handler below.
            if (Core.Project.CurrentProject.VariableDefinitions.ContainsKey(VariableKey))
            {
                var vDef = Core.Project.CurrentProject.VariableDefinitions[VariableKey];
                SetContentFromVariable();
                IsDecoration = vDef.VType == VarType.decoration;
                Icon = GetIconFromVar(vDef.VType);
            
                          
            }
            // This runs on every Loaded event, so any earlier subscription is removed first and one
            // edit fires the handler once.
            editablePopup.EditSuccess -= EditablePopup_EditSuccess;
            editablePopup.EditSuccess += EditablePopup_EditSuccess; ;
        }

        /// <summary>
        /// Maps each variable type to a glyph string; unset yields an empty string and any other
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        private string GetIconFromVar(VarType vType)
        {
            return vType switch
            {
                VarType.onOff => "\xEA54",
                VarType.slider => "\xE7C9",
                VarType.dropDown => "\xE94E",
                VarType.decoration => "\xF158",
                VarType.stageChoice => "\xE359",
                VarType.tile => "\uE1C4",
                VarType.vectorSelect => "\uF141",
                VarType.unset => "",
                _ => throw new ArgumentOutOfRangeException(nameof(vType), vType, null)
            };
            
        }

        private void EditablePopup_EditSuccess(object sender, string text)
        {
            // Value mode: the text is stored as the variable's value, then the content is redrawn
            // from the definition's default.
            if (IsEditingVariable == true)
            {
                Core.Project.CurrentProject.SetVariable(VariableKey, text);
                SetContentFromVariable();


                return;
            }

            // Key mode: the text becomes the variable's new name; VariableKey itself is not
            // changed here.
            Core.Project.CurrentProject.RenameVariable(VariableKey, text);
            
         
        }


        /// <summary>
        /// A float default is shown with three decimals and group separators, e.g. 2.5f becomes
        /// 2.500 in a culture with a dot decimal separator. Any other type uses ToString, and a
        /// null default clears the content.
        /// </summary>
        private void SetContentFromVariable()
        {
            // The key must exist; only the Loaded handler checks this before calling.
            var v = Core.Project.CurrentProject.VariableDefinitions[VariableKey];
            
            if (v.Default is float)
            {
                float defValue = (float)v.Default;
                
                this.SetValue(ContentProperty, defValue.ToString("N3"));
            }
            else
            {
                this.SetValue(ContentProperty, v.Default?.ToString());
            }
        }

        protected override void OnClick()
        {

           

            editablePopup.EditBase = this;
            if (DesignTime == true) // skip click check on designtime adorners
            {
              
            
                
            }
            else
            {
                // The pointer over the button itself, not over a child element such as its
                // content, opens key mode; anything else opens value mode.
                if (Mouse.DirectlyOver == this)
                {
                    IsEditingVariable = false;
                    editablePopup.SetValue(Canvas.ZIndexProperty, 3);
                    editablePopup.PlacementTarget = this;
                    editablePopup.SetValue(TextBoxBase.AcceptsReturnProperty, true);
                    editablePopup.Placement = PlacementMode.Left;
                    // The text box may grow 60 past the button's width, e.g. 180 for a 120-wide
                    // button.
                    editablePopup.TextBox.SetValue(TextBoxBase.MaxWidthProperty, this.ActualWidth + 60);
                    
                    editablePopup.ShowPopup(VariableKey);
                }
                else
                {
                    IsEditingVariable = true;
                    // In value mode the cap goes on the popup and sits 88 below the button width,
                    // e.g. 112 for a 200-wide button.
                    editablePopup.SetValue(TextBoxBase.MaxWidthProperty, this.ActualWidth - 88);
                    editablePopup.SetValue(Canvas.ZIndexProperty, 11);
                    Core.Project.CurrentProject.SetupAttachedVariables(VariableKey);
                    
                    // A null value opens the popup with an empty string.
                    editablePopup.ShowPopup(Core.Project.CurrentProject.VariableDefinitions[VariableKey].Value?.ToString() ?? "");


                }
            }

        }   

    }



}
