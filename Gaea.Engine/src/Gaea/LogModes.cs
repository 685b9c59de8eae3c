/*
 * Log modes with explicit values Off 0 to Developer 3, and a separate Off/On/Ask reporting type.
 */
using System;

namespace Gaea
{
	[Serializable]
	internal enum LogModes
	{
		Off = 0,
		Normal = 1,
		Verbose = 2,
		Developer = 3
	}

	[Serializable]
	internal enum ReportingType
	{
		Off,
		On,
		Ask
	}
}
