using System.Text.Json;

namespace Cylerel.GameHub.Updater;

public sealed class UpdateJournal
{
    public int SchemaVersion { get; set; } = 1;
    public string State { get; set; } = string.Empty;
    public List<UpdateJournalFile> Files { get; set; } = [];
}

public sealed class UpdateJournalFile
{
    public string RelativePath { get; set; } = string.Empty;
    public bool HadOriginal { get; set; }
    public bool SkippedUnchanged { get; set; }
    public bool Replaced { get; set; }
}

public sealed record UpdateApplyResult(string RollbackPath, string JournalPath);

public sealed class UpdateApplyException(
    string message,
    string rollbackPath,
    bool rollbackSucceeded,
    Exception innerException)
    : Exception(message, innerException)
{
    public string RollbackPath { get; } = rollbackPath;
    public bool RollbackSucceeded { get; } = rollbackSucceeded;
}
