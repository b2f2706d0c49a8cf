using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed record CommunityLaunchSelection(string ServerId, string ProductId, int ZoneId, string GameId);

public sealed record VerifiedCommunityScope(byte[] Digest);

public sealed record VerifiedCommunitySlot(int Id, string Directory, VerifiedCommunityScope Scope, bool SharedDirectory);

public sealed class VerifiedCommunityLaunchProfile
{
    public CommunityLaunchSelection Selection { get; } = null!;
    public IReadOnlyList<VerifiedCommunitySlot> Slots { get; } = [];
    public static VerifiedCommunityLaunchProfile FromVerifiedConfig(LauncherConfig config, CommunityLaunchSelection selection) { throw new NotImplementedException(); /* SKELETON */ }
    public void ValidateManifest(ClientManifestDocument manifest) { throw new NotImplementedException(); /* SKELETON */ }
}

public sealed class ScopedGameTicket(VerifiedCommunityLaunchProfile profile, string communityId, string numericAccount, string ticket, DateTimeOffset expiresAtUtc)
{
    public VerifiedCommunityLaunchProfile Profile { get; } = profile;
    public string CommunityId { get; } = communityId;
    public string NumericAccount { get; } = numericAccount;
    public string Ticket { get; } = ticket;
    public DateTimeOffset ExpiresAtUtc { get; } = expiresAtUtc;
    public void ThrowIfExpired() { throw new NotImplementedException(); /* SKELETON */ }
    public DateTimeOffset GetLocalBridgeExpiry() { throw new NotImplementedException(); /* SKELETON */ }
}
