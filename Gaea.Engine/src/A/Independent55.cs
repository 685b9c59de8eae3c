/*
 * Declares marker classes, mutable static holders, enums and delegate types, none of which
 * contains logic. Each `SentinelNNN` class exposes one or two static readonly fields of its own
 * type. None of those fields has an initializer or a static constructor, so under C# rules they
 * read as null. The holder classes are plain static fields that other code assigns and reads, and
 * they serve as process-wide shared state. The enums fix integer values that callers can store or
 * compare, and the delegates fix callback signatures.
 */
using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;

namespace A
{
	/// <summary>
	/// `Instance` can be assigned only in this class's field initializer or static constructor, and
	/// neither exists, so reading it yields null. The class has no declared constructor, so the
	/// compiler supplies a parameterless one, and `new Sentinel001()` still compiles.
	/// </summary>
	internal sealed class Sentinel001
	{
		internal static readonly Sentinel001 Instance;
	}
	internal sealed class Sentinel002
	{
		internal static readonly Sentinel002 Instance;
	}
	/// <summary>
	/// On a sealed class, `protected internal` grants no more access than `internal`, because no
	/// type can derive to use the protected part.
	/// </summary>
	internal sealed class Sentinel003
	{
		protected internal static readonly Sentinel003 Instance;
	}
	internal sealed class Sentinel004
	{
		internal static readonly Sentinel004 Instance;
	}
	/// <summary>
	/// Two fields of the same type, both left at null, so comparing them with `==` yields true.
	/// </summary>
	internal sealed class Sentinel005
	{
		internal static readonly Sentinel005 Instance;
		protected internal static readonly Sentinel005 AlternateInstance;
	}
	internal sealed class Sentinel006
	{
		internal static readonly Sentinel006 Instance;
	}
	internal sealed class Sentinel007
	{
		internal static readonly Sentinel007 Instance;
	}
	internal sealed class Sentinel008
	{
		protected internal static readonly Sentinel008 Instance;
		internal static readonly Sentinel008 AlternateInstance;
	}
	internal sealed class Sentinel009
	{
		internal static readonly Sentinel009 Instance;
	}
	internal sealed class Sentinel010
	{
		internal static readonly Sentinel010 Instance;
	}
	internal sealed class Sentinel011
	{
		internal static readonly Sentinel011 Instance;
	}
	internal sealed class Sentinel012
	{
		internal static readonly Sentinel012 Instance;
	}
	internal sealed class Sentinel013
	{
		protected internal static readonly Sentinel013 Instance;
	}
	internal sealed class Sentinel014
	{
		protected internal static readonly Sentinel014 Instance;
	}
	/// <summary>
	/// The values are powers of two, but there is no `[Flags]` attribute. Bitwise combinations
	/// still work, but their `ToString` prints a number. For example, `First | Third` is 5 and
	/// prints "5".
	/// </summary>
	internal enum OptionBits
	{
		/// <summary>
		/// `HasFlag(None)` returns true for every value, because testing a zero mask always
		/// succeeds. Test for `None` with equality instead.
		/// </summary>
		None = 0,
		First = 1,
		Second = 2,
		Third = 4,
		Fourth = 8,
		Fifth = 0x10
	}
	internal sealed class Sentinel015
	{
		internal static readonly Sentinel015 Instance;
	}
	internal sealed class Sentinel016
	{
		internal static readonly Sentinel016 Instance;
	}
	internal sealed class Sentinel017
	{
		internal static readonly Sentinel017 Instance;
	}
	internal sealed class Sentinel018
	{
		protected internal static readonly Sentinel018 Instance;
	}
	internal sealed class Sentinel019
	{
		internal static readonly Sentinel019 Instance;
	}
	internal sealed class Sentinel020
	{
		internal static readonly Sentinel020 Instance;
	}
	internal sealed class Sentinel021
	{
		protected internal static readonly Sentinel021 Instance;
	}
	internal sealed class Sentinel022
	{
		internal static readonly Sentinel022 Instance;
	}
	internal sealed class Sentinel023
	{
		internal static readonly Sentinel023 Instance;
	}
	internal sealed class Sentinel024
	{
		protected internal static readonly Sentinel024 Instance;
	}
	internal sealed class Sentinel025
	{
		protected internal static readonly Sentinel025 Instance;
	}
	internal sealed class Sentinel026
	{
		internal static readonly Sentinel026 Instance;
	}
	internal sealed class Sentinel027
	{
		protected internal static readonly Sentinel027 Instance;
	}
	internal sealed class Sentinel028
	{
		protected internal static readonly Sentinel028 Instance;
	}
	internal sealed class Sentinel029
	{
		internal static readonly Sentinel029 Instance;
	}
	internal sealed class Sentinel030
	{
		internal static readonly Sentinel030 Instance;
	}
	internal sealed class Sentinel031
	{
		protected internal static readonly Sentinel031 Instance;
	}
	internal sealed class Sentinel032
	{
		internal static readonly Sentinel032 Instance;
	}
	internal sealed class Sentinel033
	{
		internal static readonly Sentinel033 Instance;
	}
	internal sealed class Sentinel034
	{
		internal static readonly Sentinel034 Instance;
	}
	internal sealed class Sentinel035
	{
		protected internal static readonly Sentinel035 Instance;
	}
	internal sealed class Sentinel036
	{
		protected internal static readonly Sentinel036 Instance;
	}
	internal sealed class Sentinel037
	{
		protected internal static readonly Sentinel037 Instance;
	}
	internal sealed class Sentinel038
	{
		internal static readonly Sentinel038 Instance;
		protected internal static readonly Sentinel038 AlternateInstance;
	}
	/// <summary>
	/// Follows the sender-and-argument event shape with a `UDU` argument. An event of this type is
	/// null with no subscribers, so raise it with `?.Invoke`.
	/// </summary>
	internal delegate void NotificationEventHandler(object sender, UDU e);
	internal sealed class Sentinel039
	{
		internal static readonly Sentinel039 Instance;
	}
	internal sealed class Sentinel040
	{
		protected internal static readonly Sentinel040 Instance;
	}
	internal sealed class Sentinel041
	{
		internal static readonly Sentinel041 Instance;
	}
	internal sealed class Sentinel042
	{
		protected internal static readonly Sentinel042 Instance;
	}
	/// <summary>
	/// Mutable static storage shared by all callers in the process. It is null until assigned, and
	/// the array's elements can be changed by anyone holding the reference.
	/// </summary>
	internal sealed class TypeArrayHolder
	{
		internal static Type[] Value;
	}
	/// <summary>
	/// Mixes an access level per field: `Instance` is `protected internal` and `AlternateInstance`
	/// is `internal`. Both remain null, as in the other sentinels.
	/// </summary>
	internal sealed class Sentinel043
	{
		protected internal static readonly Sentinel043 Instance;
		internal static readonly Sentinel043 AlternateInstance;
	}
	/// <summary>
	/// The holder never disposes the `Process` it references. Overwriting `Value` leaves the
	/// earlier object's cleanup to its owner, and reading it before assignment gives null.
	/// </summary>
	internal sealed class ProcessHolder
	{
		internal static System.Diagnostics.Process Value;
	}
	internal sealed class Sentinel044
	{
		internal static readonly Sentinel044 Instance;
	}
	internal sealed class Sentinel045
	{
		protected internal static readonly Sentinel045 Instance;
	}
	internal sealed class Sentinel046
	{
		protected internal static readonly Sentinel046 Instance;
		internal static readonly Sentinel046 AlternateInstance;
	}
	internal sealed class Sentinel047
	{
		protected internal static readonly Sentinel047 Instance;
	}
	internal sealed class Sentinel048
	{
		protected internal static readonly Sentinel048 Instance;
	}
	internal sealed class Sentinel049
	{
		internal static readonly Sentinel049 Instance;
	}
	internal sealed class Sentinel050
	{
		protected internal static readonly Sentinel050 Instance;
	}
	internal sealed class Sentinel051
	{
		protected internal static readonly Sentinel051 Instance;
	}
	internal sealed class Sentinel052
	{
		internal static readonly Sentinel052 Instance;
	}
	internal sealed class Sentinel053
	{
		internal static readonly Sentinel053 Instance;
	}
	internal sealed class Sentinel054
	{
		protected internal static readonly Sentinel054 Instance;
	}
	internal sealed class Sentinel055
	{
		internal static readonly Sentinel055 Instance;
	}
	internal sealed class Sentinel056
	{
		internal static readonly Sentinel056 Instance;
	}
	internal sealed class Sentinel057
	{
		internal static readonly Sentinel057 Instance;
	}
	internal sealed class Sentinel058
	{
		protected internal static readonly Sentinel058 Instance;
	}
	internal sealed class Sentinel059
	{
		internal static readonly Sentinel059 Instance;
	}
	internal sealed class Sentinel060
	{
		internal static readonly Sentinel060 Instance;
	}
	internal sealed class Sentinel061
	{
		internal static readonly Sentinel061 Instance;
	}
	internal sealed class Sentinel062
	{
		protected internal static readonly Sentinel062 Instance;
	}
	internal sealed class Sentinel063
	{
		internal static readonly Sentinel063 Instance;
	}
	internal sealed class Sentinel064
	{
		internal static readonly Sentinel064 Instance;
	}
	internal sealed class Sentinel065
	{
		internal static readonly Sentinel065 Instance;
	}
	internal sealed class Sentinel066
	{
		protected internal static readonly Sentinel066 Instance;
	}
	internal sealed class Sentinel067
	{
		internal static readonly Sentinel067 Instance;
	}
	internal sealed class Sentinel068
	{
		internal static readonly Sentinel068 Instance;
	}
	internal sealed class Sentinel069
	{
		internal static readonly Sentinel069 Instance;
	}
	internal sealed class Sentinel070
	{
		protected internal static readonly Sentinel070 Instance;
	}
	internal sealed class Sentinel071
	{
		internal static readonly Sentinel071 Instance;
	}
	internal sealed class Sentinel072
	{
		internal static readonly Sentinel072 Instance;
	}
	internal sealed class Sentinel073
	{
		protected internal static readonly Sentinel073 Instance;
	}
	internal sealed class Sentinel074
	{
		internal static readonly Sentinel074 Instance;
	}
	internal sealed class Sentinel075
	{
		internal static readonly Sentinel075 Instance;
	}
	internal sealed class Sentinel076
	{
		protected internal static readonly Sentinel076 Instance;
	}
	internal sealed class Sentinel077
	{
		internal static readonly Sentinel077 Instance;
	}
	internal sealed class Sentinel078
	{
		internal static readonly Sentinel078 Instance;
	}
	internal sealed class Sentinel079
	{
		internal static readonly Sentinel079 Instance;
	}
	internal sealed class Sentinel080
	{
		internal static readonly Sentinel080 Instance;
	}
	internal sealed class Sentinel081
	{
		protected internal static readonly Sentinel081 Instance;
	}
	internal sealed class Sentinel082
	{
		protected internal static readonly Sentinel082 Instance;
	}
	/// <summary>
	/// `default(ThreeWayChoice)` is `First` because its value is 0. A cast such as
	/// `(ThreeWayChoice)3` compiles but is not a declared member, and `Enum.IsDefined` reports
	/// false for it.
	/// </summary>
	internal enum ThreeWayChoice
	{
		First = 0,
		Second = 1,
		Third = 2
	}
	internal sealed class Sentinel083
	{
		protected internal static readonly Sentinel083 Instance;
	}
	internal sealed class Sentinel084
	{
		internal static readonly Sentinel084 Instance;
	}
	internal sealed class Sentinel085
	{
		protected internal static readonly Sentinel085 Instance;
	}
	internal sealed class Sentinel086
	{
		protected internal static readonly Sentinel086 Instance;
	}
	internal sealed class Sentinel087
	{
		internal static readonly Sentinel087 Instance;
	}
	internal sealed class Sentinel088
	{
		internal static readonly Sentinel088 Instance;
	}
	internal sealed class Sentinel089
	{
		internal static readonly Sentinel089 Instance;
	}
	internal sealed class Sentinel090
	{
		protected internal static readonly Sentinel090 Instance;
	}
	internal sealed class Sentinel091
	{
		internal static readonly Sentinel091 Instance;
	}
	internal sealed class Sentinel092
	{
		internal static readonly Sentinel092 Instance;
	}
	internal sealed class Sentinel093
	{
		protected internal static readonly Sentinel093 Instance;
		internal static readonly Sentinel093 AlternateInstance;
	}
	internal sealed class Sentinel094
	{
		protected internal static readonly Sentinel094 Instance;
		internal static readonly Sentinel094 AlternateInstance;
	}
	internal sealed class Sentinel095
	{
		protected internal static readonly Sentinel095 Instance;
	}
	internal sealed class Sentinel096
	{
		internal static readonly Sentinel096 Instance;
	}
	internal sealed class Sentinel097
	{
		protected internal static readonly Sentinel097 Instance;
		internal static readonly Sentinel097 AlternateInstance;
	}
	internal sealed class Sentinel098
	{
		internal static readonly Sentinel098 Instance;
	}
	internal sealed class Sentinel099
	{
		internal static readonly Sentinel099 Instance;
	}
	internal sealed class Sentinel100
	{
		internal static readonly Sentinel100 Instance;
	}
	/// <summary>
	/// Shared reference to a cache manager that is read and written by other code. It is null until
	/// set, and nothing here locks around reads or writes.
	/// </summary>
	internal sealed class CacheManagerHolder
	{
		internal static Gaea.Engine.Core.Cache.CacheManager Value;
	}
	internal sealed class Sentinel101
	{
		protected internal static readonly Sentinel101 Instance;
		internal static readonly Sentinel101 AlternateInstance;
	}
	internal sealed class Sentinel102
	{
		protected internal static readonly Sentinel102 Instance;
		internal static readonly Sentinel102 AlternateInstance;
	}
	internal sealed class Sentinel103
	{
		internal static readonly Sentinel103 Instance;
	}
	internal sealed class Sentinel104
	{
		internal static readonly Sentinel104 Instance;
	}
	internal sealed class Sentinel105
	{
		internal static readonly Sentinel105 Instance;
	}
	internal sealed class Sentinel106
	{
		internal static readonly Sentinel106 Instance;
	}
	/// <summary>
	/// `List&lt;float[]&gt;` is not synchronized, so callers that add or remove from several
	/// threads must coordinate. It starts as null, so the list itself has to be created before use.
	/// </summary>
	internal sealed class FloatArrayListHolder
	{
		internal static List<float[]> Value;
	}
	internal sealed class Sentinel107
	{
		internal static readonly Sentinel107 Instance;
	}
	internal sealed class Sentinel108
	{
		protected internal static readonly Sentinel108 Instance;
	}
	/// <summary>
	/// The same sender-and-argument shape as `NotificationEventHandler`, but with a `YDU` argument,
	/// so the two delegate types are not interchangeable.
	/// </summary>
	internal delegate void ChangeEventHandler(object sender, YDU e);
	internal sealed class Sentinel109
	{
		protected internal static readonly Sentinel109 Instance;
	}
	/// <summary>
	/// The reverse mix of `Sentinel038`'s access: `Instance` is `internal` and `AlternateInstance`
	/// is `protected internal`.
	/// </summary>
	internal sealed class Sentinel110
	{
		internal static readonly Sentinel110 Instance;
		protected internal static readonly Sentinel110 AlternateInstance;
	}
	internal sealed class Sentinel111
	{
		internal static readonly Sentinel111 Instance;
	}
	/// <summary>
	/// Unlike a `bool`, this enum can hold values outside its two members through casts.
	/// `(BinaryChoice)2` is legal and matches neither `First` nor `Second`.
	/// </summary>
	internal enum BinaryChoice
	{
		First = 0,
		Second = 1
	}
	internal sealed class Sentinel112
	{
		protected internal static readonly Sentinel112 Instance;
	}
	/// <summary>
	/// A static list of frames visible to any code in the assembly. It is null until assigned and
	/// has no synchronization.
	/// </summary>
	internal sealed class StackFrameListHolder
	{
		internal static List<System.Diagnostics.StackFrame> Value;
	}
	internal sealed class Sentinel113
	{
		internal static readonly Sentinel113 Instance;
	}
	internal sealed class Sentinel114
	{
		protected internal static readonly Sentinel114 Instance;
	}
	internal sealed class Sentinel115
	{
		protected internal static readonly Sentinel115 Instance;
	}
	internal sealed class Sentinel116
	{
		internal static readonly Sentinel116 Instance;
	}
	internal sealed class Sentinel117
	{
		protected internal static readonly Sentinel117 Instance;
	}
	internal sealed class Sentinel118
	{
		internal static readonly Sentinel118 Instance;
	}
	internal sealed class Sentinel119
	{
		internal static readonly Sentinel119 Instance;
	}
	internal sealed class Sentinel120
	{
		internal static readonly Sentinel120 Instance;
	}
	internal sealed class Sentinel121
	{
		protected internal static readonly Sentinel121 Instance;
	}
	internal sealed class Sentinel122
	{
		internal static readonly Sentinel122 Instance;
	}
	internal sealed class Sentinel123
	{
		protected internal static readonly Sentinel123 Instance;
	}
	internal sealed class Sentinel124
	{
		protected internal static readonly Sentinel124 Instance;
	}
	internal sealed class Sentinel125
	{
		protected internal static readonly Sentinel125 Instance;
	}
	internal sealed class Sentinel126
	{
		internal static readonly Sentinel126 Instance;
	}
	internal sealed class Sentinel127
	{
		internal static readonly Sentinel127 Instance;
	}
	/// <summary>
	/// This enum is `public`, while the surrounding types are `internal`, so other assemblies can
	/// use it. Its integer values 0 to 4 are therefore part of the outward contract, and reordering
	/// them changes stored or compared values.
	/// </summary>
	public enum DRF
	{
		D = 0,
		O = 1,
		U = 2,
		N = 3,
		J = 4
	}
	internal sealed class Sentinel128
	{
		protected internal static readonly Sentinel128 Instance;
	}
	internal sealed class Sentinel129
	{
		internal static readonly Sentinel129 Instance;
	}
	internal sealed class Sentinel130
	{
		internal static readonly Sentinel130 Instance;
	}
	internal sealed class Sentinel131
	{
		internal static readonly Sentinel131 Instance;
	}
	internal sealed class Sentinel132
	{
		internal static readonly Sentinel132 Instance;
	}
	internal sealed class Sentinel133
	{
		internal static readonly Sentinel133 Instance;
	}
	internal sealed class Sentinel134
	{
		internal static readonly Sentinel134 Instance;
	}
	internal sealed class Sentinel135
	{
		internal static readonly Sentinel135 Instance;
	}
	internal sealed class Sentinel136
	{
		internal static readonly Sentinel136 Instance;
	}
	internal sealed class Sentinel137
	{
		internal static readonly Sentinel137 Instance;
	}
	internal sealed class Sentinel138
	{
		internal static readonly Sentinel138 Instance;
	}
	internal sealed class Sentinel139
	{
		internal static readonly Sentinel139 Instance;
	}
	internal sealed class Sentinel140
	{
		internal static readonly Sentinel140 Instance;
	}
	internal sealed class Sentinel141
	{
		internal static readonly Sentinel141 Instance;
	}
	internal sealed class Sentinel142
	{
		internal static readonly Sentinel142 Instance;
	}
	internal sealed class Sentinel143
	{
		internal static readonly Sentinel143 Instance;
	}
	internal sealed class Sentinel144
	{
		internal static readonly Sentinel144 Instance;
	}
	internal sealed class Sentinel145
	{
		internal static readonly Sentinel145 Instance;
	}
	internal sealed class Sentinel146
	{
		protected internal static readonly Sentinel146 Instance;
	}
	internal sealed class Sentinel147
	{
		internal static readonly Sentinel147 Instance;
	}
	internal sealed class Sentinel148
	{
		internal static readonly Sentinel148 Instance;
	}
	/// <summary>
	/// Holds one `Assembly` reference, shared process-wide. It is null until assigned, and
	/// assigning it does not load anything.
	/// </summary>
	internal sealed class AssemblyHolder
	{
		internal static Assembly Value;
	}
	internal sealed class Sentinel149
	{
		internal static readonly Sentinel149 Instance;
	}
	internal sealed class Sentinel150
	{
		internal static readonly Sentinel150 Instance;
	}
	internal sealed class Sentinel151
	{
		protected internal static readonly Sentinel151 Instance;
	}
	internal sealed class Sentinel152
	{
		protected internal static readonly Sentinel152 Instance;
	}
	/// <summary>
	/// `[Flags]` makes `ToString` list member names for combined values. For example, `Flag0 |
	/// Flag2` prints "Flag0, Flag2".
	/// </summary>
	[Flags]
	internal enum FeatureFlags
	{
		None = 0,
		Flag0 = 1,
		Flag1 = 2,
		Flag2 = 4,
		Flag3 = 8,
		Flag4 = 0x10,
		Flag5 = 0x20,
		Flag6 = 0x40,
		Flag7 = 0x80,
		Flag8 = 0x100,
		Flag9 = 0x200,
		Flag10 = 0x400,
		Flag11 = 0x800,
		Flag12 = 0x1000,
		Flag13 = 0x2000,
		Flag14 = 0x4000,
		Flag15 = 0x8000,
		Flag16 = 0x10000,
		Flag17 = 0x20000,
		Flag18 = 0x40000,
		Flag19 = 0x80000,
		Flag20 = 0x100000,
		Flag21 = 0x200000,
		Flag22 = 0x400000,
		Flag23 = 0x800000,
		Flag24 = 0x1000000,
		Flag25 = 0x2000000,
		Flag26 = 0x4000000,
		/// <summary>
		/// Equals `0x7FFFFFF` (`Flag0` through `Flag26` all set) minus `Flag1`'s `0x2`. Adding a
		/// flag above bit 26 therefore does not extend this mask.
		/// </summary>
		AllButFlag1 = 0x7FFFFFD,
		/// <summary>
		/// In binary, `0x6784` sets bits 2, 7, 8, 9, 10, 13 and 14, which is `Flag2 | Flag7 | Flag8
		/// | Flag9 | Flag10 | Flag13 | Flag14`. Renumbering any of those members silently changes
		/// this default.
		/// </summary>
		DefaultSelection = 0x6784
	}
	internal sealed class Sentinel153
	{
		protected internal static readonly Sentinel153 Instance;
	}
	internal sealed class Sentinel154
	{
		internal static readonly Sentinel154 Instance;
	}
	internal sealed class Sentinel155
	{
		internal static readonly Sentinel155 Instance;
	}
	internal sealed class Sentinel156
	{
		protected internal static readonly Sentinel156 Instance;
	}
	internal sealed class Sentinel157
	{
		internal static readonly Sentinel157 Instance;
	}
	internal sealed class Sentinel158
	{
		protected internal static readonly Sentinel158 Instance;
	}
	internal sealed class Sentinel159
	{
		internal static readonly Sentinel159 Instance;
	}
	internal sealed class Sentinel160
	{
		internal static readonly Sentinel160 Instance;
	}
	internal sealed class Sentinel161
	{
		internal static readonly Sentinel161 Instance;
	}
	internal sealed class Sentinel162
	{
		internal static readonly Sentinel162 Instance;
	}
	/// <summary>
	/// Nothing in this signature ties `current` to `total`, so a receiver dividing `current` by
	/// `total` must handle a `total` of 0 itself.
	/// </summary>
	internal delegate void ProgressCallback(string message, int current, int total);
}
