using Cylerel.UniversalLauncher.Models;

namespace Cylerel.UniversalLauncher.Services;

public sealed record CommunityLaunchSelection(string ServerId, string ProductId, int ZoneId, string GameId);

public sealed record VerifiedCommunityScope(byte[] Digest);

public sealed record VerifiedCommunitySlot(int Id, string Directory, VerifiedCommunityScope Scope, bool SharedDirectory);

public sealed class VerifiedCommunityLaunchProfile
{
    private readonly ServerProfile _source;

    private VerifiedCommunityLaunchProfile(ServerProfile source, CommunityLaunchSelection selection, IReadOnlyList<VerifiedCommunitySlot> slots)
    {
        _source = source;
        Selection = selection;
        Slots = slots;
    }

    public CommunityLaunchSelection Selection { get; }
    public IReadOnlyList<VerifiedCommunitySlot> Slots { get; }

    public static VerifiedCommunityLaunchProfile FromVerifiedConfig(LauncherConfig config, CommunityLaunchSelection selection)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(selection);
        var source = config.Profiles.Where(p => p.Id == selection.ServerId).ToArray() is [var single] ? single
            : throw new InvalidDataException("已验证的配置中没有唯一的所选区服。");
        if (source.ClientProfileId != selection.ProductId || source.ClientManifest.ProductId != selection.ProductId ||
            source.Login.ProductId != selection.ProductId || source.Login.ZoneId != selection.ZoneId ||
            source.CommunityProtocol?.GameId != selection.GameId)
        { throw new InvalidDataException("所选区服与已验证的启动配置不一致。"); }
        var slots = source.Launch.CommunityInstanceSlots;
        if (slots.Count == 0) { throw new InvalidDataException("所选区服没有配置游戏窗口名额。"); }
        foreach (var slot in slots)
        {
            if (slot.ScopeSha256 is not { Length: 64 } scope || !scope.All(Uri.IsHexDigit))
            { throw new InvalidDataException("游戏窗口名额的范围摘要无效。"); }
            if (!IsSafeDirectory(slot.Directory))
            { throw new InvalidDataException("游戏窗口名额的启动目录无效：" + slot.Directory); }
        }
        if (slots.Select(s => s.SlotId).Distinct().Count() != slots.Count)
        { throw new InvalidDataException("游戏窗口名额编号重复。"); }
        var verified = slots.OrderBy(s => s.SlotId).Select(s => new VerifiedCommunitySlot(
            s.SlotId,
            s.Directory,
            new VerifiedCommunityScope(Convert.FromHexString(s.ScopeSha256)),
            slots.Count(o => string.Equals(o.Directory, s.Directory, StringComparison.OrdinalIgnoreCase)) > 1)).ToArray();
        return new VerifiedCommunityLaunchProfile(source, selection, verified);
    }

    public void ValidateManifest(ClientManifestDocument manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.ProductId != Selection.ProductId || manifest.Generation < _source.ClientManifest.MinimumGeneration)
        { throw new InvalidDataException("客户端清单的产品或世代与所选区服不一致。"); }
        foreach (var slot in _source.Launch.CommunityInstanceSlots)
        {
            Require(manifest, slot.Directory + "/Community.AuthBridge.exe", slot.BridgeSha256);
            Require(manifest, slot.Directory + "/dj2.exe", null);
            foreach (var (file, hash) in slot.RequiredFileSha256) { Require(manifest, slot.Directory + "/" + file, hash); }
            if (!manifest.ManagedRoots.Any(r => string.Equals(r.RelativePath.TrimEnd('/'), slot.Directory, StringComparison.OrdinalIgnoreCase) &&
                r.RejectUnlisted && Enforces(r, ".exe") && Enforces(r, ".dll")))
            { throw new InvalidDataException("启动目录缺少签名文件白名单保护：" + slot.Directory); }
        }
    }

    private static bool Enforces(ClientManifestManagedRoot root, string extension) =>
        root.EnforcedExtensions.Any(e => e.Equals(extension, StringComparison.OrdinalIgnoreCase));

    // A null hash only requires the file to be listed as immutable.
    private static void Require(ClientManifestDocument manifest, string path, string? hash)
    {
        var matches = manifest.Files.Where(f => f.RelativePath.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches is not [var file] || file.Policy != ClientManifestPolicies.Immutable ||
            (hash is not null && (hash.Length != 64 || !hash.All(Uri.IsHexDigit) || !string.Equals(file.Sha256, hash, StringComparison.OrdinalIgnoreCase))))
        { throw new InvalidDataException("签名客户端清单缺少匹配的受保护文件：" + path); }
    }

    private static bool IsSafeDirectory(string? directory) =>
        directory is not null && directory.StartsWith("game/", StringComparison.Ordinal) && !directory.Contains('\\') &&
        directory.Split('/').All(part => part.Length > 0 && part != "." && part != ".." && !part.Contains(':'));
}

public sealed class ScopedGameTicket(VerifiedCommunityLaunchProfile profile, string communityId, string numericAccount, string ticket, DateTimeOffset expiresAtUtc)
{
    public VerifiedCommunityLaunchProfile Profile { get; } = profile;
    public string CommunityId { get; } = communityId;
    public string NumericAccount { get; } = numericAccount;
    public string Ticket { get; } = ticket;
    public DateTimeOffset ExpiresAtUtc { get; } = expiresAtUtc;

    public void ThrowIfExpired()
    {
        if (ExpiresAtUtc <= DateTimeOffset.UtcNow) { throw new InvalidDataException("游戏票据已过期，请重新登录游戏。"); }
    }

    public DateTimeOffset GetLocalBridgeExpiry()
    {
        ThrowIfExpired();
        return ExpiresAtUtc;
    }
}
