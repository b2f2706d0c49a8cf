/*
 * Tests CommunityRuntimeLease, which guards one runtime root: only one lease at a time can hold
 * write rights, and a lease that has become a reader still stops new leases from writing. Slot
 * checks see lock and pid files held by another process, and paths that are symbolic links, or
 * that lie under one, are refused. A prepared bridge session keeps its slot busy until the game it
 * starts exits. Each test instance works in its own temp directory, which Dispose deletes
 * recursively. Some tests start python3 or copied stub scripts and set process-wide environment
 * variables.
 */
using System.Diagnostics;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

public sealed class CommunityRuntimeLeaseTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" format gives each test instance its own lease root, so instances never share
    /// lease state.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lease-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void WriterIsExclusiveAndReadersBlockWriters()
    {
        // An empty slot list limits this test to the writer and reader state of the root.
        var first = new CommunityRuntimeLease(_root, []);
        Assert.True(first.CanWrite);
        // A second lease taken while the first still writes throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new CommunityRuntimeLease(_root, []));
        // Once the first lease becomes a reader, a new lease can open, but only without write
        // rights, and RequireWrite then throws.
        first.BecomeReader();
        using (var second = new CommunityRuntimeLease(_root, []))
        {
            Assert.False(second.CanWrite);
            Assert.Throws<InvalidOperationException>(second.RequireWrite);
        }
        // Disposing the last holder frees the root, so the next lease gets write rights again.
        first.Dispose();
        using var third = new CommunityRuntimeLease(_root, []);
        Assert.True(third.CanWrite);
    }

    [Fact]
    public void SlotHeldByAnotherProcessIsNotFreeUntilClosed()
    {
        // The test puts slot 1's lock and pid files under this folder in the lease root.
        var runtime = Directory.CreateDirectory(Path.Combine(_root, ".synotec-runtime")).FullName;
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        info.ArgumentList.Add("-c");
        // The script opens the lock file in append mode, takes an exclusive flock, prints "held"
        // and then sleeps 60 s, so the lock stays held until the process is killed.
        info.ArgumentList.Add("import fcntl,sys,time\nf=open(sys.argv[1],'a');fcntl.flock(f,fcntl.LOCK_EX);print('held',flush=True);time.sleep(60)");
        info.ArgumentList.Add(Path.Combine(runtime, "slot-1.lock"));
        using var holder = Process.Start(info)!;
        // The finally block kills the holder if an assertion fails before the lease closes it, so
        // no 60 s process is left behind.
        try { HeldSlotIsClosed(runtime, holder); }
        finally { if (!holder.HasExited) holder.Kill(); }
    }

    private void HeldSlotIsClosed(string runtime, Process holder)
    {
        // Waiting for "held" makes sure the flock is taken before the lease looks at the slot;
        // read earlier, slot 1 could still appear free.
        Assert.Equal("held", holder.StandardOutput.ReadLine());
        // The pid file holds the holder's process id and a newline.
        File.WriteAllText(Path.Combine(runtime, "slot-1.pid"), holder.Id + "\n");
        CommunityInstanceSlot[] slots = [new() { SlotId = 1 }, new() { SlotId = 2 }];
        using var lease = new CommunityRuntimeLease(_root, slots);
        Assert.False(lease.SlotIsFree(1));
        Assert.True(lease.SlotIsFree(2));
        // With closeExisting false, a busy slot 1 is refused. With true, the holder is closed,
        // slot 1 becomes free, and the holder must exit within 5000 ms.
        Assert.Throws<InvalidOperationException>(() => lease.EnsureProcesses(slots, closeExisting: false));
        lease.EnsureProcesses(slots, closeExisting: true);
        Assert.True(lease.SlotIsFree(1));
        Assert.True(holder.WaitForExit(5000));
    }

    [Fact]
    public void CheckPathRefusesLinksAndPathsUnderThem()
    {
        var real = Directory.CreateDirectory(Path.Combine(_root, "real")).FullName;
        var link = Path.Combine(_root, "link");
        Directory.CreateSymbolicLink(link, real);
        CommunityRuntimeLease.CheckPath(Path.Combine(real, "missing", "file"));
        Assert.Throws<InvalidDataException>(() => CommunityRuntimeLease.CheckPath(link));
        Assert.Throws<InvalidDataException>(() => CommunityRuntimeLease.CheckPath(Path.Combine(link, "missing", "file")));
    }

    [Fact]
    public async Task BridgeStandInHoldsSlotAndStartsGameWithAccount()
    {
        var stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "native", "auth_bridge.py"))) stubs = Path.GetDirectoryName(stubs)!;
        var slot = Directory.CreateDirectory(Path.Combine(_root, "game", "release_prinolor_community_s01")).FullName;
        // The two stub scripts are copied into slot 1's directory under the executable names the
        // session starts, and are made user-executable so they can run directly on Unix.
        foreach (var (source, name) in new[] { ("auth_bridge.py", "Prinolor.AuthBridge.exe"), ("dj2.py", "dj2.exe") })
        {
            File.Copy(Path.Combine(stubs, "stubs", "native", source), Path.Combine(slot, name));
            File.SetUnixFileMode(Path.Combine(slot, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // This variable is for the stub game started below. It is process-wide, and LaunchRunTests
        // sets it too.
        Environment.SetEnvironmentVariable("DJ2_STUB_SECONDS", "0");
        using var session = await PrinolorElevatedBridgeSession.PrepareAsync(Path.Combine(slot, "Prinolor.AuthBridge.exe"), slot,
            Process.Start, CancellationToken.None, slotId: 1);
        // A lease opened with no slot list still reports slot 1 busy while the prepared session
        // holds it.
        using var lease = new CommunityRuntimeLease(_root, []);
        Assert.False(lease.SlotIsFree(1));
        var now = DateTimeOffset.UtcNow;
        // The clock returns now, so an expiry equal to now is refused with InvalidDataException,
        // while an expiry five minutes ahead is accepted and acknowledged.
        await Assert.ThrowsAsync<InvalidDataException>(() => session.CommitAsync("1001", "s1", now, () => now, CancellationToken.None));
        var bridge = await session.CommitAsync("1001", "s1", now.AddMinutes(5), () => now, CancellationToken.None);
        Assert.True(session.CommitAcknowledged);
        // Waits at most 10 s for the bridge to exit. Its launch log must record account 1001, and
        // the slot is free again afterwards.
        await bridge.WaitForExitAsync(new CancellationTokenSource(10000).Token);
        Assert.Equal(0, bridge.ExitCode);
        Assert.Contains("\"account\": \"1001\"", File.ReadAllText(Path.Combine(slot, "dj2-launches.log")));
        Assert.True(lease.SlotIsFree(1));
    }
}
