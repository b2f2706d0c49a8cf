namespace Cylerel.UniversalLauncher.Services;

public static class PrinolorDirectAuthTransport
{
    public static HttpClient CreateClient() { throw new NotImplementedException(); /* SKELETON */ }
}
