using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed class AuthService(HttpClient client)
{
    public Task<AuthResult> LoginCommunityAsync(ServerProfile profile, long generation, string? grant, CancellationToken token) { throw new NotImplementedException(); /* SKELETON */ }
}
