using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Parser for LRC lyric files, supporting:
    ///   - multiple timestamp tags per line (the same line shown at multiple times)
    ///   - optional offset header: [offset:+200] (milliseconds, positive delays lyrics)
    ///   - centisecond resolution: [01:23.45] or [01:23.456] (NetEase precision)
    ///   - rows sharing a timestamp, where the later row becomes the translation
    ///
    /// Output is a flat list of <see cref="LyricLine"/> sorted by time.
    /// </summary>
    public static class LyricParser
    {
        // Timestamp regex. Group 1 = minutes, group 2 = seconds, group 3 = fraction (ms or fraction).
        // Accepts both [m:ss], [mm:ss], [mm:ss.cc], [mm:ss.ccc] (milliseconds) and
        // [mm:ss:ccc] (colon before a three-digit millisecond field).
        private static readonly Regex TimestampRegex = new Regex(
            @"\[(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?\]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches only when the whole row is the offset tag; the value is in milliseconds.
        /// </summary>
        private static readonly Regex OffsetRegex = new Regex(
            @"^\[offset:\s*([+-]?\d+)\]$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex WordTagRegex = new Regex(
            @"<\d+,\d+>",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex WordTagCaptureRegex = new Regex(
            @"<(\d+),(\d+)>([^<]*)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex WhitespaceRegex = new Regex(
            @"\s+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex SpaceBeforePunctuationRegex = new Regex(
            @"\s+([,.;:!?])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Private-use character that temporarily marks where word tags stood, so spacing can be
        /// decided once whitespace is normalized.
        /// </summary>
        private const char WordTagPlaceholder = '\uE000';

        public static List<LyricLine> Parse(string? text)
        {
            var result = new List<LyricLine>();
            if (string.IsNullOrEmpty(text)) return result;

            double globalOffset = 0.0;

            // Pass 1 — expand each physical row into one LyricLine per timestamp tag,
            // and apply the [offset] shift to each.
            foreach (var rawLine in text!.Split('\n'))
            {
                // Strip a Windows-style trailing CR.
                string line = rawLine.TrimEnd('\r');

                // Walk the leading timestamp tags on the row. A tag that does not
                // directly follow the previous one marks the row as non-lyric;
                // otherwise the rest after the tags is the lyric text.
                var timestamps = new List<double>();
                int textStart = 0;
                bool onlyTimestamps = true;

                for (var m = TimestampRegex.Match(line); m.Success; m = m.NextMatch())
                {
                    // Only tags packed at the very start count. Text before the first tag, or
                    // between tags, makes the row non-lyric, even if it holds valid timestamps.
                    if (m.Index != textStart) { onlyTimestamps = false; break; }

                    double minutes = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    double seconds = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    double frac = 0.0;
                    if (m.Groups[3].Success)
                    {
                        // Up to 3 fractional digits; pad/scale into seconds.
                        string fracStr = m.Groups[3].Value;
                        // The fraction is scaled by its own digit count: ".5" is 0.5 s, ".45" is
                        // 0.45 s, ".456" is 0.456 s.
                        frac = double.Parse(fracStr, CultureInfo.InvariantCulture) / Math.Pow(10, fracStr.Length);
                    }
                    // Example: [01:23.45] gives 60 + 23 + 0.45 = 83.45 seconds.
                    timestamps.Add(minutes * 60.0 + seconds + frac);
                    textStart = m.Index + m.Length;
                }

                if (!onlyTimestamps || timestamps.Count == 0)
                {
                    // Header / offset / ar / ti / aj / unrecognized line: try offset
                    // first (sets the global), otherwise skip.
                    var offsetMatch = OffsetRegex.Match(line);
                    if (offsetMatch.Success)
                    {
                        // An offset applies only to rows after it in the file, and a later offset
                        // row replaces the earlier one. +200 adds 0.2 s to each later time.
                        globalOffset = double.Parse(offsetMatch.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0;
                    }
                    continue;
                }

                string lyricText = line.Substring(textStart).Trim();
                string displayText = RestoreDisplayText(lyricText);
                IReadOnlyList<LyricWord> words = ParseWords(lyricText);
                foreach (double ts in timestamps)
                {
                    // Example: a row tagged [00:10.00][00:40.00] becomes two lines sharing one
                    // text and one word list.
                    result.Add(new LyricLine(ts + globalOffset, displayText, null, words));
                }
            }

            // Pass 2 — sort + group by timestamp. If two rows share the same
            // timestamp, merge: the later row's text becomes the first row's
            // Translation.
            result = result.OrderBy(l => l.TimeSeconds).ToList();
            return MergeTranslations(result);
        }

        private static string RestoreDisplayText(string segment)
        {
            // Tags become a placeholder instead of being deleted, so the join rules below can see
            // where word boundaries were.
            string cleaned = WordTagRegex.Replace(segment, WordTagPlaceholder.ToString());
            cleaned = WhitespaceRegex.Replace(cleaned, " ").Trim();
            cleaned = SpaceBeforePunctuationRegex.Replace(cleaned, "$1");
            if (cleaned.IndexOf(WordTagPlaceholder) < 0)
            {
                return cleaned;
            }

            var sb = new StringBuilder(cleaned.Length + 8);
            for (int i = 0; i < cleaned.Length; i++)
            {
                char c = cleaned[i];
                if (c != WordTagPlaceholder)
                {
                    sb.Append(c);
                    continue;
                }

                char prev = FindNeighbor(cleaned, i, -1);
                char next = FindNeighbor(cleaned, i, 1);
                // A tag at the ends of the text, or next to whitespace, disappears with no space
                // added.
                if (prev == '\0' || next == '\0')
                {
                    continue;
                }

                bool prevAsciiWord = IsAsciiWordChar(prev) && !IsCjkChar(prev);
                bool nextAsciiWord = IsAsciiWordChar(next) && !IsCjkChar(next);
                bool prevAsciiPunct = IsAsciiPunctuation(prev);

                // A space is added between two Latin word characters, or after , . ; : ! ? before
                // a word. Between CJK characters the tag vanishes. Example:
                // "<0,200>Hi<200,300>there" becomes "Hi there".
                if ((prevAsciiWord && nextAsciiWord) ||
                    (prevAsciiPunct && nextAsciiWord))
                {
                    sb.Append(' ');
                }
            }

            return sb.ToString();
        }

        private static char FindNeighbor(string text, int index, int step)
        {
            int i = index + step;
            while (i >= 0 && i < text.Length)
            {
                char c = text[i];
                if (c == WordTagPlaceholder)
                {
                    i += step;
                    continue;
                }
                // Whitespace already separates the parts, so the caller adds no extra space.
                if (char.IsWhiteSpace(c)) return '\0';
                return c;
            }
            return '\0';
        }

        internal static bool IsCjkChar(char c)
        {
            // Covers kana, CJK ideographs from Extension A through the basic block, and Hangul
            // syllables.
            return (c >= '\u3040' && c <= '\u30FF') ||
                   (c >= '\u3400' && c <= '\u9FFF') ||
                   (c >= '\uAC00' && c <= '\uD7AF');
        }

        internal static bool IsAsciiWordChar(char c)
        {
            return (c >= 'A' && c <= 'Z') ||
                   (c >= 'a' && c <= 'z') ||
                   (c >= '0' && c <= '9') ||
                   c == '\'' || c == '-';
        }

        internal static bool IsAsciiPunctuation(char c)
        {
            switch (c)
            {
                case ',':
                case '.':
                case ';':
                case ':':
                case '!':
                case '?':
                    return true;
                default:
                    return false;
            }
        }

        private static IReadOnlyList<LyricWord>? ParseWords(string segment)
        {
            List<LyricWord>? words = null;
            for (var m = WordTagCaptureRegex.Match(segment); m.Success; m = m.NextMatch())
            {
                double start = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                double duration = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                // Text runs up to the next '<'; a tag with empty or whitespace-only text is
                // dropped entirely.
                string text = m.Groups[3].Value.Trim();
                if (text.Length == 0) continue;
                if (words == null) words = new List<LyricWord>();
                words.Add(new LyricWord(start, duration, text));
            }
            return words != null && words.Count > 0 ? words : null;
        }

        /// <summary>
        /// Collapse consecutive lines that share a timestamp into one line whose
        /// Translation slot carries the last such row's text.
        /// </summary>
        private static List<LyricLine> MergeTranslations(List<LyricLine> lines)
        {
            var merged = new List<LyricLine>(lines.Count);
            int i = 0;
            while (i < lines.Count)
            {
                var current = lines[i];
                string? translation = null;
                int j = i + 1;
                // Times within 1 ms of the first line's time count as equal.
                while (j < lines.Count && Math.Abs(lines[j].TimeSeconds - current.TimeSeconds) < 0.001)
                {
                    // With three or more rows at one time, only the last row's text survives, as
                    // the translation; the middle rows are dropped.
                    translation = lines[j].Text;
                    j++;
                }
                // A row that only repeats the main text is not shown as a translation.
                if (translation != null && string.Equals(translation.Trim(), current.Text.Trim(), StringComparison.Ordinal))
                {
                    translation = null;
                }
                // Word timing comes only from the first row.
                merged.Add(new LyricLine(current.TimeSeconds, current.Text, translation, current.Words));
                i = j;
            }
            return merged;
        }

        public static List<LyricLine> ParseFile(string path)
        {
            return Parse(ReadFileSmart(path));
        }

        private static string ReadFileSmart(string path)
        {
            // If UTF-8 reading throws, the file is retried with the platform default encoding; if
            // that also fails, the file parses as empty.
            try { return File.ReadAllText(path, new UTF8Encoding(false, true)); } catch (Exception) { }
            try { return File.ReadAllText(path, Encoding.Default); } catch (Exception) { return string.Empty; }
        }
    }
}
