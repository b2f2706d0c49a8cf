/*
 * Installs a staged GameHub release from a JSON plan. Run validates the plan first, then waits for
 * the main process to exit. Under a named cross-process mutex it verifies the staged files and
 * copies them over InstallRoot. Apply keeps rollback copies of the files it overwrites and
 * rewrites journal.json after each step, so the journal on disk shows how far the copy got. After
 * a successful apply, Run launches the entry point and waits for a health token file, rolling back
 * from the journal if it never appears. Finish writes the outcome to receipt.json.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Cylerel.GameHub.Updater;

/// <summary>
/// Written to journal.json after every step of Apply. State moves from "Applying" to "Applied", or
/// to RolledBack/RollbackFailed once RollBack runs.
/// </summary>
public sealed class UpdateJournal
{
    public int SchemaVersion { get; set; } = 1;
    public string State { get; set; } = string.Empty;
    public List<UpdateJournalFile> Files { get; set; } = [];
}

public sealed class UpdateJournalFile
{
    public string RelativePath { get; set; } = string.Empty;
    /// <summary>
    /// Chooses the rollback action: when true the backup copy is restored, and when false the
    /// installed file is deleted.
    /// </summary>
    public bool HadOriginal { get; set; }
    /// <summary>
    /// True when the existing file already matched the planned size and SHA-256, so it was neither
    /// backed up nor copied.
    /// </summary>
    public bool SkippedUnchanged { get; set; }
    /// <summary>
    /// Set only after the staged copy landed, and RollBack undoes only entries with this flag.
    /// </summary>
    public bool Replaced { get; set; }
}

public sealed record UpdateApplyResult(string RollbackPath, string JournalPath);

/// <summary>
/// Raised by Apply after it has already attempted a rollback; Run turns RollbackSucceeded into a
/// RolledBack or RollbackFailed receipt.
/// </summary>
public sealed class UpdateApplyException(
    string message,
    string rollbackPath,
    bool rollbackSucceeded,
    Exception innerException)
    : Exception(message, innerException)
{
    public string RollbackPath { get; } = rollbackPath;
    public bool RollbackSucceeded { get; } = rollbackSucceeded;
}

// Applies a staged GameHub release; journal.json, receipt.json and rollback-<generation>/ live under the plan's StateRoot.
internal sealed class UpdateInstaller
{
    /// <summary>
    /// Status values for the receipt; RolledBack and RollbackFailed are also reused as journal
    /// states.
    /// </summary>
    public const string Succeeded = "Succeeded", Refused = "Refused", Failed = "Failed", RolledBack = "RolledBack", RollbackFailed = "RollbackFailed";
    public const string MetadataFileName = "gamehub-release.json", JournalFileName = "journal.json", ReceiptFileName = "receipt.json";

    /// <summary>
    /// WaitTimeout bounds the wait for the main process to exit, the mutex wait and the wait after
    /// killing an unhealthy process; HealthTimeout bounds the wait for the token.
    /// </summary>
    public TimeSpan WaitTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan HealthTimeout { get; init; } = TimeSpan.FromSeconds(60);

    // Reads the plan (InvalidDataException when it can't), applies it and writes the receipt when StateRoot is usable.
    public GameHubUpdateReceipt Run(string planPath)
    {
        // Sits outside the try blocks, so an unreadable plan throws out of Run and no receipt is
        // written.
        var plan = ReadJson(planPath, UpdaterJsonContext.Default.GameHubUpdateApplyPlan);
        var receipt = new GameHubUpdateReceipt { Generation = plan.Generation, Version = plan.Version };
        try
        {
            CheckPlan(plan);
        }
        catch (InvalidDataException exception)
        {
            // A refused plan returns before any process wait or file change.
            return Finish(plan, receipt, Refused, exception.Message);
        }
        try
        {
            WaitForExit(plan.MainProcessId);
            var result = WithBarrier(() =>
            {
                Verify(plan);
                return Apply(plan);
            });
            receipt.RollbackPath = result.RollbackPath;
            // The Succeeded receipt is written before the restart, and a failed health check
            // overwrites the same receipt.json with the rollback result.
            Finish(plan, receipt, Succeeded, $"已更新到 {plan.Version}（第 {plan.Generation} 代）。");
            if (StartAndWaitForToken(plan))
                return receipt;
            // Re-reads the journal from disk, which holds the Replaced flags Apply persisted.
            var journal = ReadJson(result.JournalPath, UpdaterJsonContext.Default.UpdateJournal);
            var restored = WithBarrier(() => RollBack(plan.InstallRoot, journal, result.RollbackPath, result.JournalPath));
            return Finish(plan, receipt, restored ? RolledBack : RollbackFailed,
                $"重新启动的社区中心未在 {HealthTimeout.TotalSeconds:0.#} 秒内留下启动标记，{(restored ? "已回滚" : "回滚失败")}。");
        }
        catch (UpdateApplyException exception)
        {
            receipt.RollbackPath = exception.RollbackPath;
            return Finish(plan, receipt, exception.RollbackSucceeded ? RolledBack : RollbackFailed, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or TimeoutException)
        {
            return Finish(plan, receipt, Failed, exception.Message);
        }
    }

    /// <summary>
    /// Every check runs before any file is touched; a failure becomes a Refused receipt in Run.
    /// </summary>
    internal static void CheckPlan(GameHubUpdateApplyPlan plan)
    {
        if (plan.ChannelId != UpdateConstants.ChannelId)
            throw new InvalidDataException($"更新计划的通道不符：{plan.ChannelId}");
        if (plan.EntryPoint is not ("" or UpdateConstants.EntryPoint))
            throw new InvalidDataException($"更新计划的入口程序不符：{plan.EntryPoint}");
        if (plan.Generation <= 0 || plan.Version.Length == 0)
            throw new InvalidDataException("更新计划缺少版本或代数。");
        foreach (var root in new[] { plan.InstallRoot, plan.StagingRoot, plan.StateRoot, plan.HealthTokenPath })
            if (!Path.IsPathFullyQualified(root))
                throw new InvalidDataException($"更新计划中的路径必须是完整路径：{root}");
        if (plan.Files.Count == 0 || !plan.Files.Any(file => file.RelativePath == MetadataFileName))
            throw new InvalidDataException($"更新计划缺少 {MetadataFileName}。");
        // Duplicates are compared case-insensitively, so "App.dll" and "app.dll" are rejected
        // together.
        if (plan.Files.DistinctBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase).Count() != plan.Files.Count)
            throw new InvalidDataException("更新计划中有重复的文件。");
        foreach (var file in plan.Files)
        {
            // Checked against both roots, so a path may escape neither the install nor the staging
            // directory.
            Inside(plan.InstallRoot, file.RelativePath);
            Inside(plan.StagingRoot, file.RelativePath);
            // Requires exactly 64 hex digits in either case, because Matches compares hashes
            // ignoring case.
            if (file.Size < 0 || file.Sha256.Length != 64 || !file.Sha256.All(char.IsAsciiHexDigit))
                throw new InvalidDataException($"更新计划中的文件校验信息无效：{file.RelativePath}");
        }
    }

    internal static string Inside(string root, string relativePath)
    {
        // The appended separator stops sibling prefixes: with root C:\Games\Hub, "..\HubX\a.dll"
        // resolves to C:\Games\HubX\a.dll, which does not start with "C:\Games\Hub\" and is
        // rejected.
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (relativePath.Length == 0 || Path.IsPathRooted(relativePath) || !path.StartsWith(fullRoot, StringComparison.Ordinal))
            throw new InvalidDataException($"更新文件路径越出目录：{relativePath}");
        return path;
    }

    static void Verify(GameHubUpdateApplyPlan plan)
    {
        foreach (var file in plan.Files)
        {
            var staged = Inside(plan.StagingRoot, file.RelativePath);
            if (!File.Exists(staged))
                throw new InvalidDataException($"暂存文件缺失：{file.RelativePath}");
            if (!Matches(staged, file))
                throw new InvalidDataException($"暂存文件的大小或 SHA-256 与更新计划不符：{file.RelativePath}");
        }
        // The staged metadata must repeat the plan's generation and version and the fixed channel
        // and entry point.
        var metadata = ReadJson(Inside(plan.StagingRoot, MetadataFileName), UpdaterJsonContext.Default.GameHubReleaseMetadata);
        if (metadata.ChannelId != UpdateConstants.ChannelId || metadata.Generation != plan.Generation
            || metadata.Version != plan.Version || metadata.EntryPoint != UpdateConstants.EntryPoint)
            throw new InvalidDataException($"暂存的 {MetadataFileName} 与更新计划不符。");
    }

    static UpdateApplyResult Apply(GameHubUpdateApplyPlan plan)
    {
        var rollbackPath = Path.Combine(plan.StateRoot, $"rollback-{plan.Generation}");
        var journalPath = Path.Combine(plan.StateRoot, JournalFileName);
        var journal = new UpdateJournal { State = "Applying" };
        try
        {
            // Backups left from an earlier attempt at the same generation are removed so they
            // cannot be restored by mistake.
            if (Directory.Exists(rollbackPath))
                Directory.Delete(rollbackPath, true);
            Directory.CreateDirectory(rollbackPath);
            foreach (var file in plan.Files)
            {
                var target = Inside(plan.InstallRoot, file.RelativePath);
                // The entry is added before copying, so a failure mid-file still leaves it in the
                // journal with Replaced false.
                var entry = new UpdateJournalFile { RelativePath = file.RelativePath, HadOriginal = File.Exists(target) };
                journal.Files.Add(entry);
                entry.SkippedUnchanged = entry.HadOriginal && Matches(target, file);
                if (entry.HadOriginal && !entry.SkippedUnchanged)
                    CopyOver(target, Inside(rollbackPath, file.RelativePath));
                // Persisted after the backup is made and before the target is overwritten.
                WriteJson(journalPath, journal, UpdaterJsonContext.Default.UpdateJournal);
                if (entry.SkippedUnchanged)
                    continue;
                CopyOver(Inside(plan.StagingRoot, file.RelativePath), target);
                entry.Replaced = true;
                WriteJson(journalPath, journal, UpdaterJsonContext.Default.UpdateJournal);
            }
            journal.State = "Applied";
            WriteJson(journalPath, journal, UpdaterJsonContext.Default.UpdateJournal);
            return new UpdateApplyResult(rollbackPath, journalPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Uses the in-memory journal, whose Replaced flags mark exactly the files already
            // overwritten.
            var restored = RollBack(plan.InstallRoot, journal, rollbackPath, journalPath);
            throw new UpdateApplyException($"替换文件失败，{(restored ? "已回滚" : "回滚失败")}：{exception.Message}", rollbackPath, restored, exception);
        }
    }

    static bool RollBack(string installRoot, UpdateJournal journal, string rollbackPath, string journalPath)
    {
        var restored = true;
        // Undoes entries in reverse order and keeps going after a failure, so one stuck file does
        // not stop the others from being restored.
        foreach (var entry in Enumerable.Reverse(journal.Files).Where(entry => entry.Replaced))
        {
            try
            {
                var target = Inside(installRoot, entry.RelativePath);
                if (entry.HadOriginal)
                    CopyOver(Inside(rollbackPath, entry.RelativePath), target);
                else
                    File.Delete(target);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                restored = false;
            }
        }
        journal.State = restored ? RolledBack : RollbackFailed;
        try
        {
            WriteJson(journalPath, journal, UpdaterJsonContext.Default.UpdateJournal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A journal that cannot be saved also counts as a failed rollback.
            restored = false;
        }
        return restored;
    }

    // Starts the installed EntryPoint with "--health-token <HealthTokenPath>" and waits for that file to appear.
    bool StartAndWaitForToken(GameHubUpdateApplyPlan plan)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(plan.HealthTokenPath)!);
        // Removes any earlier token so a stale file cannot pass the check; deleting a missing file
        // does not throw.
        File.Delete(plan.HealthTokenPath);
        var start = new ProcessStartInfo(Path.Combine(plan.InstallRoot, UpdateConstants.EntryPoint))
        {
            UseShellExecute = false,
            WorkingDirectory = plan.InstallRoot,
        };
        start.ArgumentList.Add("--health-token");
        start.ArgumentList.Add(plan.HealthTokenPath);
        Process? process;
        try
        {
            process = Process.Start(start);
        }
        catch (Win32Exception)
        {
            // A launch failure, such as a missing executable, is treated like an unhealthy start
            // and leads to rollback.
            return false;
        }
        using (process)
        {
            var clock = Stopwatch.StartNew();
            while (!File.Exists(plan.HealthTokenPath))
            {
                if (clock.Elapsed >= HealthTimeout)
                {
                    // The pattern also covers a null process; Kill(true) ends the whole process
                    // tree.
                    if (process is { HasExited: false })
                    {
                        process.Kill(true);
                        process.WaitForExit(WaitTimeout);
                    }
                    return false;
                }
                // Polls every 100 ms; a process that exits without writing the token still costs
                // the full HealthTimeout.
                Thread.Sleep(100);
            }
            return true;
        }
    }

    void WaitForExit(int processId)
    {
        // A non-positive id means there is no process to wait for.
        if (processId <= 0)
            return;
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no such process is running, which is
            // treated as already exited.
            return;
        }
        using (process)
            if (!process.WaitForExit(WaitTimeout))
                throw new TimeoutException("社区中心主程序没有退出，无法更新。");
    }

    T WithBarrier<T>(Func<T> action)
    {
        // A named mutex is visible to other processes, so concurrent updaters are serialized.
        using var barrier = new Mutex(false, UpdateConstants.UpdateBarrierName);
        try
        {
            if (!barrier.WaitOne(WaitTimeout))
                throw new TimeoutException("另一个更新正在进行。");
        }
        catch (AbandonedMutexException)
        {
            // The previous holder died; the barrier is now held by this thread.
        }
        try
        {
            return action();
        }
        finally
        {
            // Runs whether the mutex was acquired normally or through the abandoned case, both of
            // which give this thread ownership.
            barrier.ReleaseMutex();
        }
    }

    static GameHubUpdateReceipt Finish(GameHubUpdateApplyPlan plan, GameHubUpdateReceipt receipt, string status, string message)
    {
        receipt.Status = status;
        receipt.Message = message;
        receipt.CompletedUtc = DateTimeOffset.UtcNow;
        // Without a fully qualified StateRoot, the receipt is only returned, never saved.
        if (Path.IsPathFullyQualified(plan.StateRoot))
            WriteJson(Path.Combine(plan.StateRoot, ReceiptFileName), receipt, UpdaterJsonContext.Default.GameHubUpdateReceipt);
        return receipt;
    }

    static bool Matches(string path, GameHubUpdatePlanFile file)
    {
        // The cheap length check comes first, so a file with the wrong size is never hashed.
        if (new FileInfo(path).Length != file.Size)
            return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    static void CopyOver(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Copying to a sibling file and then moving it over the target means the target is
        // replaced by a complete copy; a leftover temp file is overwritten.
        var temporary = target + ".update-tmp";
        File.Copy(source, temporary, true);
        File.Move(temporary, target, true);
    }

    static T ReadJson<T>(string path, JsonTypeInfo<T> type)
    {
        try
        {
            // A JSON "null" document deserializes to null and is reported as empty content.
            return JsonSerializer.Deserialize(File.ReadAllBytes(path), type) ?? throw new InvalidDataException($"文件内容为空：{path}");
        }
        catch (JsonException exception)
        {
            // Wrapping JsonException lets Run's InvalidDataException handling cover malformed
            // files.
            throw new InvalidDataException($"文件格式无效：{path}", exception);
        }
    }

    static void WriteJson<T>(string path, T value, JsonTypeInfo<T> type)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Same write-then-move pattern as CopyOver, so readers never see a half-written JSON file.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, type));
        File.Move(temporary, path, true);
    }
}
