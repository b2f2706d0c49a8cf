/*
 * Tests building a VerifiedCommunityLaunchProfile from a config and a launch selection. A zone or
 * game id that differs from the profile is refused. Slots come back ordered by id and flagged
 * shared. Manifests must carry the configured bridge hash and protect the slot directory with a
 * RejectUnlisted root. ScopedGameTicket expiry is checked both ways.
 */
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.Tests;

public sealed class VerifiedCommunityLaunchProfileTests
{
    private const string SlotDirectory = "game/release_demo_shared";
    private static readonly string BridgeHash = new('a', 64);

    [Fact]
    public void RefusesMismatchedSelectionUnprotectedManifestAndExpiredTicket()
    {
        var profile = new ServerProfile
        {
            Id = "demo-1", ClientProfileId = "demo",
            Login = { ProductId = "demo", ZoneId = 1 },
            ClientManifest = { ProductId = "demo", MinimumGeneration = 1 },
            CommunityProtocol = new() { GameId = "demo-cylerel" },
        };
        // Slots 2 and 1 are added in that order, both pointing at the same directory and bridge
        // hash.
        foreach (var id in new[] { 2, 1 })
        { profile.Launch.CommunityInstanceSlots.Add(new() { SlotId = id, Directory = SlotDirectory, BridgeSha256 = BridgeHash, ScopeSha256 = new string('0', 64) }); }
        var config = new LauncherConfig { Profiles = [profile] };
        var selection = new CommunityLaunchSelection("demo-1", "demo", 1, "demo-cylerel");
        // A selection for zone 2, or for another game id, is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => VerifiedCommunityLaunchProfile.FromVerifiedConfig(config, selection with { ZoneId = 2 }));
        Assert.Throws<InvalidDataException>(() => VerifiedCommunityLaunchProfile.FromVerifiedConfig(config, selection with { GameId = "other" }));

        var verified = VerifiedCommunityLaunchProfile.FromVerifiedConfig(config, selection);
        // The verified slots come back in id order 1, 2, and both are flagged SharedDirectory.
        Assert.Equal([1, 2], verified.Slots.Select(s => s.Id));
        Assert.All(verified.Slots, s => Assert.True(s.SharedDirectory));
        // The matching bridge hash with RejectUnlisted passes. Another bridge hash is refused, and
        // so is a root with RejectUnlisted off.
        verified.ValidateManifest(Manifest(BridgeHash, rejectUnlisted: true));
        Assert.Throws<InvalidDataException>(() => verified.ValidateManifest(Manifest(new string('b', 64), rejectUnlisted: true)));
        Assert.Throws<InvalidDataException>(() => verified.ValidateManifest(Manifest(BridgeHash, rejectUnlisted: false)));

        // A MaxValue expiry comes back unchanged as the local bridge expiry, and a ticket that
        // expired one second ago fails ThrowIfExpired.
        Assert.Equal(DateTimeOffset.MaxValue, new ScopedGameTicket(verified, "c", "1", "t", DateTimeOffset.MaxValue).GetLocalBridgeExpiry());
        Assert.Throws<InvalidDataException>(() => new ScopedGameTicket(verified, "c", "1", "t", DateTimeOffset.UtcNow.AddSeconds(-1)).ThrowIfExpired());
    }

    /// <summary>
    /// Lists the bridge and dj2.exe in the shared slot directory under one managed root that
    /// enforces .exe and .dll.
    /// </summary>
    private static ClientManifestDocument Manifest(string bridgeHash, bool rejectUnlisted) => new()
    {
        ProductId = "demo",
        Generation = 1,
        Files =
        [
            new() { RelativePath = SlotDirectory + "/Community.AuthBridge.exe", Sha256 = bridgeHash },
            new() { RelativePath = SlotDirectory + "/dj2.exe", Sha256 = new string('c', 64) },
        ],
        ManagedRoots = [new() { RelativePath = SlotDirectory, RejectUnlisted = rejectUnlisted, EnforcedExtensions = [".exe", ".dll"] }],
    };
}
