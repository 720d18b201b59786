/*
 * Finds the most recent jump-list entry that matches a document name, and remembers the last
 * document found for a window. JumpListRecentFileRetriever keeps parsed automatic-destination
 * files in a dictionary keyed by app id. Every lookup first refreshes that dictionary from disk,
 * re-parsing only files whose last write time has moved and evicting entries older than a week,
 * then searches the entries newest first. RecentFileCache holds one cached document plus a retry
 * counter. A stale or mismatched entry is dropped and the counter reset, while each failed lookup
 * clears the entry and increments the counter until it passes seven.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JumpList;
using JumpList.Automatic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Parses automatic directories containing recent file names. Caches the timestamps so they are re-read only when necessary.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private readonly TimeSpan _oneWeek = TimeSpan.FromDays(7);
        private readonly TimeSpan _cacheDuration = TimeSpan.FromHours(7);
        /// <summary>
        /// App ids in this list are skipped only during a full directory scan; a single-file
        /// refresh does not check them.
        /// </summary>
        private readonly string[] _knownFileIdentifiers = { "85C1DD6D6ECA51ED", "E54A5B1DB2E25CAE" };
        /// <summary>
        /// Parsed jump lists keyed by file name without extension, each stored with the last write
        /// time it was loaded at, so unchanged files are not parsed again.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _cache = new Dictionary<string, AutomaticDestinationWithTimestamp>();
        /// <summary>
        /// Maps a window handle to a key of _cache; GetByHandle returns null when either lookup
        /// misses.
        /// </summary>
        private readonly LruCache<int, string> _identifierCache = new LruCache<int, string>(10_000, TimeSpan.FromHours(1));
        private readonly object _encodingSyncRoot = new object();
        private bool _encodingInitialized;
        private bool _isEnabled;

        public bool IsEnabled
        {
            get => _isEnabled;
            private set => _isEnabled = value;
        }

        /// <summary>
        /// Enabling registers the code page provider the first time only; disabling just clears the
        /// flag.
        /// </summary>
        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;
            if (enabled)
                InitializeEncoding();
        }

        /// <summary>
        /// The full path of the newest jump-list entry matching the document name, trying the process's last matching jump list first.
        /// Succeeds with a null path when nothing matches; a failure reading the jump lists is logged and does not succeed.
        /// </summary>
        public (string path, bool succeeded) GetRecentFilePathDocument(string documentName, int processId)
        {
            try
            {
                var jumpList = GetByHandle(processId);
                var (appId, path, _) = jumpList != null ? Get(jumpList, documentName) : Get(documentName);
                if (appId != null)
                    _identifierCache[processId] = appId;
                return (path, true);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return (null, false);
            }
        }

        /// <summary>
        /// Tries to retrieve the app id, the matching DestList path and its timestamp of the most recent file matching the document from all automatic destination jump lists.
        /// </summary>
        /// <param name="documentPath">Document path to match. Can be just a substring of the actual path.</param>
        /// <returns>Matching app id, DestList path and the corresponding timestamp if found. Null, null, null if not found.</returns>
        private (string appId, string path, DateTimeOffset? timestamp) Get(string documentPath)
        {
            RefreshListOrderByDate();
            return TryGet(documentPath, _cache.Values.ToArray());
        }

        /// <summary>
        /// Tries to retrieve the app id, the matching DestList path and its timestamp from the specified automatic jump list. If nothing matches, all automatic destination jump lists are searched.
        /// </summary>
        /// <param name="documentPath">Document path to match. Can be just a substring of the actual path.</param>
        /// <param name="jumpList">An automatic jump list to read instead of the default.</param>
        /// <returns>Matching app id, DestList path and the corresponding timestamp if found. Null, null, null if not found.</returns>
        private (string appId, string path, DateTimeOffset? timestamp) Get(AutomaticDestinationWithTimestamp jumpList, string documentPath)
        {
            RefreshListOrderByDate(jumpList);
            // Refreshes and searches only the given file, and falls back to a full refresh and
            // scan of all jump lists when IsNull reports no match there.
            return TryGet(documentPath, jumpList) is var result && !result.IsNull() ? result : Get(documentPath);
        }

        private AutomaticDestinationWithTimestamp GetByHandle(int handle)
        {
            var key = _identifierCache.GetValueOrDefault(handle);
            if (key == null)
                return null;
            return _cache.GetValueOrDefault(key);
        }

        private (string appId, string path, DateTimeOffset? timestamp) TryGet(string documentPath, params AutomaticDestinationWithTimestamp[] cache)
        {
            var allDestLists = cache.SelectMany(cachedItem => cachedItem.AutomaticDestination.DestListEntries.Select(destListItem => new
            {
                DestList = destListItem,
                AppId = cachedItem.AutomaticDestination.AppId.AppId
            }));

            // Contains is a cheap case-insensitive preselection on the full path; the exact rule
            // is applied afterwards by IsDirectChildPath on the file name alone.
            var items = allDestLists.Where(itemPath => itemPath.DestList.Path.Contains(documentPath, StringComparison.OrdinalIgnoreCase)) // preselection
                .Select(itemPath =>
                {
                    // An entry whose path makes Path.GetFileName throw is dropped instead of
                    // failing the whole lookup.
                    try
                    {
                        return new
                        {
                            Path = itemPath.DestList.Path,
                            FileName = Path.GetFileName(itemPath.DestList.Path),
                            LastModified = itemPath.DestList.LastModified,
                            itemPath.AppId
                        };
                    }
                    catch (Exception)
                    {
                        // Ignore
                        return null;
                    }
                })
                .Where(x => x != null);

            // Sorting newest first makes FirstOrDefault return the most recently used match; with
            // no match, all three returned values are null.
            var item = items
                .OrderByDescending(x => x.LastModified)
                .ToArray()
                .FirstOrDefault(x => IsDirectChildPath(x.FileName, documentPath)); // Check again, we are doing string.Contains earlier

            return (item?.AppId, item?.Path, item?.LastModified);
        }

        private void RefreshListOrderByDate(AutomaticDestinationWithTimestamp item = null)
        {
            // Update the cache for changes in the automatic directory
            var automaticDestinationFiles = GetFiles(item?.AutomaticDestination.SourceFile);
            foreach (var file in automaticDestinationFiles)
            {
                var cacheItem = _cache.GetValueOrDefault(file.AppId);
                // Skips a file whose last write time is not newer than the one stored at load:
                // stored 09:00 and file 09:00 is skipped, while file 09:05 is re-parsed and
                // replaces the entry.
                if (cacheItem != null && file.Timestamp <= cacheItem.Timestamp)
                    continue; // No update since last time

                var jumpList = JumpList.JumpList.LoadAutoJumplist(file.FilePath);
                _cache[file.AppId] = new AutomaticDestinationWithTimestamp(jumpList, file.Timestamp);
            }

            // Remove anything old
            var old = _cache.Values.Where(IsOld).Select(x => x.AutomaticDestination.AppId.AppId).ToArray();
            // Eviction uses the app id read from inside each jump list, together with IsOld's
            // cutoff.
            foreach (var id in old)
                _cache.Remove(id);
        }

        private bool IsOld(AutomaticDestinationWithTimestamp x)
        {
            // The cutoff is midnight today minus seven days, so on day 10 anything stamped before
            // day 3 at 00:00 is evicted, even at 23:00 on day 2.
            return x.Timestamp < DateTime.Today.Subtract(_oneWeek);
        }

        /// <summary>
        /// With no path, lists every file in the user's Recent\AutomaticDestinations folder, keeps
        /// those written after the seven-day cutoff and not in _knownFileIdentifiers, and uses each
        /// file name as the app id.
        /// </summary>
        private JumpListFileEntry[] GetFiles(string jumpListFilePath)
        {
            // Read just the single file that was changed
            if (jumpListFilePath != null)
            {
                // A single named file is returned even when old or listed as a known identifier;
                // only the full scan filters.
                var fi = new FileInfo(jumpListFilePath);
                return new[] { JumpListFileEntry.Create(jumpListFilePath, fi.LastWriteTime) };
            }

            // Or read everything
            return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent\AutomaticDestinations"))
                .GetFiles("*") // No specific extension of the automatic destination file
                .Select(fileInfo => JumpListFileEntry.Create(fileInfo.FullName, fileInfo.LastWriteTime))
                .Where(x => x.Timestamp > DateTime.Today.Subtract(_oneWeek) && !_knownFileIdentifiers.Contains(x.AppId)) // Skip old files and the known file identifiers
                .ToArray();
        }

        internal class JumpListFileEntry
        {
            public string FilePath { get; }
            public string AppId { get; }
            public DateTime Timestamp { get; }

            public JumpListFileEntry(string source, string app, DateTime timestamp)
            {
                FilePath = source;
                AppId = app;
                Timestamp = timestamp;
            }

            /// <summary>
            /// GetFiles passes the file's last write time here, and the app id is the file name
            /// without extension.
            /// </summary>
            public static JumpListFileEntry Create(string path, DateTime fileTime)
            {
                var fileName = Path.GetFileNameWithoutExtension(path);
                return new JumpListFileEntry(path, fileName, fileTime);
            }
        }

        /// <summary>
        /// Registers the code page encoding provider once.
        /// </summary>
        private void InitializeEncoding()
        {
            // The lock makes the check and set atomic, so concurrent enables register the provider
            // once.
            lock (_encodingSyncRoot)
            {
                if (_encodingInitialized)
                    return;
                
                // Makes code page encodings available to Encoding lookups for the whole process.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                _encodingInitialized = true;
            }
        }

        /// <summary>
        /// Passes when the name starts with documentPath (case-insensitive) and the rest is either
        /// empty or begins with a backslash and holds at most one space.
        /// </summary>
        internal static bool IsDirectChildPath(string fileName, string documentPath)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            if (!fileName.StartsWith(documentPath, StringComparison.OrdinalIgnoreCase))
                return false;

            // We assume it's a folder path if the remainder starts with \.
            var remainder = fileName.Substring(documentPath.Length);
            if (remainder.StartsWith("\\"))
            {
                // Both calls return -1 when there is no space, so zero or one space passes: "\a b"
                // passes, "\a b c" falls through.
                if (remainder.LastIndexOf(' ') == remainder.IndexOf(' '))
                    return true;
            }

            // Otherwise only an exact whole-name match passes: "report.docx" against "report.docx"
            // is true, "report.docx.bak" is false.
            return remainder == string.Empty;
        }
    }

    internal static class JumpListMatchExtensions
    {
        public static bool IsNull(this (string appId, string path, DateTimeOffset? timestamp) match)
        {
            return match.appId == null && match.path == null && match.timestamp == null;
        }
    }

    public class RecentFileCache
    {
        /// <summary>
        /// Holds at most one document, the last one cached, for whichever window it was cached for.
        /// </summary>
        private DocumentCacheEntry _cachedDocument;
        /// <summary>
        /// Counts failed lookups since the entry was last dropped for another window.
        /// </summary>
        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            // Replaces any previous entry and leaves the retry count unchanged.
            _cachedDocument = new DocumentCacheEntry(applicationInfo, documentInfo, DocumentCacheOption.MatchTitle);
        }

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_cachedDocument == null)
                return null;

            if (_cachedDocument.IsCurrentFor(applicationInfo))
                return _cachedDocument.Document;

            // A stale entry or a different window drops the entry and resets the count, so the new
            // window gets a fresh set of attempts.
            _cachedDocument = null;
            _retryCount = 0;
            return null;
        }

        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _cachedDocument = null;
                _retryCount += 1;
            }

            // Seven failures are allowed, so this returns true from the eighth increment on;
            // passing false only reads the count and keeps the entry.
            return _retryCount > 7;
        }

        internal class DocumentCacheEntry : DocumentCache
        {
            public nint WindowHandle { get; set; }

            public DocumentCacheEntry(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option)
                : base(applicationInfo, documentInfo, option)
            {
                // Stores the handle at creation so that IsCurrentFor can compare it with later
                // windows.
                WindowHandle = applicationInfo.WindowHandle;
            }

            public bool IsCurrentFor(ApplicationInfo applicationInfo)
            {
                // An entry is current only when the base's up-to-date check passes, the window
                // handle is unchanged and the base's match check on the new info passes; any
                // failure returns false.
                if (base.IsUpToDate())
                {
                    if (applicationInfo.WindowHandle.Equals(WindowHandle))
                        return base.IsMatch(applicationInfo);
                }

                return false;
            }
        }
    }
}
