using System;
using System.Collections.Generic;
using System.IO;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Scans a lyrics folder of .lrc files and builds an index keyed by file name
    /// (without extension), excluding any file under a backup-looking folder.
    /// </summary>
    public sealed class LyricLibrary
    {
        private readonly string _folder;
        /// <summary>
        /// Built-in tracks keyed by file base name, case-insensitive; a later file with the same
        /// base name replaces an earlier one unless the word-tag rule in ScanFolderInto keeps the
        /// earlier.
        /// </summary>
        private readonly Dictionary<string, List<LyricLine>> _index =
            new Dictionary<string, List<LyricLine>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tracks from user folders. Load consults this before _index, so a same-named entry here
        /// shadows the built-in one.
        /// </summary>
        private readonly Dictionary<string, List<LyricLine>> _externalIndex =
            new Dictionary<string, List<LyricLine>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Full paths already merged into _externalIndex, so SetExternalFolders and
        /// AddPluginLyricFolders never scan the same folder twice.
        /// </summary>
        private readonly HashSet<string> _scannedExternalFolders =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public string Folder => _folder;

        public int Count => _index.Count;
        public int ExternalCount => _externalIndex.Count;

        public LyricLibrary(string folder)
        {
            _folder = folder;
            // The built-in index is filled eagerly; external folders stay empty until
            // SetExternalFolders or AddPluginLyricFolders is called.
            Reload();
        }

        public void Reload()
        {
            // Clearing first means a file deleted from disk also drops out of the index; only the
            // built-in index is rebuilt, external entries are left as they are.
            _index.Clear();
            ScanFolderInto(_index, _folder);
        }

        /// <summary>
        /// Replace the external index by scanning the supplied folder paths.
        /// Missing folders are ignored, parse failures are skipped.
        /// </summary>
        public void SetExternalFolders(IEnumerable<string> folders)
        {
            _externalIndex.Clear();
            // Clearing the seen-set too lets a following AddPluginLyricFolders rescan plugin
            // folders that were dropped along with the old external index.
            _scannedExternalFolders.Clear();
            if (folders == null) return;
            foreach (var f in folders)
            {
                if (string.IsNullOrEmpty(f)) continue;
                string normalized;
                try { normalized = Path.GetFullPath(f); }
                catch (Exception) { normalized = f; }
                if (!_scannedExternalFolders.Add(normalized)) continue;
                // The original string is scanned; the normalized form is used only as the dedupe
                // key.
                ScanFolderInto(_externalIndex, f);
            }
        }

        /// <summary>
        /// Scan a plugins directory for sub-folders whose name contains one of the
        /// given tokens (a folder named "Lyric" also matches the "Lyrics" token) and
        /// merge them in. The built-in folder is skipped. Idempotent — calling it
        /// multiple times only adds new folders.
        /// </summary>
        public void AddPluginLyricFolders(string pluginsRoot, params string[] folderTokens)
        {
            if (string.IsNullOrEmpty(pluginsRoot) || !Directory.Exists(pluginsRoot)) return;
            // A null token array matches nothing; an empty array falls through the loop with no
            // match either.
            if (folderTokens == null) return;
            string builtInFull = null;
            // If the built-in path cannot be resolved, builtInFull stays null and the built-in
            // folder is not excluded by this check.
            try { builtInFull = Path.GetFullPath(_folder); } catch (Exception) { }
            try
            {
                // AllDirectories walks every depth, so a matching folder nested inside another
                // matching folder is found on its own; the seen-set stops a second merge of the
                // same path.
                foreach (var dir in Directory.GetDirectories(pluginsRoot, "*", SearchOption.AllDirectories))
                {
                    var leaf = Path.GetFileName(dir);
                    if (string.IsNullOrEmpty(leaf)) continue;
                    bool matches = false;
                    for (int i = 0; i < folderTokens.Length; i++)
                    {
                        var token = folderTokens[i];
                        // Substring test, so a token "Lyrics" also matches a folder named
                        // "MyLyricsPack".
                        if (leaf.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            matches = true; break;
                        }
                        // Allow singular "Lyric" to match the configured "Lyrics" token so the
                        // user can drop either spelling without misconfiguring the config.
                        if (leaf.Equals("Lyric", StringComparison.OrdinalIgnoreCase)
                            && token.Equals("Lyrics", StringComparison.OrdinalIgnoreCase))
                        {
                            matches = true; break;
                        }
                    }
                    if (!matches) continue;
                    // A backup copy of a lyric folder is skipped as ScanFolderInto skips backup
                    // sub-folders, so its old files cannot shadow the current ones.
                    if (leaf.IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0
                        || leaf.IndexOf("bak", StringComparison.OrdinalIgnoreCase) >= 0
                        || leaf.IndexOf("old", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    string full;
                    try { full = Path.GetFullPath(dir); }
                    catch (Exception) { full = dir; }
                    // Skipping the built-in folder keeps its files from also landing in the
                    // external index, where they would shadow themselves.
                    if (builtInFull != null && string.Equals(full, builtInFull, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!_scannedExternalFolders.Add(full)) continue;
                    ScanFolderInto(_externalIndex, dir);
                }
            }
            catch (Exception ex)
            {
                // One unreadable directory aborts the rest of this enumeration, but folders merged
                // before it stay in the index.
                LyricDisplayPlugin.Log?.LogWarning("Failed to scan plugins folder for lyric folders: " + ex.Message);
            }
        }

        /// <summary>
        /// Look up a lyric track. Tries <paramref name="songName"/> first (the display
        /// title), then <paramref name="fileBaseName"/> if supplied.
        /// </summary>
        /// <remarks>
        /// External-folder tracks are checked before the built-in folder, so a user
        /// drop-in can override a same-named lyric without editing the plugin's own
        /// LyricsFolder.
        /// </remarks>
        public LyricTimeline Load(string songName, string fileBaseName = null)
        {
            // Check external folders before the built-in folder, so a user drop-in
            // can override a same-named built-in lyric. Try songName first, then
            // fileBaseName — both folders use the same precedence.
            LyricTimeline tl = TryLoadFrom(_externalIndex, songName);
            if (tl != null) return tl;
            // Both keys are tried in the external index before either key in the built-in one, so
            // an external fileBaseName hit beats a built-in songName hit.
            tl = TryLoadFrom(_externalIndex, fileBaseName);
            if (tl != null) return tl;
            tl = TryLoadFrom(_index, songName);
            if (tl != null) return tl;
            return TryLoadFrom(_index, fileBaseName);
        }

        private static LyricTimeline TryLoadFrom(Dictionary<string, List<LyricLine>> index, string key)
        {
            // Null or empty keys never match, so callers may pass a missing fileBaseName.
            if (string.IsNullOrEmpty(key)) return null;
            if (index.TryGetValue(key, out var lines))
                return new LyricTimeline(lines);
            return null;
        }

        private void ScanFolderInto(Dictionary<string, List<LyricLine>> target, string folder)
        {
            if (!Directory.Exists(folder)) return;
            // An explicit stack instead of recursion; subfolders pop in reverse push order, which
            // decides which same-named file is seen last.
            var stack = new Stack<string>();
            stack.Push(folder);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                try
                {
                    foreach (var sub in Directory.GetDirectories(dir))
                    {
                        var leaf = Path.GetFileName(sub);
                        // Case-insensitive substring tests, so any folder name containing "old"
                        // (for example "Golden") is skipped along with its whole subtree.
                        if (leaf.IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (leaf.IndexOf("bak", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (leaf.IndexOf("old", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        stack.Push(sub);
                    }
                    // Only the top level of each folder is listed here; deeper levels come from
                    // the stack.
                    foreach (var file in Directory.GetFiles(dir, "*.lrc"))
                    {
                        try
                        {
                            var parsed = LyricParser.ParseFile(file);
                            // A file with no timed rows is not indexed, so it cannot mask a
                            // same-named file found elsewhere.
                            if (parsed.Count == 0) continue;
                            string baseName = Path.GetFileNameWithoutExtension(file);
                            if (string.IsNullOrEmpty(baseName)) continue;
                            // If another lyric file already defines this song with per-
                            // character <start,dur> tags, don't overwrite it with a
                            // same-named plain lyric — line-synced rendering cannot
                            // express the intra-line karaoke timing.
                            if (target.TryGetValue(baseName, out var existing)
                                && HasWordTags(existing)
                                && !HasWordTags(parsed))
                            {
                                continue;
                            }
                            target[baseName] = parsed;
                        }
                        catch (Exception ex)
                        {
                            // A bad file is logged and skipped without stopping the rest of the
                            // folder.
                            LyricDisplayPlugin.Log?.LogWarning("Failed to parse lyric file " + file + ": " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A folder that cannot be listed is skipped, and its subfolders are never
                    // pushed.
                    LyricDisplayPlugin.Log?.LogWarning("Failed to scan lyric folder " + dir + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// True when any line carries at least one word-timing entry; an empty list gives false.
        /// </summary>
        private static bool HasWordTags(List<LyricLine> lines)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                var words = lines[i].Words;
                if (words != null && words.Count > 0) return true;
            }
            return false;
        }
    }
}
