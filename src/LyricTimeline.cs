/*
 * Tracks which lyric line is active at a playback position, over a line list expected to be sorted
 * by time. Advance walks forward from the current index for normal playback, and uses the binary
 * search in LowerBound on the first call or when time moves backwards. Reset sends the next
 * Advance back to a full search, and Current and Next read the shared index.
 */
using System.Collections.Generic;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Sorted lyric track indexed by playback time, with O(1) amortized advance
    /// for monotonically increasing positions and a binary search for jumps.
    /// </summary>
    public sealed class LyricTimeline
    {
        private readonly List<LyricLine> _lines;
        private int _index = -1;

        public bool IsLoaded => _lines.Count > 0;
        public int Count => _lines.Count;
        /// <summary>
        /// The start time of the last line, not when it ends.
        /// </summary>
        public double Duration => _lines.Count > 0 ? _lines[_lines.Count - 1].TimeSeconds : 0.0;

        public LyricLine Current => IsValidIndex(_index) ? _lines[_index] : null;
        public LyricLine Next => IsValidIndex(_index + 1) ? _lines[_index + 1] : null;

        public LyricTimeline(List<LyricLine> lines)
        {
            _lines = lines ?? new List<LyricLine>();
        }

        public void Reset()
        {
            _index = -1;
        }

        /// <summary>
        /// Advances (or seeks) to the line covering <paramref name="timeSeconds"/>.
        /// Returns true when the active index changed.
        /// </summary>
        public bool Advance(double timeSeconds)
        {
            if (_index < 0)
            {
                // A time before the first line gives -1, so Current stays null and this returns
                // false.
                _index = LowerBound(timeSeconds);
                return _index >= 0;
            }

            // A backward jump moves the index with a binary search, since the forward scan below
            // only moves ahead.
            if (timeSeconds < _lines[_index].TimeSeconds)
            {
                int seekIdx = LowerBound(timeSeconds);
                if (seekIdx == _index) return false;
                _index = seekIdx;
                return true;
            }

            // With lines at 0, 5 and 10 s, index 0 and time 7 s, the scan stops at i = 2, so the
            // index becomes 1.
            int i = _index + 1;
            while (i < _lines.Count && _lines[i].TimeSeconds <= timeSeconds) i++;
            int newIdx = i - 1;
            if (newIdx == _index) return false;
            _index = newIdx;
            return true;
        }

        private bool IsValidIndex(int index) => index >= 0 && index < _lines.Count;

        /// <summary>
        /// Returns the last index whose time is at or before t, or -1 for an empty list or a time
        /// before every line.
        /// </summary>
        private int LowerBound(double t)
        {
            int lo = 0;
            int hi = _lines.Count - 1;
            int result = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (_lines[mid].TimeSeconds <= t)
                {
                    result = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return result;
        }
    }
}
