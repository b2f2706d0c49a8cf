/*
 * End-to-end launch runs over a sample client tree built by examples/layout.sh in a temp
 * directory. Each test starts a StubServer over a release folder, rewrites a sample config to
 * point at it, and runs a coordinator to the end. The checks cover repaired client files, the stub
 * game's launch log and the last status message.
 */
using System.Diagnostics;
using Cylerel.CommunityCore;
using Cylerel.Stubs.CommunityServer;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.Tests;

// The launch jobs as the README runs them: examples/layout.sh, the sample configs and the stub server.
public sealed class LaunchRunTests : IDisposable
{
    /// <summary>
    /// This 32-character value is passed both to the scoped run and to the ticket it issues.
    /// </summary>
    private const string Community = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Found once per process by walking up to the directory that holds the solution file.
    /// </summary>
    private static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    private readonly string _dir = Directory.CreateTempSubdirectory("cylerel-launch-").FullName;
    private readonly List<string> _status = [];
    private StubServer? _server;

    public LaunchRunTests()
    {
        // Each test waits for layout.sh to finish before it runs; the exit code is not checked.
        using var layout = Process.Start("bash", [Path.Combine(Repo, "examples", "layout.sh"), _dir]);
        layout.WaitForExit();
        // The stub game run length is set to 1 s, process-wide.
        Environment.SetEnvironmentVariable("DJ2_STUB_SECONDS", "1");
    }

    public void Dispose()
    {
        _server?.Dispose();
        // Pauses 1.5 s, longer than the 1 s stub run, before the recursive delete. An IOException
        // during the delete is ignored.
        Thread.Sleep(1500);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task ScopedLaunchRepairsTheClientAndStartsTheGameInSlotOne()
    {
        var config = Config("sample-config.json", "release");
        var root = Path.Combine(_dir, "client-scoped");
        // Scoped run for slot 1, whose ticket gives account 1001 and expires in five minutes. The
        // run must report StartedConfirmed, copy big.spk byte for byte from the release, repair
        // base.spk to v2 and log the launch in slot 1's directory.
        var outcome = await new ScopedInstanceCoordinator().RunAsync(config,
            new CommunityLaunchSelection("prinolor-s", "prinolor-2026", 1, "prinolor-cylerel"), root, Community,
            (profile, _) => Task.FromResult(new ScopedGameTicket(profile, Community, "1001", "t-1", DateTimeOffset.UtcNow.AddMinutes(5))),
            () => { }, _status.Add, null, CancellationToken.None);
        Assert.Equal(ScopedLaunchOutcome.StartedConfirmed, outcome);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "release/game/dpk/big.spk")), File.ReadAllBytes(Path.Combine(root, "game/dpk/big.spk")));
        Assert.Equal("base package v2\n", File.ReadAllText(Path.Combine(root, "game/dpk/base.spk")));
        Assert.Contains("\"account\": \"1001\"", File.ReadAllText(Path.Combine(root, "game/release_prinolor_s01/dj2-launches.log")));
    }

    [Fact]
    public async Task SingleLaunchRepairsAndPatchesTheClientAndStartsTheGameWithTheTokensAccount()
    {
        var config = Config("sample-config.json", "release");
        var root = Path.Combine(_dir, "client-single");
        // The grant callback returns grant-1001. After the run, patch.spk holds v2 and the last
        // status starts with the game-exited text.
        await new Coordinator().RunAsync(config, root, (_, _) => Task.FromResult("grant-1001"), _status.Add, null, CancellationToken.None);
        Assert.Equal("patch v2\n", File.ReadAllText(Path.Combine(root, "game/dpk/patch.spk")));
        Assert.Contains("\"account\": \"1001\"", File.ReadAllText(Path.Combine(root, "game/release_prinolor/dj2-launches.log")));
        Assert.StartsWith("游戏已退出", _status[^1]);
    }

    [Fact]
    public async Task MultiInstanceLaunchStopsAtTheManifestCheckOfDj2()
    {
        var config = Config("sample-config-multi.json", "release-multi");
        // The multi-instance config stops with InvalidDataException whose message ends with the
        // dj2.exe path of community slot 1.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new Coordinator().RunAsync(config,
            Path.Combine(_dir, "client-multi"), (_, _) => Task.FromResult("grant-1001"), null, null, CancellationToken.None));
        Assert.EndsWith("game/release_prinolor_community_s01/dj2.exe", error.Message);
    }

    private string Config(string sample, string release)
    {
        // Each call starts a server over the given release folder and puts its base URI into the
        // community URL environment variable.
        _server = StubServer.Start(Path.Combine(_dir, release), Path.Combine(_dir, "data.json"), 0);
        Environment.SetEnvironmentVariable("CYLEREL_COMMUNITY_URL", _server.BaseUri.ToString());
        var url = _server.BaseUri.ToString().TrimEnd('/');
        var path = Path.Combine(_dir, sample);
        // Both base URLs in the sample config point to the running stub server, with the trailing
        // slash removed.
        File.WriteAllText(path, File.ReadAllText(Path.Combine(Repo, "examples", "LaunchExample", sample))
            .Replace("http://127.0.0.1:8765", url).Replace("http://127.0.0.1:8766", url));
        return path;
    }

    /// <summary>
    /// The trailing '/' is trimmed before GetDirectoryName, so a folder path that ends with a
    /// separator still moves up one level.
    /// </summary>
    private static string FindRepo(string directory) =>
        File.Exists(Path.Combine(directory, "Cylerel.slnx")) ? directory : FindRepo(Path.GetDirectoryName(directory.TrimEnd('/'))!);
}
