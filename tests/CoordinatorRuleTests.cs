/*
 * Rule-level tests for the community coordinators and helpers. They cover zone admission, client
 * root and base resource checks, slot manifest filtering, archiving retired shared slot
 * directories, generation stores, minimum build generation, config selection checks and the
 * startup failure log monitor. Each instance writes into its own temp directory through Put.
 * Sample and Refused are also used by MultiInstanceRuleTests through using static.
 */
using System.IO.Compression;
using Cylerel.CommunityCore;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;
using static Cylerel.CommunityCore.CommunityBuildGeneration;
using static Cylerel.CommunityCore.ScopedInstanceCoordinator;

public sealed class CoordinatorRuleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Walks up from the test binary folder to the directory holding the solution file and returns
    /// a path inside examples/LaunchExample. The paths are joined with "/".
    /// </summary>
    internal static string Sample(string name)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(dir + "/Cylerel.slnx")) dir = Path.GetDirectoryName(dir)!;
        return dir + "/examples/LaunchExample/" + name;
    }

    /// <summary>
    /// In these rule tests a refusal means InvalidDataException.
    /// </summary>
    internal static void Refused(Action action) => Assert.Throws<InvalidDataException>(action);

    /// <summary>
    /// Writes text, "x" by default, to a path relative to the temp directory, creating parent
    /// folders first, and returns the full path.
    /// </summary>
    string Put(string relative, string text = "x")
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    static ClientManifestFile Listed(string path) => new() { RelativePath = path };

    [Fact]
    public void RequireOnlineAdmitsOnlyTheSelectedOpenZone()
    {
        // Builds a one-zone state map and a selection of zone 1 under key "p". Each argument
        // changes one condition: status, maintenance allowance, zone, enabled flag or the map key.
        void Check(string status, bool maintenance = false, int zone = 1, bool enabled = true, string key = "p") =>
            RequireOnline(new Dictionary<string, DynamicServerState> { [key] = new("p", "", status, "", "", "", enabled, zone, true) },
                new("p", "", 1, ""), maintenance);
        Check("Online");
        // Maintenance status is admitted only when maintenance is allowed.
        Check("Maintenance", maintenance: true);
        // Maintenance without the allowance, another zone, a disabled zone and a key other than
        // the selected one all throw InvalidOperationException.
        foreach (var refused in new Action[] { () => Check("Maintenance"), () => Check("Online", zone: 2), () => Check("Online", enabled: false), () => Check("Online", key: "q") })
            Assert.Throws<InvalidOperationException>(refused);
    }

    [Fact]
    public void RootNeedsBaseResourcesOnDiskOrImmutable()
    {
        // A relative root and a root without the base resources are both refused.
        Refused(() => ValidateRoot("game"));
        Refused(() => ValidateRoot(_dir));
        // Creates every required dpk file plus the language pack, so validation then passes with
        // an empty manifest.
        foreach (var file in PrinolorClientRootPolicy.RequiredDpkFiles.Append("lang/zh_tw.spk")) Put("game/dpk/" + file);
        var root = ValidateRoot(_dir);
        ValidateBaseResources(root, new());
        var language = "game/dpk/lang/zh_tw.spk";
        // Once the language pack is deleted, it is refused when the manifest marks it
        // LauncherManaged and accepted when it is listed with no policy set.
        File.Delete(_dir + "/" + language);
        Refused(() => ValidateBaseResources(root, new() { Files = [new() { RelativePath = language, Policy = "LauncherManaged" }] }));
        ValidateBaseResources(root, new() { Files = [Listed(language)] });
    }

    [Fact]
    public void SlotManifestDropsOtherSlotDirectories()
    {
        var profile = new ServerProfile { Login = { ProductId = "" }, CommunityProtocol = new() };
        // Slots 1 and 2 share game/a, and slot 3 uses game/b.
        foreach (var (id, dir) in new[] { (1, "game/a"), (2, "game/a"), (3, "game/b") })
            profile.Launch.CommunityInstanceSlots.Add(new() { SlotId = id, Directory = dir, ScopeSha256 = new('0', 64) });
        var contract = VerifiedCommunityLaunchProfile.FromVerifiedConfig(new() { Profiles = [profile] }, new("", "", 0, ""));
        // Slot 1's manifest keeps game/a/x.exe and drops game/b/y.exe, which lies under another
        // slot's directory. game/bb/z.exe stays, because game/bb is not inside game/b. Only the
        // game/a managed root remains.
        var slot = SelectSlotManifest(contract, new()
        {
            Files = [Listed("game/a/x.exe"), Listed("game/b/y.exe"), Listed("game/bb/z.exe")],
            ManagedRoots = [new() { RelativePath = "game/a" }, new() { RelativePath = "game/b" }],
        }, contract.Slots[0]);
        Assert.Equal(["game/a/x.exe", "game/bb/z.exe"], slot.Files.Select(f => f.RelativePath));
        Assert.Equal(["game/a"], slot.ManagedRoots.Select(r => r.RelativePath));
    }

    [Fact]
    public void RetireArchivesOldSlotsAndKeepsChangedFiles()
    {
        // Old per-slot directory for slot 1 of "demo", holding two files, one of them in a
        // subfolder.
        var old = "game/release_demo_community_s01";
        Put(old + "/a.txt", "one");
        Put(old + "/sub/b.txt", "two");
        // Retire removes the old directory and stores its contents in slot-1.zip, with entry names
        // relative to the slot directory.
        SharedDirectoryMigration.Retire(_dir, "demo", default);
        var retired = _dir + "/.douli-runtime/retired-shared-v1/demo";
        Assert.False(Directory.Exists(_dir + "/" + old));
        using (var zip = ZipFile.OpenRead(retired + "/slot-1.zip"))
            Assert.Equal(["a.txt:one", "sub/b.txt:two"], zip.Entries.Select(e => e.FullName + ":" + new StreamReader(e.Open()).ReadToEnd()).Order());
        // Slot 2 is zipped and then edited, so the directory no longer matches its archive. Retire
        // refuses, and the changed file keeps its new content.
        var changed = Put(retired + "/slot-2/c.txt", "old");
        ZipFile.CreateFromDirectory(Path.GetDirectoryName(changed)!, retired + "/slot-2.zip");
        File.WriteAllText(changed, "new");
        Refused(() => SharedDirectoryMigration.Retire(_dir, "demo", default));
        Assert.Equal("new", File.ReadAllText(changed));
    }

    [Fact]
    public void GenerationStoresRefuseRollback()
    {
        // Both stores use key "d" with separate storage paths.
        var patch = new CommunityPatchProfileGenerationStore(_dir, "d", _dir + "/p");
        var scoped = new ScopedManifestGenerationStore(_dir, "d", _dir + "/s");
        patch.Write(5);
        scoped.Write(5);
        // Writing generation 3 after 5 is refused by both stores, and both still read 5.
        Refused(() => patch.Write(3));
        Refused(() => scoped.Write(3));
        Assert.Equal([5, 5], [patch.Read(), scoped.Read()]);
    }

    [Fact]
    public void BuildGenerationMustReachMinimum()
    {
        // Build metadata at the root records generation 7.
        Put(MetadataFileName, "{\"generation\":7}");
        RequireAtLeast(7, _dir);
        // A missing directory counts as generation 0, so a minimum of 0 passes and a minimum of 1
        // fails. Against 7, a minimum of 8 fails.
        RequireAtLeast(0, _dir + "/none");
        Assert.Throws<InvalidOperationException>(() => RequireAtLeast(8, _dir));
        Assert.Throws<InvalidOperationException>(() => RequireAtLeast(1, _dir + "/none"));
    }

    [Fact]
    public void LoadSelectionChecksRootChannelAndIdentity()
    {
        var sample = Sample("sample-config.json");
        // LoadSelection sets CommunityGameRoot to the given root and refuses a relative root.
        Assert.Equal(_dir, Coordinator.LoadSelection(new ConfigService(sample), _dir).Profile.CommunityGameRoot);
        Refused(() => Coordinator.LoadSelection(new ConfigService(sample), "game"));
        // Each replacement changes one value in a copy of the sample config: the identity string,
        // zone 1 to 2, or autoRepair true to false. Each copy is refused.
        foreach (var (from, to) in new[] { ("cylerel-universal-prinolor", "other"), ("zoneId\": 1", "zoneId\": 2"), ("autoRepair\": true", "autoRepair\": false") })
            Refused(() => Coordinator.LoadSelection(new ConfigService(Put("config.json", File.ReadAllText(sample).Replace(from, to))), _dir));
    }

    [Fact]
    public void MonitorReportsOnlyMarkersAfterCapture()
    {
        var now = DateTimeOffset.Now;
        // The monitor is captured before the log exists, so only lines written later count as new.
        var monitor = PrinolorStartupFailureMonitor.Capture(_dir, now);
        // Log format: UTF-16 units rotated left by 5 bits.
        File.WriteAllBytes(Put($"game/log/client/ui-{now:yyMMdd}.txt"),
            $"{now:HH:mm:ss} D_AUTH002_EXIT stage=login code=7 reason=E_EXPIRED\n".SelectMany(c => BitConverter.GetBytes((ushort)(c << 5 | c >> 11))).ToArray());
        // The earlier capture reports the marker line as a failure notice. A capture taken after
        // the write returns null, because nothing new follows it.
        Assert.True(monitor.ReadNewFailure(now, now) is { IsFailure: true } notice && notice.Message.Contains("过期"));
        Assert.Null(PrinolorStartupFailureMonitor.Capture(_dir, now).ReadNewFailure(now, now));
    }
}
