/*
 * Sets up NLog to write JSON records to one timestamped file per run, and reads that file back.
 * ConfigureNLog picks a name prefix from the application mode, keeps the full path in escape, and
 * installs one rule for all loggers. LogMode must be set before ConfigureNLog runs, because the
 * minimum level is fixed at that point.
 */
using System;
using System.IO;

using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

using GaeaEngine = Gaea.Engine;

namespace Gaea.Services.Logging
{
	public static class LogService
	{
		internal static NLog.Logger _Logger = LogManager.GetCurrentClassLogger();
		static string escape = "";
		static LogModes logMode = LogModes.Normal;

		internal static LogModes LogMode { get { return logMode; } set { logMode = value; } }
		internal static void ConfigureNLog()
		{
			//Get our app name
			string mode = "";
			switch (A.PCZ.WY)
			{
				case (ApplicationMode.Gaea): { mode = "gaea"; break; }
				case (ApplicationMode.ErosionStudio): { mode = "erosionstudio"; break; }
				case (ApplicationMode.BuildSwarm): { mode = "build"; break; }
				default: { mode = ""; break; }
			}
			//Apply custom log name
			escape = A.OCZ.S + "\\" + mode + "-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log";
			LoggingConfiguration config = new LoggingConfiguration();
			var logfile = new FileTarget("logfile")
			{
				FileName = escape,
				Layout = new JsonLayout()
				{
					Attributes =
					{
						new JsonAttribute("time", "${time}"),
						new JsonAttribute("level", "${level:uppercase=true}"), // force all messages to be written in captal letters
						new JsonAttribute("site", "${callsite}::${callsite-linenumber}"),
						new JsonAttribute("data", "${message}")
					}
				}
			};

			// Developer mode records Debug and above; every other mode starts at Info.
			config.AddRule(LogMode == LogModes.Developer ? LogLevel.Debug : LogLevel.Info, LogLevel.Fatal, logfile, "*");

			NLog.LogManager.Configuration = config;
		}
		internal static string GetCurrentEntry()
		{
			// escape stays empty until ConfigureNLog runs, and File.ReadAllText throws on an empty
			// path.
			return System.IO.File.ReadAllText(escape);
		}
		internal static string GetCurrentEntries()
		{
			return GetCurrentEntry();
		}
	}
}
