/*
 * Defines the records the updater reads and writes as JSON: release metadata, an apply plan
 * listing each file to install with its size and SHA-256 value, and a receipt of the outcome. The
 * source-generated UpdaterJsonContext below serializes these three types plus UpdateJournal. It
 * reads property names case-insensitively and writes indented JSON, so a new serialized type needs
 * its own JsonSerializable attribute there.
 */
using System.Text.Json.Serialization;

namespace Cylerel.GameHub.Updater;

internal sealed class GameHubReleaseMetadata
{
    public int SchemaVersion { get; set; } = 1;
    public string ChannelId { get; set; } = UpdateConstants.ChannelId;
    public string Version { get; set; } = "";
    public long Generation { get; set; }
    public string EntryPoint { get; set; } = UpdateConstants.EntryPoint;
}

/// <summary>
/// Unlike the release metadata, the plan's EntryPoint defaults to an empty string rather than
/// UpdateConstants.EntryPoint, so a plan built without setting it carries no entry point.
/// </summary>
internal sealed class GameHubUpdateApplyPlan
{
    public int SchemaVersion { get; set; } = 1;
    public string ChannelId { get; set; } = UpdateConstants.ChannelId;
    public long Generation { get; set; }
    public string Version { get; set; } = "";
    public int MainProcessId { get; set; }
    public string InstallRoot { get; set; } = "";
    public string StagingRoot { get; set; } = "";
    public string StateRoot { get; set; } = "";
    public string EntryPoint { get; set; } = "";
    public string HealthTokenPath { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    /// <summary>
    /// Starts as an empty list, so a deserialized plan whose JSON omits Files still has a non-null
    /// collection.
    /// </summary>
    public List<GameHubUpdatePlanFile> Files { get; set; } = [];
}

internal sealed class GameHubUpdatePlanFile
{
    public string RelativePath { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

internal sealed class GameHubUpdateReceipt
{
    public int SchemaVersion { get; set; } = 1;
    public string ChannelId { get; set; } = UpdateConstants.ChannelId;
    public long Generation { get; set; }
    public string Version { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string RollbackPath { get; set; } = "";
    public DateTimeOffset CompletedUtc { get; set; }
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = true)]
[JsonSerializable(typeof(GameHubUpdateApplyPlan))]
[JsonSerializable(typeof(GameHubUpdateReceipt))]
[JsonSerializable(typeof(GameHubReleaseMetadata))]
[JsonSerializable(typeof(UpdateJournal))]
internal partial class UpdaterJsonContext : JsonSerializerContext;
