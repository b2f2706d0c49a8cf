namespace Cylerel.UniversalLauncher.Services;

public static class PrinolorClientRootPolicy
{
    public static IReadOnlyList<string> RequiredDpkFiles { get; } = [];
}
