namespace Cylerel.UniversalLauncher.Models;

/// <summary>验证码校验、密码修改或邀请码读取结果。</summary>
/// <param name="Invitees">被邀请人及其在线、角色状态。</param>
public sealed record AccountSecurityResult(
    bool Success,
    string Message,
    string Code = "",
    string InviteCode = "",
    IReadOnlyList<InviteeSummary>? Invitees = null);
