/*
 * Binds a color picker to one color property of a target object. Values read from the target are
 * pushed into the picker. Picker edits are written back to the target and announced through
 * Changed after a quiet period. The control listens to the Editor's Updated event only while it is
 * loaded. On unload it flushes any pending announcement, so an edit made just before unloading is
 * still reported.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls
{
	internal class ColorPickerEditor : ColorPicker, IEditorControl
	{
		public IPropable Target { get;set; }
		public PropertyInfo Property { get;set; }
		public EditorBase Editor { get; set; }

		private readonly DispatcherTimer _debounceTimer;
		private EditorBase _subscribedEditor;

		private const int DebounceInterval = 500;

		private void AttachEditor()
		{
			// This guard keeps a second Loaded or template pass from subscribing the same handler
			// twice, which would make each update refresh the picker twice.
			if (ReferenceEquals(_subscribedEditor, Editor))
				return;

			if (_subscribedEditor is not null)
				_subscribedEditor.Updated -= Editor_Updated;

			_subscribedEditor = Editor;

			if (_subscribedEditor is not null)
				_subscribedEditor.Updated += Editor_Updated;
		}

		public ColorPickerEditor(IPropable node, PropertyInfo property)
		{
			Target = node;
			Property = property;
			// The timer is restarted on every edit, so Changed fires once, 500 ms after the last
			// change. For example, edits at 0, 200 and 400 ms give a single notice at about 900
			// ms.
			_debounceTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(DebounceInterval) };
			_debounceTimer.Tick += (_, _) => { _debounceTimer.Stop(); RaiseChanged(); };
			ValueChanged += Picker_OnValueChanged;
			Loaded += (_, _) => { AttachEditor(); RefreshFromTarget(); };
			Unloaded += (_, _) =>
			{
				if (_subscribedEditor is not null)
					_subscribedEditor.Updated -= Editor_Updated;

				_subscribedEditor = null;

				if (_debounceTimer.IsEnabled)
				{
					_debounceTimer.Stop();
					RaiseChanged();
				}
			};

		}
		
		public void SetDefault()
		{
		} 

		public void RefreshFromTarget()
		{
			var wpfColor = WPF.ToWPFColor((Color)Property.GetValue(Target));
			SetColor(wpfColor, false);
		}

		public event IEditorControl.ChangedHandler Changed;

		public void RaiseChanged()
		{
			Changed?.Invoke(this);
		}

		public void UpdateEventFired()
		{
			_debounceTimer.Stop();
			_debounceTimer.Start();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			Content = Property.LabelText();
			// Joining the node Id and the property name gives each property of each node its own
			// recent-color history. Targets that are not a Node share "Default".
			HistoryKey = Target is Node node ? $"{node.Id}{Property.Name}" : "Default";
			RefreshFromTarget();

			if (IsLoaded)
				AttachEditor();
		}

		private void Editor_Updated(object? sender, IPropable? node, PropertyInfo? pi)
		{
			// The picker is refreshed only when the target differs from the shown color, so
			// updates that don't touch this property leave it alone.
			if (WPF.ToWPFColor((Color)Property.GetValue(Target)) != CurrentColor)
				RefreshFromTarget();
		}

		private void Picker_OnValueChanged(object sender, System.Windows.Media.Color color)
		{
			// If the target already holds this color, nothing is written and Changed is not
			// scheduled.
			if (WPF.ToWPFColor((Color)Property.GetValue(Target)) == color)
				return;

			Property.SetValue(Target, WPF.ToColor(color));
			UpdateEventFired();
		}
	}
}
