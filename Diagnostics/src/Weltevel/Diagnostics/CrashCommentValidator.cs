/*
 * Scores a free-text crash comment and returns a CommentValidationResult with a 0–100 score, a
 * verdict and reason keys. Evaluate normalizes the text and then runs a fixed order of early
 * exits. Empty text, an exact spam phrase and low-variety text are rejected with score 0. Text
 * whose letters are all non-Latin, or that trips the emotional heuristics, is accepted with 100.
 * Only the remaining text, which has a Latin letter or no letters at all, reaches the additive
 * scoring. There, bonus and penalty helpers built on the static word lists adjust a total that is
 * clamped and mapped to a verdict; no method modifies those lists.
 */
using System.Text.RegularExpressions;

namespace Weltevel.Diagnostics;

public static class CrashCommentValidator
{
    /// <summary>
    /// Matched against the whole normalized comment as one case-insensitive phrase, not per word,
    /// so a listed phrase inside a longer sentence does not cause rejection.
    /// </summary>
    private static readonly HashSet<string> SpamPhrases = new(StringComparer.OrdinalIgnoreCase)
    {
        "",
        "test",
        "asd",
        "qwerty",
        "aaaa",
        "1111",
        "na",
        "n/a",
        "null",

        "не знаю",
        "без комментариев",
        "просто закрыл",
        "просто так",
        "лигма",
        "отвали",
        "пошел нахуй",
        "иди нахуй",
        "пиздец",
        "сука",
        "блять",
        "хуй"
    };

    /// <summary>
    /// ContainsAnyWord matches entries as case-insensitive substrings, so they act as stems. Some
    /// entries also appear in TechContextWords or InstructionWords, and text containing one of
    /// those earns both bonuses.
    /// </summary>
    private static readonly string[] ContextWords =
    {
        "курсор",
        "выделен",
        "вомп",
        "город",
        "трафик",
        "задание",
        "квест",
        "dialog",
        "диалог",
        "джоба",
        "цикл",
        "игра",
        "закрыт",
        "код",
        "файл",
        "локализац",
        "инвентар",
        "кастом",
        "модиф",
        "сейв",
        "савер",
        "лоадер",
        "меню",
        "баг",
        "проблем",
        "проверь",
        "надо",
        "нужно"
    };

    private static readonly string[] TechContextWords =
    {
        "краш",
        "вылет",
        "лог",
        "баг",
        "ошибк",
        "дамп",
        "файл",
        "папк",
        "моды",
        "dll"
    };

    private static readonly string[] InstructionWords =
    {
        "проверь",
        "надо",
        "нужно"
    };

    private static readonly string[] GenericEmotionalWords =
    {
        "стабильно"
    };

    /// <summary>
    /// IsPureEmotionNoContext compares these by exact lowercase equality per word, unlike
    /// EmotionalNeighbors, which is searched as substrings.
    /// </summary>
    private static readonly string[] DirtyWords =
    {
        "сука",
        "блять",
        "хуй",
        "ебан",
        "бля",
        "пизда",
        "заткнись"
    };

    private static readonly string[] EmotionalNeighbors =
    {
        "хуй",
        "ху",
        "хй",
        "сука",
        "бл",
        "бля",
        "пиз",
        "пизд",
        "пизда"
    };

