using System.ComponentModel;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Group icon enum
/// </summary>
public enum GroupIcon
{
	/// <summary>
	/// Circle with Asterisk
	/// </summary>
	[Description("group-circle-asterisk")]
	group_circle_asterisk,
	/// <summary>
	/// Circle with Check
	/// </summary>
	[Description("group-circle-check")]
	group_circle_check,
	/// <summary>
	/// Circle with Grid
	/// </summary>
	[Description("group-circle-grid")]
	group_circle_grid,
	/// <summary>
	/// Circle with Info
	/// </summary>
	[Description("group-circle-info")]
	group_circle_info,
	/// <summary>
	/// Circle with Play
	/// </summary>
	[Description("group-circle-play")]
	group_circle_play,
	/// <summary>
	/// Circle with Plus
	/// </summary>
	[Description("group-circle-plus")]
	group_circle_plus,
	/// <summary>
	/// Circle with Question
	/// </summary>
	[Description("group-circle-question")]
	group_circle_question,
	/// <summary>
	/// Circle with Slash
	/// </summary>
	[Description("group-circle-slash")]
	group_circle_slash,
	/// <summary>
	/// Circle with Warning
	/// </summary>
	[Description("group-circle-warning")]
	group_circle_warning,
	/// <summary>
	/// Circle with X
	/// </summary>
	[Description("group-circle-x")]
	group_circle_x,
	/// <summary>
	/// Group compose
	/// </summary>
	[Description("group-compose")]
	group_compose,
	/// <summary>
	/// Group HQ
	/// </summary>
	[Description("group-hq")]
	group_hq,
	/// <summary>
	/// Group Key
	/// </summary>
	[Description("group-key")]
	group_key,
	/// <summary>
	/// Group Mountain
	/// </summary>
	[Description("group-mountain")]
	group_mountain,
	/// <summary>
	/// Group Sparkle
	/// </summary>
	[Description("group-sparkle")]
	group_sparkle,
	/// <summary>
	/// Group Starhead
	/// </summary>
	[Description("group-starhead")]
	group_starhead,
	/// <summary>
	/// Group Bolt
	/// </summary>
	[Description("group-bolt")]
	group_bolt,
	/// <summary>
	/// Group Bubble
	/// </summary>
	[Description("group-bubble")]
	group_bubble,
	/// <summary>
	/// Icon 1
	/// </summary>
	[Description("group-icon-01")]
	group_01,
	/// <summary>
	/// Icon 2
	/// </summary>
	[Description("group-icon-02")]
	group_02,
	/// <summary>
	/// Icon 3
	/// </summary>
	[Description("group-icon-03")]
	group_03,
	/// <summary>
	/// Icon 4
	/// </summary>
	[Description("group-icon-04")]
	group_04,
	/// <summary>
	/// Icon 5
	/// </summary>
	[Description("group-icon-05")]
	group_05,
	/// <summary>
	/// Icon 6
	/// </summary>
	[Description("group-icon-06")]
	group_06,
	/// <summary>
	/// Icon 7
	/// </summary>
	[Description("group-icon-07")]
	group_07,
	/// <summary>
	/// Icon 8
	/// </summary>
	[Description("group-icon-08")]
	group_08,
	/// <summary>
	/// Icon 9
	/// </summary>
	[Description("group-icon-09")]
	group_09,
	/// <summary>
	/// Icon 10
	/// </summary>
	[Description("group-icon-10")]
	group_10,
	/// <summary>
	/// Icon 11
	/// </summary>
	[Description("group-icon-11")]
	group_11,
	/// <summary>
	/// Icon 12
	/// </summary>
	[Description("group-icon-12")]
	group_12,
	/// <summary>
	/// Icon 13
	/// </summary>
	[Description("group-icon-13")]
	group_13,
	/// <summary>
	/// Icon 14
	/// </summary>
	[Description("group-icon-14")]
	group_14,
	/// <summary>
	/// Icon 15
	/// </summary>
	[Description("group-icon-15")]
	group_15,
	/// <summary>
	/// Icon 16
	/// </summary>
	[Description("group-icon-16")]
	group_16,
	/// <summary>
	/// Icon 17
	/// </summary>
	[Description("group-icon-17")]
	group_17,
	/// <summary>
	/// Icon 18
	/// </summary>
	[Description("group-icon-18")]
	group_18,
	/// <summary>
	/// Icon 19
	/// </summary>
	[Description("group-icon-19")]
	group_19,
	/// <summary>
	/// Icon 20
	/// </summary>
	[Description("group-icon-20")]
	group_20,
	/// <summary>
	/// Icon 21
	/// </summary>
	[Description("group-icon-21")]
	group_21,
	/// <summary>
	/// Icon 22
	/// </summary>
	[Description("group-icon-22")]
	group_22,
	/// <summary>
	/// Toolbox derive
	/// </summary>
	[Description("toolbox-derive")]
	toolbox_derive,
	/// <summary>
	/// Toolbox modify
	/// </summary>
	[Description("toolbox-modify")]
	toolbox_modify,
	/// <summary>
	/// Toolbox output
	/// </summary>
	[Description("toolbox-output")]
	toolbox_output,
	/// <summary>
	/// Toolbox primitive
	/// </summary>
	[Description("toolbox-primitive")]
	toolbox_primitive,
	/// <summary>
	/// Toolbox simulate
	/// </summary>
	[Description("toolbox-simulate")]
	toolbox_simulate,
	/// <summary>
	/// Toolbox surface
	/// </summary>
	[Description("toolbox-surface")]
	toolbox_surface,
	/// <summary>
	/// Toolbox terrain
	/// </summary>
	[Description("toolbox-terrain")]
	toolbox_terrain,
	/// <summary>
	/// Toolbox utility
	/// </summary>
	[Description("toolbox-utility")]
	toolbox_utility
}
