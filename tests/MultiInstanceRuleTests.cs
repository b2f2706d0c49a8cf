/*
 * Tests the static MultiInstanceCoordinator checks against the multi-instance sample config: slot
 * validation against the gateway and native hashes, manifest requirements for the auth package and
 * slot roots, and ticket parsing. Refused and Sample come from CoordinatorRuleTests.
 */
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;
using static Cylerel.CommunityCore.MultiInstanceCoordinator;
using static CoordinatorRuleTests;

public sealed class MultiInstanceRuleTests
{
    /// <summary>
    /// Loads the profile again on each call, so a change made in one check does not carry over to
    /// the next.
    /// </summary>
    static ServerProfile Profile() => new ConfigService(Sample("sample-config-multi.json")).LoadConfig().Profiles[0];

    [Fact]
    public void SlotsMustMatchTrustedGatewayAndNativeHashes()
    {
        ValidateSlots(Profile());
        var profile = Profile();
        // Changing the gateway, or the bridge hash of the second slot, makes ValidateSlots refuse.
        profile.GameGateway = "127.0.0.1:3100";
        Refused(() => ValidateSlots(profile));
        profile = Profile();
        profile.Launch.CommunityInstanceSlots[1].BridgeSha256 = new('a', 64);
        Refused(() => ValidateSlots(profile));
    }

    [Fact]
    public void ManifestNeedsImmutableFilesAndGuardedSlotRoots()
    {
        var profile = Profile();
        var package = profile.Launch.Windows11.Auth002Resources;
        var slot = profile.Launch.CommunityInstanceSlots[0];
        // Slot 1 has its files but no RejectUnlisted root.
        string Refusal(string packagePolicy)
        {
            var manifest = new ClientManifestDocument { ProductId = "prinolor-2026", Generation = 1 };
            manifest.Files.Add(new() { RelativePath = package.PackagePath, Sha256 = package.PackageSha256, Policy = packagePolicy });
            foreach (var (file, hash) in new[] { ("Prinolor.AuthBridge.exe", slot.BridgeSha256), ("dj2.exe", "40208a84462e6223e02c498bedeef0d7b010e5ae202733769a7db5b8a7bd6adf"), ("PLI.dll", slot.PliSha256) })
                manifest.Files.Add(new() { RelativePath = slot.Directory + "/" + file, Sha256 = hash });
            return Assert.Throws<InvalidDataException>(() => ValidateManifest(profile, manifest)).Message;
        }
        // A LauncherManaged package is refused by path. With the package Immutable, the refusal
        // moves on to the slot root, and its message contains the whitelist word.
        Assert.Contains(package.PackagePath, Refusal("LauncherManaged"));
        Assert.Contains("白名单", Refusal("Immutable"));
    }

    [Fact]
    public void TicketMustCarryGenerationAndExpiry()
    {
        var session = new string('s', 32);
        // The message has the form account|session|generation, with a 32-character session.
        var auth = new AuthResult(true, "", $"123|{session}|2026110401") { TicketExpiresAtUtc = DateTimeOffset.MaxValue };
        Assert.Equal(("123", session, DateTimeOffset.MaxValue), ValidateTicket(auth, 2026110401));
        // A generation that differs from the expected one is refused, and so is a ticket without
        // an expiry.
        Refused(() => ValidateTicket(auth, 2026110402));
        Refused(() => ValidateTicket(auth with { TicketExpiresAtUtc = null }, 2026110401));
    }
}
