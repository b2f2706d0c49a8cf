namespace Cylerel.GameHub.Services;

public static class CommunityTransport
{
    public static HttpMessageHandler CreateHandler(bool useProxy = true) { throw new NotImplementedException(); /* SKELETON */ }
}
