/*
 * Checks how LyricLibrary indexes lyric files under a root folder and picks one file per song.
 * Each test writes files into a TempFolder, builds a library on its Lyrics subfolder, and reads
 * the chosen file back through FirstLine, so the returned text shows which file won. Count covers
 * the library's own folder, and ExternalCount covers folders added later through
 * SetExternalFolders or AddPluginLyricFolders.
 */
using System.IO;
using Melderel.LyricDisplay;
using Xunit;

namespace LyricDisplay.Tests
{
    public class LyricLibraryTests
    {
        /// <summary>
        /// Every test file puts its first row at 00:00.00, so Advance(0) makes that row current and
        /// its text names the file the library picked. A null result means Load found no file.
        /// </summary>
        private static string FirstLine(LyricLibrary library, string songName, string fileBaseName = null)
        {
            LyricTimeline timeline = library.Load(songName, fileBaseName);
            if (timeline == null)
            {
                return null;
            }
            timeline.Advance(0);
            return timeline.Current.Text;
        }

        [Fact]
        public void NestedFoldersAreIndexedAndBackupLikeFoldersSkipped()
        {
            using var folder = new TempFolder();
            folder.Write("Lyrics/top.lrc", "[00:00.00]top");
            folder.Write("Lyrics/a/b/deep.lrc", "[00:00.00]deep");
            folder.Write("Lyrics/Backup2024/x.lrc", "[00:00.00]x");
            folder.Write("Lyrics/song.bak/y.lrc", "[00:00.00]y");
            folder.Write("Lyrics/OldVersions/z.lrc", "[00:00.00]z");
            folder.Write("Lyrics/untimed.lrc", "[ti:no timed rows]");

            var library = new LyricLibrary(Path.Combine(folder.Root, "Lyrics"));

            // Only top.lrc and deep.lrc count: the three backup-like folders are skipped, and
            // untimed.lrc has no timed row, so it is not indexed either.
            Assert.Equal(2, library.Count);
            Assert.Equal("deep", FirstLine(library, "deep"));
            // x.lrc exists on disk but sits in a skipped folder, so Load finds nothing for it.
            Assert.Null(library.Load("x"));
            Assert.Null(library.Load("untimed"));
        }

        [Fact]
        public void AWordTaggedFileIsKeptOverAPlainOneOfTheSameName()
        {
            using var folder = new TempFolder();
            // Three files share the base name Song, with a plain one on either side of the tagged
            // one, so the result can't come from simply keeping the first or last file found.
            folder.Write("Lyrics/one/Song.lrc", "[00:00.00]plain");
            folder.Write("Lyrics/two/Song.lrc", "[00:00.00]<0,100>tagged");
            folder.Write("Lyrics/three/Song.lrc", "[00:00.00]plain again");

            var library = new LyricLibrary(Path.Combine(folder.Root, "Lyrics"));

            Assert.Equal("tagged", FirstLine(library, "Song"));
        }

        [Fact]
        public void TheSongNameComesBeforeTheFileBaseName()
        {
            using var folder = new TempFolder();
            folder.Write("Lyrics/Title.lrc", "[00:00.00]by title");
            folder.Write("Lyrics/file.lrc", "[00:00.00]by file");

            var library = new LyricLibrary(Path.Combine(folder.Root, "Lyrics"));

            // Both names match a file here, and the song name wins. When it matches nothing, the
            // file base name is tried. With both null, nothing is loaded.
            Assert.Equal("by title", FirstLine(library, "Title", "file"));
            Assert.Equal("by file", FirstLine(library, "Missing", "file"));
            Assert.Null(library.Load(null, null));
        }

        [Fact]
        public void TheExternalIndexWinsOverTheBuiltInOne()
        {
            using var folder = new TempFolder();
            folder.Write("Lyrics/Song.lrc", "[00:00.00]built-in");
            folder.Write("Lyrics/Title.lrc", "[00:00.00]built-in title");
            folder.Write("Music/Song.lrc", "[00:00.00]external");
            folder.Write("Music/file.lrc", "[00:00.00]external file");
            var library = new LyricLibrary(Path.Combine(folder.Root, "Lyrics"));

            // The Missing folder doesn't exist, and ExternalCount 2 shows it is passed over
            // without error while both Music files are indexed.
            library.SetExternalFolders(new[] { Path.Combine(folder.Root, "Music"), Path.Combine(folder.Root, "Missing") });

            Assert.Equal(2, library.ExternalCount);
            Assert.Equal("external", FirstLine(library, "Song"));
            // Title matches only the built-in Title.lrc, and file matches only the external
            // file.lrc, yet the external one is returned: an external match by file base name
            // beats a built-in match by song name.
            Assert.Equal("external file", FirstLine(library, "Title", "file"));
        }

        [Fact]
        public void PluginLyricFoldersMatchTheTokensAndTheSingularLyricButNotBackupCopies()
        {
            using var folder = new TempFolder();
            folder.Write("plugins/MyLyricsPack/a.lrc", "[00:00.00]a");
            folder.Write("plugins/Lyric/b.lrc", "[00:00.00]b");
            folder.Write("plugins/Other/c.lrc", "[00:00.00]c");
            folder.Write("plugins/Someone-Songs/CustomBoomboxMusic/d.lrc", "[00:00.00]d");
            folder.Write("plugins/LyricDisplay/Lyrics/e.lrc", "[00:00.00]e");
            folder.Write("plugins/Someone-Songs/LyricsBackup/f.lrc", "[00:00.00]f");
            var library = new LyricLibrary(Path.Combine(folder.Root, "plugins/LyricDisplay/Lyrics"));

            // This is called twice with the same arguments, and ExternalCount stays 3 (a, b and
            // d), so a repeat adds no duplicate folders.
            library.AddPluginLyricFolders(Path.Combine(folder.Root, "plugins"), "CustomBoomboxMusic", "Lyrics");
            library.AddPluginLyricFolders(Path.Combine(folder.Root, "plugins"), "CustomBoomboxMusic", "Lyrics");

            // Count 1 is e.lrc in the own folder, which is not counted again among the plugin
            // folders. Other and LyricsBackup are not taken, so c and f stay out.
            Assert.Equal((1, 3), (library.Count, library.ExternalCount));
            Assert.Equal("b", FirstLine(library, "b"));
            Assert.Null(library.Load("c"));
        }
    }
}
