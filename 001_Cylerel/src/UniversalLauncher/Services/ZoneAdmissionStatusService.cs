using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed class ZoneAdmissionStatusService(HttpClient client)
{
    public Task<bool> IsCurrentClientAllowedAsync(ServerProfile profile, string status, CancellationToken token) { throw new NotImplementedException(); /* SKELETON */ }
}
