/*
 * Builds a greeting by pooling the core phrases with phrases picked from the local clock: one
 * time-of-day list, a weekday list only on Monday, Friday or the weekend, and one seasonal list.
 * One entry is then drawn uniformly from the combined pool. Every phrase has equal weight, so a
 * category with more phrases takes a larger share of the draws. A target that is not blank is
 * inserted between two looked-up strings that are appended to the chosen phrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weltevel.Diagnostics.Terminal
{
    /// <summary>
    /// Provides randomized greetings for CLI workflows based on the current local time.
    /// </summary>
    internal static class Greeter
    {
        // Core greetings
        private static readonly string[] CoreGreetings =
        {
            StringLookup.amv(40159),
            StringLookup.amv(40101),
            StringLookup.amv(40116),
            StringLookup.amv(40064),
            StringLookup.amv(40043),
            StringLookup.amv(40010),
            StringLookup.amv(39982),
            StringLookup.amv(39999)
        };

        // Time-of-Day: Morning
        private static readonly string[] MorningGreetings =
        {
            StringLookup.amv(39944),
            StringLookup.amv(39962),
            StringLookup.amv(37867),
            StringLookup.amv(37834)
        };

        // Time-of-Day: Afternoon
        private static readonly string[] AfternoonGreetings =
        {
            StringLookup.amv(37806),
            StringLookup.amv(37822),
            StringLookup.amv(37808),
            StringLookup.amv(37733)
        };

        // Time-of-Day: Evening
        private static readonly string[] EveningGreetings =
        {
            StringLookup.amv(44562),
            StringLookup.amv(44512),
            StringLookup.amv(44450),
            StringLookup.amv(44393)
        };

        // Time-of-Day: Late Night
        private static readonly string[] LateNightGreetings =
        {
            StringLookup.amv(44355),
            StringLookup.amv(44325),
            StringLookup.amv(44292),
            StringLookup.amv(44285)
        };

        // Day-of-Week: Monday
        private static readonly string[] MondayGreetings =
        {
            StringLookup.amv(44252),
            StringLookup.amv(44216),
            StringLookup.amv(44139)
        };

        // Day-of-Week: Friday
        private static readonly string[] FridayGreetings =
        {
            StringLookup.amv(44126),
            StringLookup.amv(44083),
            StringLookup.amv(41954)
        };

        // Day-of-Week: Weekend (Sat, Sun)
        private static readonly string[] WeekendGreetings =
        {
            StringLookup.amv(41940),
            StringLookup.amv(41868),
            StringLookup.amv(41835)
        };

        // Month-of-Year: Spring (Mar, Apr, May)
        private static readonly string[] SpringGreetings =
        {
            StringLookup.amv(41803),
            StringLookup.amv(41811),
            StringLookup.amv(41787)
        };

        // Month-of-Year: Summer (Jun, Jul, Aug)
        private static readonly string[] SummerGreetings =
        {
            StringLookup.amv(41731),
            StringLookup.amv(41704),
            StringLookup.amv(41712)
        };

        // Month-of-Year: Fall (Sep, Oct, Nov)
        private static readonly string[] FallGreetings =
        {
            StringLookup.amv(41644),
            StringLookup.amv(41652),
            StringLookup.amv(41627)
        };

        // Month-of-Year: Winter (Dec, Jan, Feb)
        private static readonly string[] WinterGreetings =
        {
            StringLookup.amv(41596),
            StringLookup.amv(41540),
            StringLookup.amv(41506)
        };

        /// <summary>
        /// Gets a random greeting phrase based on current local time context.
        /// </summary>
        /// <param name="signInTarget">Optional target name appended to the greeting.</param>
        /// <returns>A greeting string.</returns>
        public static string GetRandomGreeting(string? signInTarget = null)
        {
            // The clock is read once, so hour, weekday and month all come from the same instant
            // even if the call crosses an hour or midnight boundary.
            DateTime now = DateTime.Now;
            
            // The pool holds 15 to 18 entries: 8 core, 4 for the hour, 0 or 3 for the weekday and
            // 3 for the season, so it is never empty when indexed. For example, Wednesday at 14:00
            // in July gives 8 + 4 + 0 + 3 = 15, so each phrase has a 1 in 15 chance.
            List<string> pool = new List<string>();
            
            // 1. Core greetings are always eligible
            pool.AddRange(CoreGreetings);

            // 2. Time-of-day category
            pool.AddRange(GetHourGreetings(now.Hour));

            // 3. Day-of-week category
            pool.AddRange(GetDayGreetings(now.DayOfWeek));

            // 4. Month-of-year category
            pool.AddRange(GetMonthGreetings(now.Month));

            // Pick a random one from the combined pool
            string greeting = pool[Random.Shared.Next(pool.Count)];

            // Compose the final string if target is provided
            if (!string.IsNullOrWhiteSpace(signInTarget))
            {
                // TrimEnd strips every trailing period, not just one, before the two looked-up
                // pieces and the target are appended. A null or whitespace-only target skips this
                // step and the phrase is returned unchanged.
                greeting = greeting.TrimEnd('.') + StringLookup.amv(40170) + signInTarget + StringLookup.amv(40137);
            }

            return greeting;
        }

        /// <summary>
        /// The buckets split the 0 to 23 range of DateTime.Hour into half-open spans: 22 to 4 is
        /// late night, 5 to 11 morning, 12 to 16 afternoon and 17 to 21 evening.
        /// </summary>
        private static IEnumerable<string> GetHourGreetings(int hour)
        {
            // The late-night test comes first because its range wraps past midnight, so both 23
            // and 3 land here, while 5 falls through to morning.
            if (hour >= 22 || hour < 5) return LateNightGreetings;
            if (hour >= 5 && hour < 12) return MorningGreetings;
            if (hour >= 12 && hour < 17) return AfternoonGreetings;
            if (hour >= 17 && hour < 22) return EveningGreetings;
            return Array.Empty<string>();
        }

        /// <summary>
        /// Only Monday, Friday, Saturday and Sunday add phrases. Tuesday through Thursday fall to
        /// the default and contribute nothing, which shrinks the pool on those days.
        /// </summary>
        private static IEnumerable<string> GetDayGreetings(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday:
                    return MondayGreetings;
                case DayOfWeek.Friday:
                    return FridayGreetings;
                case DayOfWeek.Saturday:
                case DayOfWeek.Sunday:
                    return WeekendGreetings;
                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Months are 1-based, as DateTime.Month returns them.
        /// </summary>
        private static IEnumerable<string> GetMonthGreetings(int month)
        {
            switch (month)
            {
                case 3:
                case 4:
                case 5:
                    return SpringGreetings;
                case 6:
                case 7:
                case 8:
                    return SummerGreetings;
                case 9:
                case 10:
                case 11:
                    return FallGreetings;
                default:
                    // The default branch catches 12, 1 and 2, so every month adds exactly three
                    // seasonal phrases.
                    return WinterGreetings;
            }
        }
    }
}
