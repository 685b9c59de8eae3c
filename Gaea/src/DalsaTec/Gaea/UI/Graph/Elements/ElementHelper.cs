/*
 * Shared helpers for graph elements: a table of swatch names resolved to application brush
 * resources, a random swatch picker, a zero-alpha copy of a brush, and an extension that connects
 * two nodes and allows chaining.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Graph.Elements;

internal static class ElementHelper
{
    internal static string[] Swatches = new string[16]
    {
        os.ipi(24953),
        os.ipi(25436),
        os.ipi(25434),
        os.ipi(25452),
        os.ipi(25445),
        os.ipi(27895),
        os.ipi(27272),
        os.ipi(27269),
        os.ipi(27292),
        os.ipi(27289),
        os.ipi(27280),
        os.ipi(30257),
        os.ipi(28829),
        os.ipi(28843),
        os.ipi(29201),
        os.ipi(29221)
    };

    internal static string[] IconsList = new string[13]
    {
        os.ipi(32261),
        os.ipi(32280),
        os.ipi(32377),
        os.ipi(32746),
        os.ipi(30794),
        os.ipi(31296),
        os.ipi(1325),
        os.ipi(1315),
        os.ipi(1334),
        os.ipi(379),
        os.ipi(397),
        os.ipi(384),
        os.ipi(411)
    };

    internal static Brush GetSwatch(string swatch)
    {
        // FindResource throws when no resource has the built key; a resource that is not a Brush
        // gives null.
        return Application.Current.FindResource(tm.jcc(os.ipi(24923), swatch)) as Brush;
    }

    internal static Brush GetRandomSwatch()
    {
        string[] swatches = Swatches;
        // A new generator is created on each call, and its result indexes into the full swatch
        // table.
        XorShift64Star rng = new XorShift64Star();
        return GetSwatch(swatches[rng.pcr(Swatches.Length)]);
    }

    internal static SolidColorBrush MakeTransparentBrush(SolidColorBrush brush)
    {
        Color color = default(Color);

        color.R = brush.Color.R;
        color.G = brush.Color.G;
        color.B = brush.Color.B;

        // Keeps the source's RGB and sets alpha to zero, so the new brush is fully transparent but
        // has the same hue.
        color.A = 0;

        return new SolidColorBrush(color);
    }

    internal static NodeElement Connect(this NodeElement from, NodeElement to)
    {
        O.Graph.CreateConnection(from, to, highlight: false);
        // Returning the source node lets calls chain: a.Connect(b).Connect(c) links a to b and
        // then a to c, both from a.
        return from;
    }
}
