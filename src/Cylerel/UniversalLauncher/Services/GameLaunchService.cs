using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml.Linq;
using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed class GameLaunchService
{
    public void PrepareRepairPrerequisites(ServerProfile profile, string root)
    {
        CommunityRuntimeLease.CheckPath(root);
        var game = ClientManifestService.Resolve(root, "game");
        Directory.CreateDirectory(game);
    }

    public void EnsureTargetNotRunning(ServerProfile profile, string root, string mode)
    {
        var executable = ClientManifestService.Resolve(root, Target(profile, mode).Executable);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string? path;
                try { path = process.MainModule?.FileName; }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException) { continue; }
                if (!string.IsNullOrEmpty(path) && string.Equals(Path.GetFullPath(path), executable, StringComparison.OrdinalIgnoreCase))
                { throw new InvalidOperationException("游戏正在运行，请先退出游戏再修复或更新客户端。"); }
            }
        }
    }

    public void PrepareManagedConfiguration(ServerProfile profile, string root, string mode)
    {
        var config = profile.UpdateConfig;
        if (!config.Enabled) { return; }
        var path = ClientManifestService.Resolve(root, config.RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var document = new XDocument(new XElement("UpdateConfig",
            new XElement("Host", config.Host),
            new XElement("Port", config.Port),
            new XElement("PatchPath", config.PatchPath)));
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            document.Save(temporary);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
    }

    public List<string> ValidateProfile(ServerProfile profile, string root, string mode)
    {
        var errors = new List<string>();
        var target = Target(profile, mode);
        if (!File.Exists(ClientManifestService.Resolve(root, target.Executable))) { errors.Add("缺少游戏程序：" + target.Executable); }
        foreach (var file in profile.RequiredFiles.Concat(target.RequiredFiles))
        {
            if (!File.Exists(ClientManifestService.Resolve(root, file))) { errors.Add("缺少客户端文件：" + file); }
        }
        foreach (var (file, hash) in target.RequiredFileSha256)
        {
            var path = ClientManifestService.Resolve(root, file);
            if (!File.Exists(path)) { errors.Add("缺少客户端文件：" + file); continue; }
            using var stream = File.OpenRead(path);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), hash, StringComparison.OrdinalIgnoreCase))
            { errors.Add("客户端文件校验不一致：" + file); }
        }
        return errors;
    }

    public async Task<PreparedPrinolorLaunch> PreparePrinolorLaunchAsync(ServerProfile profile, string root, string mode, ClientManifestService manifests, long generation, CancellationToken token)
    {
        var targetDirectory = Path.GetDirectoryName(ClientManifestService.Resolve(root, Target(profile, mode).Executable))!;
        var manifest = await manifests.FetchAsync(profile, token).ConfigureAwait(false);
        if (manifest.Generation != generation)
        { throw new InvalidDataException("客户端清单在校验后发生变化，请重新启动游戏。"); }
        var integrity = await ClientManifestService.AcquireIntegritySessionAsync(manifest, root, token: token).ConfigureAwait(false);
        return new PreparedPrinolorLaunch(profile, targetDirectory, integrity);
    }

    public static void ValidatePrinolorLaunchSelection(ServerProfile profile, string mode)
    {
        if (mode is not ("Windows11" or "Legacy")) { throw new InvalidDataException("启动模式无效。"); }
        if (mode == "Legacy" && profile.Launch.BlockLegacyDriverOnWindows11)
        { throw new InvalidDataException("此区服不允许使用旧版驱动模式启动。"); }
        if (string.IsNullOrWhiteSpace(Target(profile, mode).Executable))
        { throw new InvalidDataException("启动配置缺少游戏程序。"); }
    }

    public static bool HasValidPrinolorLoginIdentity(ServerProfile profile)
    {
        var login = profile.Login;
        return login.ProductId == "prinolor-2026" && login.ZoneId == 1 && login.RequireThreePartToken &&
            login.ClientGeneration > 0 && !string.IsNullOrWhiteSpace(login.Path) &&
            !string.IsNullOrWhiteSpace(profile.AccountServiceBaseUrl);
    }

    private static LaunchTarget Target(ServerProfile profile, string mode) =>
        mode == "Legacy" ? profile.Launch.Legacy : profile.Launch.Windows11;
}

public sealed class PreparedPrinolorLaunch : IDisposable
{
    private readonly ServerProfile _profile;
    private readonly string _targetDirectory;
    private readonly ClientIntegritySession _integrity;
    private PrinolorElevatedBridgeSession? _bridge;

    internal PreparedPrinolorLaunch(ServerProfile profile, string targetDirectory, ClientIntegritySession integrity)
    {
        _profile = profile;
        _targetDirectory = targetDirectory;
        _integrity = integrity;
    }

    public async Task PreparePrivilegedBridgeAsync(CancellationToken token)
    {
        if (_bridge is not null) { throw new InvalidOperationException("启动桥已经准备好。"); }
        _bridge = await PrinolorElevatedBridgeSession.PrepareAsync(
            Path.Combine(_targetDirectory, "Prinolor.AuthBridge.exe"), _targetDirectory, Process.Start, token, slotId: 1).ConfigureAwait(false);
        _integrity.ThrowIfViolated();
    }

    // account and password are unused: the community grant authenticates this launch.
    public async Task<(AuthResult Auth, Process? Process)> AuthenticateAndStartAsync(AuthService auth, string account, string password, object? reserved, CancellationToken token, string? grant)
    {
        var bridge = _bridge ?? throw new InvalidOperationException("启动桥尚未准备好。");
        var generation = _profile.Login.ClientGeneration;
        var result = await auth.LoginCommunityAsync(_profile, generation, grant, token).ConfigureAwait(false);
        if (!result.Success) { return (result, null); }
        var (accountId, sessionId, expiresAtUtc) = Cylerel.CommunityCore.MultiInstanceCoordinator.ValidateTicket(result, generation);
        var process = await bridge.CommitAsync(accountId, sessionId, expiresAtUtc, () => DateTimeOffset.UtcNow, token, () =>
        {
            _integrity.ThrowIfViolated();
            _integrity.Dispose();
        }).ConfigureAwait(false);
        return (result, process);
    }

    public void Dispose()
    {
        _bridge?.Dispose();
        _integrity.Dispose();
    }
}
