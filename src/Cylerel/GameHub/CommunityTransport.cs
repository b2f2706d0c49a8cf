namespace Cylerel.GameHub.Services;

public static class CommunityTransport
{
    public const string ServiceUrlVariable = "CYLEREL_COMMUNITY_URL";
    private const string ProductionServiceUrl = "https://community.cylerel.com/";

    /// <summary>社区服务地址：默认生产地址，可由 CYLEREL_COMMUNITY_URL 覆盖。</summary>
    public static Uri ServiceBaseUri
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(ServiceUrlVariable);
            if (string.IsNullOrWhiteSpace(value)) value = ProductionServiceUrl;
            if (!value.EndsWith('/')) value += "/";
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new InvalidDataException($"{ServiceUrlVariable} 不是有效的社区服务地址。");
            return uri;
        }
    }

    public static HttpMessageHandler CreateHandler(bool useProxy = true) => new SocketsHttpHandler
    {
        UseProxy = useProxy,
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(15)
    };
}
