using System.Diagnostics;
using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed class GameLaunchService
{
    public void PrepareRepairPrerequisites(ServerProfile profile, string root) { throw new NotImplementedException(); /* SKELETON */ }
    public void EnsureTargetNotRunning(ServerProfile profile, string root, string mode) { throw new NotImplementedException(); /* SKELETON */ }
    public void PrepareManagedConfiguration(ServerProfile profile, string root, string mode) { throw new NotImplementedException(); /* SKELETON */ }
    public List<string> ValidateProfile(ServerProfile profile, string root, string mode) { throw new NotImplementedException(); /* SKELETON */ }
    public Task<PreparedPrinolorLaunch> PreparePrinolorLaunchAsync(ServerProfile profile, string root, string mode, ClientManifestService manifests, long generation, CancellationToken token) { throw new NotImplementedException(); /* SKELETON */ }
    public static void ValidatePrinolorLaunchSelection(ServerProfile profile, string mode) { throw new NotImplementedException(); /* SKELETON */ }
    public static bool HasValidPrinolorLoginIdentity(ServerProfile profile) { throw new NotImplementedException(); /* SKELETON */ }
}

public sealed class PreparedPrinolorLaunch : IDisposable
{
    public Task PreparePrivilegedBridgeAsync(CancellationToken token) { throw new NotImplementedException(); /* SKELETON */ }
    public Task<(AuthResult Auth, Process? Process)> AuthenticateAndStartAsync(AuthService auth, string account, string password, object? reserved, CancellationToken token, string? grant) { throw new NotImplementedException(); /* SKELETON */ }
    public void Dispose() { throw new NotImplementedException(); /* SKELETON */ }
}
