/*
 * Builds a fresh pool of candidate greetings on every call and returns one of them at random. The
 * pool holds the general list plus one list each for the current local hour, weekday and month.
 * All lists are static arrays filled once from StringLookup. Greet is the only public entry, and
 * the helpers only choose which arrays join the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weltevel.Diagnostics.Terminal;

static class Greeter
{
	/// <summary>
	/// These are always in the pool, so it never has fewer than eight entries and the random pick
	/// can't fail on an empty list.
	/// </summary>
	static readonly string[] CommonGreetings = {
		/*0*/StringLookup.Lookup(39405),
		/*1*/StringLookup.Lookup(39423),
		/*2*/StringLookup.Lookup(39374),
		/*3*/StringLookup.Lookup(39342),
		/*4*/StringLookup.Lookup(39353),
		/*5*/StringLookup.Lookup(39268),
		/*6*/StringLookup.Lookup(39232),
		/*7*/StringLookup.Lookup(39178)
	};

	static readonly string[] MorningGreetings = {
		/*0*/StringLookup.Lookup(40112),
		/*1*/StringLookup.Lookup(40090),
		/*2*/StringLookup.Lookup(37078),
		/*3*/StringLookup.Lookup(38011)
	};

	static readonly string[] AfternoonGreetings = {
		/*0*/StringLookup.Lookup(43693),
		/*1*/StringLookup.Lookup(43651),
		/*2*/StringLookup.Lookup(43646),
		/*3*/StringLookup.Lookup(43564)
	};

	static readonly string[] EveningGreetings = {
		/*0*/StringLookup.Lookup(43531),
		/*1*/StringLookup.Lookup(43540),
		/*2*/StringLookup.Lookup(43515),
		/*3*/StringLookup.Lookup(43474)
	};

	static readonly string[] NightGreetings = {
		/*0*/StringLookup.Lookup(44576),
		/*1*/StringLookup.Lookup(44550),
		/*2*/StringLookup.Lookup(44532),
		/*3*/StringLookup.Lookup(44352)
	};

	static readonly string[] MondayGreetings = {
		/*0*/StringLookup.Lookup(44274),
		/*1*/StringLookup.Lookup(44222),
		/*2*/StringLookup.Lookup(44185),
	};

	static readonly string[] FridayGreetings = {
		/*0*/StringLookup.Lookup(44098),
		/*1*/StringLookup.Lookup(44063),
		/*2*/StringLookup.Lookup(41969),
	};

	static readonly string[] WeekendGreetings = {
		/*0*/StringLookup.Lookup(41892),
		/*1*/StringLookup.Lookup(41863),
		/*2*/StringLookup.Lookup(41825),
	};

	static readonly string[] SpringGreetings = {
		/*0*/StringLookup.Lookup(41764),
		/*1*/StringLookup.Lookup(41736),
		/*2*/StringLookup.Lookup(41617),
	};

	static readonly string[] SummerGreetings = {
		/*0*/StringLookup.Lookup(41593),
		/*1*/StringLookup.Lookup(41431),
		/*2*/StringLookup.Lookup(41393),
	};

	static readonly string[] AutumnGreetings = {
		/*0*/StringLookup.Lookup(41341),
		/*1*/StringLookup.Lookup(41309),
		/*2*/StringLookup.Lookup(41224),
	};

	static readonly string[] WinterGreetings = {
		/*0*/StringLookup.Lookup(41191),
		/*1*/StringLookup.Lookup(41178),
		/*2*/StringLookup.Lookup(40998),
	};

	static IEnumerable<string> GetTimeOfDayGreetings(
		int hour)
	{
		// Arms are tried in order, so hours 0–4 and 22–23 both give night; for example, hour 17
		// fails every earlier arm and lands on evening.
		return hour switch
		{
			< 5 => NightGreetings,
			< 12 => MorningGreetings,
			< 17 => AfternoonGreetings,
			< 22 => EveningGreetings,
			_ => NightGreetings
		};
	}

	static IEnumerable<string> GetDayOfWeekGreetings(
		DayOfWeek day)
	{
		// Tuesday to Thursday add nothing, so on those days the pool is smaller.
		return day switch
		{
			DayOfWeek.Monday => MondayGreetings,
			DayOfWeek.Friday => FridayGreetings,
			DayOfWeek.Sunday or DayOfWeek.Saturday => WeekendGreetings,
			_ => Array.Empty<string>()
		};
	}

	static IEnumerable<string> GetSeasonGreetings(
		int month)
	{
		// DateTime.Month runs 1–12, so the default arm catches 12, 1 and 2.
		return month switch
		{
			3 or 4 or 5 => SpringGreetings,
			6 or 7 or 8 => SummerGreetings,
			9 or 10 or 11 => AutumnGreetings,
			_ => WinterGreetings
		};
	}

	public static string Greet(
		string name = default)
	{
		// Reading the clock once keeps hour, weekday and month from one instant, even across
		// midnight.
		var now = DateTime.Now;
		var candidates = CommonGreetings.ToList();
		candidates.AddRange(GetTimeOfDayGreetings(now.Hour));
		candidates.AddRange(GetDayOfWeekGreetings(now.DayOfWeek));
		candidates.AddRange(GetSeasonGreetings(now.Month));
		// Every entry is equally likely, so each list weighs by its size; Tuesday at 9 in June
		// gives 8+4+0+3 = 15 entries.
		var greeting = candidates[Random.Shared.Next(candidates.Count)];
		if(!string.IsNullOrWhiteSpace(name))
		{
			var separator = StringLookup.Lookup(39490);

			// Removes every trailing period before the separator, name and closing text are added.
			// Null or whitespace names skip this step.
			greeting = greeting.TrimEnd('.') + separator + name + StringLookup.Lookup(39516);
		}

		return greeting;
	}
}
