/*
 * Declares a long run of sealed classes that carry no behavior. Each has a static readonly field
 * named Instance, typed as the class itself, and a few also have a second such field named
 * Secondary. No class refers to another, shares state with another or needs calls in any order.
 * Each field is declared either internal or protected internal.
 */
namespace A;

/// <summary>
/// No constructor is written, so C# supplies a public parameterless one. The class itself is
/// internal, so only code that can see internal types can call it.
/// </summary>
internal sealed class Slot001
{
	/// <summary>
	/// Here protected internal reaches exactly as far as internal does: the class is sealed, so no
	/// subclass exists for the protected part to admit.
	/// </summary>
	protected internal static readonly Slot001 Instance;
}

internal sealed class Slot002
{
	/// <summary>
	/// Only a static constructor of Slot002 could assign this readonly field, and the class
	/// declares none, so the field keeps the reference-type default, null.
	/// </summary>
	internal static readonly Slot002 Instance;
}

internal sealed class Slot003
{
	protected internal static readonly Slot003 Instance;
}

internal sealed class Slot004
{
	/// <summary>
	/// Any code that assigns Instance from outside Slot004's own static initialization fails to
	/// compile, because a static readonly field takes writes only there.
	/// </summary>
	internal static readonly Slot004 Instance;
}

internal sealed class Slot005
{
	internal static readonly Slot005 Instance;
}

internal sealed class Slot006
{
	/// <summary>
	/// Static, so there is one copy per class that every caller shares, not one per object; reading
	/// Slot006.Instance needs no object.
	/// </summary>
	internal static readonly Slot006 Instance;
}

internal sealed class Slot007
{
	protected internal static readonly Slot007 Instance;
}

internal sealed class Slot008
{
	protected internal static readonly Slot008 Instance;
}

internal sealed class Slot009
{
	/// <summary>
	/// The field holds null, so a test such as Slot009.Instance is Slot009 gives false: a type
	/// pattern never matches null.
	/// </summary>
	internal static readonly Slot009 Instance;
}

internal sealed class Slot010
{
	internal static readonly Slot010 Instance;
}

internal sealed class Slot011
{
	internal static readonly Slot011 Instance;
}

internal sealed class Slot012
{
	internal static readonly Slot012 Instance;
}

internal sealed class Slot013
{
	protected internal static readonly Slot013 Instance;
}

internal sealed class Slot014
{
	protected internal static readonly Slot014 Instance;
}

internal sealed class Slot015
{
	protected internal static readonly Slot015 Instance;

	/// <summary>
	/// A second field of the same type. Both fields hold null, so Slot015.Instance ==
	/// Slot015.Secondary is true, and the two can't be told apart by value.
	/// </summary>
	internal static readonly Slot015 Secondary;
}

internal sealed class Slot016
{
	protected internal static readonly Slot016 Instance;
}

internal sealed class Slot017
{
	protected internal static readonly Slot017 Instance;
}

internal sealed class Slot018
{
	protected internal static readonly Slot018 Instance;
}

internal sealed class Slot019
{
	protected internal static readonly Slot019 Instance;
}

/// <summary>
/// Sealed, so no type derives from Slot020, and any non-null object typed Slot020 is exactly this
/// class.
/// </summary>
internal sealed class Slot020
{
	internal static readonly Slot020 Instance;
}

internal sealed class Slot021
{
	protected internal static readonly Slot021 Instance;
}

internal sealed class Slot022
{
	internal static readonly Slot022 Instance;
}

internal sealed class Slot023
{
	protected internal static readonly Slot023 Instance;

	/// <summary>
	/// Declared internal while Instance is protected internal. In a sealed class both modifiers
	/// grant the same access, so the difference changes nothing for any caller.
	/// </summary>
	internal static readonly Slot023 Secondary;
}

internal sealed class Slot024
{
	internal static readonly Slot024 Instance;
}

internal sealed class Slot025
{
	protected internal static readonly Slot025 Instance;
}

internal sealed class Slot026
{
	internal static readonly Slot026 Instance;
}

internal sealed class Slot027
{
	internal static readonly Slot027 Instance;
}

