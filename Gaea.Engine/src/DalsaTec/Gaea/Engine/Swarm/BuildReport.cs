/*
 * Records one build's file, resolution, node count, result and start and end times. Duration and
 * the fastest and slowest nodes are recomputed on every read from the stored values.
 */
namespace DalsaTec.Gaea.Engine.Swarm;

public class BuildReport
{
    public string Filename { get; set; }

    public int Resolution { get; set; }

    public int NodeCount { get; set; }

    public string Result { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    public TimeSpan Duration
    {
        get { return EndTime.Subtract(StartTime); }
    }

    public List<Tuple<string, TimeSpan>> SecondsTaken { get; set; } = new();

    public Tuple<string, TimeSpan> FastestNode
    {
        // This and SlowestNode return null while SecondsTaken is empty.
        get { return SecondsTaken.MinBy(tuple => tuple.Item2); }
    }

    public Tuple<string, TimeSpan> SlowestNode
    {
        get { return SecondsTaken.MaxBy(tuple => tuple.Item2); }
    }
}
