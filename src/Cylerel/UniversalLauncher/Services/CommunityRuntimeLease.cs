using System.Diagnostics;
using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

// Cross-process roles on one client root, kept as file locks under <root>/.synotec-runtime/
// (FileShare.None takes an exclusive lock, FileShare.Read a shared one; flock on Linux):
//   writer.lock  exclusive while a launcher holds the writable role;
//   reader.lock  exclusive for the writer, shared by every launcher in the reader role,
//                so a writer is refused while any reader holds the client;
//   slot-<id>.lock  exclusive, held by the bridge that runs the slot's game;
//   slot-<id>.pid   the bridge's pid and its game's pid, separated by white space.
public sealed class CommunityRuntimeLease : IDisposable
{
    private readonly string _runtime;
    private FileStream? _writer;
    private FileStream? _reader;

    public CommunityRuntimeLease(string root, IEnumerable<CommunityInstanceSlot> slots)
    {
        _runtime = Path.Combine(Path.GetFullPath(root), ClientManifestService.RuntimeDirectory);
        CheckPath(_runtime);
        Directory.CreateDirectory(_runtime);
        _writer = TryLock("writer.lock", FileShare.None);
        if (_writer is not null)
        {
            _reader = TryLock("reader.lock", FileShare.None);
            if (_reader is not null) return;
            _writer.Dispose();
            _writer = null;
        }
        _reader = TryLock("reader.lock", FileShare.Read)
            ?? throw new InvalidOperationException("另一个登录器正在更新此客户端，请稍后再试。");
    }

    public bool CanWrite => _writer is not null;

    public void RequireWrite()
    {
        if (!CanWrite)
            throw new InvalidOperationException("此客户端正被其他登录器或运行中的游戏使用，无法更新；请先退出所有游戏后重试。");
    }

    public void BecomeReader()
    {
        if (_writer is null) return;
        // Still holding writer.lock, so no other launcher can take reader.lock exclusively meanwhile.
        _reader?.Dispose();
        _reader = TryLock("reader.lock", FileShare.Read)
            ?? throw new InvalidOperationException("无法切换到只读运行状态。");
        _writer.Dispose();
        _writer = null;
    }

    public bool SlotIsFree(int slotId)
    {
        using var slot = TryLock($"slot-{slotId}.lock", FileShare.None);
        return slot is not null;
    }

    public void EnsureProcesses(IEnumerable<CommunityInstanceSlot> slots, bool closeExisting)
    {
        var held = slots.Select(s => s.SlotId).Where(id => !SlotIsFree(id)).ToArray();
        if (held.Length == 0) return;
        if (!closeExisting)
            throw new InvalidOperationException("此客户端仍有游戏在运行，请先退出游戏。");
        foreach (var id in held)
        {
            var pidPath = Path.Combine(_runtime, $"slot-{id}.pid");
            CheckPath(pidPath);
            if (!File.Exists(pidPath)) continue;
            foreach (var text in File.ReadAllText(pidPath).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(text, out var pid)) continue;
                try
                {
                    using var process = Process.GetProcessById(pid);
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (held.Any(id => !SlotIsFree(id)))
        {
            if (DateTime.UtcNow >= deadline)
                throw new InvalidOperationException("无法关闭此客户端正在运行的游戏，请手动退出游戏后重试。");
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _writer, null)?.Dispose();
        Interlocked.Exchange(ref _reader, null)?.Dispose();
    }

    public static void CheckPath(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            var info = new FileInfo(current);
            if (info.LinkTarget is not null || (info.Exists || Directory.Exists(current))
                && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("路径不能是符号链接或重解析点：" + current);
        }
    }

    private FileStream? TryLock(string name, FileShare share)
    {
        var path = Path.Combine(_runtime, name);
        CheckPath(path);
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate,
                share == FileShare.None ? FileAccess.ReadWrite : FileAccess.Read, share);
        }
        // Windows reports a sharing violation (32/33), Linux the flock EWOULDBLOCK errno (11).
        catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33 || OperatingSystem.IsLinux() && exception.HResult == 11)
        {
            return null;
        }
    }
}
