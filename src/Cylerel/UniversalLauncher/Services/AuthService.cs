using System.Net.Http.Json;
using System.Text.Json;
using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed class AuthService(HttpClient client)
{
    public async Task<AuthResult> LoginCommunityAsync(ServerProfile profile, long generation, string? grant, CancellationToken token)
    {
        var login = profile.Login;
        var address = profile.AccountServiceBaseUrl.TrimEnd('/') + "/" + (login.Path ?? string.Empty).TrimStart('/');
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && login.AllowInsecureTransportForTesting)))
            return new AuthResult(false, "账号服务地址无效或未使用 HTTPS，已拒绝登录。");
        if (string.IsNullOrEmpty(grant))
            return new AuthResult(false, "社区登录授权为空，请重新登录社区。");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (login.TimeoutSeconds > 0) timeout.CancelAfter(TimeSpan.FromSeconds(login.TimeoutSeconds));
        CommunityApi.LoginAnswer? answer;
        try
        {
            using var response = await client.PostAsJsonAsync(uri,
                new CommunityApi.LoginRequest(login.ProductId, login.ZoneId, generation, grant), CommunityApi.Json, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new AuthResult(false, $"账号服务暂不可用（HTTP {(int)response.StatusCode}），请稍后重试。");
            answer = await response.Content.ReadFromJsonAsync<CommunityApi.LoginAnswer>(CommunityApi.Json, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { return new AuthResult(false, "账号服务响应超时，请稍后重试。"); }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        { return new AuthResult(false, "无法连接账号服务，请稍后重试。"); }
        var message = answer?.Message ?? string.Empty;
        if (answer is null || !answer.Success || login.FailureResponses.Any(failure => string.Equals(failure, message.Trim(), StringComparison.Ordinal)))
            return new AuthResult(false, message.Length > 0 ? message : "社区账号登录失败，请重新登录。");
        if (string.IsNullOrEmpty(answer.Token) || answer.ExpiresAtUtc is null)
            return new AuthResult(false, "账号服务返回的进服票据不完整。");
        return new AuthResult(true, message, answer.Token) { TicketExpiresAtUtc = answer.ExpiresAtUtc };
    }
}
