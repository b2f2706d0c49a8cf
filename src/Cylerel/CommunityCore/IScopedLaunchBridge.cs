/*
 * Defines the two scoped launch outcomes and a disposable bridge that commits a ScopedGameTicket
 * and observes the launch.
 */
using Cylerel.UniversalLauncher.Services;
namespace Cylerel.CommunityCore;

public enum ScopedLaunchOutcome { StartedConfirmed, SubmittedUnconfirmed }

interface IScopedLaunchBridge : IDisposable
{
    Task<ScopedLaunchOutcome> CommitAsync(ScopedGameTicket ticket, Action beforeCommit, CancellationToken ct);
    Task ObserveAsync(CancellationToken ct);
}
