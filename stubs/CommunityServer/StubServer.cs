// Stand-in for the community service, the patch/manifest file server and the account service (one server on 127.0.0.1: http, and https when given a second port).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.Stubs.CommunityServer;

public sealed class StubServer : IDisposable
{
    private readonly WebApplication _app;
    private readonly string _release;
    private readonly string _dataPath;

    public Uri BaseUri { get; }
    /// <summary>The https address when the server was started with an https port, else null.</summary>
    public Uri? HttpsUri { get; }

    private StubServer(string release, string dataPath, int port, int? httpsPort, string? certificatePath)
    {
        _release = Path.GetFullPath(release).TrimEnd(Path.DirectorySeparatorChar);
        _dataPath = Path.GetFullPath(dataPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = httpsPort is null ? null : SelfSignedCertificate(certificatePath!);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port);
            if (certificate is not null)
                kestrel.Listen(IPAddress.Loopback, httpsPort!.Value, listen => listen.UseHttps(certificate));
        });
        _app = builder.Build();
        Map(_app);
        _app.StartAsync().GetAwaiter().GetResult();
        Uri Bound(string scheme) => new(_app.Urls.First(url => url.StartsWith(scheme + "://", StringComparison.Ordinal)).TrimEnd('/') + "/");
        BaseUri = Bound(Uri.UriSchemeHttp);
        HttpsUri = certificate is null ? null : Bound(Uri.UriSchemeHttps);
    }

    /// <summary>Starts the server on 127.0.0.1:<paramref name="port"/> (0 picks a free port) and, when
    /// <paramref name="httpsPort"/> is given, serves the same routes over https there with a self-signed
    /// certificate for 127.0.0.1 that it writes as PEM to <paramref name="certificatePath"/>.</summary>
    public static StubServer Start(string release, string dataPath, int port, int? httpsPort = null, string? certificatePath = null) =>
        new(release, dataPath, port, httpsPort, certificatePath);

    public void Dispose() => _app.DisposeAsync().AsTask().GetAwaiter().GetResult();

    public static async Task Main(string[] args)
    {
        string? Optional(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        string Option(string name) => Optional(name)
            ?? throw new ArgumentException("usage: --release <folder> --data <data.json> --port <port> [--https-port <port> --cert <pem>]");
        int? httpsPort = Optional("--https-port") is { } secure ? int.Parse(secure, CultureInfo.InvariantCulture) : null;
        using var server = Start(Option("--release"), Option("--data"), int.Parse(Option("--port"), CultureInfo.InvariantCulture),
            httpsPort, httpsPort is null ? null : Option("--cert"));
        Console.WriteLine(server.BaseUri);
        if (server.HttpsUri is not null)
            Console.WriteLine(server.HttpsUri);
        await server._app.WaitForShutdownAsync();
    }

    private void Map(WebApplication app)
    {
        app.MapGet("/community/catalog", (string channel) =>
            Data().Catalog.GetValueOrDefault(channel) ?? []);
        app.MapGet("/community/catalog/scoped", (string server, string game) =>
            (Data().Scoped.GetValueOrDefault(game) ?? []).Where(state => state.LauncherProfileId == server));
        app.MapGet("/community/admission", (string product, int zone, long generation) =>
            new { allowed = Data().Admission.Any(a => a.ProductId == product && a.ZoneId == zone && a.Generations.Contains(generation)) });
        app.MapGet("/community/patch-profile", () =>
            Data().PatchProfile is { } profile ? Results.Json(profile) : Results.NotFound());
        app.MapPost(StubApi.LoginPath, (StubApi.LoginRequest request) =>
        {
            var data = Data();
            if (request.Grant is null || !data.Grants.TryGetValue(request.Grant, out var account))
                return new StubApi.LoginAnswer(false, "社区授权无效或已过期，请重新登录社区。");
            var session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            return new StubApi.LoginAnswer(true, "登录成功",
                string.Create(CultureInfo.InvariantCulture, $"{account}|{session}|{request.Generation}"),
                DateTimeOffset.UtcNow.AddMinutes(data.TicketMinutes));
        });
        app.MapGet(StubApi.ManifestPath, () => Results.Json(Manifest(Data().Manifest), StubApi.Json));
        app.MapGet(StubApi.FilesPrefix + "{**path}", (string path) =>
            ReleaseFile(path) is { } file ? Results.File(file, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());
        app.MapGet(StubApi.Md5Prefix + "{**path}", (string path) =>
            ReleaseFile(path) is { } file ? Results.Text(Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file)))) : Results.NotFound());
    }

    private StubData Data() => StubData.Read(_dataPath);

    private static X509Certificate2 SelfSignedCertificate(string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(pemPath, certificate.ExportCertificatePem());
        return certificate;
    }

    private string? ReleaseFile(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(_release, relative));
        return full.StartsWith(_release + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full) ? full : null;
    }

    private ClientManifestDocument Manifest(ManifestData data) => new()
    {
        ProductId = data.ProductId,
        Generation = data.Generation,
        ManagedRoots = data.ManagedRoots,
        Files = Directory.EnumerateFiles(_release, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(_release, path).Replace(Path.DirectorySeparatorChar, '/'))
            .Order(StringComparer.Ordinal)
            .Select(relative =>
            {
                using var stream = File.OpenRead(Path.Combine(_release, relative));
                return new ClientManifestFile
                {
                    RelativePath = relative,
                    Size = stream.Length,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
                    Policy = data.LauncherManaged.Contains(relative) ? ClientManifestPolicies.LauncherManaged : ClientManifestPolicies.Immutable,
                    DownloadPath = StubApi.FilesPrefix + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString))
                };
            }).ToList()
    };
}
