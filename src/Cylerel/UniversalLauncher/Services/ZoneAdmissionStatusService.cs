/*
 * Asks the community admission route whether the profile's product, zone and client generation may
 * run, sending an empty status for null, and throws InvalidDataException when no answer is parsed.
 */
using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed class ZoneAdmissionStatusService(HttpClient client)
{
    public async Task<bool> IsCurrentClientAllowedAsync(ServerProfile profile, string status, CancellationToken token)
    {
        var route = CommunityApi.Admission(profile.Login.ProductId, profile.Login.ZoneId, profile.Login.ClientGeneration, status ?? string.Empty);
        var answer = await CommunityApi.GetAsync<CommunityApi.AdmissionAnswer>(client, route, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("社区版本确认服务不可用。");
        return answer.Allowed;
    }
}
