namespace Cylerel.UniversalLauncher.Services;

public sealed class ResumablePatchDownload(HttpClient client)
{
    public Task DownloadAsync(Uri uri, string staging, string? expectedMd5, Action<HttpRequestMessage> configure, Action<long, long?> progress, CancellationToken token, Action<string>? status = null) { throw new NotImplementedException(); /* SKELETON */ }
    public static void EnsureRegularPath(string path) { throw new NotImplementedException(); /* SKELETON */ }
    public static Task<bool> MatchesAsync(string path, string? expectedMd5, CancellationToken token) { throw new NotImplementedException(); /* SKELETON */ }
    public static bool IsTransient(Exception exception) { throw new NotImplementedException(); /* SKELETON */ }
    public static void EnsureNoTransportDowngrade(Uri requested, HttpResponseMessage response) { throw new NotImplementedException(); /* SKELETON */ }
}
