/*
 * Shows a Node's parameters as text that can be copied. The parameters are found by reflection
 * over the node's public properties that carry a ParameterAttribute. WriteText shows either a
 * script call (list box index 1) or a bracketed name followed by Name=value lines. It runs again
 * on load, on each list box change and on each toggle of chkHideDefaults, while F1 shows the JSON
 * list from ToMap instead. Node must be set before the window loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dark.Net;
using Humanizer;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Dialogs;
public partial class CopyNodeWindow
{
	public CopyNodeWindow()
	{
		InitializeComponent();
		DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
		UIScaler.ScaleX = O.Shell.UIScale;
		UIScaler.ScaleY = O.Shell.UIScale;
		Width *= O.Shell.UIScale;
		Height *= O.Shell.UIScale;

		Loaded += CopyNodeWindow_Loaded;

		PART_ListBox.SelectionChanged += PART_ListBox_SelectionChanged;
		chkHideDefaults.Checked += ChkHideDefaults_Checked;
		chkHideDefaults.Unchecked += ChkHideDefaults_Unchecked;

		KeyUp += CopyNodeWindow_KeyUp;
	}

	private void CopyNodeWindow_KeyUp(object sender, KeyEventArgs e)
	{
		// F1 swaps in the JSON map; any later selection change or checkbox toggle overwrites it
		// with WriteText output.
		if (e.Key != Key.F1) return;
		text.Text = ToMap();
	}

	private void ChkHideDefaults_Unchecked(object sender, RoutedEventArgs e)
	{
		WriteText();
	}

	private void ChkHideDefaults_Checked(object sender, RoutedEventArgs e)
	{
		WriteText();
	}

	private void PART_ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		WriteText();
	}

	private void CopyNodeWindow_Loaded(object sender, RoutedEventArgs e)
	{
		WriteText();
	}

	private void WriteText()
	{
		// Index 1 selects the script form; every other index, including -1 for no selection, falls
		// back to ToText.
		if (PART_ListBox.SelectedIndex == 1)
		{
			text.Text = ToScript();
			return;
		}

		text.Text = ToText();
	}

	public Node Node { get; set; }

	/// <summary>
	/// Builds one PropertyX per parameter property with the humanized name, the CLR type name, the
	/// current value and the attribute's Min and Max.
	/// </summary>
	internal virtual string ToMap()
	{
		var ps = Node.GetType().GetProperties();
		var items = new List<PropertyX>();
		foreach (var p in ps)
		{
			var v = p.GetValue(Node);
			if (p.GetCustomAttributes(typeof(ParameterAttribute), true).FirstOrDefault() is ParameterAttribute pa)
			{
				var item = new PropertyX { Name = p.Name.Humanize(), Type = p.PropertyType.ToString(), Value = v, Min = pa.Min, Max = pa.Max };
				switch (pa.ParameterType)
				{
					case Parameters.ComboBox:
					case Parameters.ComboBoxFlag:
						// Enum parameters report "System.Enum" as their type and list every member
						// name humanized and comma-joined, e.g. members FlatTop and Sharp give
						// "Flat top,Sharp".
						var es = Enum.GetValues(p.PropertyType).Cast<Enum>().Select(enumValue =>
								enumValue.ToString().Humanize()).ToArray();
						item.Type = "System.Enum";
						item.Values = string.Join(",", es);
						break;
				}
				items.Add(item);
			}
		}

		// NullValueHandling.Ignore drops unset fields such as Values on non-enum items, and
		// StringEnumConverter writes enum values by name.
		return JsonConvert.SerializeObject(items, new JsonSerializerSettings
		{
			FloatParseHandling = FloatParseHandling.Double,
			TypeNameHandling = TypeNameHandling.None,
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
			TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
			NullValueHandling = NullValueHandling.Ignore,
			PreserveReferencesHandling = PreserveReferencesHandling.None,
			DefaultValueHandling = DefaultValueHandling.Include,
			Converters = new List<JsonConverter> { new StringEnumConverter { AllowIntegerValues = false }, new VersionConverter(), new KeyValuePairConverter() }
		});
	}

	internal virtual string ToScript()
	{
		var ps = Node.GetType().GetProperties();

		// Produces Metadata.Name(Prop: value, ...) with each argument on its own tab-indented
		// line, e.g. A=1 and B=2 give "Fx(A: 1,\n\tB: 2)".
		var script = $"{Node.Metadata.Name}(";

		foreach (var p in ps)
		{
			var v = p.GetValue(Node);
			if (p.GetCustomAttributes(typeof(ParameterAttribute), true).FirstOrDefault() is not ParameterAttribute)
				continue;

			script += $"{p.Name}: {v},\n\t";
		}

		// Removes the trailing ",\n\t" (three chars), e.g. "Fx(A: 1,\n\t" becomes "Fx(A: 1" before
		// ")". With no parameters there is none to remove.
		if (script.EndsWith(",\n\t"))
			script = script.Remove(script.Length - 3);
		script += ")";

		return script;
	}

	internal virtual string ToText()
	{
		// When chkHideDefaults is checked, parameters whose value matches the one on
		// Node.Metadata.Instance are left out.
		var incDefs = chkHideDefaults.IsChecked();
		var ps = Node.GetType().GetProperties();
		var sb = new StringBuilder();
		// A header such as "[MyNode]" comes first, then one line per parameter such as "Scale=2".
		sb.AppendLine($"[{Node.Name}]");
		foreach (var p in ps)
		{
			var v = p.GetValue(Node);
			if (p.GetCustomAttributes(typeof(ParameterAttribute), true).FirstOrDefault() is not ParameterAttribute)
				continue;

			if (incDefs)
			{
				var type = Node.Metadata.Instance.GetType();
				var prop = type.GetProperty(p.Name);
				// With hiding on, a parameter missing from the Instance type is skipped as well.
				if (prop == null) continue;

				// Defaults are matched by their ToString text, so values that format the same
				// count as equal; two nulls also count as equal.
				if (prop.GetValue(Node.Metadata.Instance)?.ToString() == v?.ToString())
				{
					continue;
				}
			}

			sb.AppendLine($"{p.Name}={v}");
		}
		return sb.ToString();
	}

	private void btnCopy_Click(object sender, RoutedEventArgs e)
	{
		Clipboard.SetText(text.Text);
	}

	private void btnClose_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}
}

/// <summary>
/// One JSON row for ToMap; Values is set only for enum parameters.
/// </summary>
public class PropertyX
{
	public string Name { get; set; }
	public string Type { get; set; }
	public object Value  { get; set; }
	public object Values { get; set; }
	public object Min { get; set; }
	public object Max { get; set; }
}
