/*
 * Decides when to interrupt long passive study with a short quiz, and builds that quiz.
 * ProcessSecond is called once per second with the current activity and counts passive seconds
 * only while the activity is productive and active. When the count reaches a randomly rolled
 * threshold, it opens a prompt and returns a PresenceChallenge. Every later call returns null
 * until the caller reports the close through NotifyPromptClosed. Challenges are a word quiz from
 * recent captions when possible, otherwise an addition question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Quiz returned to the caller: Options holds the answers to show and CorrectIndex is the position
/// of the right one within Options.
/// </summary>
public sealed class PresenceChallenge
{
    public string Prompt { get; init; } = "";
    public string SubtitleHint { get; init; } = "";
    public string[] Options { get; init; } = Array.Empty<string>();
    public int CorrectIndex { get; init; }
}

/// <summary>
/// Периодический сервис для проверки того, что пользователь сидит за компьютером и не спит во время длительного просмотра видео или чтения.
/// </summary>
public class PresenceCheckService
{
    /// <summary>
    /// Passive seconds since the last prompt; it rises by one per passive second and falls by two
    /// per active second, never below zero.
    /// </summary>
    private int _passiveSeconds;
    private int _nextVideoCheckSeconds;
    private int _nextReadingCheckSeconds;
    /// <summary>
    /// Set when a challenge is returned; while set, ProcessSecond does no counting.
    /// </summary>
    private bool _isPromptOpen;

    public PresenceCheckService()
    {
        RollNextIntervals();
    }

    public void NotifyPromptClosed()
    {
        _isPromptOpen = false;
        _passiveSeconds = 0;
        RollNextIntervals();
    }

    /// <summary>
    /// Основная логика срабатывания. Проверяется каждую «логическую» секунду.
    /// Возвращает вопрос для квиза, если пора проверить присутствие, иначе null.
    /// </summary>
    public PresenceChallenge? ProcessSecond(ActivityInfo info, IReadOnlyList<string> recentCaptions)
    {
        if (_isPromptOpen) return null;

        var productive = info.Category == AppCategory.Productive;
        var eligibleForChecks = productive && !info.IsIdlePaused && !info.IsLocked && !info.IsAppPaused;

        // Ineligible seconds leave the counter untouched rather than resetting it, so idle, locked
        // or non-productive time only pauses progress toward the next check.
        if (!eligibleForChecks)
        {
            return null;
        }

        bool isPassive = info.IsPassiveVideo || info.IsPassiveReading;

        if (!isPassive)
        {
            // Active engagement drains the counter twice as fast as passive time fills it: 10
            // passive seconds followed by 3 active ones leave 4.
            _passiveSeconds = Math.Max(0, _passiveSeconds - 2);
            return null;
        }

        _passiveSeconds++;

        // When both passive flags are set, the video threshold applies.
        int nextCheckAt = info.IsPassiveVideo ? _nextVideoCheckSeconds : _nextReadingCheckSeconds;

        if (_passiveSeconds >= nextCheckAt)
        {
            _passiveSeconds = 0;
            _isPromptOpen = true;
            RollNextIntervals();
            return BuildChallenge(info, recentCaptions);
        }

        return null;
    }

    private void RollNextIntervals()
    {
        // Random.Next excludes its upper bound, hence the +1: video checks come after 600–900
        // passive seconds and reading checks after 900–1200, both ranges inclusive.
        _nextVideoCheckSeconds = Random.Shared.Next(10 * 60, 15 * 60 + 1);
        _nextReadingCheckSeconds = Random.Shared.Next(15 * 60, 20 * 60 + 1);
    }

    /// <summary>
    /// Prefers a caption word quiz. It falls back to arithmetic outside video mode, when there are
    /// no captions or usable words, or when fewer than three distractors survive filtering.
    /// </summary>
    internal static PresenceChallenge BuildChallenge(ActivityInfo info, IReadOnlyList<string> recentCaptions)
    {
        // Try a contextual quiz based on subtitles if in video mode
        if (info.IsPassiveVideo && recentCaptions.Count > 0)
        {
            string combined = string.Join(" ", recentCaptions);
            var candidates = ExtractMeaningfulWords(combined);

            if (candidates.Count > 0)
            {
                string answer = candidates[Random.Shared.Next(candidates.Count)];

                // Generate semantic distractors based on answer script
                bool isCyrillic = answer.Any(c => c >= 0x0400 && c <= 0x04FF);
                // Any Cyrillic letter in the answer selects the Russian distractor pool; anything
                // else selects the English pool.
                var distractorsPool = isCyrillic ? RussianDistractors : EnglishDistractors;

                // A distractor is dropped if it occurs anywhere in the captions or window title,
                // even inside a longer word, so no wrong option is text the viewer actually saw.
                string fullTextLower = (combined + " " + info.WindowTitle).ToLowerInvariant();

                var filtered = distractorsPool
                    .Where(w => !fullTextLower.Contains(w.ToLowerInvariant(), StringComparison.Ordinal)
                                && !w.Equals(answer, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(_ => Random.Shared.Next())
                    .Take(3)
                    .ToList();

                if (filtered.Count == 3)
                {
                    string displayAnswer = Capitalize(answer);
                    var allOptions = new List<string> { displayAnswer };
                    allOptions.AddRange(filtered);

                    var shuffled = allOptions.OrderBy(_ => Random.Shared.Next()).ToArray();
                    // This finds a single position, because every distractor was filtered to
                    // differ from the answer ignoring case.
                    int correctIdx = Array.IndexOf(shuffled, displayAnswer);

                    return new PresenceChallenge
                    {
                        Prompt = "Мини-квиз по видео: что только что упоминалось?",
                        SubtitleHint = "Проверка по субтитрам · отвечает зритель за 3 секунды",
                        Options = shuffled,
                        CorrectIndex = correctIdx
                    };
                }
            }
        }

        // Fallback: Simple Arithmetic challenge
        int val1 = Random.Shared.Next(3, 12);
        // Upper bounds are exclusive, so the operands are 3–11 and 2–9 and the sums run from 5 to
        // 20.
        int val2 = Random.Shared.Next(2, 10);
        int result = val1 + val2;

        var wrongs = new HashSet<int>();
        // Wrong answers lie within four of the sum, excluding the sum itself and values below 2.
        // At least seven such values always exist, so the loop ends. Example: 4 + 3 = 7 draws
        // wrong answers from 3–11 except 7.
        while (wrongs.Count < 3)
        {
            int offset = Random.Shared.Next(-4, 5);
            int w = result + offset;
            if (w > 1 && w != result) wrongs.Add(w);
        }

        var arithmeticOptions = wrongs.Select(x => x.ToString()).Append(result.ToString())
            .OrderBy(_ => Random.Shared.Next()).ToArray();

        int correctArithmeticIndex = Array.IndexOf(arithmeticOptions, result.ToString());

        return new PresenceChallenge
        {
            Prompt = $"Ты тут? Выбери ответ: {val1} + {val2}",
            SubtitleHint = info.IsPassiveVideo ? "Подтверждение просмотра обучающего видео" : "Подтверждение активного чтения",
            Options = arithmeticOptions,
            CorrectIndex = correctArithmeticIndex
        };
    }

    private static List<string> ExtractMeaningfulWords(string text)
    {
        // Takes runs of 5 to 18 letters. Digits and punctuation split words, and a longer run
        // yields only its first 18 letters.
        var matches = Regex.Matches(text, @"[\p{L}]{5,18}");
        var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (Match m in matches)
        {
            var w = m.Value.ToLowerInvariant();
            if (StopWords.Contains(w)) continue;
            freq[w] = freq.TryGetValue(w, out var c) ? c + 1 : 1;
        }

        // Returns up to eight of the most frequent non-stop words, with longer words first among
        // equal counts. They are lower-cased, so the chosen answer is capitalized later.
        return freq.OrderByDescending(kv => kv.Value)
                   .ThenByDescending(kv => kv.Key.Length)
                   .Take(8)
                   .Select(kv => kv.Key)
                   .ToList();
    }

    private static string Capitalize(string word)
    {
        if (string.IsNullOrEmpty(word)) return word;
        return char.ToUpperInvariant(word[0]) + word.Substring(1);
    }

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "который", "которая", "которые", "которого", "просто", "очень", "можно", "нужно", "будет", "бывает",
        "сейчас", "потом", "потому", "чтобы", "если", "когда", "здесь", "теперь", "только", "также", "через",
        "после", "перед", "между", "всегда", "иногда", "давайте", "смотрим", "видео", "привет", "ребята",
        "сегодня", "сделать", "значит", "вообще", "конечно", "например", "другой",
        "about", "after", "again", "against", "because", "before", "being", "below", "between", "could",
        "doing", "during", "every", "first", "found", "going", "great", "having", "hello", "should",
        "since", "something", "still", "their", "there", "these", "thing", "things", "think", "those",
        "through", "today", "under", "using", "video", "watch", "where", "which", "while", "would", "write",
        "youre", "really", "actually", "basically", "right", "gonna"
    };

    private static readonly string[] RussianDistractors =
    {
        "Алгоритм", "База данных", "Компилятор", "Нейросеть", "Протокол", "Интеграл",
        "Астрономия", "Фотосинтез", "Экономика", "Архитектура", "Молекула", "Квантовая",
        "Шифрование", "Контейнер", "Градиент", "Матрица", "Реакция", "Статистика"
    };

    private static readonly string[] EnglishDistractors =
    {
        "Algorithm", "Compiler", "Database", "Protocol", "Molecule", "Gravity", "Recursion",
        "Container", "Encryption", "Spectrum", "Bandwidth", "Gradient", "Catalyst", "Interface",
        "Polynomial", "Telemetry", "Synthesis", "Architecture"
    };
}
