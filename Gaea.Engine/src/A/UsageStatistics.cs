/*
 * Keeps in-memory counters of layer usage and of port connections between layers, loads and saves
 * them as two files through PJF, and answers ranking queries over them. RecordTerrain walks a
 * terrain's layers and feeds RecordUsage and RecordConnection. GetTopUsages and GetSuggestions
 * read the same static lists. Nothing is saved automatically; Save must be called to keep recorded
 * changes.
 */
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.World;
using Gaea.Services.Statistics;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace A
{
	internal static class UsageStatistics
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		internal static List<StatConnected> connections = new List<StatConnected>();

		internal static List<StatUsage> usages = new List<StatUsage>();

		private static string connectionsPath = JNF.YD + LYU.D(3571);

		private static string usagesPath = JNF.YD + LYU.D(3604);

		internal static void Load()
		{
			Exception connectionsError = default(Exception);
			Exception usagesError = default(Exception);
			try
			{
				// A missing file keeps the current list. A file that fails to load is logged and
				// replaced by an empty list, so one broken file does not affect the other.
				if (File.Exists(UsageStatistics.connectionsPath))
				{
					try
					{
						UsageStatistics.connections = PJF.D(UsageStatistics.connections.GetType(), UsageStatistics.connectionsPath) as List<StatConnected>;
					}
					catch (Exception ex)
					{
						connectionsError = ex;
						UsageStatistics.logger.Error<Exception>(connectionsError);
						UsageStatistics.connections = new List<StatConnected>();
					}
				}
				if (File.Exists(UsageStatistics.usagesPath))
				{
					try
					{
						UsageStatistics.usages = PJF.D(UsageStatistics.usages.GetType(), UsageStatistics.usagesPath) as List<StatUsage>;
					}
					catch (Exception ex2)
					{
						usagesError = ex2;
						UsageStatistics.logger.Error<Exception>(usagesError);
						UsageStatistics.usages = new List<StatUsage>();
					}
				}
			}
			catch (Exception ex3)
			{
				IDU.J(ex3, connectionsError, usagesError);
				throw;
			}
		}

		internal static void Save()
		{
			Exception error = default(Exception);
			try
			{
				try
				{
					// Each list is saved with its own type array. A failure is logged and
					// swallowed, so callers see no exception from a failed write.
					Type[] connectionTypes = FXB.D(KYU.D(1852));
					connectionTypes[KYU.D(1856)] = Type.GetTypeFromHandle(UXB.D());
					connectionTypes[KYU.D(1860)] = Type.GetTypeFromHandle(BXB.D());
					PJF.D(UsageStatistics.connections, UsageStatistics.connectionsPath, connectionTypes);
					Type[] usageTypes = FXB.D(KYU.D(1864));
					usageTypes[KYU.D(1868)] = Type.GetTypeFromHandle(UXB.D());
					usageTypes[KYU.D(1872)] = Type.GetTypeFromHandle(BXB.D());
					PJF.D(UsageStatistics.usages, UsageStatistics.usagesPath, usageTypes);
				}
				catch (Exception ex)
				{
					error = ex;
					UsageStatistics.logger.Error<Exception>(error);
				}
			}
			catch (Exception ex2)
			{
				IDU.D(ex2, error);
				throw;
			}
		}

		internal static void RecordUsage(string name)
		{
			try
			{
				// A matching entry has its IFU.D value raised through AFU.D. Otherwise a new entry
				// from ZFU.D(name) is added, so each name appears once in the list.
				if (UsageStatistics.usages.Any(s => DJB.D(s) == name))
				{
					StatUsage usage = UsageStatistics.usages.First(s => DJB.D(s) == name);
					AFU.D(usage, IFU.D(usage) + KYU.D(1876));
				}
				else
				{
					UsageStatistics.usages.Add(ZFU.D(name));
				}
			}
			catch (Exception ex)
			{
				IDU.D(ex, name);
				throw;
			}
		}

		internal static int GetUsageCount(string name)
		{
			try
			{
				if (!UsageStatistics.usages.Any(s => DJB.D(s) == name))
				{
					return KYU.D(1880);
				}
				return IFU.D(UsageStatistics.usages.First(s => DJB.D(s) == name));
			}
			catch (Exception ex)
			{
				IDU.D(ex, name);
				throw;
			}
		}

		internal static string[] GetTopUsages(string name, int count = 5)
		{
			try
			{
				// Ranked by IFU.D descending, the value that RecordUsage raises.
				return UsageStatistics.usages.Where(s => DJB.D(s) == name).OrderByDescending(s => IFU.D(s)).Take(count)
					.Select(s => DJB.D(s))
					.ToArray();
			}
			catch (Exception ex)
			{
				IDU.J(ex, name, count);
				throw;
			}
		}

		internal static string[] GetTopUsages(int count = 60)
		{
			try
			{
				return UsageStatistics.usages.OrderByDescending(s => IFU.D(s)).Take(count)
					.Select(s => DJB.D(s))
					.ToArray();
			}
			catch (Exception ex)
			{
				IDU.D(ex, count);
				throw;
			}
		}

		public static string[] GetSuggestions(string source, string port, int count = 5)
		{
			string[] array = default(string[]);
			try
			{
				try
				{
					// Connections are ranked by GFU.D, the value that RecordConnection raises, and
					// FJB.D of each (the recorded target) is returned. Any failure during the
					// query returns OXB.D instead of throwing.
					array = UsageStatistics.connections.Where(c => BJB.D(c) == source ? UJB.D(c) == port : KYU.D(87720) != 0).OrderByDescending(c => GFU.D(c)).Take(count)
						.Select(c => FJB.D(c))
						.ToArray();
				}
				catch (Exception)
				{
					array = OXB.D;
				}
				return array;
			}
			catch (Exception ex)
			{
				IDU.C(ex, source, port, count, array);
				throw;
			}
		}

		internal static void RecordConnection(string source, string target, string port)
		{
			try
			{
				// An entry is identified by source, target and port together. A repeat raises its
				// GFU.D value through HFU.D, and a new combination becomes a new entry.
				if (UsageStatistics.connections.Any(c => (BJB.D(c) == source && FJB.D(c) == target) ? UJB.D(c) == port : KYU.D(87724) != 0))
				{
					StatConnected connection = UsageStatistics.connections.First(c => (BJB.D(c) == source && FJB.D(c) == target) ? UJB.D(c) == port : KYU.D(87728) != 0);
					HFU.D(connection, GFU.D(connection) + KYU.D(1884));
				}
				else
				{
					StatConnected statConnected = KFU.D();
					LFU.D(statConnected, source);
					EFU.D(statConnected, port);
					TFU.D(statConnected, target);
					HFU.D(statConnected, KYU.D(1888));
					UsageStatistics.connections.Add(statConnected);
				}
			}
			catch (Exception ex)
			{
				IDU.O(ex, source, target, port);
				throw;
			}
		}

		internal static Tuple<int, int> RecordTerrain(Terrain terrain)
		{
			int layerCount = default(int);
			int connectionCount = default(int);
			IEnumerator<LayerBase> layers = default(IEnumerator<LayerBase>);
			LayerBase layer = default(LayerBase);
			IEnumerator<Port> ports = default(IEnumerator<Port>);
			try
			{
				layerCount = KYU.D(1892);
				connectionCount = KYU.D(1896);
				// For each layer, its usage is recorded first. Then each port that passes the
				// filter records a connection from the layer whose POU.D equals the port's RUU.D
				// to this layer, under the port's SFU.D. First throws if no layer matches, and
				// that exception is rethrown after IDU.M.
				layers = XOU.D(terrain).GetEnumerator();
				try
				{
					while (layers.MoveNext())
					{
						layer = layers.Current;
						UsageStatistics.RecordUsage(WFU.D(layer));
						ports = YUU.D(layer).Where(p => p.O() ? p.dpy() : KYU.D(87716) != 0).GetEnumerator();
						try
						{
							while (ports.MoveNext())
							{
								Port port = ports.Current;
								UsageStatistics.RecordConnection(WFU.D(XOU.D(terrain).First(l => POU.D(l) == RUU.D(port))), WFU.D(layer), SFU.D(port));
								connectionCount += KYU.D(1900);
							}
						}
						finally
						{
							if (ports != null)
							{
								ports.Dispose();
							}
						}
						layerCount += KYU.D(1904);
					}
				}
				finally
				{
					if (layers != null)
					{
						layers.Dispose();
					}
				}
				// Item1 is the layer counter and Item2 is the connection counter, both advanced by
				// KYU.D values.
				return new Tuple<int, int>(layerCount, connectionCount);
			}
			catch (Exception ex)
			{
				IDU.M(ex, terrain, layerCount, connectionCount, layers, layer, ports);
				throw;
			}
		}
	}
}