internal sealed class Slot028
{
	internal static readonly Slot028 Instance;
}

internal sealed class Slot029
{
	internal static readonly Slot029 Instance;

	/// <summary>
	/// The modifiers are reversed from Slot023: Instance is internal and Secondary is protected
	/// internal, and the resulting reach is the same.
	/// </summary>
	protected internal static readonly Slot029 Secondary;
}

internal sealed class Slot030
{
	internal static readonly Slot030 Instance;
}

internal sealed class Slot031
{
	protected internal static readonly Slot031 Instance;
}

internal sealed class Slot032
{
	internal static readonly Slot032 Instance;
}

internal sealed class Slot033
{
	internal static readonly Slot033 Instance;
}

internal sealed class Slot034
{
	/// <summary>
	/// A member call through this null field, such as Slot034.Instance.ToString(), throws
	/// NullReferenceException; only reading the field itself succeeds.
	/// </summary>
	protected internal static readonly Slot034 Instance;
}

internal sealed class Slot035
{
	protected internal static readonly Slot035 Instance;
}

internal sealed class Slot036
{
	internal static readonly Slot036 Instance;
}

internal sealed class Slot037
{
	internal static readonly Slot037 Instance;
}

internal sealed class Slot038
{
	protected internal static readonly Slot038 Instance;

	internal static readonly Slot038 Secondary;
}

internal sealed class Slot039
{
	protected internal static readonly Slot039 Instance;
}

internal sealed class Slot040
{
	internal static readonly Slot040 Instance;
}

internal sealed class Slot041
{
	internal static readonly Slot041 Instance;
}

internal sealed class Slot042
{
	internal static readonly Slot042 Instance;
}

internal sealed class Slot043
{
	internal static readonly Slot043 Instance;
}

internal sealed class Slot044
{
	internal static readonly Slot044 Instance;
}

internal sealed class Slot045
{
	internal static readonly Slot045 Instance;
}

internal sealed class Slot046
{
	internal static readonly Slot046 Instance;
}

internal sealed class Slot047
{
	protected internal static readonly Slot047 Instance;
}

internal sealed class Slot048
{
	internal static readonly Slot048 Instance;
}

internal sealed class Slot049
{
	internal static readonly Slot049 Instance;
}

internal sealed class Slot050
{
	/// <summary>
	/// Slot050.Instance and Slot051.Instance are both null but have unrelated types, so comparing
	/// them with == does not compile unless one side is cast to object first.
	/// </summary>
	internal static readonly Slot050 Instance;
}

internal sealed class Slot051
{
	internal static readonly Slot051 Instance;
}

internal sealed class Slot052
{
	internal static readonly Slot052 Instance;
}

internal sealed class Slot053
{
	protected internal static readonly Slot053 Instance;

	internal static readonly Slot053 Secondary;
}

internal sealed class Slot054
{
	protected internal static readonly Slot054 Instance;

	internal static readonly Slot054 Secondary;
}

internal sealed class Slot055
{
	protected internal static readonly Slot055 Instance;
}

internal sealed class Slot056
{
	internal static readonly Slot056 Instance;
}

internal sealed class Slot057
{
	internal static readonly Slot057 Instance;
}

internal sealed class Slot058
{
	internal static readonly Slot058 Instance;
}

internal sealed class Slot059
{
	protected internal static readonly Slot059 Instance;

	internal static readonly Slot059 Secondary;
}

internal sealed class Slot060
{
	protected internal static readonly Slot060 Instance;
}

internal sealed class Slot061
{
	internal static readonly Slot061 Instance;
}

internal sealed class Slot062
{
	protected internal static readonly Slot062 Instance;
}

internal sealed class Slot063
{
	internal static readonly Slot063 Instance;
}

internal sealed class Slot064
{
	protected internal static readonly Slot064 Instance;
}

internal sealed class Slot065
{
	protected internal static readonly Slot065 Instance;
}

internal sealed class Slot066
{
	protected internal static readonly Slot066 Instance;
}

internal sealed class Slot067
{
	internal static readonly Slot067 Instance;
}

internal sealed class Slot068
{
	protected internal static readonly Slot068 Instance;
}

