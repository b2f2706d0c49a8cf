/*
 * Runs one extra game client instance in a free community slot, from validation through launch.
 * RunAsync validates the profile, waits until the catalog and admission checks pass, and takes a
 * launch gate and a runtime lease. It then fetches and checks the client manifest, updates files
 * if needed, and picks the lowest free slot. After it prepares the slot's elevated bridge, it logs
 * in with a one-time grant and commits the ticket to start the game. ValidateSlots,
 * ValidateManifest, Require and ValidateTicket throw InvalidDataException on any mismatch, so a
 * bad profile, manifest or ticket stops the launch before the game starts.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using Cylerel.GameHub.Services;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.CommunityCore;

internal static class MultiInstanceCoordinator
{
    internal static async Task RunAsync(
        ConfigService configs,
        ServerProfile profile,
        string root,
        Func<long, CancellationToken, Task<string>> issueGrant,
        Action<string>? status,
        Action? started,
        CancellationToken token)
    {
        // Checked first so a profile with the wrong slot layout or identity fails before any
        // network wait.
        ValidateSlots(profile);
        using var http = new HttpClient(CommunityTransport.CreateHandler(false)) { Timeout = TimeSpan.FromMinutes(30) };
        var directory = new DynamicCatalogService(http);
        var admission = new ZoneAdmissionStatusService(http);
        await Coordinator.AwaitOnlineAsync(
            ct => directory.LoadAsync(Coordinator.Channel, ct),
            (state, ct) => admission.IsCurrentClientAllowedAsync(profile, state.Status, ct),
            status,
            TimeSpan.FromSeconds(45),
            Task.Delay,
            token).ConfigureAwait(false);
        using var gate = await ClientLaunchGateLease.AcquireAsync(
            Path.Combine(root, ClientManifestService.RuntimeDirectory, "launch"),
            TimeSpan.FromSeconds(150), token).ConfigureAwait(false);
        using var lease = new CommunityRuntimeLease(root, profile.Launch.CommunityInstanceSlots);
        var manifests = new ClientManifestService(http);
        var settings = configs.LoadUserSettings();
        settings.ManifestGenerations ??= new();
        // Interrupted updates are recovered only when this lease may write; otherwise the files
        // are left as found.
        if (lease.CanWrite) { lease.RequireWrite(); ClientManifestService.RecoverInterruptedUpdates(root); }
        status?.Invoke("正在校验多开客户端");
        var manifest = await manifests.FetchAsync(profile, token).ConfigureAwait(false);
        ValidateManifest(profile, manifest);
        // If no generation was stored, this check is skipped; a stored generation of 5 and a
        // fetched manifest of 4 throws here.
        if (settings.ManifestGenerations.TryGetValue(manifest.ProductId, out var prior) && manifest.Generation < prior)
        { throw new InvalidDataException("客户端清单版本已回退，请稍后重试。"); }
        var integrity = await ClientManifestService.CheckAsync(manifest, root, token: token).ConfigureAwait(false);
        if (!integrity.IsCurrent)
        {
            // The update runs under the write lease with closeExisting: true passed for every
            // configured slot.
            lease.RequireWrite(); lease.EnsureProcesses(profile.Launch.CommunityInstanceSlots, closeExisting: true);
            status?.Invoke("正在更新多开客户端；完成后自动启动");
            integrity = await manifests.UpdateAsync(profile, manifest, integrity, root, token: token).ConfigureAwait(false);
            if (!integrity.IsCurrent) { throw new InvalidDataException("更新后的多开客户端校验不一致。"); }
        }
        // When TryGetValue found nothing, prior is 0, so any positive generation is saved the
        // first time.
        if (manifest.Generation > prior)
        {
            settings.ManifestGenerations[manifest.ProductId] = manifest.Generation;
            configs.SaveUserSettings(settings);
        }
        // Slots are tried in SlotId order, so with slots 1 and 2 both free, slot 1 is used.
        var slot = profile.Launch.CommunityInstanceSlots.OrderBy(s => s.SlotId).FirstOrDefault(s => lease.SlotIsFree(s.SlotId))
            ?? throw new InvalidOperationException("这个客户端已经打开两个游戏，请先退出其中一个再启动。");
        // The lease switches to reader before the integrity session and the bridge are opened.
        lease.BecomeReader();
        using var immutable = await ClientManifestService.AcquireIntegritySessionAsync(manifest, root, token: token).ConfigureAwait(false);
        var target = ConfigService.ResolveInsideGameRoot(root, slot.Directory);
        // A slot directory that still holds either of these two executables is rejected rather
        // than launched.
        foreach (var name in new[] { "patcher.exe", "PTUpdate.exe" })
        { if (File.Exists(Path.Combine(target, name))) { throw new InvalidDataException("多开目录中含有旧启动程序，请修复客户端。"); } }
        status?.Invoke("正在准备游戏权限；如 Windows 显示授权窗口，请确认");
        using var bridge = await PrinolorElevatedBridgeSession.PrepareAsync(
            Path.Combine(target, "Prinolor.AuthBridge.exe"), target, Process.Start, token, slot.SlotId).ConfigureAwait(false);
        immutable.ThrowIfViolated();
        // Once the bridge is prepared the chosen slot must show as taken; if it still reads free,
        // the launch stops.
        if (lease.SlotIsFree(slot.SlotId))
        { throw new InvalidDataException("启动桥没有保持本次多开槽位。"); }
        // The launch gate is released here, before login, and not held until RunAsync returns.
        gate.Dispose();
        status?.Invoke("正在使用所选社区账号进入游戏");
        var grant = await issueGrant(profile.Login.ClientGeneration, token).ConfigureAwait(false);
        using var authHttp = PrinolorDirectAuthTransport.CreateClient();
        AuthResult auth;
        try { auth = await new AuthService(authHttp).LoginCommunityAsync(profile, profile.Login.ClientGeneration, grant, token).ConfigureAwait(false); }
        finally { grant = null!; }
        if (!auth.Success) { throw new InvalidOperationException(auth.Message); }
        var (accountId, sessionId, expiresAtUtc) = ValidateTicket(auth, profile.Login.ClientGeneration);
        // The integrity session is checked once more after login, then closed before the bridge
        // commits the ticket.
        immutable.ThrowIfViolated();
        immutable.Dispose();
        using var gameProcess = await bridge.CommitAsync(accountId, sessionId, expiresAtUtc, () => DateTimeOffset.UtcNow, token).ConfigureAwait(false);
        started?.Invoke();
        status?.Invoke($"已启动第 {slot.SlotId} 个游戏，正在连接");
        // Polls up to 16 times at 500 ms, about 8 seconds. A nonzero exit code in that window
        // throws, and exit code 0 returns. A process still running after the last poll also
        // returns normally.
        for (var i = 0; i < 16; i++)
        {
            if (gameProcess.HasExited)
            {
                if (gameProcess.ExitCode != 0)
                { throw new InvalidOperationException($"本次游戏启动未完成（启动代码 {gameProcess.ExitCode}），请重新点击登录。"); }
                return;
            }
            await Task.Delay(500, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every configured value must match the fixed identity, and each allowlisted slot must appear
    /// exactly once. SingleOrDefault throws when two configured slots share an Id.
    /// </summary>
    internal static void ValidateSlots(ServerProfile profile)
    {
        if (profile.Launch.MaxConcurrentClients != 2 ||
            profile.Launch.CommunityInstanceSlots.Count != 2 ||
            profile.Login.ClientGeneration != 2026110401L ||
            profile.PatchFiles.Count != 0 ||
            profile.GameGateway != "203.0.113.40:3100" ||
            !GameLaunchService.HasValidPrinolorLoginIdentity(profile))
        { throw new InvalidDataException("鼎晟多开配置身份或槽位数量不匹配。"); }
        foreach (var known in PrinolorNativeSlotAllowlist.Slots)
        {
            var configured = profile.Launch.CommunityInstanceSlots.SingleOrDefault(s => s.SlotId == known.Id)
                ?? throw new InvalidDataException("缺少受信任的多开槽位。");
            // Directory names are compared exactly, while the two hashes are compared without
            // regard to case.
            if (configured.Directory != known.Directory || !SameHash(configured.BridgeSha256, known.BridgeHash) || !SameHash(configured.PliSha256, known.PliHash))
            { throw new InvalidDataException("多开槽位路径或原生组件哈希不匹配。"); }
        }
    }

    /// <summary>
    /// Re-runs ValidateSlots so the manifest is never matched against an unchecked profile.
    /// </summary>
    internal static void ValidateManifest(ServerProfile profile, ClientManifestDocument manifest)
    {
        ValidateSlots(profile);
        if (manifest.ProductId != Coordinator.Product || manifest.Generation < profile.ClientManifest.MinimumGeneration)
        { throw new InvalidDataException("多开资源清单产品或世代不匹配。"); }
        var target = profile.Launch.Windows11;
        var auth002 = target.Auth002Resources;
        // The package path must start with game/dpk/ (case-sensitive) and end with .spk (any
        // case).
        if (auth002.ContractId != "prinolor-auth002-elevated-bridge-v2" ||
            !auth002.PackagePath.StartsWith("game/dpk/", StringComparison.Ordinal) ||
            !auth002.PackagePath.EndsWith(".spk", StringComparison.OrdinalIgnoreCase))
        { throw new InvalidDataException("多开启动资源绑定无效。"); }
        Require(manifest, auth002.PackagePath, auth002.PackageSha256);
        foreach (var slot in profile.Launch.CommunityInstanceSlots)
        {
            Require(manifest, slot.Directory + "/Prinolor.AuthBridge.exe", slot.BridgeSha256);
            Require(manifest, slot.Directory + "/dj2.exe", "40208a84462e6223e02c498bedeef0d7b010e5ae202733769a7db5b8a7bd6adf");
            Require(manifest, slot.Directory + "/PLI.dll", slot.PliSha256);
            // Each slot directory needs a managed root that rejects unlisted files and enforces
            // both .exe and .dll. A trailing slash on the root path is ignored.
            if (!manifest.ManagedRoots.Any(r => r.RelativePath.TrimEnd('/') == slot.Directory && r.RejectUnlisted &&
                r.EnforcedExtensions.Any(e => e.Equals(".exe", StringComparison.OrdinalIgnoreCase)) &&
                r.EnforcedExtensions.Any(e => e.Equals(".dll", StringComparison.OrdinalIgnoreCase))))
            { throw new InvalidDataException("多开启动目录缺少签名文件白名单保护。"); }
            foreach (var expected in target.RequiredFileSha256)
            {
                var file = Path.GetFileName(expected.Key);
                // PLI.dll is skipped here because its per-slot hash was already required above.
                if (file.Equals("PLI.dll", StringComparison.OrdinalIgnoreCase)) { continue; }
                // Each key must sit directly in that directory:
                // game/release_prinolor_auth002/a.dll passes, while
                // game/release_prinolor_auth002/x/a.dll throws.
                if (!expected.Key.StartsWith("game/release_prinolor_auth002/", StringComparison.Ordinal) ||
                    expected.Key["game/release_prinolor_auth002/".Length..].Contains('/'))
                { throw new InvalidDataException("多开依赖必须来自受信任的鼎晟启动目录。"); }
                // The dependency is required under the slot's own directory by file name, with the
                // configured hash.
                Require(manifest, slot.Directory + "/" + file, expected.Value);
            }
        }
    }

    private static void Require(ClientManifestDocument manifest, string path, string hash)
    {
        // Paths match without regard to case, and SingleOrDefault throws if two manifest entries
        // match.
        var file = manifest.Files.SingleOrDefault(f => f.RelativePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        // The expected hash must be exactly 64 hex characters. The file must exist with the
        // Immutable policy and an equal hash, ignoring case.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit) || file is null || file.Policy != ClientManifestPolicies.Immutable || !SameHash(file.Sha256, hash))
        { throw new InvalidDataException("签名多开清单缺少匹配的受保护文件：" + path); }
    }

    private static bool SameHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    internal static (string AccountId, string SessionId, DateTimeOffset ExpiresAtUtc) ValidateTicket(AuthResult auth, long generation)
    {
        // The token must have the form account|session|generation. For example, 12345, a
        // 32-character session and 2026110401 passes when generation is 2026110401.
        var parts = auth.Token.Split('|');
        // The account must be 1 to 20 ASCII digits, and the session exactly 32 ASCII letters,
        // digits, '-' or '_'. The generation must match its invariant-culture text, and an expiry
        // must be present.
        if (parts.Length != 3 || parts[0].Length is < 1 or > 20 || !parts[0].All(char.IsAsciiDigit) ||
            parts[1].Length != 32 || !parts[1].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ||
            parts[2] != generation.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
            auth.TicketExpiresAtUtc is not { } expires)
        { throw new InvalidDataException("社区进服票据格式、世代或有效期无效。"); }
        return (parts[0], parts[1], expires);
    }
}