    public static CommentValidationResult Evaluate(string comment)
    {
        var result = new CommentValidationResult();

        // Null or whitespace input becomes an empty string, so the next check handles both.
        var text = Normalize(comment);

        if (string.IsNullOrWhiteSpace(text))
        {
            result.Score = 0;
            result.Verdict = CommentVerdict.Reject;
            result.Reasons.Add("crashComment.validator.empty");
            return result;
        }

        if (IsSpam(text))
        {
            result.Score = 0;
            result.Verdict = CommentVerdict.Reject;
            result.Reasons.Add("crashComment.validator.spam");
            return result;
        }

        if (IsLowEntropyText(text))
        {
            result.Score = 0;
            result.Verdict = CommentVerdict.Reject;
            result.Reasons.Add("crashComment.validator.unreadableToken");
            return result;
        }

        // Runs after the spam and entropy checks, so any other text whose letters all fall outside
        // ASCII a–z and A–Z returns 100 here.
        if (HasLetters(text) && HasNoLatinLetters(text))
        {
            result.Score = 100;
            result.Verdict = CommentVerdict.Accept;
            result.Reasons.Add("crashComment.validator.punctOk");
            return result;
        }

        // Also runs after the spam check. A run of five identical characters, or two
        // EmotionalNeighbors substrings, accepts the text. The substrings overlap, so the single
        // word "бля" already counts two hits ("бл" and "бля").
        if (IsDirtyOrEmotionalContext(text))
        {
            result.Score = 100;
            result.Verdict = CommentVerdict.Accept;
            result.Reasons.Add("crashComment.validator.dirtyOk");
            return result;
        }

        // Example: "не закрывается игра, проверь dll" has 5 words (+5), a symptom (+5), context
        // (+10), tech (+8) and instruction (+8) hits and no penalty, so it scores 36 and is
        // accepted.
        var score = 0;

        var wordCount = CountWords(text);

        // The thresholds stack, so 4, 8, 15 and 30 words give 5, 13, 21 and 26 points.
        if (wordCount >= 4) score += 5;
        if (wordCount >= 8) score += 8;
        if (wordCount >= 15) score += 8;
        if (wordCount >= 30) score += 5;

        if (HasConcreteSymptom(text))
        {
            score += 5;
            result.Reasons.Add("crashComment.validator.symptom");
        }

        if (ContainsAnyWord(text, ContextWords))
        {
            score += 10;
            result.Reasons.Add("crashComment.validator.contextWords");
        }

        if (ContainsAnyWord(text, TechContextWords))
        {
            score += 8;
            result.Reasons.Add("crashComment.validator.techContext");
        }

        if (ContainsAnyWord(text, GenericEmotionalWords))
        {
            score += 8;
            result.Reasons.Add("crashComment.validator.emotionWithContext");
        }

        if (ContainsAnyWord(text, InstructionWords))
        {
            score += 8;
            result.Reasons.Add("crashComment.validator.instruction");
        }

        if (HasErrorCode(text))
        {
            score += 6;
            result.Reasons.Add("crashComment.validator.errorCode");
        }

        if (HasActionableDescription(text))
        {
            score += 6;
            result.Reasons.Add("crashComment.validator.actionable");
        }

        if (HasFixAttempt(text))
        {
            score += 10;
            result.Reasons.Add("crashComment.validator.fixAttempt");
        }

        if (IsVeryShort(text))
        {
            score -= 15;
            result.Reasons.Add("crashComment.validator.tooShortPenalty");
        }

        if (IsPureEmotionNoContext(text))
        {
            score -= 20;
            result.Reasons.Add("crashComment.validator.emotionOnlyPenalty");
        }

        if (HasRandomRepeats(text))
        {
            score -= 12;
            result.Reasons.Add("crashComment.validator.repeatPenalty");
        }

        if (IsLowInformationText(text))
        {
            score -= 10;
            result.Reasons.Add("crashComment.validator.entropyPenalty");
        }

        // Penalties can push the sum below zero, and clamping keeps it at 0. The bonuses add up to
        // at most 87, so the upper bound is not reached here.
        score = Math.Clamp(score, 0, 100);

        result.Score = score;

        // The boundaries are inclusive: 30 accepts, 15 to 29 warns, and 14 or less rejects.
        result.Verdict = score switch
        {
            >= 30 => CommentVerdict.Accept,
            >= 15 => CommentVerdict.Warn,
            _ => CommentVerdict.Reject
        };

        return result;
    }

    private static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        text = text.Trim();
        // Collapsing every whitespace run to one space lets the exact SpamPhrases lookup ignore
        // inner spacing. Case is left as typed, and each later check handles case itself.
        text = Regex.Replace(text, @"\s+", " ");

