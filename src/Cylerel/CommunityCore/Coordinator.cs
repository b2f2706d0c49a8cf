/*
 * Runs one launch of a fixed game product. It checks the signed configuration selection, waits
 * until the zone is online and admits this client, and verifies or repairs the client files
 * against a signed manifest and patch list. It then prepares the privileged launch, authenticates
 * with a grant from the caller, and watches startup. Profiles with instance slots hand the whole
 * flow to MultiInstanceCoordinator. Manifest generations saved in user settings act as a floor
 * that rejects rollbacks.
 */
using System.Diagnostics;
using System.Net.Http;
using Cylerel.GameHub.Services;
using Cylerel.UniversalLauncher.Exceptions;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.CommunityCore;

public sealed class Coordinator
{
    /// <summary>
    /// LoadSelection requires every identity field of the selected profile to equal this value.
    /// </summary>
    internal const string Product = "prinolor-2026";
    internal const string Channel = "cylerel-universal-prinolor";
    /// <summary>
    /// Id of the profile, used both in the signed config and as the key in the dynamic catalog.
    /// </summary>
    private const string Profile = "prinolor-1";
    public async Task RunAsync(string signedConfigPath, string gameRoot, Func<long,CancellationToken,Task<string>> issueGrant, Action<string>? status, Action? onStarted, CancellationToken cancellationToken)
    {
        // Legacy path environment variables are rejected before any configuration is read.
        ArgumentNullException.ThrowIfNull(issueGrant); EnsureSafeInheritedEnvironment(); var configs = new ConfigService(signedConfigPath);
        var (profile, root, mode) = LoadSelection(configs, gameRoot);
        // Any slot delegates the entire run, so none of the single-instance checks below apply.
        if (profile.Launch.CommunityInstanceSlots.Count != 0) { await MultiInstanceCoordinator.RunAsync(configs, profile, root, issueGrant, status, onStarted, cancellationToken); return; }
        // The long timeout covers manifest and patch downloads, which share this client.
        using var http = new HttpClient(CommunityTransport.CreateHandler(false)) { Timeout = TimeSpan.FromMinutes(30) };
        var directory = new DynamicCatalogService(http); var admission = new ZoneAdmissionStatusService(http);
        await AwaitOnlineAsync(ct => directory.LoadAsync(Channel,ct), (state,ct) => admission.IsCurrentClientAllowedAsync(profile,state.Status,ct), status, TimeSpan.FromSeconds(45), Task.Delay, cancellationToken);
        var launch = new GameLaunchService(); var manifests = new ClientManifestService(http); var patches = new PatchService(http); var settings = configs.LoadUserSettings(); settings.ManifestGenerations ??= new();
        launch.PrepareRepairPrerequisites(profile, root); status?.Invoke("正在校验客户端"); ClientManifestService.RecoverInterruptedUpdates(root);
        var manifest = await manifests.FetchAsync(profile, cancellationToken);
        // Rollback guard: a stored generation of 12 with a fetched generation of 11 throws, while
        // an equal generation passes.
        if (settings.ManifestGenerations.TryGetValue(manifest.ProductId, out var minGeneration) && manifest.Generation < minGeneration) throw new InvalidDataException("客户端清单版本已回退，请稍后重试。");
        var integrity = await ClientManifestService.CheckAsync(manifest, root, token: cancellationToken);
        // The game must not be running while files are replaced. If the check fails again after
        // repair, the method aborts instead of launching unverified files.
        if (!integrity.IsCurrent) { status?.Invoke("正在修复客户端文件"); launch.EnsureTargetNotRunning(profile,root,mode); integrity = await manifests.UpdateAsync(profile, manifest, integrity, root, token: cancellationToken); if(!integrity.IsCurrent) throw new InvalidDataException("客户端修复后仍未通过签名清单校验。"); }
        // The floor only rises. It is saved when no generation is stored yet or the fetched one is
        // higher.
        if (!settings.ManifestGenerations.TryGetValue(manifest.ProductId,out minGeneration) || manifest.Generation>minGeneration) { settings.ManifestGenerations[manifest.ProductId]=manifest.Generation; configs.SaveUserSettings(settings); }
        // Patch state is checked again after updating, and any file still needing an update is
        // fatal.
        if (profile.PatchFiles.Count>0) { var state=await patches.CheckAsync(profile,root,cancellationToken); if(state.Any(s=>s.NeedsUpdate)) { status?.Invoke("正在更新游戏资源"); launch.EnsureTargetNotRunning(profile,root,mode); await patches.UpdateAsync(profile,state,new Progress<double>(),cancellationToken); if((await patches.CheckAsync(profile,root,cancellationToken)).Any(s=>s.NeedsUpdate)) throw new InvalidDataException("更新后的客户端校验仍不一致。"); } }
        // Managed configuration is written before validation, and only the first eight errors go
        // into the exception message.
        launch.PrepareManagedConfiguration(profile,root,mode); var errors=launch.ValidateProfile(profile,root,mode); if(errors.Count>0) throw new InvalidDataException(string.Join(Environment.NewLine,errors.Take(8)));
        status?.Invoke("正在准备安全启动");
        using var prepared = await launch.PreparePrinolorLaunchAsync(profile,root,mode,manifests,manifest.Generation,cancellationToken);
        status?.Invoke("正在准备游戏权限；如 Windows 显示授权窗口，请确认");
        await prepared.PreparePrivilegedBridgeAsync(cancellationToken); cancellationToken.ThrowIfCancellationRequested();
        status?.Invoke("正在使用社区账号进入游戏");
        string? grant = await issueGrant(profile.Login.ClientGeneration,cancellationToken);
        var monitor = PrinolorStartupFailureMonitor.Capture(root);
        using var authHttp = PrinolorDirectAuthTransport.CreateClient();
        (AuthResult Auth, Process? Process) launched;
        // The grant reference is cleared in finally whether authentication succeeds or throws. The
        // empty strings and null stand in place of credentials because the grant authenticates.
        try { launched = await prepared.AuthenticateAndStartAsync(new AuthService(authHttp),string.Empty,string.Empty,null,cancellationToken,grant); } finally { grant = null; }
        if(!launched.Auth.Success) throw new InvalidOperationException(launched.Auth.Message);
        using var process = launched.Process ?? throw new InvalidOperationException("Windows 未能启动游戏进程。");
        // onStarted fires as soon as the process exists, before startup is observed. A null
        // startup result means no message is reported.
        onStarted?.Invoke(); status?.Invoke("正在连接游戏"); var startup = await monitor.ObserveAsync(process,cancellationToken);
        if(startup!=null&&startup.IsFailure) throw new InvalidOperationException(startup.Message);
        if(startup!=null) status?.Invoke(startup.Message);
    }
    internal static (ServerProfile Profile,string Root,string Mode) LoadSelection(ConfigService configs,string gameRoot)
    {
        // Relative paths are rejected, and GetFullPath later normalizes the accepted absolute
        // path.
        if(!Path.IsPathFullyQualified(gameRoot)) throw new InvalidDataException("客户端目录必须是绝对路径。");
        var config=configs.LoadConfig(); if(config.LauncherChannelId!=Channel) throw new InvalidDataException("云岚产品配置频道不匹配。");
        var profile=config.Profiles.SingleOrDefault(p=>p.Id==Profile)??throw new InvalidDataException("云岚产品配置缺少区服。");
        // Zone 1 is required, and the manifest must be enabled with auto repair on.
        if(profile.ClientProfileId!=Product||profile.PatchChannelId!=Product||profile.Login.ProductId!=Product||profile.Login.ZoneId!=1||!profile.ClientManifest.Enabled||profile.ClientManifest.ProductId!=Product||!profile.ClientManifest.AutoRepair) throw new InvalidDataException("云岚产品配置身份或自动修复不匹配。");
        profile.CommunityGameRoot=Path.GetFullPath(gameRoot); var root=ConfigService.ResolveGameRoot(profile); string mode=profile.Launch.DefaultMode; GameLaunchService.ValidatePrinolorLaunchSelection(profile,mode); return (profile,root,mode);
    }
    internal static void EnsureSafeInheritedEnvironment() { if(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DJ2_LAUNCHER_CONFIG"))||!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DJ2_GAME_ROOT"))) throw new InvalidOperationException("检测到旧版游戏路径环境变量，请删除 DJ2_LAUNCHER_CONFIG 和 DJ2_GAME_ROOT 后重启社区。"); }
    /// <summary>
    /// The catalog is polled every three seconds. The method returns only when the reachability is
    /// online or limited, the data is fresh, and admit is true. A false admit throws at once with
    /// no retry. The deadline is checked after each attempt, so at least one load always runs. At
    /// timeout, ZoneOfflineException carries the last reachability seen, which is null if the
    /// profile never appeared.
    /// </summary>
    internal static async Task AwaitOnlineAsync(Func<CancellationToken,Task<IReadOnlyDictionary<string,DynamicServerState>>> load,Func<DynamicServerState,CancellationToken,Task<bool>> admit,Action<string>? status,TimeSpan timeout,Func<TimeSpan,CancellationToken,Task> delay,CancellationToken token)
    { var start=Environment.TickCount64; string? last=null; while(true){ var states=await load(token); if(states.TryGetValue(Profile,out var state)){ last=state.Reachability; if(state.Reachability is "online"or"limited"&&state.HasFreshData){ if(await admit(state,token)) return; status?.Invoke("版本确认需要重启社区"); throw new InvalidDataException("版本确认需要重启社区。"); } } if(Environment.TickCount64-start>=(long)timeout.TotalMilliseconds) throw new ZoneOfflineException(last); status?.Invoke("已连接社区，受保护区服不可用"); await delay(TimeSpan.FromSeconds(3),token); } }
}
