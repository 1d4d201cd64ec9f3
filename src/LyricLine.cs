using System.Collections.Generic;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// One inline lyric word/character with NetEase enhanced-format timing.
    /// Times are relative to the start of the owning <see cref="LyricLine"/>.
    /// </summary>
    public sealed class LyricWord
    {
        /// <summary>
        /// In milliseconds from the owning line's start, unlike LyricLine.TimeSeconds, which is in
        /// seconds.
        /// </summary>
        public double StartMs { get; }
        public double DurationMs { get; }
        public string Text { get; }

        public LyricWord(double startMs, double durationMs, string text)
        {
            StartMs = startMs;
            DurationMs = durationMs;
            // Null text becomes empty, so callers can read Text without null checks.
            Text = text ?? string.Empty;
        }

        /// <summary>
        /// Example: StartMs 1200 with DurationMs 350 gives EndMs 1550.
        /// </summary>
        public double EndMs => StartMs + DurationMs;
    }

    /// <summary>
    /// One parsed lyric line: a time in seconds + the lyric text + optional translation.
    /// </summary>
    public sealed class LyricLine
    {
        public double TimeSeconds { get; }
        public string Text { get; }
        /// <summary>Translation rendered as a smaller second row (null when not present).</summary>
        public string Translation { get; }
        /// <summary>Optional NetEase enhanced karaoke word timing.</summary>
        public IReadOnlyList<LyricWord> Words { get; }

        public LyricLine(double timeSeconds, string text,
            string translation = null, IReadOnlyList<LyricWord> words = null)
        {
            TimeSeconds = timeSeconds;
            Text = text ?? string.Empty;
            Translation = translation;
            // Lines expanded from one row with several timestamps share this same list instance.
            Words = words;
        }
    }
}
