// The maker's native hashes are not available here: BridgeHash and PliHash are the SHA-256 of the
// stand-ins stubs/native/auth_bridge.py and stubs/native/PLI.dll.
namespace Cylerel.UniversalLauncher.Services;

public sealed record PrinolorNativeSlot(int Id, string Directory, string BridgeHash, string PliHash);

public static class PrinolorNativeSlotAllowlist
{
    private const string BridgeHash = "9750bfabe68958317f1f758eb27ff7435fa9dfc2523185fd8a59c4c6540e1119";
    private const string PliHash = "4ec70d19ce3c04ad41930d9b91882b5ba3a9dc761063810b3fcff87b58bb18f8";

    public static IReadOnlyList<PrinolorNativeSlot> Slots { get; } =
    [
        new(1, "game/release_prinolor_community_s01", BridgeHash, PliHash),
        new(2, "game/release_prinolor_community_s02", BridgeHash, PliHash),
    ];
}
