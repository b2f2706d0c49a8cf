namespace Cylerel.UniversalLauncher.Models;

public sealed class ClientManifestProfile
{
    public bool Enabled { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public bool AutoRepair { get; set; }
    public long MinimumGeneration { get; set; }
    public string ManifestPath { get; set; } = string.Empty;
}

public sealed class ClientManifestDocument
{
    public string ProductId { get; set; } = string.Empty;
    public long Generation { get; set; }
    public List<ClientManifestFile> Files { get; set; } = [];
    public List<ClientManifestManagedRoot> ManagedRoots { get; set; } = [];
}

public sealed class ClientManifestFile
{
    public string RelativePath { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string Policy { get; set; } = ClientManifestPolicies.Immutable;
    public string DownloadPath { get; set; } = string.Empty;
}

public sealed class ClientManifestManagedRoot
{
    public string RelativePath { get; set; } = string.Empty;
    public bool RejectUnlisted { get; set; }
    public List<string> EnforcedExtensions { get; set; } = [];
}

public sealed class ClientIntegrityReport
{
    public List<ClientManifestFile> ChangedFiles { get; init; } = [];
    public List<string> UnlistedFiles { get; init; } = [];
    public bool IsCurrent => ChangedFiles.Count == 0 && UnlistedFiles.Count == 0;
}