internal sealed class Slot069
{
	internal static readonly Slot069 Instance;
}

internal sealed class Slot070
{
	internal static readonly Slot070 Instance;
}

internal sealed class Slot071
{
	protected internal static readonly Slot071 Instance;
}

internal sealed class Slot072
{
	internal static readonly Slot072 Instance;
}

internal sealed class Slot073
{
	internal static readonly Slot073 Instance;
}

internal sealed class Slot074
{
	internal static readonly Slot074 Instance;
}

internal sealed class Slot075
{
	internal static readonly Slot075 Instance;
}

internal sealed class Slot076
{
	protected internal static readonly Slot076 Instance;
}

internal sealed class Slot077
{
	internal static readonly Slot077 Instance;
}

internal sealed class Slot078
{
	internal static readonly Slot078 Instance;
}

internal sealed class Slot079
{
	internal static readonly Slot079 Instance;
}

internal sealed class Slot080
{
	internal static readonly Slot080 Instance;
}

internal sealed class Slot081
{
	internal static readonly Slot081 Instance;
}

internal sealed class Slot082
{
	internal static readonly Slot082 Instance;
}

internal sealed class Slot083
{
	internal static readonly Slot083 Instance;
}

internal sealed class Slot084
{
	protected internal static readonly Slot084 Instance;
}

internal sealed class Slot085
{
	internal static readonly Slot085 Instance;
}

internal sealed class Slot086
{
	internal static readonly Slot086 Instance;
}

internal sealed class Slot087
{
	internal static readonly Slot087 Instance;
}

internal sealed class Slot088
{
	protected internal static readonly Slot088 Instance;
}

internal sealed class Slot089
{
	internal static readonly Slot089 Instance;
}

internal sealed class Slot090
{
	protected internal static readonly Slot090 Instance;
}

internal sealed class Slot092
{
	internal static readonly Slot092 Instance;
}

internal sealed class Slot093
{
	internal static readonly Slot093 Instance;

	protected internal static readonly Slot093 Secondary;
}

internal sealed class Slot094
{
	protected internal static readonly Slot094 Instance;
}

internal sealed class Slot095
{
	internal static readonly Slot095 Instance;
}

internal sealed class Slot096
{
	protected internal static readonly Slot096 Instance;
}

internal sealed class Slot097
{
	protected internal static readonly Slot097 Instance;
}

internal sealed class Slot098
{
	internal static readonly Slot098 Instance;
}

internal sealed class Slot099
{
	protected internal static readonly Slot099 Instance;
}

internal sealed class Slot100
{
	internal static readonly Slot100 Instance;

	protected internal static readonly Slot100 Secondary;
}

internal sealed class Slot101
{
	internal static readonly Slot101 Instance;
}

internal sealed class Slot102
{
	protected internal static readonly Slot102 Instance;
}

internal sealed class Slot103
{
	internal static readonly Slot103 Instance;
}

internal sealed class Slot104
{
	protected internal static readonly Slot104 Instance;

	internal static readonly Slot104 Secondary;
}

internal sealed class Slot105
{
	internal static readonly Slot105 Instance;
}

internal sealed class Slot106
{
	internal static readonly Slot106 Instance;
}

internal sealed class Slot107
{
	internal static readonly Slot107 Instance;
}

internal sealed class Slot108
{
	internal static readonly Slot108 Instance;
}

internal sealed class Slot109
{
	internal static readonly Slot109 Instance;
}

internal sealed class Slot110
{
	internal static readonly Slot110 Instance;
}

internal sealed class Slot111
{
	protected internal static readonly Slot111 Instance;
}

internal sealed class Slot112
{
	internal static readonly Slot112 Instance;
}

internal sealed class Slot113
{
	internal static readonly Slot113 Instance;
}

internal sealed class Slot114
{
	internal static readonly Slot114 Instance;
}

internal sealed class Slot115
{
	internal static readonly Slot115 Instance;
}

internal sealed class Slot116
{
	protected internal static readonly Slot116 Instance;
}

internal sealed class Slot117
{
	protected internal static readonly Slot117 Instance;
}

internal sealed class Slot118
{
	internal static readonly Slot118 Instance;
}

