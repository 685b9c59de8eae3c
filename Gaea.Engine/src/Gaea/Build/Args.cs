/*
 * Holds process-wide build options as static properties, each a plain get/set over its own private
 * static field, so any code in the process reads and writes the same values. SetOptions reads the
 * command-line arguments and acts only when both of its two range arguments are present. When they
 * are, it parses both as floats and writes them, together with a mode value, into the settings of
 * the active workspace's project. It then adjusts every FileInput layer of the active workspace
 * and logs the errors it catches.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Gaea.Build.Runtime;
using Gaea.Engine.Core.Layer;
using Gaea.Layers.Primitives;
using NLog;

namespace Gaea.Build;

public static class Args
{
	private static string f;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool h;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool J;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool W;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool O;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool S;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool I;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool U;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool M;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static int i;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static int j;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static string k;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static int l;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool D;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static int m;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static float n;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static float o;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool E;

	/// <summary>
	/// Shared logger that receives the exceptions caught in SetOptions.
	/// </summary>
	private static Logger g = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Starts as an array of IntegerTable.Get(104) empty Guids rather than null, so NodesToBake
	/// returns an array until a setter replaces it; the setter stores the given array reference as
	/// is, null included.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static Guid[] p = new Guid[IntegerTable.Get(104)];

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool C;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool NY;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private static bool YY;

	/// <summary>
	/// If true, force OpenCL Accelerator on
	/// </summary>
	public static bool OpenCL
	{
		get
		{
			return h;
		}
		set
		{
			h = value;
		}
	}

	/// <summary>
	/// If true, save tor
	/// </summary>
	public static bool SaveTor
	{
		get
		{
			return J;
		}
		set
		{
			J = value;
		}
	}

	/// <summary>
	/// If true, show history log of quality regressions/progressions  
	/// </summary>
	public static bool BuildLog
	{
		get
		{
			return W;
		}
		set
		{
			W = value;
		}
	}

	/// <summary>
	/// If true, build will only include existing baked information 
	/// </summary>
	public static bool Bake
	{
		get
		{
			return O;
		}
		set
		{
			O = value;
		}
	}

	/// <summary>
	/// If true, run isolation build test 
	/// </summary>
	public static bool Benchmark
	{
		get
		{
			return S;
		}
		set
		{
			S = value;
		}
	}

	public static bool OpenFolder
	{
		get
		{
			return I;
		}
		set
		{
			I = value;
		}
	}

	public static bool CloseWindow
	{
		get
		{
			return U;
		}
		set
		{
			U = value;
		}
	}

	public static bool BeepOnFinish
	{
		get
		{
			return M;
		}
		set
		{
			M = value;
		}
	}

	public static int Mutations
	{
		get
		{
			return i;
		}
		set
		{
			i = value;
		}
	}

	public static int Range
	{
		get
		{
			return j;
		}
		set
		{
			j = value;
		}
	}

	public static string Destination
	{
		get
		{
			return k;
		}
		set
		{
			k = value;
		}
	}

	public static int Resolution
	{
		get
		{
			return l;
		}
		set
		{
			l = value;
		}
	}

	/// <summary>
	/// Default true for build, false for UI. Dont bake into folders
	/// </summary>
	public static bool NodeMap
	{
		get
		{
			return D;
		}
		set
		{
			D = value;
		}
	}

	/// <summary>
	/// If set, limits Gaea to the specified number of cpu cores
	///  </summary>
	public static int CpuLimit
	{
		get
		{
			return m;
		}
		set
		{
			m = value;
		}
	}

	public static float RangeMin
	{
		get
		{
			return n;
		}
		set
		{
			n = value;
		}
	}

	public static float RangeMax
	{
		get
		{
			return o;
		}
		set
		{
			o = value;
		}
	}

	/// <summary>
	/// If set, enables all nodes
	/// </summary>
	public static bool AllNodes
	{
		get
		{
			return E;
		}
		set
		{
			E = value;
		}
	}

	/// <summary>
	/// Bake only specified nodes
	/// </summary>
	public static Guid[] NodesToBake
	{
		get
		{
			return p;
		}
		set
		{
			p = value;
		}
	}

	public static bool Watson
	{
		get
		{
			return C;
		}
		set
		{
			C = value;
		}
	}

	public static bool Automation
	{
		get
		{
			return NY;
		}
		set
		{
			NY = value;
		}
	}

	public static bool Silent
	{
		get
		{
			return YY;
		}
		set
		{
			YY = value;
		}
	}

	/// <summary>
	/// Set options
	/// </summary>
	private static void SetOptions(string[] args)
	{
		// Each option is the first argument whose lower-cased text contains the table string, so
		// later matches are ignored; a null element in args would throw in ToLower.
		string s4 = args.FirstOrDefault((string arg) => arg.ToLower().Contains(StringTable.Get(7711)));
		string s5 = args.FirstOrDefault((string arg) => arg.ToLower().Contains(StringTable.Get(7734)));
		// Both arguments must be found; if either is missing, SetOptions changes nothing.
		if (s4 != null && s5 != null)
		{
			// The marker text is removed and the rest is parsed with the current culture; a
			// non-numeric remainder throws FormatException outside the try blocks, so it reaches
			// the caller before any setting is written.
			float num = float.Parse(s4.Replace(StringTable.Get(519), ""));
			float num2 = float.Parse(s5.Replace(StringTable.Get(544), ""));
			// The value from the second argument (num2) goes to FirstBoundSetter and the one from
			// the first (num) goes to SecondBoundSetter; each call fetches the settings again
			// through Workspace.Active.
			FirstBoundSetter.Set(SettingsAccessor.Get(ProjectAccessor.Get(Workspace.Active)), num2);
			SecondBoundSetter.Set(SettingsAccessor.Get(ProjectAccessor.Get(Workspace.Active)), num);
			ModeSetter.Set(SettingsAccessor.Get(ProjectAccessor.Get(Workspace.Active)), IntegerTable.Get(68));
			try
			{
				// Only FileInput layers are changed; the inner try logs a failing layer and moves
				// on to the rest, while the outer try catches failures while enumerating the
				// layers.
				foreach (FileInput item in LayerAccessor.Get(Workspace.Active).Where((LayerBase layer) => layer is FileInput))
				{
					try
					{
						ValueAssigner.Apply(ValueAdjuster.Apply(FileInputAccessor.Get(item), StringTable.Get(569), IntegerTable.Get(72)), IntegerTable.Get(76));
					}
					catch (Exception ex)
					{
						g.Error(ex);
					}
				}
			}
			catch (Exception ex2)
			{
				g.Error(ex2);
			}
		}
	}
}
