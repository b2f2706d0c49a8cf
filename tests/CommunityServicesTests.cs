/*
 * Tests community services against an in-process StubServer that serves data.json from the test
 * root. The Coordinator's online wait is driven through injected loader, admission and delay
 * callbacks, so no real time passes. Patch profile fetching is checked against a generation store.
 * Community login is checked for grant refusal, ticket issuance and transport rules. Tests rewrite
 * data.json while the server runs to change what a later call gets back.
 */
using System.Text.Json;
using Cylerel.CommunityCore;
using Cylerel.GameHub.Services;
using Cylerel.Stubs.CommunityServer;
using Cylerel.UniversalLauncher.Exceptions;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.Tests;

public sealed class CommunityServicesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cylerel-community-").FullName;
    /// <summary>
    /// Only the last started server is kept, and Dispose disposes it before deleting the root.
    /// </summary>
    private StubServer? _server;

    public void Dispose()
    {
        _server?.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Web defaults give camelCase names, so anonymous objects such as patchProfile and
    /// minimumCommunityGeneration are written with those keys.
    /// </summary>
    private void WriteData(object data) =>
        File.WriteAllText(Path.Combine(_root, "data.json"), JsonSerializer.Serialize(data, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    /// <summary>
    /// The release directory is created empty, and the port comes from
    /// ClientManifestServiceTests.FreePort.
    /// </summary>
    private StubServer Serve(object data)
    {
        WriteData(data);
        return _server = StubServer.Start(Directory.CreateDirectory(Path.Combine(_root, "release")).FullName, Path.Combine(_root, "data.json"),
            ClientManifestServiceTests.FreePort());
    }

    /// <summary>
    /// Returns a loader that gives one sequence entry per call and repeats the last entry once the
    /// sequence runs out. With ("offline", true) then ("limited", true), call 0 is offline and
    /// calls 1, 2 and on are limited. Each result is a one-entry dictionary in which only
    /// Reachability and HasFreshData vary.
    /// </summary>
    private static Func<CancellationToken, Task<IReadOnlyDictionary<string, DynamicServerState>>> Load(params (string Reachability, bool Fresh)[] sequence)
    {
        var call = 0;
        return _ =>
        {
            var (reachability, fresh) = sequence[Math.Min(call++, sequence.Length - 1)];
            var state = new DynamicServerState("prinolor-1", "", "Online", "", "", "", true, 1, true) { Reachability = reachability, HasFreshData = fresh };
            return Task.FromResult<IReadOnlyDictionary<string, DynamicServerState>>(new Dictionary<string, DynamicServerState> { ["prinolor-1"] = state });
        };
    }

    [Fact]
    public async Task AwaitOnlineWaitsForAFreshReachableZoneAndStopsWhenAdmissionIsRefused()
    {
        // Delay only counts calls and completes at once.
        var delays = 0;
        Task Delay(TimeSpan _, CancellationToken __) { delays++; return Task.CompletedTask; }
        Task<bool> Admit(DynamicServerState _, CancellationToken __) => Task.FromResult(true);

        // With a zero timeout, an offline zone with fresh data and an online zone with stale data
        // both end in ZoneOfflineException, whose LastReachability echoes the reachability that
        // was loaded.
        foreach (var (reachability, fresh) in new[] { ("offline", true), ("online", false) })
            Assert.Equal(reachability, (await Assert.ThrowsAsync<ZoneOfflineException>(() => Coordinator.AwaitOnlineAsync(
                Load((reachability, fresh)), Admit, null, TimeSpan.Zero, Delay, default))).LastReachability);

        // The first load is offline, so one delay happens. The second load is limited and fresh,
        // which is accepted, so delays ends at 1.
        await Coordinator.AwaitOnlineAsync(Load(("offline", true), ("limited", true)), Admit, null, TimeSpan.FromMinutes(1), Delay, default);
        Assert.Equal(1, delays);

        // Even for an online, fresh zone, an admission callback that returns false becomes
        // InvalidDataException with this fixed message.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Coordinator.AwaitOnlineAsync(
            Load(("online", true)), (_, _) => Task.FromResult(false), null, TimeSpan.FromMinutes(1), Delay, default));
        Assert.Equal("版本确认需要重启社区。", refused.Message);
    }

    [Fact]
    public async Task PatchProfileIsAppliedOnlyWhenPublishedAndValid()
    {
        // An empty data object publishes no patch profile, so Apply reports Applied false.
        var server = Serve(new { });
        using var http = new HttpClient(CommunityTransport.CreateHandler(false)) { BaseAddress = server.BaseUri };
        var selection = new CommunityLaunchSelection("prinolor-1", "prinolor-2026", 1, "prinolor-cylerel");
        var store = new CommunityPatchProfileGenerationStore(_root, selection.ProductId, Path.Combine(_root, "store"));
        Task<CommunityPatchProfileResult> Apply() =>
            new CommunityPatchProfileService(http).TryApplyAsync(new ServerProfile(), selection, store, null, default);
        Assert.False((await Apply()).Applied);

        // The same mirror is listed twice, and the result holds it once (Assert.Single).
        var mirror = new { host = "patch.cylerel.com", port = 443, address = "198.51.100.7", pathPrefix = "/p" };
        WriteData(new { patchProfile = new { productId = "prinolor-2026", generation = 5, minimumCommunityGeneration = 3, mirrors = new[] { mirror, mirror } } });
        var applied = await Apply();
        // The published generation 5 and minimum community generation 3 come back as longs.
        Assert.Equal((true, 5L, 3L), (applied.Applied, applied.Generation, applied.MinimumCommunityGeneration));
        Assert.Equal(new CommunityPatchMirror("patch.cylerel.com", 443, "198.51.100.7", "/p"), Assert.Single(applied.Mirrors));

        // With the store at 6, the published generation 5 is lower, so Apply throws.
        store.Write(6);
        await Assert.ThrowsAsync<InvalidDataException>(Apply);

        // Generation 6 now matches the store, but a mirror with only an underscored host and a
        // port is refused.
        WriteData(new { patchProfile = new { productId = "prinolor-2026", generation = 6, mirrors = new[] { new { host = "patch_host", port = 443 } } } });
        await Assert.ThrowsAsync<InvalidDataException>(Apply);
    }

    [Fact]
    public async Task CommunityLoginRefusesUnknownGrantsAndIssuesATicketTheLauncherAccepts()
    {
        // The stub maps grant-1 to account 10001 and issues tickets that last 5 minutes.
        var server = Serve(new { grants = new Dictionary<string, long> { ["grant-1"] = 10001 }, ticketMinutes = 5 });
        var login = new LoginProfile { Path = "/account/login", ProductId = "prinolor-2026", ZoneId = 1, ClientGeneration = 2026110401, AllowInsecureTransportForTesting = true };
        var profile = new ServerProfile { AccountServiceBaseUrl = server.BaseUri.ToString(), Login = login };
        using var http = PrinolorDirectAuthTransport.CreateClient();
        var auth = new AuthService(http);

        // An unknown grant gets Success false and the fixed refusal message.
        var refused = await auth.LoginCommunityAsync(profile, 2026110401, "grant-x", default);
        Assert.Equal((false, "社区授权无效或已过期，请重新登录社区。"), (refused.Success, refused.Message));

        var granted = await auth.LoginCommunityAsync(profile, 2026110401, "grant-1", default);
        Assert.True(granted.Success);
        // ValidateTicket returns the account and the expiry; a window of 4 to 6 minutes from now
        // fits the 5-minute ticket.
        var (account, _, expires) = MultiInstanceCoordinator.ValidateTicket(granted, 2026110401);
        Assert.Equal("10001", account);
        Assert.InRange(expires, DateTimeOffset.UtcNow.AddMinutes(4), DateTimeOffset.UtcNow.AddMinutes(6));

        // Listing the granted response's message in FailureResponses makes the same grant fail.
        login.FailureResponses.Add(granted.Message);
        Assert.False((await auth.LoginCommunityAsync(profile, 2026110401, "grant-1", default)).Success);
        login.FailureResponses.Clear();
        // With insecure transport no longer allowed, logging in through the stub's http base
        // address fails.
        login.AllowInsecureTransportForTesting = false;
        Assert.False((await auth.LoginCommunityAsync(profile, 2026110401, "grant-1", default)).Success);
    }
}
