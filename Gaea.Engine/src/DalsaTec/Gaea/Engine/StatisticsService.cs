/*
 * Tracks how often node types are used and which targets get connected to a given node port. The
 * counts live in the shared Data object and persist as MessagePack bytes in a usage.stats file
 * under the settings path. The static constructor creates an empty Data, sets the file path and
 * then calls Load, so readable saved counts replace the empty ones. Build-time queries rank the
 * nodes in T.egp by BuildTime.
 */
using MessagePack;
using DalsaTec.Gaea.Engine.Fx;
using Paths = DalsaTec.Gaea.Paths;

namespace DalsaTec.Gaea.Engine;

internal static partial class StatisticsService
{
    internal static StatisticsData Data;

    private static string UsageFile;

    /// <summary>
    /// Data and UsageFile must be set before Load runs, so a missing or unreadable file leaves an
    /// empty, non-null Data.
    /// </summary>
    static StatisticsService()
    {
        Data = new();
        UsageFile = Paths.Settings + @"\usage.stats";
        Load();
    }

    /// <summary>
    ///     Returns the most complex node built
    ///     Complexity is defined as processing time
    /// </summary>
    /// <returns>Most complex node</returns>
    public static Node GetMostComplexNode()
    {
        // First throws InvalidOperationException when T.egp is empty, and GetLeastComplexNode
        // behaves the same way.
        return T.egp
                .OrderByDescending( a => a.BuildTime )
                .First();
    }

    /// <summary>
    ///     Returns the least complex node built
    ///     Complexity is defined as processing time
    /// </summary>
    public static Node GetLeastComplexNode()
    {
        return T.egp
                .OrderBy( a => a.BuildTime )
                .First();
    }

    /// <summary>
    ///     Returns nodes with a build time that is less than 1ms
    /// </summary>
    /// <returns>Array of nodes</returns>
    public static Node[] GetSkippedNodes()
    {
        // BuildTime is compared against 1, so a node with BuildTime 0.5 is returned and one with
        // 1.0 is not.
        return T.egp
                .Where( a => a.BuildTime < 1f )
                .ToArray();
    }

    /// <summary>
    ///     Returns an ordered list of nodes ordered by build time
    /// </summary>
    /// <returns>Node array</returns>
    public static Node[] GetNodesByBuildTime()
    {
        return T.egp.OrderByDescending( a => a.BuildTime ).ToArray();
    }

    internal static int GetNodeUsage( string node )
    {
        // Unknown names yield 0, the int default.
        return StatisticsService.Data.NodeUsage.GetValueOrDefault( node );
    }

    internal static void RecordNodeUsage( string node )
    {
        // A first call stores 1 and each later call adds one, so three calls give 3.
        if( StatisticsService.Data.NodeUsage.ContainsKey( node ) )
            StatisticsService.Data.NodeUsage[ node ]++;
        else
            StatisticsService.Data.NodeUsage.Add( node, 1 );
    }

    internal static void RecordNodeConnection( string source, string port, string target )
    {
        // For example, source A, port Out and target B produce A, Out and B joined by KeyDivider,
        // so each distinct triple has its own counter.
        var key = $"{source}{KeyDivider}{port}{KeyDivider}{target}";
        if( StatisticsService.Data.ConnectionStats.ContainsKey( key ) )
            StatisticsService.Data.ConnectionStats[ key ].Count++;
        else
            StatisticsService.Data.ConnectionStats.Add( key, new( source, port, target ) );
    }

    internal static string[] GetFrequentNodeConnections( string node, string port, int limit = 5 )
    {
        // Only entries whose Count exceeds 1 are kept. These are ranked by Count, highest first,
        // and at most limit target names are returned.
        return StatisticsService.Data.ConnectionStats.Where( a => a.Value.Node == node
                                                               && a.Value.Port == port
                                                               && a.Value.Count > 1 )
                                .OrderByDescending( a => a.Value.Count )
                                .Take( limit )
                                .Select( a => a.Value.Target )
                                .ToArray();
    }

    internal static void Load()
    {
        if( File.Exists( StatisticsService.UsageFile ) )
        {
            try
            {
                StatisticsService.Data = MessagePackSerializer.Deserialize<StatisticsData>( File.ReadAllBytes( StatisticsService.UsageFile ) );
            }
            catch( Exception ex )
            {
                // The exception is logged and Data keeps whatever it held before.
                Serilog.Log.Error( $"Problem loading statistics: {ex}", ex );
            }
        }
    }

    internal static void Save()
    {
        try
        {
            var result = MessagePackSerializer.Serialize( StatisticsService.Data );
            File.WriteAllBytes( StatisticsService.UsageFile, result );
        }
        catch( Exception ex )
        {
            // Serialization and write failures are logged rather than thrown, so callers get no
            // signal of them.
            Serilog.Log.Error( $"Problem saving statistics: {ex}", ex );
        }
    }
}
