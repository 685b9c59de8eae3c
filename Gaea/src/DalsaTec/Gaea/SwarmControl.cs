// SwarmControl: the editor of one Swarm job in the batch build queue (BatchBuildWindow.Queue.xaml):
// one labelled field per job setting; Load shows a job, Build reads the fields back into a new job.
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea;

public class SwarmControl : UserControl
{
    private static readonly PropertyInfo[] Settings = typeof(SwarmJob).GetProperties()
        .Where(p => p.CanWrite && p.Name != nameof(SwarmJob.Id) && p.GetCustomAttribute<JsonIgnoreAttribute>() is null)
        .ToArray();

    private readonly Dictionary<PropertyInfo, Control> fields = new();
    private SwarmJob job = new();

    /// <summary>Raised when the user changes any field.</summary>
    public event RoutedEventHandler Changed;

    public SwarmControl()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var p in Settings)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = p.Name, Margin = new Thickness(0, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
            Control field;
            if (p.PropertyType == typeof(bool))
            {
                var box = new CheckBox { Margin = new Thickness(0, 2, 0, 2) };
                box.Click += (s, e) => Changed?.Invoke(this, e);
                field = box;
            }
            else
            {
                var box = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
                box.TextChanged += (s, e) => Changed?.Invoke(this, e);
                field = box;
            }

            Grid.SetRow(label, grid.RowDefinitions.Count - 1);
            Grid.SetRow(field, grid.RowDefinitions.Count - 1);
            Grid.SetColumn(field, 1);
            grid.Children.Add(label);
            grid.Children.Add(field);
            fields[p] = field;
        }

        Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Shows the settings of the job.</summary>
    public void Load(SwarmJob source)
    {
        job = source ?? new SwarmJob();
        foreach (var (p, field) in fields)
        {
            if (field is CheckBox box) box.IsChecked = (bool)p.GetValue(job);
            else ((TextBox)field).Text = Convert.ToString(p.GetValue(job), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A copy of the loaded job with the values of the fields; a number field that does not parse throws.</summary>
    public SwarmJob Build()
    {
        var result = job.Clone();
        foreach (var (p, field) in fields)
        {
            if (field is CheckBox box)
            {
                p.SetValue(result, box.IsChecked == true);
            }
            else if (p.PropertyType == typeof(int))
            {
                var text = ((TextBox)field).Text;
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    throw new InvalidOperationException($"{p.Name} must be a whole number.");
                p.SetValue(result, value);
            }
            else
            {
                p.SetValue(result, ((TextBox)field).Text);
            }
        }

        return result;
    }
}
