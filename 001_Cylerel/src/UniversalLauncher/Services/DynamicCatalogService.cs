namespace Cylerel.UniversalLauncher.Services;

public sealed class DynamicCatalogService(HttpClient client)
{
    public Task<IReadOnlyDictionary<string, DynamicServerState>> LoadAsync(string channelId, CancellationToken token) { throw new NotImplementedException(); /* SKELETON */ }
    public Task<IReadOnlyDictionary<string, DynamicServerState>> LoadScopedAsync(CommunityLaunchSelection selection, CancellationToken token) { throw new NotImplementedException(); /* SKELETON */ }
}
