/*
 * Immutable records that carry the outcomes of account registration, subscription renewal and
 * password-hint lookups, plus the inputs for a password reset and for account enrollment.
 */
namespace Cylerel.UniversalLauncher.Models;

/// <summary>
/// Every field after Message defaults to an empty string or zero, so a failure can be built from
/// Success and Message alone; expiry times are carried as strings, not parsed dates.
/// </summary>
public sealed record RegistrationResult(
    bool Success,
    string Message,
    string Code = "",
    string InviteCode = "",
    int BaseDays = 0,
    int InviteBonusDays = 0,
    int TotalGrantedDays = 0,
    string ExpiresAtUtc = "");

public sealed record SubscriptionRenewalResult(
    bool Success,
    string Message,
    string Code = "",
    int GrantDays = 0,
    string PreviousExpiresAtUtc = "",
    string ExpiresAtUtc = "");

public sealed record PasswordHintResult(
    bool Success,
    string Message,
    string Code = "",
    string Hint = "");

public sealed record PasswordResetRequest(
    string Account,
    string SuperPassword,
    string NewPassword,
    string NewPasswordConfirm);

public sealed record AccountEnrollmentRequest(
    string Account,
    string CurrentPassword,
    string SuperPassword,
    string SuperPasswordConfirm,
    string SuperPasswordHint);
