/*
 * Builds raw ID3v2 and FLAC tag bytes in memory and checks that TrackMetadataReader.Read turns
 * them into a title, artist, album and an Other field. Tags assembles headers and frames by hand,
 * so each test controls the exact text encoding, size format and order. ReadBytes writes the bytes
 * to a temporary file because Read takes a path plus an optional fallback name. The last tests
 * cover the fallback name filling gaps and how TrackMetadata.ToDisplayString joins the parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melderel.LyricDisplay;
using Xunit;

namespace LyricDisplay.Tests
{
    /// <summary>
    /// Builds the tag bytes the reader meets in music files: ID3v2 frames and FLAC Vorbis comments.
    /// </summary>
    internal static class Tags
    {
        /// <summary>
        /// The ID3v2 header is "ID3", the major version, a zero revision and flag byte, then the
        /// body size, which is written syncsafe for every version. The frames follow back to back.
        /// </summary>
        public static byte[] Id3(int version, params byte[][] frames)
        {
            byte[] body = frames.SelectMany(f => f).ToArray();
            return Encoding.ASCII.GetBytes("ID3").Concat(new byte[] { (byte)version, 0, 0 }).Concat(Size(body.Length, true)).Concat(body).ToArray();
        }

        // Version 4 writes frame sizes syncsafe, version 3 plain big-endian.
        public static byte[] Frame(int version, string id, byte encoding, byte[] text)
        {
            byte[] body = new[] { encoding }.Concat(text).ToArray();
            // Each frame is the four-letter id, the size of the encoding byte plus text, two zero
            // flag bytes, then the body.
            return Encoding.ASCII.GetBytes(id).Concat(Size(body.Length, version == 4)).Concat(new byte[2]).Concat(body).ToArray();
        }

        public static byte[] Text(int version, string id, string text)
        {
            // Encoding byte 0 marks Latin-1 text, and no terminator is added.
            return Frame(version, id, 0, Encoding.Latin1.GetBytes(text));
        }

        public static byte[] Flac(params string[] comments)
        {
            var vorbis = new List<byte>();
            // The Vorbis comment block is a length-prefixed vendor string, the comment count, then
            // each comment as a length plus UTF-8 bytes. The block header writes the length in
            // three bytes with the top one zero, so the block must stay under 65,536 bytes.
            vorbis.AddRange(LittleEndian(6));
            vorbis.AddRange(Encoding.ASCII.GetBytes("vendor"));
            vorbis.AddRange(LittleEndian(comments.Length));
            foreach (string comment in comments)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(comment);
                vorbis.AddRange(LittleEndian(bytes.Length));
                vorbis.AddRange(bytes);
            }
            // A STREAMINFO block first, then the comment block marked as the last one.
            return Encoding.ASCII.GetBytes("fLaC").Concat(new byte[] { 0, 0, 0, 34 }).Concat(new byte[34])
                .Concat(new byte[] { 0x84, 0, (byte)(vorbis.Count >> 8), (byte)vorbis.Count }).Concat(vorbis).ToArray();
        }

        private static byte[] Size(int size, bool syncSafe)
        {
            // Syncsafe keeps 7 bits per byte: 200 becomes 0,0,1,72 instead of the plain 0,0,0,200.
            return syncSafe
                ? new[] { (byte)((size >> 21) & 0x7F), (byte)((size >> 14) & 0x7F), (byte)((size >> 7) & 0x7F), (byte)(size & 0x7F) }
                : new[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size };
        }

        private static byte[] LittleEndian(int value)
        {
            return BitConverter.GetBytes(value);
        }
    }

    public class TrackMetadataReaderTests
    {
        /// <summary>
        /// The file is written and read inside the using scope, so Read sees it before the folder
        /// is removed.
        /// </summary>
        private static TrackMetadata ReadBytes(byte[] bytes, string fallbackName = null)
        {
            using var folder = new TempFolder();
            return TrackMetadataReader.Read(folder.WriteBytes("track.bin", bytes), fallbackName);
        }

        [Fact]
        public void Id3v23FramesInEachTextEncodingAndTheCommentAreRead()
        {
            // Each ID3 text encoding appears once: 0 Latin-1, 1 UTF-16 with the FF FE byte order
            // mark, 2 UTF-16 big-endian without one, and 3 UTF-8.
            TrackMetadata metadata = ReadBytes(Tags.Id3(3,
                Tags.Text(3, "TIT2", "Café"),
                Tags.Frame(3, "TPE1", 1, new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("Ärtist")).ToArray()),
                Tags.Frame(3, "TALB", 2, Encoding.BigEndianUnicode.GetBytes("Album")),
                Tags.Frame(3, "COMM", 0, Encoding.Latin1.GetBytes("engshort\0Nice")),
                Tags.Frame(3, "TCON", 3, Encoding.UTF8.GetBytes("Rock")),
                Tags.Text(3, "TRCK", "7"),
                Tags.Text(3, "TYER", "1999")));

            // Other joins the comment, genre, track number and year with ", ".
            Assert.Equal(("Café", "Ärtist", "Album", "Nice, Rock, 7, 1999"),
                (metadata.Title, metadata.Artist, metadata.Album, metadata.Other));
        }

        [Fact]
        public void Id3v24FrameSizesAreSyncSafe()
        {
            // 100 two-byte é characters plus the encoding byte make a 201-byte body, above 127.
            // Its syncsafe size 0,0,1,73 differs from the plain 0,0,0,201, so the test only passes
            // if the v2.4 size is read as syncsafe.
            string longTitle = new string('é', 100);
            TrackMetadata metadata = ReadBytes(Tags.Id3(4,
                Tags.Frame(4, "TIT2", 3, Encoding.UTF8.GetBytes(longTitle)),
                Tags.Frame(4, "COMM", 1, new byte[] { (byte)'e', (byte)'n', (byte)'g', 0xFF, 0xFE, 0, 0 }.Concat(Encoding.Unicode.GetBytes("wide")).ToArray()),
                Tags.Text(4, "TPE1", "Artist")));

            Assert.Equal((longTitle, "Artist", "wide"), (metadata.Title, metadata.Artist, metadata.Other));
        }

        [Fact]
        public void FlacVorbisCommentsAreReadWithTheFirstValueWinning()
        {
            // TITLE= is empty and passed over. Keys match regardless of case, so title=Second
            // loses to the earlier TITLE=First. The entry with no = is ignored.
            TrackMetadata metadata = ReadBytes(Tags.Flac("TITLE=", "TITLE=First", "title=Second", "artist=Band", "ALBUM=Record",
                "no separator", "GENRE=Pop", "TRACKNUMBER=3", "DATE=2001"));

            Assert.Equal(("First", "Band", "Record", "Pop, 3, 2001"), (metadata.Title, metadata.Artist, metadata.Album, metadata.Other));
        }

        [Fact]
        public void FlacCommentsAfterAnId3TagFillOnlyWhatId3Lacks()
        {
            // The FLAC data follows the ID3 tag in the same file. The ID3 title stays, and FLAC
            // supplies only the missing artist.
            byte[] file = Tags.Id3(3, Tags.Text(3, "TIT2", "Id3 Title")).Concat(Tags.Flac("TITLE=Flac Title", "ARTIST=Flac Artist")).ToArray();

            TrackMetadata metadata = ReadBytes(file);

            Assert.Equal(("Id3 Title", "Flac Artist"), (metadata.Title, metadata.Artist));
        }

        [Fact]
        public void TheFileNameFillsWhatTheTagsLack()
        {
            // With no file at the path, the name alone gives the artist before " - " and the last
            // parenthesised group as the album, leaving "Song (Live)" as the title.
            TrackMetadata fromName = TrackMetadataReader.Read("/no/such/file.mp3", "Artist - Song (Live) (LP)");
            // The tag title wins over Name, while the artist still comes from the name. No
            // parentheses leave the album null.
            TrackMetadata mixed = ReadBytes(Tags.Id3(3, Tags.Text(3, "TIT2", "Tagged")), "Singer - Name");
            // A null path with a name lacking " - " gives the trimmed name as the title and no
            // artist.
            TrackMetadata plain = TrackMetadataReader.Read(null, " Just A Name ");

            Assert.Equal(("Song (Live)", "Artist", "LP"), (fromName.Title, fromName.Artist, fromName.Album));
            Assert.Equal(("Tagged", "Singer", null), (mixed.Title, mixed.Artist, mixed.Album));
            Assert.Equal(("Just A Name", null), (plain.Title, plain.Artist));
        }

        [Fact]
        public void DisplayStringShowsTheSwitchedOnPartsWithUnknownForMissingOnes()
        {
            // The artist is whitespace only, so it counts as missing and prints as unknown when
            // switched on.
            var metadata = new TrackMetadata("Title", "  ", "Album", "Other");

            Assert.Equal("Title - unknown - Album - Other", metadata.ToDisplayString(true, true, true, true));
            Assert.Equal("Title - Album", metadata.ToDisplayString(true, false, true, false));
            Assert.Equal("Other", metadata.ToDisplayString(false, false, false, true));
            // With every part switched off, the result is null, not an empty string.
            Assert.Null(metadata.ToDisplayString(false, false, false, false));
        }
    }
}
