namespace Cylerel.UniversalLauncher.Services;

public static class PrinolorClientRootPolicy
{
    // Base packages under game/dpk a complete client holds (the language package is added by the caller).
    public static IReadOnlyList<string> RequiredDpkFiles { get; } = ["base.spk", "ui.spk"];
}
