/*
 * Scores a free-text crash comment and returns a CommentValidationResult holding a 0–100 score, a
 * verdict and the reasons. Evaluate normalizes the text once and then runs the checks in a fixed
 * order. Blank input is rejected. Text whose letters are all non-Latin, or that carries trusted
 * markers, is accepted outright. Whole-text stop-words and character spam are rejected next. Any
 * remaining text gains points from its word count, the term lists and several patterns, loses
 * points for weak wording, and is then clamped and mapped to a verdict; the word lists load once
 * with the type, while each pattern is looked up from ResourceStringTable on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Weltevel.Diagnostics;

/// <summary>
/// Результат анализа комментария.
/// </summary>
public sealed class CommentValidationResult
{
    /// <summary>Баллы 0…100.</summary>
    public int Score { get; set; }

    /// <summary>Итоговый вердикт.</summary>
    public CommentVerdict Verdict { get; set; }

    /// <summary>Список причин оценки.</summary>
    public List<string> Reasons { get; } = new();

    /// <summary>
    /// Комментарий допустим к приёму, если вердикт Accept.
    /// </summary>
    public bool IsAccepted => Verdict == CommentVerdict.Accept;
}

/// <summary>
/// Анализатор комментария к сбою: отсеивает пустые и мусорные комментарии,
/// набирает баллы по признакам и выносит вердикт.
/// </summary>
public static class CrashCommentValidator
{
    /// <summary>
    /// Stop‑words. Полное совпадение без учета регистра → мусор.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "", ResourceStringTable.Lookup(41167), ResourceStringTable.Lookup(41100), ResourceStringTable.Lookup(41062),
        ResourceStringTable.Lookup(41038), ResourceStringTable.Lookup(41036), ResourceStringTable.Lookup(41033),
        ResourceStringTable.Lookup(41029), ResourceStringTable.Lookup(40972), ResourceStringTable.Lookup(40964),
        ResourceStringTable.Lookup(40979), ResourceStringTable.Lookup(42954), ResourceStringTable.Lookup(42947),
        ResourceStringTable.Lookup(42961), ResourceStringTable.Lookup(42941), ResourceStringTable.Lookup(42931),
        ResourceStringTable.Lookup(42889), ResourceStringTable.Lookup(42859), ResourceStringTable.Lookup(42871),
        ResourceStringTable.Lookup(42821), ResourceStringTable.Lookup(42800), ResourceStringTable.Lookup(42764),
        ResourceStringTable.Lookup(42692), ResourceStringTable.Lookup(42661), ResourceStringTable.Lookup(42680),
        ResourceStringTable.Lookup(42636), ResourceStringTable.Lookup(42605), ResourceStringTable.Lookup(42573),
        ResourceStringTable.Lookup(42561), ResourceStringTable.Lookup(42535), ResourceStringTable.Lookup(42531)
    };

    /// <summary>
    /// ConsistsOfFillerWords compares whole words against this list by exact, case-sensitive
    /// equality after lower-casing them, so an entry with capital letters never matches.
    /// </summary>
    private static readonly string[] FillerWords =
    {
        ResourceStringTable.Lookup(42871), ResourceStringTable.Lookup(42821), ResourceStringTable.Lookup(42859),
        ResourceStringTable.Lookup(42528), ResourceStringTable.Lookup(42556), ResourceStringTable.Lookup(42510),
        ResourceStringTable.Lookup(42889), ResourceStringTable.Lookup(42498), ResourceStringTable.Lookup(42931),
        ResourceStringTable.Lookup(42524), ResourceStringTable.Lookup(42518), ResourceStringTable.Lookup(42692)
    };

    /// <summary>
    /// Primary terms are used three ways: as case-insensitive substrings for the +10 bonus, as a
    /// veto on the LooksGeneric penalty, and as exact whole words in HasTooFewKeywords.
    /// </summary>
    private static readonly string[] TermsPrimary =
    {
        ResourceStringTable.Lookup(42479), ResourceStringTable.Lookup(42449), ResourceStringTable.Lookup(42404),
        ResourceStringTable.Lookup(42431), ResourceStringTable.Lookup(42380), ResourceStringTable.Lookup(42373),
        ResourceStringTable.Lookup(42396), ResourceStringTable.Lookup(42388), ResourceStringTable.Lookup(42313),
        ResourceStringTable.Lookup(42335), ResourceStringTable.Lookup(42284), ResourceStringTable.Lookup(42246),
        ResourceStringTable.Lookup(42269), ResourceStringTable.Lookup(42263), ResourceStringTable.Lookup(42257),
        ResourceStringTable.Lookup(42218), ResourceStringTable.Lookup(42211), ResourceStringTable.Lookup(42235),
        ResourceStringTable.Lookup(42230), ResourceStringTable.Lookup(42190), ResourceStringTable.Lookup(42185),
        ResourceStringTable.Lookup(42177), ResourceStringTable.Lookup(42203), ResourceStringTable.Lookup(42196),
        ResourceStringTable.Lookup(42159), ResourceStringTable.Lookup(42154), ResourceStringTable.Lookup(42148),
        ResourceStringTable.Lookup(42172), ResourceStringTable.Lookup(42165), ResourceStringTable.Lookup(42124),
        ResourceStringTable.Lookup(42117), ResourceStringTable.Lookup(42141), ResourceStringTable.Lookup(42136),
        ResourceStringTable.Lookup(42130), ResourceStringTable.Lookup(42093), ResourceStringTable.Lookup(42085),
        ResourceStringTable.Lookup(42109)
    };

    /// <summary>
    /// The secondary and tertiary lists each add 8 points when any entry appears as a substring,
    /// and neither affects LooksGeneric.
    /// </summary>
    private static readonly string[] TermsSecondary =
    {
        ResourceStringTable.Lookup(42102), ResourceStringTable.Lookup(42097), ResourceStringTable.Lookup(42059),
        ResourceStringTable.Lookup(42052), ResourceStringTable.Lookup(42079), ResourceStringTable.Lookup(42073),
        ResourceStringTable.Lookup(42070), ResourceStringTable.Lookup(42027)
    };

    /// <summary>
    /// This list follows the same +8 substring rule as TermsSecondary, and it scores once no matter
    /// how many of its entries appear.
    /// </summary>
    private static readonly string[] TermsTertiary =
    {
        ResourceStringTable.Lookup(42020), ResourceStringTable.Lookup(42045), ResourceStringTable.Lookup(42039),
        ResourceStringTable.Lookup(42034), ResourceStringTable.Lookup(42203), ResourceStringTable.Lookup(41997),
        ResourceStringTable.Lookup(41985), ResourceStringTable.Lookup(42011), ResourceStringTable.Lookup(42005),
        ResourceStringTable.Lookup(48111), ResourceStringTable.Lookup(48106), ResourceStringTable.Lookup(48098),
        ResourceStringTable.Lookup(48124), ResourceStringTable.Lookup(48116)
    };

    /// <summary>
    /// A quaternary term earns its own +8 bonus and, like a primary term, keeps a short comment
    /// from taking the LooksGeneric penalty.
    /// </summary>
    private static readonly string[] TermsQuaternary =
    {
        ResourceStringTable.Lookup(48075), ResourceStringTable.Lookup(48070), ResourceStringTable.Lookup(48064),
        ResourceStringTable.Lookup(48088), ResourceStringTable.Lookup(48083), ResourceStringTable.Lookup(48044),
        ResourceStringTable.Lookup(48037), ResourceStringTable.Lookup(48062), ResourceStringTable.Lookup(48057),
        ResourceStringTable.Lookup(42269), ResourceStringTable.Lookup(48053), ResourceStringTable.Lookup(48012),
        ResourceStringTable.Lookup(42284), ResourceStringTable.Lookup(48004), ResourceStringTable.Lookup(48000),
        ResourceStringTable.Lookup(48025)
    };

    /// <summary>
    /// HasTrustedMarkers tests these phrases with case-sensitive Contains against the lower-cased
    /// comment, and two hits accept the comment with 100 points before any stop-word or spam check
    /// runs.
    /// </summary>
    private static readonly string[] MarkerPhrases =
    {
        ResourceStringTable.Lookup(48016), ResourceStringTable.Lookup(47976), ResourceStringTable.Lookup(47970),
        ResourceStringTable.Lookup(47997), ResourceStringTable.Lookup(47987), ResourceStringTable.Lookup(47948),
        ResourceStringTable.Lookup(47942), ResourceStringTable.Lookup(47967), ResourceStringTable.Lookup(47961),
        ResourceStringTable.Lookup(47918), ResourceStringTable.Lookup(47912), ResourceStringTable.Lookup(47905),
        ResourceStringTable.Lookup(47929), ResourceStringTable.Lookup(47924), ResourceStringTable.Lookup(47884),
        ResourceStringTable.Lookup(47876), ResourceStringTable.Lookup(47898), ResourceStringTable.Lookup(47853),
        ResourceStringTable.Lookup(47847), ResourceStringTable.Lookup(47871), ResourceStringTable.Lookup(47864),
        ResourceStringTable.Lookup(47823), ResourceStringTable.Lookup(47817), ResourceStringTable.Lookup(47809),
        ResourceStringTable.Lookup(47833), ResourceStringTable.Lookup(47825), ResourceStringTable.Lookup(47786),
        ResourceStringTable.Lookup(47780), ResourceStringTable.Lookup(47803), ResourceStringTable.Lookup(47794),
        ResourceStringTable.Lookup(47757), ResourceStringTable.Lookup(47750), ResourceStringTable.Lookup(47823),
        ResourceStringTable.Lookup(47775), ResourceStringTable.Lookup(47768), ResourceStringTable.Lookup(47760),
        ResourceStringTable.Lookup(47721), ResourceStringTable.Lookup(47714), ResourceStringTable.Lookup(47739),
        ResourceStringTable.Lookup(47757), ResourceStringTable.Lookup(47732), ResourceStringTable.Lookup(47695),
        ResourceStringTable.Lookup(47688), ResourceStringTable.Lookup(47680), ResourceStringTable.Lookup(47703),
        ResourceStringTable.Lookup(48075), ResourceStringTable.Lookup(47662), ResourceStringTable.Lookup(47657),
        ResourceStringTable.Lookup(47652), ResourceStringTable.Lookup(42531), ResourceStringTable.Lookup(47676),
        ResourceStringTable.Lookup(47669), ResourceStringTable.Lookup(47629), ResourceStringTable.Lookup(47621),
        ResourceStringTable.Lookup(47645), ResourceStringTable.Lookup(47640), ResourceStringTable.Lookup(47633),
        ResourceStringTable.Lookup(47596), ResourceStringTable.Lookup(47591), ResourceStringTable.Lookup(47614),
        ResourceStringTable.Lookup(47608), ResourceStringTable.Lookup(47605), ResourceStringTable.Lookup(47565),
        ResourceStringTable.Lookup(47558), ResourceStringTable.Lookup(47553), ResourceStringTable.Lookup(47579),
        ResourceStringTable.Lookup(47571), ResourceStringTable.Lookup(47531), ResourceStringTable.Lookup(47524),
        ResourceStringTable.Lookup(47520), ResourceStringTable.Lookup(47541), ResourceStringTable.Lookup(47498),
        ResourceStringTable.Lookup(47491), ResourceStringTable.Lookup(47515), ResourceStringTable.Lookup(47504),
        ResourceStringTable.Lookup(47466), ResourceStringTable.Lookup(47460), ResourceStringTable.Lookup(47486),
        ResourceStringTable.Lookup(47477)
    };

    // ---------- public API ----------

    public static CommentValidationResult Evaluate(string? comment)
    {
        var result = new CommentValidationResult();
        // Every later check sees only the normalized text, so a null argument becomes empty and
        // falls into the first rejection.
        var c = Normalize(comment);

        // Blank text is rejected here with score 0, before any other rule runs.
        if (string.IsNullOrWhiteSpace(c))
        {
            result.Score = 0;
            result.Verdict = CommentVerdict.Reject;
            result.Reasons.Add(ResourceStringTable.Lookup(35183));
            return result;
        }

        // Only ASCII A–Z and a–z count as Latin, so text whose letters all lie outside that range,
        // accented letters included, gets the full 100 and skips every later check.
        if (HasLetter(c) && AreAllLettersNonLatin(c))
        {
            result.Score = 100;
            result.Verdict = CommentVerdict.Accept;
            result.Reasons.Add(ResourceStringTable.Lookup(35048));
            return result;
        }

        // This runs before IsBlacklisted and IsCharacterSpam, so a comment with trusted markers is
        // accepted even if it would otherwise match a stop-word or look like spam.
        if (HasTrustedMarkers(c))
        {
            result.Score = 100;
            result.Verdict = CommentVerdict.Accept;
            result.Reasons.Add(ResourceStringTable.Lookup(36500));
            return result;
        }

        // Чёрный список
        if (IsBlacklisted(c))
        {
            result.Score = 0;
            result.Verdict = CommentVerdict.Reject;
            result.Reasons.Add(ResourceStringTable.Lookup(36422));
            return result;
        }

        // Text reaches this point only if it is non-empty, has Latin letters or no letters at all,
        // lacks trusted markers and is not a stop-word.
        if (IsCharacterSpam(c))
        {
            result.Score = 0;
            result.Verdict = CommentVerdict.Reject;
            result.Reasons.Add(ResourceStringTable.Lookup(32776));
            return result;
        }

        // --- Набор признаков (сумма баллов) ---
        int score = 0;

        // The length bonuses stack and add no reason: 8 matches give 5 + 8 = 13 points, and 30 or
        // more give the most, 26.
        int meaningful = CountMeaningful(c);
        if (meaningful >= 4) score += 5;
        if (meaningful >= 8) score += 8;
        if (meaningful >= 15) score += 8;
        if (meaningful >= 30) score += 5;

        if (HasContextMention(c))
        {
            score += 5;
            result.Reasons.Add(ResourceStringTable.Lookup(39676));
        }

        // Each list scores at most once, so every bonus together gives 26 + 5 + 10 + 8 + 8 + 8 + 6
        // + 6 + 10 = 87, and bonuses alone never reach the upper clamp.
        if (ContainsAny(c, TermsPrimary)) { score += 10; result.Reasons.Add(ResourceStringTable.Lookup(39639)); }
        if (ContainsAny(c, TermsSecondary)) { score += 8; result.Reasons.Add(ResourceStringTable.Lookup(39602)); }
        if (ContainsAny(c, TermsTertiary)) { score += 8; result.Reasons.Add(ResourceStringTable.Lookup(40553)); }
        if (ContainsAny(c, TermsQuaternary)) { score += 8; result.Reasons.Add(ResourceStringTable.Lookup(40482)); }

        if (HasTechnicalPattern(c))
        {
            score += 6;
            result.Reasons.Add(ResourceStringTable.Lookup(37399));
        }

        if (HasErrorPattern(c))
        {
            score += 6;
            result.Reasons.Add(ResourceStringTable.Lookup(37315));
        }

        // The tool pattern ignores case and is worth 10 points, the same as a primary term.
        if (HasToolPattern(c))
        {
            score += 10;
            result.Reasons.Add(ResourceStringTable.Lookup(38820));
        }

        // --- Штрафы / признаки слабости ---
        if (LooksGeneric(c)) { score -= 15; result.Reasons.Add(ResourceStringTable.Lookup(38806)); }
        // The penalties are independent and can all apply: four meaningful matches made only of
        // filler words give 5 − 15 − 20 = −10 before clamping.
        if (ConsistsOfFillerWords(c)) { score -= 20; result.Reasons.Add(ResourceStringTable.Lookup(38435)); }
        if (HasReverseBreakpoints(c)) { score -= 12; result.Reasons.Add(ResourceStringTable.Lookup(38408)); }
        if (HasTooFewKeywords(c)) { score -= 10; result.Reasons.Add(ResourceStringTable.Lookup(38393)); }

        // Negative totals become 0 here, so the stored score always stays within 0–100.
        score = Math.Clamp(score, 0, 100);
        result.Score = score;

        // A score of 30 or more accepts, 15–29 warns and anything below 15 rejects. For example,
        // 10 meaningful matches (13), a primary term (10) and an error pattern (6) give 29, which
        // only warns.
        result.Verdict = score >= 30 ? CommentVerdict.Accept
                       : score >= 15 ? CommentVerdict.Warn
                       : CommentVerdict.Reject;

        return result;
    }

    // ---------- normalization ----------

    private static string Normalize(string? s)
    {
        // Null, empty and whitespace-only input all become the empty string, which Evaluate
        // rejects first.
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        s = s.Trim();
        // Both the pattern and its replacement come from ResourceStringTable, and they apply to
        // the trimmed text before any rule sees it.
        s = Regex.Replace(s, ResourceStringTable.Lookup(38268), ResourceStringTable.Lookup(38227));
        return s;
    }

    // ---------- rule helpers ----------

    /// <summary>Полное совпадение с Stop‑words (без учета регистра).</summary>
    private static bool IsBlacklisted(string s)
    {
        // The whole normalized comment must equal a stop-word, ignoring case, so a stop-word
        // inside a longer sentence does not match.
        return StopWords.Contains(s);
    }

    private static int CountMeaningful(string s)
    {
        // Length here is the number of pattern matches, not characters, and LooksGeneric reuses
        // the same count.
        return Regex.Matches(s, ResourceStringTable.Lookup(38191)).Count;
    }

    private static bool ContainsAny(string s, IEnumerable<string> list)
    {
        // The search is a case-insensitive substring test that stops at the first entry found, so
        // a short entry can match inside a longer word.
        foreach (var item in list)
            if (s.IndexOf(item, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    private static bool HasContextMention(string s)
    {
        // The first term is required and matched case-sensitively. At least one of the next two
        // case-sensitive terms, or the case-insensitive pattern, must also be present.
        return s.Contains(ResourceStringTable.Lookup(38174))
               && (s.Contains(ResourceStringTable.Lookup(38087))
                   || s.Contains(ResourceStringTable.Lookup(38065))
                   || Regex.IsMatch(s, ResourceStringTable.Lookup(38031), RegexOptions.IgnoreCase));
    }

    private static bool HasTechnicalPattern(string s)
    {
        return Regex.IsMatch(s, ResourceStringTable.Lookup(43807));
    }

    private static bool HasErrorPattern(string s)
    {
        // The first pattern ignores case and the second is case-sensitive; either one is enough
        // for the bonus.
        return Regex.IsMatch(s, ResourceStringTable.Lookup(43131), RegexOptions.IgnoreCase)
               || Regex.IsMatch(s, ResourceStringTable.Lookup(43013));
    }

    private static bool HasLetter(string s)
    {
        return s.Any(char.IsLetter);
    }

    /// <summary>Хотя бы два маркера из списка или совпадение с шаблоном.</summary>
    private static bool HasTrustedMarkers(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Lower-casing once lets the pattern and every marker test run on the same text.
        var lower = s.ToLowerInvariant();
        if (Regex.IsMatch(lower, ResourceStringTable.Lookup(44901))) return true;

        // The loop stops at the second hit, so a single marker phrase is never enough.
        int hits = 0;
        foreach (var marker in MarkerPhrases)
        {
            if (lower.Contains(marker))
            {
                hits++;
                if (hits >= 2) return true;
            }
        }
        return false;
    }

    /// <summary>Есть буквы, и среди них нет латинских.</summary>
    private static bool AreAllLettersNonLatin(string s)
    {
        bool hasLetter = false;
        foreach (var ch in s)
        {
            if (!char.IsLetter(ch)) continue;
            hasLetter = true;
            // Any ASCII letter ends the scan at once, while letters from other scripts only set
            // hasLetter.
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')) return false;
        }
        return hasLetter;
    }

    private static bool HasToolPattern(string s)
    {
        return Regex.IsMatch(s, ResourceStringTable.Lookup(44711), RegexOptions.IgnoreCase);
    }

    private static bool LooksGeneric(string s)
    {
        // A comment with at most four meaningful matches counts as generic unless it holds a
        // primary or quaternary term, so four matches earn 5 points and can lose 15 here.
        return CountMeaningful(s) <= 4 && !ContainsAny(s, TermsPrimary) && !ContainsAny(s, TermsQuaternary);
    }

    /// <summary>Все слова комментария – слова‑заполнители.</summary>
    private static bool ConsistsOfFillerWords(string s)
    {
        var words = Regex.Matches(s.ToLowerInvariant(), ResourceStringTable.Lookup(44562)).Select(m => m.Value).ToList();
        // A comment with no words at all counts as pure filler and takes the 20-point penalty.
        if (words.Count == 0) return true;
        // This Contains is exact array equality, not the substring test that ContainsAny uses.
        return words.All(w => FillerWords.Contains(w));
    }

    /// <summary>Длинная цепочка из одного‑двух повторяющихся символов.</summary>
    private static bool IsCharacterSpam(string s)
    {
        // Matches of the first pattern are removed first, and the two spam patterns and the
        // character counts then run on what remains.
        var stripped = Regex.Replace(s.ToLowerInvariant(), ResourceStringTable.Lookup(44452), "");
        if (Regex.IsMatch(stripped, ResourceStringTable.Lookup(44448))) return true;
        if (Regex.IsMatch(stripped, ResourceStringTable.Lookup(44423))) return true;

        int total = stripped.Count(char.IsLetterOrDigit);
        int distinct = stripped.Where(char.IsLetterOrDigit).Distinct().Count();
        // Lower-casing means case adds no variety. After stripping, "ababab" has 6 characters and
        // 2 distinct ones, so it counts as spam, while "abcabc" does not.
        return total >= 6 && distinct <= 2;
    }

    /// <summary>Одно слово составляет не менее 60% всех слов.</summary>
    private static bool HasReverseBreakpoints(string s)
    {
        var words = Regex.Matches(s.ToLowerInvariant(), ResourceStringTable.Lookup(44322)).Select(m => m.Value).ToList();
        // Text with fewer than 4 words never takes the repetition penalty.
        if (words.Count < 4) return false;
        var frequents = words.GroupBy(w => w)
                     .Select(g => g.Count())
                     .OrderByDescending(c => c)
                     .First();
        // The most frequent word's count is compared with 60% of all words, rounded up; with 4
        // words the threshold is ceil(2.4) = 3.
        return frequents >= Math.Ceiling(words.Count * 0.6);
    }

    /// <summary>Слишком мало содержательных слов (длинных или терминов).</summary>
    private static bool HasTooFewKeywords(string s)
    {
        // This word pattern is separate from the others, so the word count here can differ from
        // those of CountMeaningful and ConsistsOfFillerWords.
        var words = Regex.Matches(s.ToLowerInvariant(), ResourceStringTable.Lookup(41606)).Select(m => m.Value).ToList();
        if (words.Count == 0) return true;
        // A word counts as a keyword if it has at least 4 characters or exactly equals a term, and
        // that equality is case-sensitive against lower-cased words.
        var keywordHits = words.Count(w => w.Length >= 4
            || TermsPrimary.Contains(w)
            || TermsSecondary.Contains(w)
            || TermsTertiary.Contains(w)
            || TermsQuaternary.Contains(w));
        // Integer division sets the bar: 12 words need max(2, 3) = 3 keywords, while any text
        // under 12 words needs only 2.
        return keywordHits < Math.Max(2, words.Count / 4);
    }
}
