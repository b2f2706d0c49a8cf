/*
 * Plain data types that describe launcher configuration and per-user settings, plus small records
 * for progress, authentication results and registration input. A LauncherConfig holds a list of
 * ServerProfile entries, and each profile composes nested profiles for login, registration,
 * subscription, account security, update config, client manifest, patch files and launch targets.
 * Most properties carry initializers, so objects read from JSON still have empty collections,
 * nested objects and default values when the JSON leaves a property out. The types hold no logic
 * beyond ToString on ServerProfile.
 */
namespace Cylerel.UniversalLauncher.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Immutable positional record. Nothing here ties ProcessedBytes to TotalBytes, so a fraction
/// computed from them divides by zero when TotalBytes is 0.
/// </summary>
public sealed record ClientManifestProgress(string RelativePath, long ProcessedBytes, long TotalBytes);

public sealed class LauncherConfig
{
    /// <summary>
    /// The initializer keeps 1 whenever the JSON has no SchemaVersion property.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string LauncherChannelId { get; set; } = string.Empty;
    public string SelectedProfileId { get; set; } = string.Empty;
    /// <summary>
    /// The collection expression starts an empty List, so iterating Profiles works when the JSON
    /// omits it.
    /// </summary>
    public List<ServerProfile> Profiles { get; set; } = [];
}

