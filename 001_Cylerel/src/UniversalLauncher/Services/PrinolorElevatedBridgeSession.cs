using System.Diagnostics;

namespace Cylerel.UniversalLauncher.Services;

public sealed class PrinolorElevatedBridgeSession : IDisposable
{
    public bool CommitAcknowledged { get; private set; }
    public static Task<PrinolorElevatedBridgeSession> PrepareAsync(string bridgePath, string workingDirectory, Func<ProcessStartInfo, Process?> start, CancellationToken token, int slotId, VerifiedCommunityScope? scope = null, bool sharedDirectory = false) { throw new NotImplementedException(); /* SKELETON */ }
    public Task<Process> CommitAsync(string account, string session, DateTimeOffset expiresAtUtc, Func<DateTimeOffset> now, CancellationToken token, Action? beforeCommit = null) { throw new NotImplementedException(); /* SKELETON */ }
    public void Dispose() { throw new NotImplementedException(); /* SKELETON */ }
}
