namespace Cylerel.UniversalLauncher.Services;

public sealed class DynamicCatalogService(HttpClient client)
{
    public Task<IReadOnlyDictionary<string, DynamicServerState>> LoadAsync(string channelId, CancellationToken token) =>
        CommunityApi.GetStatesAsync(client, CommunityApi.Catalog(channelId), token);

    public Task<IReadOnlyDictionary<string, DynamicServerState>> LoadScopedAsync(CommunityLaunchSelection selection, CancellationToken token) =>
        CommunityApi.GetStatesAsync(client, CommunityApi.ScopedCatalog(selection), token);
}
