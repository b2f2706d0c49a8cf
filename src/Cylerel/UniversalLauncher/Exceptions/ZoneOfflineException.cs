namespace Cylerel.UniversalLauncher.Exceptions;

public sealed class ZoneOfflineException(string? lastReachability)
    : Exception($"受保护区服暂不可用（{lastReachability ?? "未知"}），请稍后重试。")
{
    public string? LastReachability { get; } = lastReachability;
}
