/*
 * Supplies the plumbing for launching and updating a community client. A record bundles the
 * delegates that check connectivity, fetch and apply the manifest, read and write a generation
 * number, and prepare a launch bridge. The native bridge sends a game ticket through an elevated
 * session and then watches the process it gets back. The generation store keeps one JSON file per
 * product and install root, and it refuses to move the stored number backwards.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Cylerel.UniversalLauncher.Models;

namespace Cylerel.CommunityCore;

internal sealed record ScopedLaunchOperations(
    Func<CancellationToken, Task> CheckOnline,
    Func<CancellationToken, Task<ClientManifestDocument>> FetchManifest,
    Func<ClientManifestDocument, ClientIntegrityReport, CancellationToken, Task<ClientIntegrityReport>> UpdateManifest,
    Func<long> ReadGeneration,
    Action<long> WriteGeneration,
    Func<Cylerel.UniversalLauncher.Services.VerifiedCommunitySlot, CancellationToken, Task<IScopedLaunchBridge>> PrepareBridge,
    IProgress<ClientManifestProgress>? CheckManifestProgress = null);

public sealed record CommunityClientUpdateProgress(int Percentage, string CurrentFile, long ProcessedBytes, long TotalBytes, string Stage = "补齐");

internal sealed class NativeScopedLaunchBridge : IScopedLaunchBridge
{
    private Cylerel.UniversalLauncher.Services.PrinolorElevatedBridgeSession session;
    private Process? _owned;
    public NativeScopedLaunchBridge(Cylerel.UniversalLauncher.Services.PrinolorElevatedBridgeSession session) => this.session = session;
    /// <summary>
    /// The session returns a process, which is kept for ObserveAsync, so this call must come first.
    /// The outcome is confirmed only when the session reports that the commit was acknowledged.
    /// </summary>
    public async Task<ScopedLaunchOutcome> CommitAsync(Cylerel.UniversalLauncher.Services.ScopedGameTicket ticket, Action beforeCommit, CancellationToken ct)
    {
        _owned = await session.CommitAsync(ticket.NumericAccount, ticket.Ticket, ticket.GetLocalBridgeExpiry(), () => DateTimeOffset.UtcNow, ct, beforeCommit);
        return session.CommitAcknowledged ? ScopedLaunchOutcome.StartedConfirmed : ScopedLaunchOutcome.SubmittedUnconfirmed;
    }
    public async Task ObserveAsync(CancellationToken ct)
    {
        if (_owned is null) throw new InvalidOperationException("本次启动尚未提交。");
        // Polls up to 16 times at 500 ms, about 8 seconds. A process still running after that, or
        // cancellation during the wait, ends the method quietly. Only a nonzero exit code throws.
        for (var i = 0; i < 16 && !ct.IsCancellationRequested; i++)
        {
            if (_owned.HasExited)
                if (_owned.ExitCode != 0) throw new InvalidOperationException($"本次游戏启动未完成（代码 {_owned.ExitCode}），请重新点击登录游戏。");
                else return;
            try { await Task.Delay(500, ct); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }
    public void Dispose()
    {
        session.Dispose();
        _owned?.Dispose();
    }
}

internal sealed class ScopedManifestGenerationStore
{
    private readonly string _path;
    private readonly string _product;
    private readonly string _root;

    internal ScopedManifestGenerationStore(string root, string product, string? fixtureDirectory = null)
    {
        // The root is normalized so that "c:\game\" and "C:\Game" resolve to the same key and the
        // same record file.
        _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        _product = product;
        // The file name is the 64-character hex SHA-256 of the product, a newline, and the
        // normalized root.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_product + "\n" + _root)));
        var directory = fixtureDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CylerelUniversalLauncher", "community-manifest-generations");
        Cylerel.UniversalLauncher.Services.CommunityRuntimeLease.CheckPath(directory);
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, name + ".json");
    }

    internal long Read()
    {
        Cylerel.UniversalLauncher.Services.CommunityRuntimeLease.CheckPath(_path);
        // A missing file reads as generation 0. Files larger than 4096 bytes are rejected before
        // they are parsed.
        if (!File.Exists(_path)) return 0;
        if (new FileInfo(_path).Length is < 0 or > 4096) throw new InvalidDataException("客户端版本记录无效。");
        var record = JsonSerializer.Deserialize<GenerationRecord>(File.ReadAllBytes(_path));
        // A record written for another product or root is rejected rather than reused.
        if (record is null || record.ProductId != _product || record.Root != _root || record.Generation <= 0) throw new InvalidDataException("客户端版本记录与所选客户端不一致。");
        return record.Generation;
    }

    internal void Write(long generation)
    {
        // Writing the same generation again passes. Read throws on a corrupt record, so a bad file
        // blocks every write.
        if (generation <= 0 || generation < Read()) throw new InvalidDataException("客户端版本记录不能回退。");
        // The data goes to a uniquely named temp file and is flushed to disk before it is moved
        // over the record. The finally block removes the temp file if the move never happened.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, new GenerationRecord(_product, _root, generation));
                stream.Flush(true);
            }
            Cylerel.UniversalLauncher.Services.CommunityRuntimeLease.CheckPath(_path);
            File.Move(temporary, _path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private sealed record GenerationRecord(string ProductId, string Root, long Generation);
}
