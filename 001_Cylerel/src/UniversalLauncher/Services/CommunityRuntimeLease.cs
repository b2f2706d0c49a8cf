using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed class CommunityRuntimeLease : IDisposable
{
    public CommunityRuntimeLease(string root, IEnumerable<CommunityInstanceSlot> slots) { throw new NotImplementedException(); /* SKELETON */ }
    public bool CanWrite => throw new NotImplementedException(); /* SKELETON */
    public void RequireWrite() { throw new NotImplementedException(); /* SKELETON */ }
    public void BecomeReader() { throw new NotImplementedException(); /* SKELETON */ }
    public bool SlotIsFree(int slotId) { throw new NotImplementedException(); /* SKELETON */ }
    public void EnsureProcesses(IEnumerable<CommunityInstanceSlot> slots, bool closeExisting) { throw new NotImplementedException(); /* SKELETON */ }
    public void Dispose() { throw new NotImplementedException(); /* SKELETON */ }
    public static void CheckPath(string path) { throw new NotImplementedException(); /* SKELETON */ }
}
