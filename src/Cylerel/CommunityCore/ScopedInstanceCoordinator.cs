/*
 * Launches one game instance for a selected community server from a validated client root.
 * RunAsync loads the signed config, applies an optional patch profile whose mirrors also feed
 * manifest fetches, and packs the online check, manifest fetch and update, generation store and
 * elevated bridge setup into a ScopedLaunchOperations bundle. RunVerifiedAsync then runs a fixed
 * sequence: identity and online checks, launch gate, runtime lease, manifest verification and
 * repair, shared-directory migration, slot choice, integrity session, bridge preparation, ticket
 * issue and commit. The identity callback is re-run between the awaited steps. The lease and the
 * prepared bridge are released in finally blocks.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Cylerel.GameHub.Services;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.CommunityCore;

public sealed class ScopedInstanceCoordinator {
    public async Task<ScopedLaunchOutcome> RunAsync(string signedConfigPath,
        CommunityLaunchSelection selection, string gameRoot, string communityId,
        Func<VerifiedCommunityLaunchProfile, CancellationToken, Task<ScopedGameTicket>> issueTicket,
        Action ensureIdentityCurrent, Action<string>? status, Action? onStarted, CancellationToken ct,
        bool allowMaintenance = false,
        IProgress<CommunityClientUpdateProgress>? updateProgress = null,
        IProgress<CommunityClientUpdateProgress>? verifyProgress = null) {
        Coordinator.EnsureSafeInheritedEnvironment();
        var config = new ConfigService(signedConfigPath).LoadConfig();
        // Single throws unless exactly one profile carries the selected server id, so a missing or
        // duplicated id stops the launch before any disk or network work.
        var profile = config.Profiles.Single(p => p.Id == selection.ServerId);
        var root = ValidateRoot(gameRoot);
        // One client serves the patch, catalog and manifest services. It is disposed only when
        // RunAsync returns, which is after RunVerifiedAsync has finished observing the bridge.
        using var http = new HttpClient(CommunityTransport.CreateHandler()) { Timeout = TimeSpan.FromMinutes(30) };
        var patchService = new CommunityPatchProfileService(http);
        var patchStore = new CommunityPatchProfileGenerationStore(root, selection.ProductId);
        CommunityPatchProfileResult patch;
        try {
            patch = await patchService.TryApplyAsync(profile, selection, patchStore,
                status, ct);
        } catch (InvalidDataException) {
            // A present-but-invalid patch profile fails the launch closed, with
            // its reason, instead of silently continuing on the bundled values.
            throw;
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Any other fault is surfaced rather than swallowed silently.
            status?.Invoke("补丁配置检查异常，按社区自带的校验配置继续");
            // The fallback result passes false and generation 0, so the block below skips both the
            // generation write and the minimum-build requirement.
            patch = new CommunityPatchProfileResult(false, 0,
                ex.GetType().Name);
        }
        // The patch generation is written before RequireAtLeast runs, so a patch that demands a
        // newer community build still records its generation when it then throws.
        if (patch.Applied) {
            patchStore.Write(patch.Generation);
            CommunityBuildGeneration.RequireAtLeast(
                patch.MinimumCommunityGeneration);
        }
        var contract = VerifiedCommunityLaunchProfile.FromVerifiedConfig(config, selection);
        var directory = new DynamicCatalogService(http);
        // The patch mirror list also drives manifest fetches and downloads.
        var manifests = new ClientManifestService(http) {
            Mirrors = (patch.Mirrors ?? Array.Empty<CommunityPatchMirror>()).Select(mirror => new PatchMirrorEndpoint(
                mirror.Host, mirror.Port, mirror.Address, mirror.PathPrefix)).ToArray()
        };
        var generations = new ScopedManifestGenerationStore(root, selection.ProductId);
        // Every step is passed in as a delegate, so RunVerifiedAsync depends only on this bundle.
        // Update progress is reported under the "补齐" stage, and the final argument becomes the
        // verification progress under "校验". The bridge step starts the slot's own auth bridge
        // executable through Process.Start.
        var operations = new ScopedLaunchOperations(
            async token => RequireOnline(await directory.LoadScopedAsync(selection, token),
                selection, allowMaintenance),
            token => manifests.FetchAsync(profile, token),
            (manifest, report, token) => manifests.UpdateAsync(profile, manifest, report,
                root, WrapManifestProgress(updateProgress, "补齐"), token),
            generations.Read, generations.Write,
            async (slot, token) => new NativeScopedLaunchBridge(
                await PrinolorElevatedBridgeSession.PrepareAsync(
                    Path.Combine(root, slot.Directory, "Community.AuthBridge.exe"),
                    Path.Combine(root, slot.Directory),
                    Process.Start, token,
                    slot.Id, slot.Scope, slot.SharedDirectory)),
            WrapManifestProgress(verifyProgress, "校验"));
        return await RunVerifiedAsync(contract, root, communityId, issueTicket,
            ensureIdentityCurrent, operations, status, onStarted, ct);
    }
    /// <summary>
    /// Returns null for a null sink. Example: TotalBytes 200 and ProcessedBytes 50 give 25;
    /// ProcessedBytes 300 is clamped to 200 and gives 100; a zero or negative total gives 0
    /// percent, and processed is then only floored at zero.
    /// </summary>
    static IProgress<ClientManifestProgress>? WrapManifestProgress(
        IProgress<CommunityClientUpdateProgress>? sink, string stage) =>
        sink is null ? null : new Progress<ClientManifestProgress>(value => {
            var total = Math.Max(0L, value.TotalBytes);
            var processed = Math.Clamp(value.ProcessedBytes, 0L, total == 0L ? long.MaxValue : total);
            var percent = total > 0 ? (int)Math.Clamp(processed * 100 / total, 0L, 100L) : 0;
            sink.Report(new CommunityClientUpdateProgress(percent, value.RelativePath ?? string.Empty,
                processed, total, stage));
        });
    internal static async Task<ScopedLaunchOutcome> RunVerifiedAsync(
        VerifiedCommunityLaunchProfile contract, string gameRoot, string communityId,
        Func<VerifiedCommunityLaunchProfile, CancellationToken, Task<ScopedGameTicket>> issueTicket,
        Action ensureIdentityCurrent, ScopedLaunchOperations operations,
        Action<string>? status, Action? onStarted, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(issueTicket);
        ArgumentNullException.ThrowIfNull(ensureIdentityCurrent);
        // The id must be exactly 32 lowercase hex characters. A null id is tested as empty and
        // fails, and \z rejects a trailing newline that $ would allow.
        if (!Regex.IsMatch(communityId ?? "", "\\A[a-f0-9]{32}\\z")) {
            throw new InvalidDataException("社区身份无效。");
        }
        var root = ValidateRoot(gameRoot);
        // Cancellation is checked before the identity callback. Calling this between stages stops
        // the launch as soon as the token is cancelled or the callback throws.
        void CheckIdentity() {
            ct.ThrowIfCancellationRequested();
            ensureIdentityCurrent();
        }
        CheckIdentity();
        // Product availability must be decided before the elevation prompt,
        // writable lock, multi-GB update, or any game/launch process is
        // reachable.
        await operations.CheckOnline(ct);
        CheckIdentity();
        // The gate serialises launches for this root and waits at most 150 seconds. It is released
        // early, before the ticket is issued, and the using statement covers the failure paths.
        using var gate = await ClientLaunchGateLease.AcquireAsync(Path.Combine(root, ClientManifestService.RuntimeDirectory, "launch"),
            TimeSpan.FromSeconds(150), ct);
        var slots = contract.Slots.Select(s => new CommunityInstanceSlot {
            SlotId = s.Id,
            Directory = s.Directory,
            ScopeSha256 = Convert.ToHexString(s.Scope.Digest)
        }).ToArray();
        var lease = new CommunityRuntimeLease(root, slots);
        try {
            // Interrupted atomic activations are completed only while this user
            // holds the writable runtime role.
            if (lease.CanWrite) {
                // Recovery finishes interrupted activations, which needs write access.
                // RequireWrite enforces that here even though CanWrite was just checked.
                lease.RequireWrite();
                ClientManifestService.RecoverInterruptedUpdates(root);
            }
            // Verify every non-variable body before loading or starting any
            // cached per-configuration launch component.
            status?.Invoke("正在校验所选区服的客户端和多开组件");
            var manifest = await operations.FetchManifest(ct);
            contract.ValidateManifest(manifest);
            ValidateBaseResources(root, manifest);
            var generation = operations.ReadGeneration();
            // A manifest with a lower generation than the stored one is treated as a rollback. An
            // equal generation is accepted.
            if (manifest.Generation < generation)
                throw new InvalidDataException("客户端清单版本已回退，请更新社区后重试。");
            var report = await ClientManifestService.CheckAsync(manifest, root, operations.CheckManifestProgress, ct);
            if (!report.IsCurrent) {
                // An update needs the writable role, and it closes any running instance of the
                // slots first so files are not replaced under a live client.
                lease.RequireWrite();
                // Integrity is never relaxed for an existing running client.
                lease.EnsureProcesses(slots, closeExisting: true);
                CheckIdentity();
                status?.Invoke("正在更新所选区服的客户端；完成后自动启动");
                await operations.UpdateManifest(manifest, report, ct);
                // The client is checked again after the update, and the launch fails rather than
                // starting a client that is still not current.
                report = await ClientManifestService.CheckAsync(manifest, root, operations.CheckManifestProgress, ct);
                if (!report.IsCurrent)
                    throw new InvalidDataException("客户端更新后仍未通过完整校验。");
            }
            // The generation is stored only after the client passes the check, and only when it
            // increases.
            if (manifest.Generation > generation)
                operations.WriteGeneration(manifest.Generation);

            // One-time shared-directory migration: the product name is the
            // game id minus its -cylerel suffix.
            if (contract.Slots.All(s => s.SharedDirectory)) {
                if (!contract.Selection.GameId.EndsWith("-cylerel", StringComparison.Ordinal))
                    throw new InvalidDataException("共享目录迁移产品标识无效。");
                // Example: a game id "alpha-cylerel" gives "alpha", and every slot must then use
                // exactly "game/release_alpha_shared", compared ordinally.
                var productName = contract.Selection.GameId[..^"-cylerel".Length];
                if (contract.Slots.Any(s => s.Directory != "game/release_" + productName + "_shared"))
                    throw new InvalidDataException("共享启动目录与产品不匹配。");
                if (SharedDirectoryMigration.Needed(root, productName)) {
                    lease.RequireWrite();
                    lease.EnsureProcesses(slots, closeExisting: true);
                    CheckIdentity();
                    status?.Invoke("正在备份并整理旧启动目录，完成后自动启动");
                    SharedDirectoryMigration.Retire(root, productName, ct);
                }
            }

            // The first free slot in contract order is taken. When none is free, the message
            // reports how many slots exist.
            var slot = contract.Slots.FirstOrDefault(s => lease.SlotIsFree(s.Id))
                ?? throw new InvalidOperationException($"此客户端的 {slots.Length} 个游戏窗口名额已用完，请先退出其中一个游戏。");
            CheckIdentity();
            // All writes are finished by this point, so the lease drops to the reader role before
            // components are loaded or the bridge starts.
            lease.BecomeReader();
            var slotManifest = SelectSlotManifest(contract, manifest, slot);
            // The session guards the slot's files until the commit callback disposes it, and
            // ThrowIfViolated reports any change made in between.
            using var immutable = await ClientManifestService.AcquireIntegritySessionAsync(slotManifest, root,
                null, ct);
            var slotDirectory = ConfigService.ResolveInsideGameRoot(root, slot.Directory);
            // The presence of any of these legacy executables in the slot directory rejects the
            // launch.
            foreach (var legacy in new[] { "patcher.exe", "PTUpdate.exe", "Prinolor.AuthBridge.exe" })
                if (File.Exists(Path.Combine(slotDirectory, legacy)))
                    throw new InvalidDataException("新版多开目录中存在旧启动组件，请修复客户端。");
            // Availability is checked again right before the elevation prompt, because the update
            // and migration may have taken a long time.
            await operations.CheckOnline(ct);
            CheckIdentity();
            status?.Invoke("正在准备游戏权限；如 Windows 显示授权窗口，请确认");
            try {
                // Diagnostic logging is best effort. Any failure, including a missing logs
                // directory, is ignored.
                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "CylerelGameHub", "logs", "bridge-diag.log"),
                    $"{DateTimeOffset.Now:O} [coord] PrepareBridge slot={slot.Id} dir={slot.Directory}{Environment.NewLine}");
            } catch { }
            var bridge = await operations.PrepareBridge(slot, ct);
            try {
                try {
                    File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "CylerelGameHub", "logs", "bridge-diag.log"),
                        $"{DateTimeOffset.Now:O} [coord] bridge prepared{Environment.NewLine}");
                } catch { }
                // After preparation the files must still be intact, and the bridge must now hold
                // the slot. A slot that still reads as free means the bridge did not take it.
                immutable.ThrowIfViolated();
                if (lease.SlotIsFree(slot.Id))
                    throw new InvalidDataException("启动桥没有持有本次游戏窗口名额。");
                CheckIdentity();
                // Releasing the gate here lets other launches proceed while the ticket is issued
                // and the game starts.
                gate.Dispose();
                status?.Invoke("正在使用所选社区账号进入游戏");
                var ticket = await issueTicket(contract, ct);
                ValidateTicket(ticket, contract, communityId);
                CheckIdentity();
                await operations.CheckOnline(ct);
                CheckIdentity();
                // The callback repeats every check immediately before the commit and then ends the
                // integrity session, so nothing can change between the last check and the commit.
                var outcome = await bridge.CommitAsync(ticket, () => {
                    CheckIdentity();
                    ValidateTicket(ticket, contract, communityId);
                    if (lease.SlotIsFree(slot.Id))
                        throw new InvalidDataException("本次游戏窗口名额已经失效。");
                    immutable.ThrowIfViolated();
                    immutable.Dispose();
                }, ct);
                // Only a confirmed start triggers onStarted. Any other outcome still returns
                // normally, with a warning not to log in again.
                if (outcome == ScopedLaunchOutcome.StartedConfirmed) {
                    onStarted?.Invoke();
                    status?.Invoke($"已启动第 {slot.Id} 个游戏，正在连接");
                } else {
                    status?.Invoke("启动请求已提交，暂未收到确认。请查看游戏窗口，不要连续重复登录。");
                }
                // The bridge is observed until ObserveAsync completes, and only then is the
                // outcome returned and the bridge disposed.
                await bridge.ObserveAsync(ct);
                return outcome;
            } finally {
                bridge?.Dispose();
            }
        } finally {
            lease.Dispose();
        }
    }
    internal static void ValidateTicket(ScopedGameTicket ticket, VerifiedCommunityLaunchProfile profile, string actor) {
        // ReferenceEquals requires the ticket to carry this exact contract instance, so a ticket
        // built from an equal but separate profile is rejected. A null ticket is rejected before
        // any member is read.
        if (ticket is null || !ReferenceEquals(ticket.Profile, profile) || ticket.CommunityId != actor)
            throw new InvalidDataException("游戏票据与本次所选账号或已验证的启动配置不一致。");
        ticket.ThrowIfExpired();
    }
    internal static void RequireOnline(IReadOnlyDictionary<string, DynamicServerState> states,
        CommunityLaunchSelection selection, bool allowMaintenance = false) {
        // The state must exist under the server id, echo the same launcher profile and zone, and
        // be enabled. Example: "Maintenance" passes only with allowMaintenance, and any status
        // other than "Online" or "Maintenance" always fails.
        if (!states.TryGetValue(selection.ServerId, out var state) ||
            state.LauncherProfileId != selection.ServerId ||
            state.ZoneId != selection.ZoneId || !state.Enabled ||
            (state.Status != "Online" &&
                (!allowMaintenance || state.Status != "Maintenance")))
            throw new InvalidOperationException("所选区服暂未开放或正在维护，请稍后重试。");
    }
    internal static string ValidateRoot(string gameRoot) {
        if (!Path.IsPathFullyQualified(gameRoot)) throw new InvalidDataException("客户端目录必须是本机绝对路径。");
        // Example: "D:\Games\Client\" becomes "D:\Games\Client". A bare drive root trims to the
        // same string as its path root, is rejected below, and a game/dpk folder must also exist.
        var root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar);
        CommunityRuntimeLease.CheckPath(root);
        if (!Directory.Exists(root) || string.Equals(
            root, Path.GetPathRoot(root)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(Path.Combine(root, "game", "dpk")))
            throw new InvalidDataException("完整客户端资源不齐，请从社区选择已经解压完成的客户端。");
        return root;
    }

    // A required base resource may be missing on disk only when the verified
    // manifest delivers it as an immutable file.
    internal static void ValidateBaseResources(string root, ClientManifestDocument verifiedManifest) {
        // Manifest paths are normalised to forward slashes and matched case-insensitively against
        // the "game/dpk/..." names built below.
        var immutableFiles = verifiedManifest.Files
            .Where(f => string.Equals(f.Policy, ClientManifestPolicies.Immutable, StringComparison.OrdinalIgnoreCase))
            .Select(f => f.RelativePath.Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each required dpk file plus the zh_tw language pack must either exist on disk or be
        // delivered as an immutable manifest file.
        foreach (var file in PrinolorClientRootPolicy.RequiredDpkFiles.Append("lang/zh_tw.spk")) {
            var relativePath = "game/dpk/" + file;
            if (!File.Exists(Path.Combine(root, relativePath)) && !immutableFiles.Contains(relativePath))
                throw new InvalidDataException("完整客户端基础资源不齐（" + file
                    + "），该文件不在社区补丁清单中，请导入完整客户端。");
        }
    }

    internal static ClientManifestDocument SelectSlotManifest(
        VerifiedCommunityLaunchProfile profile, ClientManifestDocument manifest, VerifiedCommunitySlot selected) {
        // The result keeps the selected slot's entries plus anything outside the slot directories.
        // Example: with slots in game/a and game/b and a selected, files under "game/b/" are
        // dropped. A slot sharing the selected directory (compared case-insensitively) is not
        // excluded.
        var others = profile.Slots.Where(s => s.Id != selected.Id
            && !string.Equals(s.Directory, selected.Directory, StringComparison.OrdinalIgnoreCase)).Select(s => s.Directory + "/").ToArray();
        return new ClientManifestDocument {
            ProductId = manifest.ProductId,
            Generation = manifest.Generation,
            Files = manifest.Files.Where(f => !others.Any(p => f.RelativePath.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList(),
            ManagedRoots = manifest.ManagedRoots.Where(r => !others.Any(p => (r.RelativePath + "/").StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList()
        };
    }
}