public sealed class ServerProfile
{
    /// <summary>
    /// JsonIgnore keeps this value out of both reading and writing JSON, so it is only ever set
    /// from code.
    /// </summary>
    [JsonIgnore]
    public string LauncherChannelId { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string LauncherTitle { get; set; } = string.Empty;
    public string ServerLabel { get; set; } = string.Empty;
    public string ClientProfileId { get; set; } = string.Empty;
    public string PatchChannelId { get; set; } = string.Empty;
    public string GameRoot { get; set; } = string.Empty;
    /// <summary>
    /// Ignored by JSON and with an internal setter, so only code in the same assembly can assign
    /// it; other assemblies see it read-only.
    /// </summary>
    [JsonIgnore]
    public string CommunityGameRoot { get; internal set; } = string.Empty;
    public string GameGateway { get; set; } = string.Empty;
    public string ServiceBaseUrl { get; set; } = string.Empty;
    public string PatchBaseUrl { get; set; } = string.Empty;
    public string PatchMirrorBaseUrl { get; set; } = string.Empty;
    public string AccountServiceBaseUrl { get; set; } = string.Empty;
    /// <summary>
    /// Together with RuntimeEnabled defaulting to true, a profile whose JSON omits both fields
    /// reads as "Online" and enabled.
    /// </summary>
    public string RuntimeStatus { get; set; } = "Online";
    public bool RuntimeEnabled { get; set; } = true;
    public LoginProfile Login { get; set; } = new();
    public RegistrationProfile Registration { get; set; } = new();
    public SubscriptionProfile Subscription { get; set; } = new();
    public AccountSecurityProfile AccountSecurity { get; set; } = new();
    public UpdateConfigProfile UpdateConfig { get; set; } = new();
    public ClientManifestProfile ClientManifest { get; set; } = new();
    /// <summary>
    /// Unlike the other nested profiles, this has no initializer and stays null when absent, so
    /// readers must null-check it.
    /// </summary>
    public CommunityProtocolProfile? CommunityProtocol { get; set; }
    public List<PatchFileProfile> PatchFiles { get; set; } = [];
    public LaunchProfile Launch { get; set; } = new();
    public List<string> RequiredFiles { get; set; } = [];

    /// <summary>
    /// Code that formats a profile through ToString gets DisplayName, which is an empty string when
    /// none was configured.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed class LoginProfile
{
    /// <summary>
    /// Every member here lacks an initializer: strings stay null and numbers stay 0 when absent, so
    /// TimeoutSeconds reads 0 rather than a fallback such as the 20 used by the other service
    /// profiles.
    /// </summary>
    public string? Mode { get; set; }
    public string? Path { get; set; }
    public string? ProductId { get; set; }
    public int ZoneId { get; set; }
    public string? TypeValue { get; set; }
    public string? ChallengePlainText { get; set; }
    public string? PasswordTransform { get; set; }
    public List<string> FailureResponses { get; set; } = [];
    public bool RequireThreePartToken { get; set; }
    public long TokenPart1Subtract { get; set; }
    public long ClientGeneration { get; set; }
    public int TimeoutSeconds { get; set; }
    public bool AllowInsecureTransportForTesting { get; set; }
}

public sealed class CommunityProtocolProfile
{
    public int Version { get; set; }
    public string GameId { get; set; } = string.Empty;
    public long AccountGeneration { get; set; }
    public CommunityAuthTransportProfile? AuthTransport { get; set; }
}

public sealed class CommunityAuthTransportProfile
{
    public string AuthorityHost { get; set; } = string.Empty;
    public int OriginPort { get; set; }
    public string OriginAddress { get; set; } = string.Empty;
    public string PathPrefix { get; set; } = string.Empty;
}

public sealed class RegistrationProfile
{
    public bool Enabled { get; set; }
    public bool AllowInsecureTransportForTesting { get; set; }
    /// <summary>
    /// Registration defaults: "LegacyQuery" mode against "/reg.php", zone 1, "PlainText" password
    /// transform and a 20-second timeout, all used when the JSON omits them.
    /// </summary>
    public string Mode { get; set; } = "LegacyQuery";
    public string Path { get; set; } = "/reg.php";
    public string ProductId { get; set; } = string.Empty;
    public int ZoneId { get; set; } = 1;
    public string PasswordTransform { get; set; } = "PlainText";
    public int TimeoutSeconds { get; set; } = 20;
    /// <summary>
    /// Defaults to true, so an activation code counts as required unless the JSON sets false;
    /// invite codes default to not required.
    /// </summary>
    public bool ActivationCodeRequired { get; set; } = true;
    public bool InviteCodeRequired { get; set; }
    public string ActivationPurchaseUrl { get; set; } = string.Empty;
    /// <summary>
    /// Default Chinese text telling the user to contact a GM to buy an activation code.
    /// </summary>
    public string ActivationEmailUnavailableMessage { get; set; } =
        "不可用，请联系GM购买激活码";
}

public sealed class AccountSecurityProfile
{
    public bool Enabled { get; set; }
    public bool AllowInsecureTransportForTesting { get; set; }
    /// <summary>
    /// Defaults point each of the three v2 endpoints at its own path, while InviteCodePath has no
    /// default and stays empty.
    /// </summary>
    public string Mode { get; set; } = "JsonV2";
    public string ProductId { get; set; } = string.Empty;
    public int ZoneId { get; set; } = 1;
    public string HintPath { get; set; } = "/account/v2/password_hint_v2.php";
    public string ResetPasswordPath { get; set; } = "/account/v2/reset_password_v2.php";
    public string EnrollPath { get; set; } = "/account/v2/enroll_account_v2.php";
    public string InviteCodePath { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 20;
}

public sealed class SubscriptionProfile
{
    public bool Enabled { get; set; }
    public bool AllowInsecureTransportForTesting { get; set; }
    public string Mode { get; set; } = "JsonV1";
    public string ProductId { get; set; } = string.Empty;
    public int ZoneId { get; set; } = 1;
    public string RenewalPath { get; set; } = "/account/v2/renew_subscription_v1.php";
    public int TimeoutSeconds { get; set; } = 20;
}

public sealed class UpdateConfigProfile
{
    public bool Enabled { get; set; } = true;
    public string RelativePath { get; set; } = "game\\release_df\\update_cfg.xml";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 80;
    public string PatchPath { get; set; } = "/bs2patch/";
}

public sealed class PatchFileProfile
{
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string HashPath { get; set; } = string.Empty;
    public string DownloadPath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a listed patch file counts as required unless the JSON sets false.
    /// </summary>
    public bool Required { get; set; } = true;
}

public sealed class LaunchProfile
{
    public List<CommunityInstanceSlot> CommunityInstanceSlots { get; set; } = [];
    public string InstanceLayout { get; set; } = string.Empty;
    public string DefaultMode { get; set; } = "Windows11";
    public bool BlockLegacyDriverOnWindows11 { get; set; } = true;
    /// <summary>
    /// Defaults to 2 when the JSON omits it.
    /// </summary>
    public int MaxConcurrentClients { get; set; } = 2;
    public LaunchTarget Windows11 { get; set; } = new();
    public LaunchTarget Legacy { get; set; } = new();
}

public sealed class CommunityInstanceSlot
{
    public int SlotId { get; set; }
    public string Directory { get; set; } = string.Empty;
    public string BridgeSha256 { get; set; } = string.Empty;
    public string PliSha256 { get; set; } = string.Empty;
    public string ScopeSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Keys use the default string comparer, which is ordinal and case-sensitive, so "A.dll" and
    /// "a.dll" are separate entries.
    /// </summary>
    public Dictionary<string, string> RequiredFileSha256 { get; set; } = [];
}

public sealed class LaunchTarget
{
    public string DisplayName { get; set; } = string.Empty;
    public string Executable { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public List<string> Arguments { get; set; } = [];
    public string CompatibilityMode { get; set; } = string.Empty;
    public bool RunAsAdministrator { get; set; }
    public string ExecutableSha256 { get; set; } = string.Empty;
    public string ChildExecutable { get; set; } = string.Empty;
    public string ChildExecutableSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Initialized to an empty binding, so its three strings read as empty rather than the object
    /// being null.
    /// </summary>
    public Auth002ResourceBinding Auth002Resources { get; set; } = new();
    public int LaunchTimeoutSeconds { get; set; } = 20;
    public List<string> RequiredFiles { get; set; } = [];
    public Dictionary<string, string> RequiredFileSha256 { get; set; } = [];
}

public sealed class Auth002ResourceBinding
{
    public string ContractId { get; set; } = string.Empty;
    public string PackagePath { get; set; } = string.Empty;
    public string PackageSha256 { get; set; } = string.Empty;
}

public sealed class UserSettings
{
    public string SelectedProfileId { get; set; } = string.Empty;
    public string Account { get; set; } = string.Empty;
    public bool RememberAccount { get; set; } = true;
    public bool RememberPassword { get; set; }
    /// <summary>
    /// Its default "Windows11" matches the default of LaunchProfile.DefaultMode.
    /// </summary>
    public string LaunchMode { get; set; } = "Windows11";
    /// <summary>
    /// Both maps start empty and use case-sensitive ordinal keys; a missing key means no stored
    /// value for that entry.
    /// </summary>
    public Dictionary<string, string> GameRoots { get; set; } = [];
    public Dictionary<string, long> ManifestGenerations { get; set; } = [];
}

/// <summary>
/// Token and Code default to empty strings, so a failure needs only Success and Message;
/// TicketExpiresAtUtc is init-only and stays null unless set in an object initializer or a
/// with-expression.
/// </summary>
public sealed record AuthResult(bool Success, string Message, string Token = "", string Code = "")
{
    public DateTimeOffset? TicketExpiresAtUtc { get; init; }
}

/// <summary>
/// Each password travels with its confirmation field, and this record compares none of them itself.
/// </summary>
public sealed record RegistrationRequest(
    string Account,
    string Password,
    string PasswordConfirm,
    string SuperPassword,
    string SuperPasswordConfirm,
    string SuperPasswordHint,
    string ActivationCode,
    string InviteCode);
