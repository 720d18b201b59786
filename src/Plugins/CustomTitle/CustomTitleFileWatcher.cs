/*
 * Raises Changed when one file is written, created, deleted or renamed, or when its containing
 * directory is renamed to or from its path. Two FileSystemWatchers are rooted one level above that
 * directory: one is filtered to the file name, and the other sees every rename beneath that root.
 * Start rebuilds both under the lock and logs any setup exception instead of throwing it. Stop
 * detaches and disposes both watchers.
 */
using System;
using Finkit.ManicTime.Shared.Logging;
using System.IO;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    private readonly object _lock = new();
    private FileSystemWatcher _watcher;
    private FileSystemWatcher _dirWatcher;

    private readonly string _watchedFile;
    private readonly string _watchedFileName;
    private readonly string _watchedFileOldDirectory;
    private readonly string _watchedFileNewDirectory;

    public event EventHandler Changed = delegate { };

    /// <summary>
    /// For path C:\a\b\t.txt, the old directory is C:\a\b and the watch root is C:\a.
    /// </summary>
    public CustomTitleFileWatcher(string path)
    {
        _watchedFile = path;
        _watchedFileOldDirectory = Path.GetDirectoryName(_watchedFile);
        _watchedFileName = Path.GetFileName(path);
        _watchedFileNewDirectory = Path.GetDirectoryName(_watchedFileOldDirectory);
    }

    public void Start()
    {
        lock (_lock)
            try
            {
                // Stop takes the same lock again, which works because Monitor locks are
                // re-entrant, so earlier watchers are disposed before replacements are created.
                Stop();

                // Rooting at the parent keeps events flowing if the file's directory is renamed or
                // recreated; the name filter can also match same-named files in other subfolders,
                // which WatcherChanged drops by full path.
                _watcher = new FileSystemWatcher(_watchedFileNewDirectory, _watchedFileName)
                {
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = true,
                };
                _watcher.Changed += WatcherChanged;
                _watcher.Created += WatcherChanged;
                _watcher.Deleted += WatcherChanged;
                _watcher.Renamed += WatcherChanged;
                _dirWatcher = new FileSystemWatcher(_watchedFileNewDirectory)
                {
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = true,
                };
                _dirWatcher.Renamed += FileDirRenamed;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= WatcherChanged;
                _watcher.Created -= WatcherChanged;
                _watcher.Renamed -= WatcherChanged;
                _watcher.Deleted -= WatcherChanged;
                _watcher.Dispose();
                _watcher = null;
            }
            if (_dirWatcher != null)
            {
                _dirWatcher.EnableRaisingEvents = false;
                _dirWatcher.Renamed -= FileDirRenamed;
                _dirWatcher.Dispose();
                _dirWatcher = null;
            }
        }
    }

    private void WatcherChanged(object sender, FileSystemEventArgs eventArgs)
    {
        bool isWatchedFile;
        lock (_lock)
        {
            // A null _watcher means Stop has run, so late events are ignored; the event itself is
            // raised outside the lock.
            isWatchedFile = _watcher != null && string.Compare(eventArgs.FullPath, _watchedFile, StringComparison.OrdinalIgnoreCase) == 0;
        }
        if (isWatchedFile)
            FireChanged();
    }

    private void FileDirRenamed(object sender, RenamedEventArgs e)
    {
        // Matches three cases: the directory was renamed away and the file exists at the new
        // location; a directory was renamed to the old name and contains the file; or the watched
        // file itself was renamed.
        if (string.Compare(e.OldFullPath, _watchedFileOldDirectory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _watchedFileName))
            || string.Compare(e.FullPath, _watchedFileOldDirectory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _watchedFileName))
            || string.Compare(e.OldFullPath, _watchedFile, StringComparison.OrdinalIgnoreCase) == 0)
        {
            FireChanged();
        }
    }

    private void FireChanged()
    {
        // Changed starts with an empty delegate, so it is never null even with no subscribers.
        Changed(this, EventArgs.Empty);
    }
}
