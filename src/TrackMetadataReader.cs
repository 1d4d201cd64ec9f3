/*
 * Builds track metadata by combining tags read from the audio file with a guess parsed from a
 * "Artist - Title (Album)" file name. ReadTagged first scans a leading ID3v2 tag, which also
 * yields the offset where a FLAC stream would begin. It then looks for a FLAC Vorbis comment block
 * at that offset and merges the two results field by field, preferring ID3. Read lays file-name
 * values under any missing tag fields. Size caps and bounds checks stop oversized or truncated
 * data, and any read error yields null tags rather than an exception.
 */
using System;
using System.IO;
using System.Text;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Reads portable tags directly from the source audio file.
    /// The reader covers ID3v2.3/2.4 MP3 tags and FLAC Vorbis comments; unsupported or
    /// malformed files fall back to filename-derived metadata.
    /// </summary>
    public static class TrackMetadataReader
    {
        /// <summary>
        /// FLAC metadata block type numbers; 127 is never valid as a block type.
        /// </summary>
        private const int FlacBlockVorbisComment = 4;
        private const int FlacBlockInvalid = 127;
        /// <summary>
        /// A tag that declares more than 16 MiB is rejected. One between 8 and 16 MiB is scanned
        /// only through its first 8 MiB.
        /// </summary>
        private const long MaxId3Read = 8 * 1024 * 1024;
        private const long MaxTagSize = 16 * 1024 * 1024;
        /// <summary>
        /// The byte budget for walking FLAC metadata block headers and bodies before giving up.
        /// </summary>
        private const long MaxFlacMetadataRead = 4 * 1024 * 1024;
        /// <summary>
        /// Declared Vorbis comment counts above this are clamped, so a huge count cannot drive a
        /// long loop.
        /// </summary>
        private const long MaxCommentCount = 4096;

        public static TrackMetadata Read(string audioPath, string fallbackName)
        {
            TrackMetadata tagged = null;
            if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath))
                tagged = ReadTagged(audioPath);

            // FromFileName always returns an object for a non-empty name, so the all-empty result
            // below only happens when there are no tags and no usable fallback name.
            var fromName = string.IsNullOrEmpty(fallbackName) ? null : FromFileName(fallbackName);
            if (tagged == null && fromName == null)
                return new TrackMetadata(null, null, null);

            // Each field falls back separately. Example: tags with only a title and the name "Band
            // - Other (Record)" give the tag title, artist "Band" and album "Record". Other comes
            // only from tags.
            return new TrackMetadata(
                tagged?.Title ?? fromName?.Title,
                tagged?.Artist ?? fromName?.Artist,
                tagged?.Album ?? fromName?.Album,
                tagged?.Other);
        }

        /// <summary>
        /// Joins the non-blank values in the order comment, genre, track, year. Example: genre
        /// "Rock" and year "1999" give "Rock, 1999". All blank gives null.
        /// </summary>
        private static string JoinOther(string comment, string genre, string track, string year)
        {
            StringBuilder builder = null;
            void Add(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                if (builder == null) builder = new StringBuilder(64);
                else builder.Append(", ");
                builder.Append(value.Trim());
            }
            Add(comment);
            Add(genre);
            Add(track);
            Add(year);
            return builder?.ToString();
        }

        private static TrackMetadata ReadTagged(string path)
        {
            // ID3 is read first because its end offset is where a FLAC marker would follow. With
            // no ID3 tag the offset is 0.
            var id3 = ReadId3(path, out var flacStart);
            var flac = ReadFlacComments(path, flacStart);
            if (id3 == null) return flac;
            if (flac == null) return id3;
            // Merged per field with ID3 winning, so a file that carries both formats fills gaps
            // from the FLAC comments.
            return new TrackMetadata(
                id3.Title ?? flac.Title,
                id3.Artist ?? flac.Artist,
                id3.Album ?? flac.Album,
                id3.Other ?? flac.Other);
        }

        public static TrackMetadata FromFileName(string baseName)
        {
            var value = baseName?.Trim();
            if (string.IsNullOrEmpty(value)) return new TrackMetadata(null, null, null);

            // A separator at index 0 counts as absent, so a leading " - " never produces an empty
            // artist.
            var separator = value.IndexOf(" - ", StringComparison.Ordinal);
            if (separator <= 0) return new TrackMetadata(value, null, null);

            var artist = value.Substring(0, separator).Trim();
            var rest = value.Substring(separator + 3).Trim();
            string album = null;

            // LastIndexOf picks the final group. Example: "Song (Live) (Best Of)" gives album
            // "Best Of" and title "Song (Live)".
            var albumStart = rest.LastIndexOf(" (", StringComparison.Ordinal);
            if (albumStart > 0 && rest.EndsWith(")", StringComparison.Ordinal))
            {
                // Drops the " (" and the closing ")". Example: rest "Song (X)" has albumStart 4,
                // giving Substring(6, 8 - 4 - 3 = 1) = "X".
                var candidate = rest.Substring(albumStart + 2, rest.Length - albumStart - 3).Trim();
                if (candidate.Length > 0)
                {
                    album = candidate;
                    rest = rest.Substring(0, albumStart).Trim();
                }
            }

            return new TrackMetadata(rest, artist, album);
        }

        private static TrackMetadata ReadId3(string path, out long tagEnd)
        {
            tagEnd = 0;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Header layout: "ID3", major version, revision, flags byte, then a 4-byte
                    // sync-safe size that excludes the 10-byte header.
                    if (stream.Length < 10) return null;
                    var header = new byte[10];
                    if (ReadFully(stream, header) < 10) return null;
                    if (header[0] != (byte)'I' || header[1] != (byte)'D' || header[2] != (byte)'3') return null;

                    var version = header[3];
                    var size = SyncSafeToInt(header, 6);
                    if (size < 0 || size > MaxTagSize) return null;
                    // Set before the zero-size check, so even an empty tag moves the FLAC search
                    // past its header.
                    tagEnd = 10L + size;
                    if (size == 0) return null;

                    var toRead = Math.Min(size, MaxId3Read);
                    var data = new byte[toRead];
                    var read = ReadFully(stream, data);
                    // Fewer than 10 bytes cannot hold even one frame header.
                    if (read < 10) return null;

                    string title = null;
                    string artist = null;
                    string album = null;
                    string comment = null;
                    string genre = null;
                    string trackNo = null;
                    string year = null;
                    var offset = 0;
                    // Flag bit 6 marks an extended header before the first frame; its size counts
                    // its own 4 bytes in version 4 only.
                    if ((header[5] & 0x40) != 0 && version >= 3)
                        offset = (int)(version == 4 ? SyncSafeToInt(data, 0) : BigEndianToInt(data, 0) + 4);
                    // Each frame has a 10-byte header: a 4-character id, a 4-byte size (sync-safe
                    // in version 4, plain big-endian in version 3) and 2 flag bytes.
                    while (offset + 10 <= read)
                    {
                        // A zero frame id indicates padding and ends the metadata scan. This
                        // intentionally avoids interpreting padding as frame sizes.
                        if (data[offset] == 0) break;
                        var id = Encoding.ASCII.GetString(data, offset, 4);
                        var frameSize = version == 4
                            ? SyncSafeToInt(data, offset + 4)
                            : BigEndianToInt(data, offset + 4);
                        offset += 10;
                        // A zero or overrunning size ends the scan, but fields found before it are
                        // still returned.
                        if (frameSize <= 0 || offset + frameSize > read) break;

                        if (string.Equals(id, "TIT2", StringComparison.Ordinal))
                            title = DecodeTextFrame(data, offset, (int)frameSize);
                        else if (string.Equals(id, "TPE1", StringComparison.Ordinal))
                            artist = DecodeTextFrame(data, offset, (int)frameSize);
                        else if (string.Equals(id, "TALB", StringComparison.Ordinal))
                            album = DecodeTextFrame(data, offset, (int)frameSize);
                        else if (string.Equals(id, "COMM", StringComparison.Ordinal))
                            comment = DecodeCommentFrame(data, offset, (int)frameSize);
                        else if (string.Equals(id, "TCON", StringComparison.Ordinal))
                            genre = DecodeTextFrame(data, offset, (int)frameSize);
                        else if (string.Equals(id, "TRCK", StringComparison.Ordinal))
                            trackNo = DecodeTextFrame(data, offset, (int)frameSize);
                        else if (string.Equals(id, "TYER", StringComparison.Ordinal) ||
                                 string.Equals(id, "TDRC", StringComparison.Ordinal))
                            year = DecodeTextFrame(data, offset, (int)frameSize);

                        // When a frame id repeats, the later frame overwrites the earlier value.
                        // TYER and TDRC both write the year.
                        offset += (int)frameSize;
                    }

                    // The tag is returned even when every field is null; callers handle that per
                    // field.
                    return new TrackMetadata(title, artist, album, JoinOther(comment, genre, trackNo, year));
                }
            }
            catch (Exception) { return null; }
        }

        private static string DecodeTextFrame(byte[] data, int offset, int length)
        {
            // The first byte is the text encoding, so a frame of one byte or less has no text.
            if (length <= 1) return null;
            var encoding = data[offset];
            return TrimDecoded(DecodeTextPayload(data, offset + 1, length - 1, encoding));
        }

        /// <summary>COMM frame: encoding(1) + language(3) + short description (NUL-terminated, in the
        /// frame encoding) + the actual comment.</summary>
        private static string DecodeCommentFrame(byte[] data, int offset, int length)
        {
            if (length <= 4) return null;
            var encoding = data[offset];
            // Skips the encoding byte and the 3-byte language code.
            var d = offset + 4;                      // skip language tag
            var end = offset + length;
            // Encodings 1 and 2 are UTF-16, so the description terminator is two zero bytes
            // checked on 2-byte steps.
            var wide = encoding == 1 || encoding == 2;
            // Optional BOM on UTF-16.
            if (wide && d + 1 < end && ((data[d] == 0xFF && data[d + 1] == 0xFE) ||
                                        (data[d] == 0xFE && data[d + 1] == 0xFF)))
                d += 2;
            // Skip the NUL-terminated short description.
            while (d < end)
            {
                if (data[d] == 0)
                {
                    if (wide)
                    {
                        // A lone zero byte inside a UTF-16 unit is part of a character, not the
                        // end, so the scan steps past it and continues.
                        if (d + 1 < end && data[d + 1] == 0) { d += 2; break; }
                        d += 2;
                        continue;
                    }
                    d++;
                    break;
                }
                d += wide ? 2 : 1;
            }
            // A description that runs to the end of the frame leaves no comment text.
            if (d >= end) return null;
            return TrimDecoded(DecodeTextPayload(data, d, end - d, encoding));
        }

        private static string DecodeTextPayload(byte[] data, int offset, int length, byte encoding)
        {
            if (length <= 0) return null;
            // Encoding 0 is Latin-1, 1 is UTF-16 with BOM, 2 is UTF-16 big-endian, and 3 is UTF-8;
            // any other byte yields null.
            switch (encoding)
            {
                case 0:
                    return Latin1ToString(data, offset, length);
                case 1:
                    return DecodeUtf16(data, offset, length, withBom: true);
                case 2:
                    return DecodeUtf16(data, offset, length, withBom: false);
                case 3:
                    return Encoding.UTF8.GetString(data, offset, length);
            }
            return null;
        }

        private static string TrimDecoded(string value)
        {
            if (value == null) return null;
            // Text after the first NUL is dropped, so only the first of several NUL-separated
            // values is kept.
            var nul = value.IndexOf('\0');
            if (nul >= 0) value = value.Substring(0, nul);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string Latin1ToString(byte[] data, int offset, int length)
        {
            var chars = new char[length];
            // Each byte becomes the character with the same code point, which is how Latin-1 maps
            // onto Unicode.
            for (var i = 0; i < length; i++) chars[i] = (char)data[offset + i];
            return new string(chars);
        }

        private static string DecodeUtf16(byte[] data, int offset, int length, bool withBom)
        {
            if (length <= 0) return string.Empty;
            var index = offset;
            var count = length;
            // Encoding 1 without a recognised BOM ends up little-endian here, because bigEndian
            // starts as !withBom.
            var bigEndian = !withBom;

            if (withBom && count >= 2)
            {
                // 0xFEFF / 0xFFFE BOM tells endianness. For UTF-16 (no BOM), treat as big-endian.
                if (data[index] == 0xFE && data[index + 1] == 0xFF)
                {
                    bigEndian = true;
                    index += 2;
                    count -= 2;
                }
                else if (data[index] == 0xFF && data[index + 1] == 0xFE)
                {
                    bigEndian = false;
                    index += 2;
                    count -= 2;
                }
            }

            if (count <= 0) return string.Empty;
            return bigEndian
                ? Encoding.BigEndianUnicode.GetString(data, index, count)
                : Encoding.Unicode.GetString(data, index, count);
        }

        private static long SyncSafeToInt(byte[] data, int offset)
        {
            // Each byte contributes 7 bits, giving a 28-bit value. Example: 00 00 02 01 gives (2
            // << 7) | 1 = 257.
            return ((long)(data[offset] & 0x7F) << 21) |
                   ((long)(data[offset + 1] & 0x7F) << 14) |
                   ((long)(data[offset + 2] & 0x7F) << 7) |
                   (long)(data[offset + 3] & 0x7F);
        }

        private static long BigEndianToInt(byte[] data, int offset)
        {
            return ((long)data[offset] << 24) |
                   ((long)data[offset + 1] << 16) |
                   ((long)data[offset + 2] << 8) |
                   (long)data[offset + 3];
        }

        private static TrackMetadata ReadFlacComments(string path, long startOffset)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Requires room for the 4-byte "fLaC" marker at the offset. A negative offset
                    // or one too close to the end means there is no FLAC stream there.
                    if (startOffset < 0 || startOffset > stream.Length - 4) return null;
                    stream.Seek(startOffset, SeekOrigin.Begin);
                    var marker = new byte[4];
                    if (ReadFully(stream, marker) < 4) return null;
                    if (marker[0] != 'f' || marker[1] != 'L' || marker[2] != 'a' || marker[3] != 'C') return null;

                    var remainingMetadata = MaxFlacMetadataRead;
                    var header = new byte[4];
                    while (remainingMetadata > 0)
                    {
                        if (ReadFully(stream, header) < 4) return null;
                        remainingMetadata -= 4;
                        // Block header: the top bit marks the last block, 7 bits give the type,
                        // then a 24-bit big-endian body length.
                        var isLast = (header[0] & 0x80) != 0;
                        var type = header[0] & 0x7F;
                        var size = (header[1] << 16) | (header[2] << 8) | header[3];

                        // A body larger than the remaining budget aborts the search instead of
                        // reading or seeking past the cap.
                        if (type == FlacBlockInvalid || size > remainingMetadata) return null;

                        if (type == FlacBlockVorbisComment)
                        {
                            var data = new byte[size];
                            if (ReadFully(stream, data) < size) return null;
                            // Only the first Vorbis comment block found is parsed.
                            return ParseVorbisComment(data);
                        }

                        // Other blocks are skipped by seeking. Example: a 34-byte block of type 0
                        // costs 4 + 34 = 38 bytes of budget.
                        if (size > 0) stream.Seek(size, SeekOrigin.Current);
                        remainingMetadata -= size;
                        if (isLast) return null;
                    }
                }
            }
            catch (Exception) { return null; }
            // Reached when the budget runs out before a comment block is found.
            return null;
        }

        private static TrackMetadata ParseVorbisComment(byte[] data)
        {
            string title = null;
            string artist = null;
            string album = null;
            string comment = null;
            string genre = null;
            string trackNo = null;
            string year = null;
            var offset = 0;

            // Vendor string length and bytes come first.
            if (!TryReadUInt32(data, ref offset, out var vendorLength) ||
                vendorLength > (ulong)(data.Length - offset))
                return null;
            offset += (int)vendorLength;

            if (!TryReadUInt32(data, ref offset, out var commentCount)) return null;
            if (commentCount > MaxCommentCount) commentCount = MaxCommentCount;

            for (ulong i = 0; i < commentCount; i++)
            {
                // A truncated entry stops the loop, and the values read so far are still returned.
                if (!TryReadUInt32(data, ref offset, out var length)) break;
                if (length > (ulong)(data.Length - offset)) break;
                var pair = Encoding.UTF8.GetString(data, offset, (int)length);
                offset += (int)length;

                var split = pair.IndexOf('=');
                // Entries without '=' or with an empty key are skipped.
                if (split <= 0) continue;
                var key = pair.Substring(0, split).Trim();
                var value = pair.Substring(split + 1).Trim();
                // An empty value is skipped, so a later entry with the same key can still fill the
                // field.
                if (value.Length == 0) continue;

                // Keys match case-insensitively, and the first non-empty value for each field wins
                // because of the null checks. This differs from ID3, where later frames win.
                if (title == null && string.Equals(key, "TITLE", StringComparison.OrdinalIgnoreCase))
                    title = value;
                else if (artist == null && string.Equals(key, "ARTIST", StringComparison.OrdinalIgnoreCase))
                    artist = value;
                else if (album == null && string.Equals(key, "ALBUM", StringComparison.OrdinalIgnoreCase))
                    album = value;
                else if (comment == null && string.Equals(key, "COMMENT", StringComparison.OrdinalIgnoreCase))
                    comment = value;
                else if (genre == null && string.Equals(key, "GENRE", StringComparison.OrdinalIgnoreCase))
                    genre = value;
                else if (trackNo == null && string.Equals(key, "TRACKNUMBER", StringComparison.OrdinalIgnoreCase))
                    trackNo = value;
                else if (year == null && (string.Equals(key, "DATE", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(key, "YEAR", StringComparison.OrdinalIgnoreCase)))
                    year = value;
            }

            return new TrackMetadata(title, artist, album, JoinOther(comment, genre, trackNo, year));
        }

        private static bool TryReadUInt32(byte[] data, ref int offset, out ulong value)
        {
            value = 0;
            // Fails when fewer than 4 bytes remain. Example: bytes 10 00 00 00 read as 16.
            if (offset < 0 || offset + 4 > data.Length) return false;
            // Vorbis comment blocks are little-endian.
            value = (ulong)data[offset] |
                    ((ulong)data[offset + 1] << 8) |
                    ((ulong)data[offset + 2] << 16) |
                    ((ulong)data[offset + 3] << 24);
            offset += 4;
            return true;
        }

        private static int ReadFully(Stream stream, byte[] buffer)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                // Stream.Read may return fewer bytes than asked, so reading repeats until the
                // buffer is full or the stream ends. The return value is the count actually
                // filled.
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0) break;
                offset += read;
            }
            return offset;
        }
    }
}
