/*
 * Fixed string names for an update channel, two executables and a named barrier object.
 */
namespace Cylerel.GameHub.Updater;

public static class UpdateConstants
{
    public const string ChannelId = "cylerel-gamehub-windows";
    public const string EntryPoint = "Cylerel.GameHub.exe";
    public const string UpdaterEntryPoint = "Cylerel.GameHub.Updater.exe";
    /// <summary>
    /// The Local\ prefix keeps a named Windows kernel object within the current user session.
    /// </summary>
    public const string UpdateBarrierName = @"Local\Cylerel.GameHub.UpdateBarrier";
}