        return text;
    }

    private static bool IsSpam(string text)
    {
        if (SpamPhrases.Contains(text)) return true;

        return false;
    }

    private static int CountWords(string text)
    {
        // Counts runs of Unicode letters, so digits and punctuation split words but never count as
        // words; "abc123def" counts 2.
        return Regex.Matches(text, @"\p{L}+").Count;
    }

    private static bool ContainsAnyWord(string text, IEnumerable<string> words)
    {
        foreach (var word in words)
        {
            // This is a substring match, so a list entry also hits inside a longer word.
            if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    private static bool HasConcreteSymptom(string text)
    {
        // "не" and the first two stems use case-sensitive Contains, so a capitalized "Не" is
        // missed. "не" also matches inside any word that contains it.
        return text.Contains("не") &&
               (text.Contains("закрыва") ||
                text.Contains("включа") ||
                Regex.IsMatch(text, "подключа", RegexOptions.IgnoreCase));
    }

    private static bool HasErrorCode(string text)
    {
        // Needs a lowercase x followed by at least one hex digit, so "0X1F" does not match.
        return Regex.IsMatch(text, @"0x[0-9A-Fa-f]+");
    }

    private static bool HasFixAttempt(string text)
    {
        // The stem must directly follow an opening parenthesis, so a space after "(" prevents the
        // match.
        return Regex.IsMatch(
            text,
            @"\((чист|обнов|переуст|запуск)",
            RegexOptions.IgnoreCase);
    }

    private static bool HasActionableDescription(string text)
    {
        // In .NET, \b is Unicode-aware, so the first pattern needs one of the words to stand
        // alone. The second pattern is case-sensitive and catches inflected forms followed later
        // by one of the other stems.
        return Regex.IsMatch(
            text,
            @"\b(голос|ник|персонаж|транспорт|город)\b",
            RegexOptions.IgnoreCase) ||
               Regex.IsMatch(
                   text,
                   @"(голос|ник|персонаж|транспорт|город).*(заме|герман|определен)");
    }

    private static bool IsVeryShort(string text)
    {
        var wordCount = CountWords(text);
        return wordCount <= 4 &&
               !ContainsAnyWord(text, ContextWords) &&
               !ContainsAnyWord(text, InstructionWords);
    }

    private static bool IsPureEmotionNoContext(string text)
    {
        var words = Regex
            .Matches(text.ToLowerInvariant(), @"[\p{L}]+")
            .Select(x => x.Value)
            .ToList();

        // Text with no letters, such as only digits, counts as pure emotion and takes the 20-point
        // penalty.
        if (words.Count == 0)
            return true;

        return words.All(x => DirtyWords.Contains(x));
    }

    private static bool HasRandomRepeats(string text)
    {
        var words = Regex
            .Matches(text.ToLowerInvariant(), @"[\p{L}]+")
            .Select(x => x.Value)
            .ToList();

        if (words.Count < 4)
            return false;

        var maxRepeat = words
            .GroupBy(x => x)
            .Select(x => x.Count())
            .OrderByDescending(x => x)
            .First();

        // Example: with 5 words the threshold is ceil(3.0) = 3, so a word appearing three times
        // triggers the penalty.
        return maxRepeat >= Math.Ceiling(words.Count * 0.6);
    }

    private static bool IsLowInformationText(string text)
    {
        var words = Regex
            .Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+")
            .Select(x => x.Value)
            .ToList();

        if (words.Count == 0)
            return true;

        // List membership here is exact token equality, so short entries count only as a whole
        // token, while any token of four or more characters counts regardless.
        var meaningful = words.Count(x =>
            x.Length >= 4 ||
            ContextWords.Contains(x) ||
            TechContextWords.Contains(x) ||
            GenericEmotionalWords.Contains(x) ||
            InstructionWords.Contains(x));

        // Uses integer division: 10 tokens need 2 meaningful ones and 12 need 3. Since at least 2
        // are always required, a single token always fails.
        return meaningful < Math.Max(2, words.Count / 4);
    }

    private static bool IsLowEntropyText(string text)
    {
        // Letters and digits are joined after everything else is dropped, so repeats separated by
        // spaces or punctuation still match.
        var dense = Regex.Replace(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+", "");

        // Seven identical characters in a row, or a two-character unit repeated five times (10
        // characters), rejects. So do six or more characters drawn from at most two distinct ones,
        // such as "ababab".
        if (Regex.IsMatch(dense, @"(.)\1{6,}"))
            return true;

        if (Regex.IsMatch(dense, @"(..)\1{4,}"))
            return true;

        var letters = dense.Count(char.IsLetterOrDigit);
        var uniqueLetters = dense.Where(char.IsLetterOrDigit).Distinct().Count();

        return letters >= 6 && uniqueLetters <= 2;
    }

    private static bool HasNoLatinLetters(string text)
    {
        var hasLetter = false;

        foreach (var ch in text)
        {
            if (!char.IsLetter(ch))
                continue;

            hasLetter = true;

            // Only ASCII a–z and A–Z count as Latin, so accented letters such as é are treated as
            // non-Latin.
            if (ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
                return false;
        }

        // Returns false when there are no letters, so digits-only text is not treated as
        // non-Latin.
        return hasLetter;
    }

    private static bool HasLetters(string text)
    {
        return text.Any(char.IsLetter);
    }

    private static bool IsDirtyOrEmotionalContext(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var lower = text.ToLowerInvariant();

        // Runs on the whole lowercased text, punctuation included, so "!!!!!" alone accepts. A
        // letter run of seven or more never reaches this point because IsLowEntropyText rejected
        // it.
        if (Regex.IsMatch(lower, @"(.)\1{4,}"))
            return true;

        var hits = 0;

        foreach (var word in EmotionalNeighbors)
        {
            // Each entry counts once however often it occurs.
            if (lower.Contains(word))
            {
                hits++;
                if (hits >= 2) return true;
            }
        }

        return false;
    }
}
