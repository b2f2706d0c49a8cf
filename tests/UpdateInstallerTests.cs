/*
 * Tests UpdateInstaller applying an update plan to an install tree. Prepare copies the stub hub
 * entry point into install and staging folders, adds a changed file, a new file and release
 * metadata, and lists every staged file with its size and SHA-256. Run writes the plan to
 * plan.json and runs the installer with a health timeout. Tests check success with its journal and
 * receipt, rollback when the restarted hub writes no health token, failure on a hash mismatch, and
 * refusal of another channel or an escaping path. Failure cases compare file snapshots of the
 * install tree.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Cylerel.CommunityCore;
using Cylerel.GameHub.Updater;

namespace Cylerel.Tests;

// MainProcessId is 0 (no process to wait for); the started hub is the stand-in in stubs/GameHub.
public sealed class UpdateInstallerTests : IDisposable
{
    /// <summary>
    /// Not created here: Prepare's CreateDirectory calls create it, and Dispose deletes it
    /// recursively.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
    string Install => Path.Combine(_root, "install");
    string Staging => Path.Combine(_root, "staging");
    string State => Path.Combine(_root, "state");

    public void Dispose() => Directory.Delete(_root, true);

    GameHubUpdateApplyPlan Prepare()
    {
        var stub = AppContext.BaseDirectory;
        // Walks up from the test output folder until it finds the stub hub's entry point.
        while (!File.Exists(Path.Combine(stub, "stubs", "GameHub", UpdateConstants.EntryPoint)))
            stub = Path.GetDirectoryName(stub)!;
        stub = Path.Combine(stub, "stubs", "GameHub", UpdateConstants.EntryPoint);
        Directory.CreateDirectory(Install);
        Directory.CreateDirectory(Path.Combine(Staging, "data"));
        // The entry point is identical in install and staging, changed.txt differs, and
        // data/new.txt exists only in staging.
        File.Copy(stub, Path.Combine(Install, UpdateConstants.EntryPoint));
        File.Copy(stub, Path.Combine(Staging, UpdateConstants.EntryPoint));
        File.WriteAllText(Path.Combine(Install, "changed.txt"), "old");
        File.WriteAllText(Path.Combine(Staging, "changed.txt"), "new");
        File.WriteAllText(Path.Combine(Staging, "data", "new.txt"), "added");
        // The metadata gives generation 7, which CommunityBuildGeneration.Read returns after a
        // successful run.
        File.WriteAllText(Path.Combine(Staging, "gamehub-release.json"),
            """{"channelId":"cylerel-gamehub-windows","version":"1.2.0","generation":7,"entryPoint":"Cylerel.GameHub.exe"}""");
        var plan = new GameHubUpdateApplyPlan
        {
            Generation = 7, Version = "1.2.0", InstallRoot = Install, StagingRoot = Staging, StateRoot = State,
            EntryPoint = UpdateConstants.EntryPoint, HealthTokenPath = Path.Combine(State, "health.token"),
        };
        // Plan order is entry point, changed.txt, data/new.txt, metadata; the journal tuples are
        // checked in the same order.
        foreach (var path in new[] { UpdateConstants.EntryPoint, "changed.txt", "data/new.txt", "gamehub-release.json" })
        {
            var bytes = File.ReadAllBytes(Path.Combine(Staging, path));
            // The hash is the uppercase hex that Convert.ToHexString produces from the staged
            // bytes.
            plan.Files.Add(new() { RelativePath = path, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        }
        return plan;
    }

    GameHubUpdateReceipt Run(GameHubUpdateApplyPlan plan, double healthSeconds = 20)
    {
        var planPath = Path.Combine(_root, "plan.json");
        File.WriteAllBytes(planPath, JsonSerializer.SerializeToUtf8Bytes(plan, UpdaterJsonContext.Default.GameHubUpdateApplyPlan));
        // Health timeout is 20 s by default; the rollback test passes 1 s.
        return new UpdateInstaller { HealthTimeout = TimeSpan.FromSeconds(healthSeconds) }.Run(planPath);
    }

    /// <summary>
    /// Sorted path=content pairs joined by "|", so equal strings mean the same files with the same
    /// content.
    /// </summary>
    string Snapshot() => string.Join("|", Directory.GetFiles(Install, "*", SearchOption.AllDirectories).Order()
        .Select(path => Path.GetRelativePath(Install, path) + "=" + File.ReadAllText(path)));

    [Fact]
    public void AppliesPlanJournalsStepsAndStartsHub()
    {
        var receipt = Run(Prepare());
        Assert.Equal(UpdateInstaller.Succeeded, receipt.Status);
        Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "changed.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(Install, "data", "new.txt")));
        Assert.Equal(7, CommunityBuildGeneration.Read(Install));
        Assert.True(File.Exists(Path.Combine(State, "health.token")));
        var journal = JsonSerializer.Deserialize(File.ReadAllBytes(Path.Combine(State, "journal.json")), UpdaterJsonContext.Default.UpdateJournal)!;
        Assert.Equal("Applied", journal.State);
        // Each tuple is (HadOriginal, SkippedUnchanged, Replaced). The identical entry point is
        // skipped, changed.txt replaces an original, and the two new files are written without
        // one.
        Assert.Equal([(true, true, false), (true, false, true), (false, false, true), (false, false, true)],
            journal.Files.Select(file => (file.HadOriginal, file.SkippedUnchanged, file.Replaced)));
        var saved = JsonSerializer.Deserialize(File.ReadAllBytes(Path.Combine(State, "receipt.json")), UpdaterJsonContext.Default.GameHubUpdateReceipt)!;
        Assert.Equal(UpdateInstaller.Succeeded, saved.Status);
    }

    [Fact]
    public void RollsBackWhenRestartedHubLeavesNoToken()
    {
        var plan = Prepare();
        var before = Snapshot();
        // This variable makes the stub hub leave no health token. It is cleared in finally because
        // it is process-wide.
        Environment.SetEnvironmentVariable("GAMEHUB_STUB_NO_TOKEN", "1");
        try
        {
            Assert.Equal(UpdateInstaller.RolledBack, Run(plan, 1).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GAMEHUB_STUB_NO_TOKEN", null);
        }
        // After rollback, the install tree matches the snapshot taken before the run.
        Assert.Equal(before, Snapshot());
        Assert.Contains("RolledBack", File.ReadAllText(Path.Combine(State, "receipt.json")));
    }

    [Fact]
    public void HashMismatchChangesNothing()
    {
        var plan = Prepare();
        var before = Snapshot();
        // Staged changed.txt is edited after its hash went into the plan. The run fails naming
        // that file, and the install tree is left as it was.
        File.WriteAllText(Path.Combine(Staging, "changed.txt"), "bad");
        var receipt = Run(plan);
        Assert.Equal(UpdateInstaller.Failed, receipt.Status);
        Assert.Contains("changed.txt", receipt.Message);
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void RefusesOtherChannelAndPathsOutsideInstallRoot()
    {
        // Another channel id and a second file path of "../escape.txt" are each refused. That path
        // would resolve to _root/escape.txt, so that file must not appear.
        foreach (var change in new Action<GameHubUpdateApplyPlan>[]
                 { plan => plan.ChannelId = "other", plan => plan.Files[1].RelativePath = "../escape.txt" })
        {
            var plan = Prepare();
            var before = Snapshot();
            change(plan);
            Assert.Equal(UpdateInstaller.Refused, Run(plan).Status);
            Assert.Equal(before, Snapshot());
            Assert.False(File.Exists(Path.Combine(_root, "escape.txt")));
            // The root is deleted after each case so the next Prepare can copy into empty folders.
            // It is recreated at the end so Dispose can delete it.
            Directory.Delete(_root, true);
        }
        Directory.CreateDirectory(_root);
    }
}
