/*
 * Exercises ClientManifestService, PatchService and ParallelPatchDownload against files in a temp
 * directory per instance, which Dispose deletes. Downloads come from two loopback servers.
 * FileServer is an HttpListener whose Range support can be switched off. StubServer runs over
 * https with a certificate the client pins by thumbprint. The tests cover manifest diffing and
 * journal recovery, integrity sessions, client repair with patch resume, parallel range downloads
 * with a single-connection fallback, and failover from a refusing mirror.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Cylerel.Stubs.CommunityServer;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.Tests;

public sealed class ClientManifestServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cylerel-manifest-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The hash is uppercase hex from Convert.ToHexString, and the download path
    /// "/files/&lt;path&gt;" is the key the update test stores in FileServer.
    /// </summary>
    private static ClientManifestFile Entry(string path, byte[] content, string policy = ClientManifestPolicies.Immutable) => new()
    {
        RelativePath = path, Size = content.Length, Policy = policy, DownloadPath = "/files/" + path,
        Sha256 = Convert.ToHexString(SHA256.HashData(content))
    };

    /// <summary>
    /// One managed root, "game", enforcing only the .dll extension; the first test expects
    /// extra.DLL to be flagged and notes.txt to be ignored.
    /// </summary>
    private static ClientManifestManagedRoot Game(bool rejectUnlisted) =>
        new() { RelativePath = "game", RejectUnlisted = rejectUnlisted, EnforcedExtensions = [".dll"] };

    /// <summary>A loopback port that nothing listens on once this returns.</summary>
    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port, and stopping the listener frees it again, so
        // the last test can use it as a mirror that refuses connections.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private string Full(string relative) => Path.Combine(_root, relative);

    private void Put(string relative, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Full(relative))!);
        File.WriteAllBytes(Full(relative), content);
    }

    // With HonourRange false every GET gets 200 and the whole body.
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly Dictionary<string, byte[]> Files = [];
        /// <summary>
        /// Read on request tasks and set by the test thread; RangeRequests is bumped with
        /// Interlocked for the same reason and counts only while ranges are honoured.
        /// </summary>
        public volatile bool HonourRange = true;
        public int RangeRequests;
        public string BaseUrl { get; }

        public FileServer()
        {
            BaseUrl = $"http://127.0.0.1:{FreePort()}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // Each request gets its own task so parallel range requests are served at once; the
            // accept loop ends with an exception once Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // An unknown path throws KeyNotFoundException and the catch aborts the connection,
                // so the client sees a reset rather than a 404.
                var body = Files[context.Request.Url!.AbsolutePath];
                long from = 0, to = body.Length - 1;
                if (HonourRange && context.Request.Headers["Range"] is { } range)
                {
                    Interlocked.Increment(ref RangeRequests);
                    var parts = range["bytes=".Length..].Split('-');
                    from = long.Parse(parts[0]);
                    to = parts[1].Length > 0 ? Math.Min(to, long.Parse(parts[1])) : to;
                    response.StatusCode = from < body.Length ? 206 : 416;
                    response.AddHeader("Content-Range", from < body.Length ? $"bytes {from}-{to}/{body.Length}" : $"bytes */{body.Length}");
                }
                // Without an honoured Range the status stays 200 and the whole body is sent.
                if (from < body.Length)
                {
                    response.ContentLength64 = to - from + 1;
                    response.OutputStream.Write(body, (int)from, (int)(to - from + 1));
                }
                response.Close();
            }
            catch
            {
                response.Abort();
            }
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task CheckFindsChangedAndUnlistedFilesAndRecoveryFinishesActivation()
    {
        // core.bin differs from the manifest, listed.dll matches, extra.DLL is an unlisted
        // enforced file and notes.txt has an unenforced extension.
        var current = "core-v2"u8.ToArray();
        Put("game/core.bin", "core-v1"u8.ToArray());
        Put("game/plugins/extra.DLL", [1]);
        Put("game/plugins/notes.txt", [1]);
        Put("game/listed.dll", [2]);
        var manifest = new ClientManifestDocument
        {
            Files = [Entry("game/core.bin", current), Entry("game/listed.dll", [2])],
            ManagedRoots = [Game(rejectUnlisted: true)]
        };
        var report = await ClientManifestService.CheckAsync(manifest, _root);
        Assert.Equal(["game/core.bin"], report.ChangedFiles.Select(file => file.RelativePath));
        Assert.Equal(["game/plugins/extra.DLL"], report.UnlistedFiles);

        // An activation cut off after its journal was written.
        Put(".synotec-runtime/manifest-staging/core", current);
        // The journal maps the staging name "core" to the manifest entry and lists extra.DLL, the
        // unlisted file reported above; recovery must copy the staged bytes into place and delete
        // the journal file.
        ClientManifestService.WriteJournal(_root, new([new("core", manifest.Files[0])], ["game/plugins/extra.DLL"]));
        ClientManifestService.RecoverInterruptedUpdates(_root);
        Assert.Equal(current, File.ReadAllBytes(Full("game/core.bin")));
        Assert.False(File.Exists(Full(".synotec-runtime/manifest-activation.json")));
        Assert.True((await ClientManifestService.CheckAsync(manifest, _root)).IsCurrent);
    }

    [Fact]
    public async Task IntegritySessionRefusesTamperedFileAndReportsLaterChange()
    {
        Put("game/core.bin", [1, 3]);
        Put("game/options.ini", [0]);
        var manifest = new ClientManifestDocument
        {
            Files = [Entry("game/core.bin", [1, 2]), Entry("game/options.ini", [0], ClientManifestPolicies.LauncherManaged)],
            ManagedRoots = [Game(rejectUnlisted: false)]
        };
        // core.bin holds [1, 3] against a manifest hash of [1, 2], so acquiring the session must
        // fail.
        await Assert.ThrowsAsync<InvalidDataException>(() => ClientManifestService.AcquireIntegritySessionAsync(manifest, _root));

        Put("game/core.bin", [1, 2]);
        using var session = await ClientManifestService.AcquireIntegritySessionAsync(manifest, _root);
        session.ThrowIfViolated();
        File.WriteAllText(Full("game/options.ini"), "changed");
        // Polls up to 50 times at 100 ms, about 5 s, for the session to notice the rewrite of the
        // LauncherManaged options.ini; the assert after the loop fails if it never does.
        for (var i = 0; i < 50 && Record.Exception(session.ThrowIfViolated) is null; i++)
            await Task.Delay(100);
        Assert.Throws<InvalidDataException>(session.ThrowIfViolated);
    }

    [Fact]
    public async Task UpdatesRepairClientAndPatchFilesFromLoopbackServer()
    {
        using var server = new FileServer();
        using var http = new HttpClient();
        var core = "core-v2"u8.ToArray();
        var patch = "patch-v2"u8.ToArray();
        var published = new ClientManifestDocument
        {
            ProductId = "demo", Generation = 3, Files = [Entry("game/core.bin", core)], ManagedRoots = [Game(rejectUnlisted: true)]
        };
        server.Files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(published, JsonSerializerOptions.Web);
        server.Files["/files/game/core.bin"] = core;
        server.Files["/patch/data.pak"] = patch;
        // The hash file holds uppercase hex followed by a newline.
        server.Files["/patch/data.md5"] = Encoding.ASCII.GetBytes(Convert.ToHexString(MD5.HashData(patch)) + "\n");
        // The profile's product "other" differs from the published "demo", so the first fetch must
        // throw; MinimumGeneration 3 equals the published generation.
        var profile = new ServerProfile
        {
            PatchBaseUrl = server.BaseUrl + "/",
            ClientManifest = new() { ProductId = "other", MinimumGeneration = 3, ManifestPath = "/manifest.json" },
            PatchFiles = [new() { Name = "data", RelativePath = "game/data.pak", HashPath = "/patch/data.md5", DownloadPath = "/patch/data.pak" }]
        };
        var service = new ClientManifestService(http);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.FetchAsync(profile, default));
        profile.ClientManifest.ProductId = "demo";
        var manifest = await service.FetchAsync(profile, default);

        // stray.dll lies under the enforced, reject-unlisted root, so the update must remove it.
        Put("game/stray.dll", [1]);
        var report = await ClientManifestService.CheckAsync(manifest, _root);
        Assert.True((await service.UpdateAsync(profile, manifest, report, _root)).IsCurrent);
        Assert.Equal(core, File.ReadAllBytes(Full("game/core.bin")));
        Assert.False(File.Exists(Full("game/stray.dll")));

        // A stale file with a partial download beside it: the download resumes with Range.
        Put("game/data.pak", "patch-v1"u8.ToArray());
        // The first 5 bytes of the new patch sit in the .download file beside the stale data.pak.
        Put("game/data.pak.download", patch[..5]);
        var patches = new PatchService(http);
        var states = await patches.CheckAsync(profile, _root, default);
        Assert.True(states.Single().NeedsUpdate);
        await patches.UpdateAsync(profile, states, new Progress<double>(), default);
        Assert.Equal(patch, File.ReadAllBytes(Full("game/data.pak")));
    }

    [Fact]
    public async Task ParallelDownloadUsesRangesOrFallsBackToOneConnection()
    {
        using var server = new FileServer();
        using var http = new HttpClient();
        // 5 MiB plus 7 bytes, 5,242,887 in all, so the body is not a whole number of mebibytes.
        var body = new byte[(5 << 20) + 7];
        Random.Shared.NextBytes(body);
        server.Files["/big.bin"] = body;
        var md5 = Convert.ToHexString(MD5.HashData(body));
        foreach (var honour in new[] { true, false })
        {
            server.HonourRange = honour;
            server.RangeRequests = 0;
            var staging = Full($"big-{honour}.part");
            // A resumable prefix when ranges work; a foreign one that a 200 answer must overwrite otherwise.
            File.WriteAllBytes(staging, honour ? body[..100_000] : new byte[100]);
            await new ParallelPatchDownload(http).DownloadAsync(
                new Uri(server.BaseUrl + "/big.bin"), staging, md5, _ => { }, (_, _) => { }, default);
            Assert.Equal(body, File.ReadAllBytes(staging));
            // With ranges off the counter stays 0, so the second round asserts that no range was
            // served; in the first, more than one range request shows the transfer was split.
            Assert.Equal(honour, server.RangeRequests > 1);
        }
    }

    [Fact]
    public async Task MirrorsFetchAndRepairThroughTheSecondWhenTheFirstRefusesConnections()
    {
        var core = "core-v2"u8.ToArray();
        Put("server/release/game/core.bin", core);
        File.WriteAllText(Full("server/data.json"), """{"manifest":{"productId":"demo","generation":2}}""");
        // Port 0 for both http and https picks free ports; the self-signed certificate is written
        // to stub.pem.
        using var server = StubServer.Start(Full("server/release"), Full("server/data.json"), 0, 0, Full("server/stub.pem"));
        var trusted = X509Certificate2.CreateFromPem(File.ReadAllText(Full("server/stub.pem")));
        // Only the certificate StubServer has just written is accepted, matched by thumbprint.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate!.Thumbprint == trusted.Thumbprint });
        // The first mirror is a freed port that refuses connections, so the fetch and the repair
        // must go through the second, the https port.
        var service = new ClientManifestService(http) { Mirrors = [new("127.0.0.1", FreePort(), ""), new("127.0.0.1", server.HttpsUri!.Port, "")] };
        var profile = new ServerProfile { ClientManifest = new() { ProductId = "demo", ManifestPath = "/release/manifest.json" } };

        var manifest = await service.FetchAsync(profile, default);
        var client = Full("client");
        // The client folder has not been created, so the report cannot be current.
        var report = await ClientManifestService.CheckAsync(manifest, client);
        Assert.False(report.IsCurrent);
        Assert.True((await service.UpdateAsync(profile, manifest, report, client)).IsCurrent);
        Assert.Equal(core, File.ReadAllBytes(Path.Combine(client, "game/core.bin")));
    }
}
