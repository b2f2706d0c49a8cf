// Stand-in for the community service, the patch/manifest file server and the account service: its data file and wire format.
using System.Text.Json;
using Cylerel.UniversalLauncher.Models;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.Stubs.CommunityServer;

/// <summary>The data file (JSON, web casing). Re-read on every request.</summary>
public sealed class StubData
{
    public ManifestData Manifest { get; init; } = new();
    /// <summary>Catalog states by channel id (GET community/catalog?channel=).</summary>
    public Dictionary<string, List<DynamicServerState>> Catalog { get; init; } = [];
    /// <summary>Catalog states by game id (GET community/catalog/scoped?game=).</summary>
    public Dictionary<string, List<DynamicServerState>> Scoped { get; init; } = [];
    public List<AdmissionData> Admission { get; init; } = [];
    /// <summary>Accepted grants, each mapped to its numeric account.</summary>
    public Dictionary<string, long> Grants { get; init; } = [];
    public int TicketMinutes { get; init; } = 10;
    /// <summary>Served as is by GET community/patch-profile; absent means 404.</summary>
    public JsonElement? PatchProfile { get; init; }

    internal static StubData Read(string path) =>
        JsonSerializer.Deserialize<StubData>(File.ReadAllBytes(path), StubApi.Json) ?? new StubData();
}

public sealed class ManifestData
{
    public string ProductId { get; init; } = string.Empty;
    public long Generation { get; init; }
    public List<ClientManifestManagedRoot> ManagedRoots { get; init; } = [];
    /// <summary>Release-relative paths ('/' separators) whose policy is LauncherManaged.</summary>
    public List<string> LauncherManaged { get; init; } = [];
}

public sealed record AdmissionData(string ProductId, int ZoneId, List<long> Generations);

internal static class StubApi
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal const string LoginPath = "/account/login";
    internal const string ManifestPath = "/release/manifest.json";
    internal const string FilesPrefix = "/release/files/";
    internal const string Md5Prefix = "/release/md5/";

    internal sealed record LoginRequest(string? ProductId, int ZoneId, long Generation, string? Grant);
    internal sealed record LoginAnswer(bool Success, string Message, string? Token = null, DateTimeOffset? ExpiresAtUtc = null);
}
