/*
 * Gathers log lines in one static buffer shared across the process. Each level writes a local
 * 12-hour time with its UTC offset, for example 03:07:09 PM +02, between two Il2CppUnity
 * constants.
 */
using System;
using System.Text;

namespace Weltevel.Diagnostics
{
	public static class Sycollector
	{
		private static StringBuilder buffer = new StringBuilder();

		public static void Clear() => buffer = new StringBuilder();

		public static void Information(string message)
			=> buffer.AppendLine(
				$"{Il2CppUnity.INPH}" +
				$"{DateTime.Now:hh:mm:ss tt zz}" +
				$"{Il2CppUnity.XXRL}" +
				message);
		public static void Warning(string message)
			=> buffer.AppendLine(
				$"{Il2CppUnity.CGMJ}" +
				$"{DateTime.Now:hh:mm:ss tt zz}" +
				$"{Il2CppUnity.NWCS}" +
				message);
		public static void Error(string message)
			=> buffer.AppendLine(
				$"{Il2CppUnity.MCMG}" +
				$"{DateTime.Now:hh:mm:ss tt zz}" +
				$"{Il2CppUnity.QAPW}" +
				message);

		public static string Flush(bool clear = false)
		{
			// The snapshot is taken before clearing, so the returned text holds every line written
			// up to this call.
			string snapshot = buffer.ToString();

			if (clear)
				Clear();

			return snapshot;
		}
	}
}