internal sealed class Slot119
{
	protected internal static readonly Slot119 Instance;
}

internal sealed class Slot120
{
	internal static readonly Slot120 Instance;
}

internal sealed class Slot121
{
	internal static readonly Slot121 Instance;
}

internal sealed class Slot122
{
	internal static readonly Slot122 Instance;
}

internal sealed class Slot123
{
	internal static readonly Slot123 Instance;
}

internal sealed class Slot124
{
	internal static readonly Slot124 Instance;
}

internal sealed class Slot125
{
	protected internal static readonly Slot125 Instance;
}

internal sealed class Slot126
{
	protected internal static readonly Slot126 Instance;

	internal static readonly Slot126 Secondary;
}

internal sealed class Slot127
{
	internal static readonly Slot127 Instance;
}

internal sealed class Slot128
{
	protected internal static readonly Slot128 Instance;
}

internal sealed class Slot129
{
	internal static readonly Slot129 Instance;
}

internal sealed class Slot130
{
	internal static readonly Slot130 Instance;
}

internal sealed class Slot131
{
	internal static readonly Slot131 Instance;
}

internal sealed class Slot132
{
	internal static readonly Slot132 Instance;
}

internal sealed class Slot133
{
	internal static readonly Slot133 Instance;
}

internal sealed class Slot134
{
	protected internal static readonly Slot134 Instance;
}

internal sealed class Slot135
{
	internal static readonly Slot135 Instance;
}

internal sealed class Slot136
{
	internal static readonly Slot136 Instance;
}

internal sealed class Slot137
{
	internal static readonly Slot137 Instance;
}

internal sealed class Slot138
{
	internal static readonly Slot138 Instance;
}

internal sealed class Slot139
{
	protected internal static readonly Slot139 Instance;
}

internal sealed class Slot140
{
	internal static readonly Slot140 Instance;
}

internal sealed class Slot141
{
	protected internal static readonly Slot141 Instance;
}

internal sealed class Slot142
{
	internal static readonly Slot142 Instance;
}

internal sealed class Slot143
{
	protected internal static readonly Slot143 Instance;
}

internal sealed class Slot144
{
	protected internal static readonly Slot144 Instance;
}

internal sealed class Slot145
{
	internal static readonly Slot145 Instance;
}

internal sealed class Slot146
{
	internal static readonly Slot146 Instance;
}

internal sealed class Slot147
{
	internal static readonly Slot147 Instance;
}

internal sealed class Slot148
{
	protected internal static readonly Slot148 Instance;

	internal static readonly Slot148 Secondary;
}

internal sealed class Slot149
{
	internal static readonly Slot149 Instance;
}

internal sealed class Slot150
{
	protected internal static readonly Slot150 Instance;
}

internal sealed class Slot151
{
	internal static readonly Slot151 Instance;
}

internal sealed class Slot152
{
	protected internal static readonly Slot152 Instance;
}

internal sealed class Slot153
{
	internal static readonly Slot153 Instance;
}

internal sealed class Slot154
{
	internal static readonly Slot154 Instance;
}

internal sealed class Slot155
{
	internal static readonly Slot155 Instance;
}

internal sealed class Slot156
{
	protected internal static readonly Slot156 Instance;
}

internal sealed class Slot157
{
	internal static readonly Slot157 Instance;
}

internal sealed class Slot158
{
	internal static readonly Slot158 Instance;
}

internal sealed class Slot159
{
	internal static readonly Slot159 Instance;
}

internal sealed class Slot160
{
	internal static readonly Slot160 Instance;
}

internal sealed class Slot161
{
	internal static readonly Slot161 Instance;
}

internal sealed class Slot162
{
	protected internal static readonly Slot162 Instance;
}

internal sealed class Slot163
{
	internal static readonly Slot163 Instance;
}

internal sealed class Slot164
{
	protected internal static readonly Slot164 Instance;
}

internal sealed class Slot165
{
	internal static readonly Slot165 Instance;
}

internal sealed class Slot166
{
	protected internal static readonly Slot166 Instance;
}

internal sealed class Slot167
{
	internal static readonly Slot167 Instance;
}

internal sealed class Slot168
{
	internal static readonly Slot168 Instance;
}

