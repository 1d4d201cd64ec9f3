/*
 * Tracks which boombox audio sources are playing and which song each one plays, so the lyric
 * overlay can show the nearest ones. A static start-music hook hands each boombox to the most
 * recently constructed tracker, which keeps one ActiveTrackState per AudioSource and looks up song
 * names and file paths in an external music library found by reflection. Poll is called
 * repeatedly: it updates play state, drops dead or long-stopped sources, and returns a reused list
 * ordered playing-first and nearest-first. The clip catalog is rebuilt when an unknown clip
 * appears, at most once every five seconds, or fully through ReloadCatalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Mutable per-source record that Poll rewrites on each call; callers get these same instances
    /// back, so the values reflect only the latest poll.
    /// </summary>
    public sealed class ActiveTrackState
    {
        public AudioSource Source;
        public string SongName;
        public string FileBaseName;
        public TrackMetadata Metadata;
        public bool IsPlaying;
        public bool WasPlaying;
        public double TimeSeconds;
        public int SourceId;
        /// <summary>
        /// Starts at float.MinValue so a source never seen playing counts as stopped long ago, and
        /// the first Poll that finds it silent drops it.
        /// </summary>
        public float LastStopTime = float.MinValue;
        /// <summary>
        /// -1 means unknown: either no player position was given or the track was not returned by
        /// the last Poll.
        /// </summary>
        public float Distance = -1f;
        public float DistanceSqr = -1f;
        public Transform CachedTransform;
        /// <summary>
        /// Taken from the tracker-wide counter each time the song name or clip changes, so a higher
        /// value marks a newer song on this source.
        /// </summary>
        public int Version;
        public AudioClip LastClip;
    }

    public sealed class SongTracker
    {
        /// <summary>
        /// Each constructor call overwrites this, so the static hook forwards only to the newest
        /// tracker.
        /// </summary>
        internal static SongTracker Instance;

        private const string CbmAssemblyName = "baer1.CustomBoomboxMusic";
        private const string CbmAudioManagerType = "CustomBoomboxMusic.AudioManager";
        private const string CbmAudioClipsProperty = "AudioClips";
        private const string CbmAudioFileType = "CustomBoomboxMusic.AudioFile";
        private const string CbmAudioClipProperty = "AudioClip";
        private const string CbmNameProperty = "Name";
        private const string CbmFilePathProperty = "FilePath";
        private const string CbmReloadMethod = "Reload";

        private const float CatalogRescanInterval = 5f;

        private int _versionCounter;

        private static Type _boomboxType;
        private static FieldInfo _boomboxAudioField;
        /// <summary>
        /// A null _boomboxAudioField after lookup means _boomboxType has no such field, and that
        /// type is not searched again.
        /// </summary>
        private static bool _boomboxAudioFieldResolved;

        /// <summary>
        /// Cached for the process once every required member is found; until then RefreshCatalog
        /// searches again on each call.
        /// </summary>
        private static Assembly _cbmAssembly;
        private static Type _cbmManagerType;
        private static Type _cbmAudioFileType;
        private static PropertyInfo _cbmClipsProperty;
        private static PropertyInfo _cbmClipProperty;
        private static PropertyInfo _cbmNameProperty;
        private static PropertyInfo _cbmPathProperty;
        private static MethodInfo _cbmReloadMethod;

        private readonly Dictionary<AudioClip, string> _clipToName = new Dictionary<AudioClip, string>();
        private readonly Dictionary<AudioClip, string> _clipToPath = new Dictionary<AudioClip, string>();
        private readonly HashSet<string> _externalFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reused by RefreshCatalog to collect folders before comparing them with _externalFolders,
        /// so no new set is allocated per refresh.
        /// </summary>
        private readonly HashSet<string> _catalogFolderScratch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<AudioSource, ActiveTrackState> _tracks = new Dictionary<AudioSource, ActiveTrackState>();
        /// <summary>
        /// Poll returns this list itself, so each call clears and refills the list the previous
        /// caller received.
        /// </summary>
        private readonly List<ActiveTrackState> _result = new List<ActiveTrackState>();
        private readonly List<AudioSource> _staleSources = new List<AudioSource>();
        /// <summary>
        /// float.MinValue lets the first unknown clip pass the rescan interval check immediately.
        /// </summary>
        private float _lastCatalogRefresh = float.MinValue;

        public SongTracker()
        {
            Instance = this;
        }

        public bool HasTrackedSources { get { return _tracks.Count > 0; } }

        public IReadOnlyCollection<string> ExternalFolders { get { return _externalFolders; } }

        public bool ExternalFoldersChanged { get; private set; }

        /// <summary>
        /// Reads and clears the flag in one step, so each folder change is reported once.
        /// </summary>
        public bool ConsumeExternalFoldersChanged()
        {
            bool result = ExternalFoldersChanged;
            ExternalFoldersChanged = false;
            return result;
        }

        /// <summary>
        /// The first refresh resolves the reflection handles, including the library's Reload method
        /// that InvokeLibraryReload needs; the second reads the reloaded clip list. Stamping the
        /// time afterwards delays the next automatic rescan by five seconds. Returns the number of
        /// clips that have a non-empty name.
        /// </summary>
        public int ReloadCatalog()
        {
            RefreshCatalog();
            InvokeLibraryReload();
            RefreshCatalog();
            _lastCatalogRefresh = Time.unscaledTime;
            return _clipToName.Count;
        }

        /// <summary>
        /// Static entry point that receives the boombox object; every exception is swallowed so
        /// tracking failures never reach the caller.
        /// </summary>
        public static void StartMusicPostfix(object __instance)
        {
            try
            {
                if (Instance != null)
                {
                    Instance.OnStartMusic(__instance);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// maxDistance and maxSources of zero or less mean no limit. A stopped track stays visible
        /// for holdSeconds and stays tracked for eight seconds more. Example with holdSeconds 3 and
        /// a stop first seen at 10: at 12 it is listed after the playing tracks, at 14 it is hidden
        /// but kept, and after 21 it is removed.
        /// </summary>
        public List<ActiveTrackState> Poll(Vector3? playerPosition, float maxDistance, int maxSources, float holdSeconds)
        {
            _result.Clear();
            // Stale keys are removed after the loop because the dictionary cannot change while it
            // is being enumerated.
            _staleSources.Clear();

            float now = Time.unscaledTime;
            float maxDistanceSqr = maxDistance > 0f ? maxDistance * maxDistance : -1f;
            int limit = maxSources > 0 ? maxSources : int.MaxValue;

            foreach (KeyValuePair<AudioSource, ActiveTrackState> pair in _tracks)
            {
                ActiveTrackState state = pair.Value;
                AudioSource source = state.Source;
                // A destroyed AudioSource compares equal to null in Unity, so its entry is
                // dropped.
                if (source == null)
                {
                    _staleSources.Add(pair.Key);
                    continue;
                }

                bool playing = source.isPlaying;
                // The stop time is stamped at the first poll that sees the source silent, not at
                // the exact moment it stopped.
                if (state.WasPlaying && !playing)
                {
                    state.LastStopTime = now;
                }
                state.WasPlaying = playing;
                state.IsPlaying = playing;
                state.TimeSeconds = -1d;

                float sinceStop = now - state.LastStopTime;
                if (!playing && sinceStop > holdSeconds + 8f)
                {
                    _staleSources.Add(pair.Key);
                    continue;
                }

                if (!playing && sinceStop > holdSeconds)
                {
                    continue;
                }

                if (playerPosition.HasValue)
                {
                    Transform sourceTransform = state.CachedTransform;
                    if (sourceTransform == null)
                    {
                        sourceTransform = state.CachedTransform = source.transform;
                    }
                    state.DistanceSqr = (sourceTransform.position - playerPosition.Value).sqrMagnitude;
                    if (maxDistanceSqr > 0f && state.DistanceSqr > maxDistanceSqr)
                    {
                        continue;
                    }
                }
                else
                {
                    state.DistanceSqr = -1f;
                }

                InsertVisibleTrack(state, limit);
            }

            for (int i = 0; i < _staleSources.Count; i++)
            {
                _tracks.Remove(_staleSources[i]);
            }

            // The square root and the playback time are computed only for the returned tracks.
            for (int i = 0; i < _result.Count; i++)
            {
                ActiveTrackState state = _result[i];
                AudioSource source = state.Source;
                state.Distance = state.DistanceSqr >= 0f ? Mathf.Sqrt(state.DistanceSqr) : -1f;
                if (state.IsPlaying && source != null)
                {
                    state.TimeSeconds = source.time;
                }
            }

            return _result;
        }

        /// <summary>
        /// Insertion sort: the scan moves past every entry that compares less than or equal, so
        /// tied tracks keep the dictionary's order. Example with limit 2 and a list of 3 m and 5 m
        /// tracks: a 4 m track lands at index 1, the list grows to three and the 5 m track is
        /// removed; a 6 m track gets index 2 and is skipped.
        /// </summary>
        private void InsertVisibleTrack(ActiveTrackState track, int limit)
        {
            int insertAt = 0;
            while (insertAt < _result.Count && CompareTracks(_result[insertAt], track) <= 0)
            {
                insertAt++;
            }

            if (insertAt >= limit)
            {
                return;
            }

            _result.Insert(insertAt, track);
            if (_result.Count > limit)
            {
                _result.RemoveAt(_result.Count - 1);
            }
        }

        /// <summary>
        /// Playing comes before stopped, a known distance before an unknown one, and nearer before
        /// farther; two unknown distances tie.
        /// </summary>
        private static int CompareTracks(ActiveTrackState a, ActiveTrackState b)
        {
            if (a.IsPlaying != b.IsPlaying)
            {
                return a.IsPlaying ? -1 : 1;
            }

            if (a.DistanceSqr < 0f && b.DistanceSqr < 0f)
            {
                return 0;
            }

            if (a.DistanceSqr < 0f)
            {
                return 1;
            }

            if (b.DistanceSqr < 0f)
            {
                return -1;
            }

            return a.DistanceSqr.CompareTo(b.DistanceSqr);
        }

        /// <summary>
        /// Restarting the same clip under the same name keeps the existing Version and metadata;
        /// only a change of name or clip rereads them.
        /// </summary>
        private void OnStartMusic(object boombox)
        {
            if (boombox == null)
            {
                return;
            }

            AudioSource source = ReadBoomboxAudio(boombox);
            if (source == null)
            {
                return;
            }

            ActiveTrackState state;
            if (!_tracks.TryGetValue(source, out state))
            {
                state = new ActiveTrackState();
                state.Source = source;
                state.SourceId = source.GetInstanceID();
                state.CachedTransform = source.transform;
                _tracks[source] = state;
            }

            string songName = ResolveSongName(source.clip);
            if (songName != state.SongName || source.clip != state.LastClip)
            {
                state.SongName = songName;
                state.LastClip = source.clip;
                state.Version = ++_versionCounter;
                string filePath = null;
                if (source.clip != null)
                {
                    string mappedPath;
                    if (_clipToPath.TryGetValue(source.clip, out mappedPath))
                    {
                        filePath = mappedPath;
                    }
                }
                // A library file path gives the real file's base name; otherwise the display name
                // with any extension trimmed is used.
                state.FileBaseName = filePath != null ? Path.GetFileNameWithoutExtension(filePath) : TrimExtension(songName);
                state.Metadata = TrackMetadataReader.Read(filePath, songName);
            }
        }

        private static AudioSource ReadBoomboxAudio(object boombox)
        {
            if (boombox == null)
            {
                return null;
            }

            Type type = boombox.GetType();
            // Looking the field up again whenever a boombox of another type arrives means the
            // cache holds only one type at a time.
            if (!_boomboxAudioFieldResolved || _boomboxType != type)
            {
                _boomboxType = type;
                _boomboxAudioField = type.GetField("boomboxAudio", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _boomboxAudioFieldResolved = true;
            }

            return _boomboxAudioField != null ? _boomboxAudioField.GetValue(boombox) as AudioSource : null;
        }

        private string ResolveSongName(AudioClip clip)
        {
            if (clip == null)
            {
                return null;
            }

            // A clip missing from the catalog triggers a rescan, throttled so that repeated
            // unknown clips cause at most one rescan every CatalogRescanInterval seconds.
            if (!_clipToName.ContainsKey(clip))
            {
                float now = Time.unscaledTime;
                if (now - _lastCatalogRefresh >= CatalogRescanInterval)
                {
                    _lastCatalogRefresh = now;
                    RefreshCatalog();
                }
            }

            string name;
            if (_clipToName.TryGetValue(clip, out name) && !string.IsNullOrEmpty(name))
            {
                return name;
            }

            // Clips the library does not know, or lists with an empty name, fall back to the
            // clip's own name.
            return TrimExtension(clip.name);
        }

        private static string TrimExtension(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            // dot > 0 leaves names that only start with a dot unchanged; "song.mp3" gives "song"
            // and "a.b.ogg" gives "a.b".
            int dot = name.LastIndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }

        private static void InvokeLibraryReload()
        {
            if (_cbmReloadMethod == null)
            {
                return;
            }

            try
            {
                _cbmReloadMethod.Invoke(null, null);
            }
            catch (Exception)
            {
            }
        }

        private void RefreshCatalog()
        {
            try
            {
                // Any missing assembly, type or property returns early and leaves the maps
                // unchanged.
                if (_cbmAssembly == null || _cbmClipsProperty == null)
                {
                    Assembly assembly = null;
                    foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (candidate.GetName().Name == CbmAssemblyName)
                        {
                            assembly = candidate;
                            break;
                        }
                    }

                    if (assembly == null)
                    {
                        return;
                    }

                    Type managerType = assembly.GetType(CbmAudioManagerType);
                    Type fileType = assembly.GetType(CbmAudioFileType);
                    if (managerType == null || fileType == null)
                    {
                        return;
                    }

                    PropertyInfo clipsProperty = managerType.GetProperty(CbmAudioClipsProperty, BindingFlags.Public | BindingFlags.Static);
                    PropertyInfo clipProperty = fileType.GetProperty(CbmAudioClipProperty, BindingFlags.Public | BindingFlags.Instance);
                    PropertyInfo nameProperty = fileType.GetProperty(CbmNameProperty, BindingFlags.Public | BindingFlags.Instance);
                    PropertyInfo pathProperty = fileType.GetProperty(CbmFilePathProperty, BindingFlags.Public | BindingFlags.Instance);
                    if (clipsProperty == null || clipProperty == null || nameProperty == null || pathProperty == null)
                    {
                        return;
                    }

                    // Reload is optional, so a missing Reload does not stop the other handles from
                    // being cached.
                    _cbmReloadMethod = managerType.GetMethod(CbmReloadMethod, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    _cbmAssembly = assembly;
                    _cbmManagerType = managerType;
                    _cbmAudioFileType = fileType;
                    _cbmClipsProperty = clipsProperty;
                    _cbmClipProperty = clipProperty;
                    _cbmNameProperty = nameProperty;
                    _cbmPathProperty = pathProperty;
                }

                // The maps are cleared only after a non-null list is read, so a failed read keeps
                // the previous catalog.
                System.Collections.IEnumerable clips = _cbmClipsProperty.GetValue(null, null) as System.Collections.IEnumerable;
                if (clips == null)
                {
                    return;
                }

                _clipToName.Clear();
                _clipToPath.Clear();
                HashSet<string> folders = _catalogFolderScratch;
                folders.Clear();

                foreach (object file in clips)
                {
                    AudioClip clip = _cbmClipProperty.GetValue(file, null) as AudioClip;
                    string name = _cbmNameProperty.GetValue(file, null) as string;
                    string path = _cbmPathProperty.GetValue(file, null) as string;
                    // Each entry is filtered separately: a clip without a name still records its
                    // path and folder, and a path without a clip still records its folder.
                    if (clip != null && !string.IsNullOrEmpty(name))
                    {
                        _clipToName[clip] = name;
                    }
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (clip != null)
                        {
                            _clipToPath[clip] = path;
                        }
                        string folder = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(folder))
                        {
                            folders.Add(folder);
                        }
                    }
                }

                // The sets compare case-insensitively, and the flag stays set until
                // ConsumeExternalFoldersChanged clears it.
                if (!_externalFolders.SetEquals(folders))
                {
                    _externalFolders.Clear();
                    foreach (string folder in folders)
                    {
                        _externalFolders.Add(folder);
                    }
                    ExternalFoldersChanged = true;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
