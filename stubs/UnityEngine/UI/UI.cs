// Stand-in for Unity's UI module: the text and slider values the viewport script sets.
namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text { get; set; }
    }

    public class Slider : Behaviour
    {
        public float value { get; set; }
    }
}