internal sealed class Slot169
{
	internal static readonly Slot169 Instance;
}

internal sealed class Slot170
{
	protected internal static readonly Slot170 Instance;
}

internal sealed class Slot171
{
	internal static readonly Slot171 Instance;

	protected internal static readonly Slot171 Secondary;
}

internal sealed class Slot172
{
	protected internal static readonly Slot172 Instance;

	internal static readonly Slot172 Secondary;
}

internal sealed class Slot173
{
	protected internal static readonly Slot173 Instance;
}

internal sealed class Slot174
{
	internal static readonly Slot174 Instance;
}

internal sealed class Slot175
{
	internal static readonly Slot175 Instance;
}

internal sealed class Slot176
{
	internal static readonly Slot176 Instance;
}

internal sealed class Slot177
{
	internal static readonly Slot177 Instance;
}

internal sealed class Slot178
{
	protected internal static readonly Slot178 Instance;
}

internal sealed class Slot179
{
	internal static readonly Slot179 Instance;
}

internal sealed class Slot180
{
	protected internal static readonly Slot180 Instance;
}

internal sealed class Slot181
{
	internal static readonly Slot181 Instance;
}

internal sealed class Slot182
{
	protected internal static readonly Slot182 Instance;

	internal static readonly Slot182 Secondary;
}

internal sealed class Slot183
{
	protected internal static readonly Slot183 Instance;
}

internal sealed class Slot184
{
	protected internal static readonly Slot184 Instance;
}

internal sealed class Slot185
{
	internal static readonly Slot185 Instance;
}

internal sealed class Slot186
{
	internal static readonly Slot186 Instance;
}

internal sealed class Slot187
{
	internal static readonly Slot187 Instance;
}

internal sealed class Slot188
{
	internal static readonly Slot188 Instance;
}

internal sealed class Slot189
{
	protected internal static readonly Slot189 Instance;
}

internal sealed class Slot190
{
	internal static readonly Slot190 Instance;
}

internal sealed class Slot191
{
	protected internal static readonly Slot191 Instance;
}

internal sealed class Slot192
{
	internal static readonly Slot192 Instance;
}

internal sealed class Slot193
{
	internal static readonly Slot193 Instance;
}

internal sealed class Slot194
{
	internal static readonly Slot194 Instance;
}

internal sealed class Slot195
{
	internal static readonly Slot195 Instance;
}

internal sealed class Slot196
{
	internal static readonly Slot196 Instance;
}

internal sealed class Slot197
{
	protected internal static readonly Slot197 Instance;

	internal static readonly Slot197 Secondary;
}

internal sealed class Slot198
{
	internal static readonly Slot198 Instance;
}

internal sealed class Slot199
{
	internal static readonly Slot199 Instance;
}

internal sealed class Slot200
{
	internal static readonly Slot200 Instance;
}

internal sealed class Slot201
{
	protected internal static readonly Slot201 Instance;
}

internal sealed class Slot202
{
	internal static readonly Slot202 Instance;
}

internal sealed class Slot203
{
	internal static readonly Slot203 Instance;
}

internal sealed class Slot204
{
	internal static readonly Slot204 Instance;
}

internal sealed class Slot205
{
	protected internal static readonly Slot205 Instance;
}

internal sealed class Slot206
{
	internal static readonly Slot206 Instance;
}

internal sealed class Slot207
{
	internal static readonly Slot207 Instance;
}

internal sealed class Slot208
{
	internal static readonly Slot208 Instance;
}

internal sealed class Slot209
{
	internal static readonly Slot209 Instance;
}

internal sealed class Slot210
{
	internal static readonly Slot210 Instance;
}

internal sealed class Slot211
{
	protected internal static readonly Slot211 Instance;
}

internal sealed class Slot212
{
	protected internal static readonly Slot212 Instance;
}

internal sealed class Slot213
{
	protected internal static readonly Slot213 Instance;
}

internal sealed class Slot214
{
	/// <summary>
	/// As with every class in the run, only the Instance field is declared, so callers have no
	/// method, property or event to use.
	/// </summary>
	protected internal static readonly Slot214 Instance;
}
