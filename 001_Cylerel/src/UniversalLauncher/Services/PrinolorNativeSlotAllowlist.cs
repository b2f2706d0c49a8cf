namespace Cylerel.UniversalLauncher.Services;

public sealed record PrinolorNativeSlot(int Id, string Directory, string BridgeHash, string PliHash);

public static class PrinolorNativeSlotAllowlist
{
    public static IReadOnlyList<PrinolorNativeSlot> Slots { get; } = [];
}
