/*
 * Builds a random console greeting from a pool that always holds the general phrases, plus phrases
 * matched to the local hour, weekday and month. Each selector returns one shared array or an empty
 * sequence, and WriteWelcome copies the general array into a new list before appending them. It
 * then picks one entry uniformly, so contexts that add more phrases weigh more heavily. An
 * optional user name is folded into the chosen phrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalsaTec.Gaea.Controls;

internal static class Greeter {
    static readonly string[] GeneralWelcomes = [
        "Welcome back.",
        "Good to see you.",
        "Ready when you are.",
        "Everything is ready.",
        "Let's make something remarkable.",
        "The console is listening.",
        "Systems ready.",
        "Workspace initialized."
    ];

    static readonly string[] MorningWelcomes = [
        "Good morning.",
        "A fresh start.",
        "The day is just getting started.",
        "Morning systems are online."
    ];

    static readonly string[] AfternoonWelcomes = [
        "Good afternoon.",
        "Back to work.",
        "The day is moving along.",
        "Ready for the next task."
    ];

    static readonly string[] EveningWelcomes = [
        "Good evening.",
        "Evening workspace ready.",
        "A good time to build something.",
        "The console is ready for the evening."
    ];

    static readonly string[] NightWelcomes = [
        "Working late?",
        "Night mode engaged.",
        "The quiet hours are productive.",
        "Late-night systems are ready."
    ];

    static readonly string[] MondayWelcomes = [
        "A new week begins.",
        "Let's start the week well.",
        "Monday systems are online."
    ];

    static readonly string[] FridayWelcomes = [
        "The weekend is in sight.",
        "Finishing the week strong.",
        "Friday workspace ready."
    ];

    static readonly string[] WeekendWelcomes = [
        "Weekend session initialized.",
        "Making use of the quiet weekend.",
        "The weekend workspace is ready."
    ];

    static readonly string[] SpringWelcomes = [
        "A season for new ideas.",
        "Spring workspace ready.",
        "Time for something new."
    ];

    static readonly string[] SummerWelcomes = [
        "Summer systems are online.",
        "A bright day to create.",
        "Keeping things cool and productive."
    ];

    static readonly string[] AutumnWelcomes = [
        "Autumn workspace ready.",
        "A season for refinement.",
        "Time to shape what comes next."
    ];

    static readonly string[] WinterWelcomes = [
        "Winter workspace ready.",
        "A good day to stay in and create.",
        "Keeping the systems warm."
    ];

    /// <summary>
    /// Maps hour 0–23 to one set: 0–4 and 22–23 give night, 5–11 morning, 12–16 afternoon and 17–21
    /// evening. For example, hour 12 passes hour&lt;17 and hour&gt;=12, giving afternoon.
    /// </summary>
    static IEnumerable<string> GetTimeOfDayWelcomes(int hour) {
        string[] w;
        if (hour< 17) {
            if (hour< 5) {
                w= NightWelcomes;
            }
            else {
                if (hour>= 12) {
                    w= AfternoonWelcomes;
                }
                else {
                    w= MorningWelcomes;
                }
            }
        }
        else {
            if (hour< 22) {
                w= EveningWelcomes;
            }
            else {
                w= NightWelcomes;
            }
        }

        return w;
    }

    /// <summary>
    /// Only Monday, Friday, Saturday and Sunday add phrases; Tuesday to Thursday return an empty
    /// sequence, which AddRange accepts with no effect.
    /// </summary>
    static IEnumerable<string> GetDayWelcomes(DayOfWeek day) {
        switch(day) {
            case DayOfWeek.Monday:
                return MondayWelcomes;
            case DayOfWeek.Friday:
                return FridayWelcomes;
            case DayOfWeek.Sunday:
            case DayOfWeek.Saturday:
                return WeekendWelcomes;
            default:
                return [];
        }
    }

    /// <summary>
    /// Months 3–5 give spring, 6–8 summer and 9–11 autumn; every other value, including 12, 1 and
    /// 2, falls to winter.
    /// </summary>
    static IEnumerable<string> GetSeasonWelcomes(int month) {
        switch(month) {
            case 3:
            case 4:
            case 5:
                return SpringWelcomes;
            case 6:
            case 7:
            case 8:
                return SummerWelcomes; 
            case 9:
            case 10:
            case 11:
                return AutumnWelcomes;
            default:
                return WinterWelcomes;
        }
    }

    public static string WriteWelcome(string userName = null) {
        var now = DateTime.Now;
        // ToList makes a new list, so the AddRange calls below never change the shared static
        // arrays.
        var list = GeneralWelcomes.ToList();
        list.AddRange(GetTimeOfDayWelcomes(now.Hour));
        list.AddRange(GetDayWelcomes(now.DayOfWeek));
        list.AddRange(GetSeasonWelcomes(now.Month));
        // The pool is never empty because the eight general phrases are always present. For
        // example, a Monday morning in April gives 8+4+3+3 = 18 entries, and Next(18) picks an
        // index from 0 to 17.
        var welcome = list[Random.Shared.Next(list.Count)];
        
        // The name goes before a closing period: TrimEnd strips trailing periods, so "Welcome
        // back." with "dev" becomes "Welcome back dev." A phrase ending in "?" keeps it, giving
        // "Working late? dev.".
        if (! String.IsNullOrWhiteSpace(userName)) {
            welcome = welcome.TrimEnd('.') + " " + userName + ".";
        }
        return welcome;
    }
}
