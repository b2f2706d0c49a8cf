using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.CommunityCore;

public sealed record CommunityPatchProfileResult(
    bool Applied,
    long Generation,
    string Detail,
    long MinimumCommunityGeneration = 0,
    IReadOnlyList<CommunityPatchMirror> Mirrors = null);

public sealed record CommunityPatchMirror(
    string Host, int Port, string Address, string PathPrefix = "");

public sealed class CommunityPatchProfileService(HttpClient client)
{
    public Task<CommunityPatchProfileResult> TryApplyAsync(ServerProfile profile, CommunityLaunchSelection selection, CommunityPatchProfileGenerationStore store, Action<string>? status, CancellationToken token) { throw new NotImplementedException(); /* SKELETON */ }
}
