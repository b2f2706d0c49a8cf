/*
 * Fetches the community-published patch profile for the selected product and server, and checks
 * its product and generation against the selection and the locally stored generation. It then
 * validates and deduplicates the profile's mirror endpoints and returns everything as a result
 * record.
 */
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
    public async Task<CommunityPatchProfileResult> TryApplyAsync(ServerProfile profile, CommunityLaunchSelection selection, CommunityPatchProfileGenerationStore store, Action<string>? status, CancellationToken token)
    {
        status?.Invoke("正在检查社区补丁配置");
        var published = await CommunityApi.GetAsync<CommunityApi.PatchProfileAnswer>(client,
            CommunityApi.PatchProfile(selection.ProductId, selection.ServerId), token).ConfigureAwait(false);
        // A missing profile is not an error; it yields Applied false with generation 0.
        if (published is null) return new CommunityPatchProfileResult(false, 0, "社区未发布补丁配置");
        if (published.ProductId != selection.ProductId)
            throw new InvalidDataException("社区补丁配置的产品与所选区服不一致。");
        var stored = store.Read();
        // Equal generations pass, so stored 7 with published 7 is accepted and published 6 throws;
        // the store is only read here, never updated.
        if (published.Generation <= 0 || published.Generation < stored)
            throw new InvalidDataException($"社区补丁配置版本无效或已回退（{published.Generation}，本机记录 {stored}）。");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var mirrors = new List<CommunityPatchMirror>();
        // A null mirror list counts as empty, and for endpoints sharing a DedupeKey only the first
        // is kept.
        foreach (var endpoint in published.Mirrors ?? [])
        {
            var mirror = PatchMirrorEndpoint.Validate(endpoint);
            if (seen.Add(mirror.DedupeKey))
                mirrors.Add(new CommunityPatchMirror(mirror.Host, mirror.Port, mirror.Address ?? string.Empty, mirror.PathPrefix));
        }
        // The limit is checked after deduplication, so repeated endpoints do not count toward it.
        if (mirrors.Count > PatchMirrorEndpoint.MaximumCount)
            throw new InvalidDataException($"社区补丁配置的下载源超过 {PatchMirrorEndpoint.MaximumCount} 个。");
        return new CommunityPatchProfileResult(true, published.Generation, $"社区补丁配置第 {published.Generation} 版",
            published.MinimumCommunityGeneration, mirrors);
    }
}
