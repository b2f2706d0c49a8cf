/*
 * Keeps file streams open and file watchers running for the length of a game launch. It records
 * the first reported change as a violation and kills the attached process tree. Attach checks for
 * a violation before and after registering the exit handler, so a report that arrives during
 * registration still fails the launch. When the process exits, the session disposes itself and
 * then passes the process id to the exit callback. One lock guards all shared state.
 */
using System.Diagnostics;
using System.IO;

namespace Cylerel.UniversalLauncher.Services;

public sealed class ClientIntegritySession : IDisposable
{
    /// <summary>
    /// The caller hands these streams over, and the session disposes them in Dispose.
    /// </summary>
    private readonly List<FileStream> _lockedFiles;
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly object _gate = new();
    private Process? _process;
    private Action<int>? _onProcessExited;
    private string? _violation;
    private bool _disposed;

    internal ClientIntegritySession(List<FileStream> lockedFiles)
    {
        _lockedFiles = lockedFiles;
    }

    /// <summary>
    /// If the session is already disposed, the watcher is disposed here too, so the caller must not
    /// reuse it after the exception.
    /// </summary>
    internal void AddWatcher(FileSystemWatcher watcher)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                watcher.Dispose();
                throw new ObjectDisposedException(nameof(ClientIntegritySession));
            }

            _watchers.Add(watcher);
        }
    }

    /// <summary>
    /// Only the first reason is kept. Later reports, and reports made after disposal, are ignored.
    /// </summary>
    internal void ReportViolation(string reason)
    {
        Process? process;
        lock (_gate)
        {
            if (_disposed || _violation is not null)
            {
                return;
            }

            _violation = reason;
            process = _process;
        }

        AppLog.Error($"Client integrity session violated: {reason}");
        if (process is null)
        {
            return;
        }

        // The process may exit between the HasExited check and Kill, so failures are logged, not
        // thrown.
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("Failed to stop integrity-violated game process", exception);
        }
    }

    public void ThrowIfViolated()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_violation is not null)
            {
                throw new InvalidDataException($"客户端在启动期间发生变化：{_violation}");
            }
        }
    }

    public void Attach(Process process, Action<int> onProcessExited)
    {
        ThrowIfViolated();

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_process is not null)
            {
                throw new InvalidOperationException("完整性会话已经绑定游戏进程。");
            }

            _process = process;
            _onProcessExited = onProcessExited;
            // Exited is raised only when this is set.
            process.EnableRaisingEvents = true;
            process.Exited += Process_Exited;
        }

        // Re-check after registration in case a violation was reported in the meantime.
        ThrowIfViolated();
    }

    private void Process_Exited(object? sender, EventArgs e)
    {
        int processId;
        Action<int>? callback;
        lock (_gate)
        {
            // The id is read before Dispose clears _process. A value of 0 means no process was
            // attached, so the callback is skipped.
            processId = _process?.Id ?? 0;
            callback = _onProcessExited;
        }

        // Streams and watchers are released before the callback runs.
        Dispose();
        if (processId != 0 && callback is not null)
        {
            callback(processId);
        }
    }

    public void Dispose()
    {
        List<FileSystemWatcher> watchers;
        List<FileStream> lockedFiles;
        Process? process;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The items are copied under the lock so they can be disposed outside it.
            watchers = [.. _watchers];
            lockedFiles = [.. _lockedFiles];
            process = _process;
            _watchers.Clear();
            _lockedFiles.Clear();
            _process = null;
            _onProcessExited = null;
        }

        foreach (var watcher in watchers)
        {
            watcher.Dispose();
        }

        foreach (var stream in lockedFiles)
        {
            stream.Dispose();
        }

        process?.Dispose();
    }
}
