namespace Cylerel.UniversalLauncher.Services;

public static class PrinolorDirectAuthTransport
{
    /// <summary>账号登录专用连接：不走代理、不跟随重定向、不保存 Cookie。</summary>
    public static HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(15)
    });
}
