/*
 * Holds trimmed title, artist, album and extra-info strings for one track and formats chosen
 * subsets of them as one display line. Blank inputs become null. Each of the 15 non-empty flag
 * combinations is formatted once and kept, so repeated calls with the same choices return the same
 * string instance.
 */
using System.Text;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Small immutable metadata snapshot for the currently loaded custom track.
    /// </summary>
    public sealed class TrackMetadata
    {
        /// <summary>
        /// Indexed by the 4-bit flag mask from ToDisplayString and allocated on first use. A slot
        /// stays null until its combination has been built.
        /// </summary>
        private string[] _displayByFlags;

        public string Title { get; }
        public string Artist { get; }
        public string Album { get; }
        /// <summary>Extended metadata: comment, genre, track number, and year, joined with ", ".</summary>
        public string Other { get; }

        public TrackMetadata(string title, string artist, string album)
        {
            Title = Clean(title);
            Artist = Clean(artist);
            Album = Clean(album);
            Other = null;
        }

        public TrackMetadata(string title, string artist, string album, string other)
        {
            Title = Clean(title);
            Artist = Clean(artist);
            Album = Clean(album);
            Other = Clean(other);
        }

        public string ToDisplayString(bool showTitle, bool showArtist, bool showAlbum, bool showOther)
        {
            // Each show flag is one bit. Example: title and album give 1 | 4 = 5, and all four
            // give 15.
            var flags = (showTitle ? 1 : 0) | (showArtist ? 2 : 0) | (showAlbum ? 4 : 0) | (showOther ? 8 : 0);
            if (flags == 0) return null;
            if (_displayByFlags == null) _displayByFlags = new string[16];

            var cached = _displayByFlags[flags];
            // A built entry is never null for a non-zero mask, because at least one part is always
            // appended.
            if (cached != null) return cached;

            var display = BuildDisplay(showTitle, showArtist, showAlbum, showOther);
            _displayByFlags[flags] = display;
            return display;
        }

        /// <summary>
        /// Built once per (immutable) metadata instance and flag combination and then shared.
        /// </summary>
        private string BuildDisplay(bool showTitle, bool showArtist, bool showAlbum, bool showOther)
        {
            StringBuilder builder = null;
            void AppendPart(string value)
            {
                if (builder == null) builder = new StringBuilder(64);
                else builder.Append(" - ");
                // A missing field is shown as "unknown" instead of being skipped. Example: Title
                // "Song" with a null Artist gives "Song - unknown".
                builder.Append(value ?? "unknown");
            }

            if (showTitle) AppendPart(Title);
            if (showArtist) AppendPart(Artist);
            if (showAlbum) AppendPart(Album);
            if (showOther) AppendPart(Other);
            return builder?.ToString();
        }

        private static string Clean(string value)
        {
            // Whitespace-only and null values both become null, so no property ever holds an empty
            // or padded string.
            if (string.IsNullOrWhiteSpace(value)) return null;
            var trimmed = value.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }
    }
}
