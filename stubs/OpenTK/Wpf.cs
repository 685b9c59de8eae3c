// Stand-in for OpenTK.GLWpfControl: a WPF element that would host a GL context; here Start makes none, so Render is never raised.
using System.Windows;

namespace OpenTK.Wpf;

public sealed class GLWpfControlSettings
{
    public int MajorVersion { get; set; }
    public int MinorVersion { get; set; }
    public int Samples { get; set; }
    public bool RenderContinuously { get; set; }
}

public class GLWpfControl : FrameworkElement
{
    /// <summary>Raised once per frame with the time since the last one, while a GL context renders.</summary>
    public event Action<TimeSpan>? Render;

    /// <summary>No OpenGL context can be made without a GPU host; nothing starts.</summary>
    public void Start(GLWpfControlSettings settings) { }
}
