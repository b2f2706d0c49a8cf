/*
 * Describes patch files and the remote hosts they are downloaded from. PatchState flags a file for
 * update when its local MD5 differs from the expected one, ignoring case. PatchMirrorEndpoint
 * holds a remote host: TryValidate checks its fields, Validate throws on failure and returns a
 * normalized copy, and ResolveDownloadUri then builds an HTTPS address from that copy.
 * ResolveDownloadUri compares against Host as stored, so it expects the trimmed host that Validate
 * returns.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Cylerel.UniversalLauncher.Models;

/// <summary>本地文件相对远端服务器的补丁状态。</summary>
public sealed record PatchState(
    PatchFileProfile File,
    string LocalPath,
    string ExpectedMd5,
    string ActualMd5)
{
    /// <summary>MD5 只承担完整性校验。</summary>
    public bool NeedsUpdate =>
        !string.Equals(ExpectedMd5, ActualMd5, StringComparison.OrdinalIgnoreCase);
}

/// <summary>远端补丁主机的 HTTPS 地址及可选文件路径前缀。</summary>
public sealed record PatchMirrorEndpoint(
    string Host,
    int Port,
    string Address,
    string PathPrefix = "")
{
    /// <summary>
    /// The pattern has no IgnoreCase option, so a host with uppercase letters such as
    /// "Cdn.example.com" fails validation.
    /// </summary>
    private static readonly Regex HostPattern = new(
        "^[a-z0-9.-]+$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The dotted-quad shape is required because IPAddress.TryParse also accepts shorthand forms
    /// such as a single integer.
    /// </summary>
    private static readonly Regex AddressPattern = new(
        @"^\d{1,3}(\.\d{1,3}){3}$",
        RegexOptions.CultureInvariant);
    /// <summary>最多尝试四个远端地址。</summary>
    public const int MaximumCount = 4;

    /// <summary>用于过滤重复主机、端口和路径前缀。</summary>
    public string DedupeKey =>
        $"{Host}\n{Port}\n{PathPrefix ?? string.Empty}".ToLowerInvariant();

    /// <summary>验证远端返回的 DNS 主机、端口、IPv4 地址和相对文件路径前缀。</summary>
    public static bool TryValidate(PatchMirrorEndpoint endpoint, out string error)
    {
        // Cleared first so that a successful call always reports an empty error.
        error = string.Empty;
        if (endpoint == null)
        {
            error = "补丁下载源不能为空。";
            return false;
        }
        var host = endpoint.Host?.Trim() ?? string.Empty;
        // The host needs at least one dot, at most 253 characters, and labels of 1 to 63
        // characters that neither start nor end with a hyphen; "cdn..example.com" fails on its
        // empty label.
        if (host.Length is 0 or > 253 ||
            !host.Contains('.') ||
            !HostPattern.IsMatch(host) ||
            host.StartsWith('.') ||
            host.EndsWith('.') ||
            host.Contains("..") ||
            host.StartsWith('-') ||
            host.EndsWith('-') ||
            host.Split('.').Any(label =>
                label.Length is 0 or > 63 ||
                label.StartsWith('-') ||
                label.EndsWith('-')))
        {
            error = "补丁下载源域名无效：" + endpoint.Host;
            return false;
        }
        if (endpoint.Port is < 1 or > 65535)
        {
            error = $"补丁下载源端口无效：{endpoint.Port}";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(endpoint.Address))
        {
            var address = endpoint.Address.Trim();
            if (!AddressPattern.IsMatch(address) ||
                !IPAddress.TryParse(address, out var ip) ||
                ip.AddressFamily != AddressFamily.InterNetwork)
            {
                error = "补丁下载源地址必须是 IPv4 字面量：" + endpoint.Address;
                return false;
            }
        }
        // A null prefix counts as empty. A non-empty prefix must look like "/patch" or "/a/b":
        // "/patch/" and "patch" fail, as do "//", backslashes, query or fragment marks, whitespace
        // and "." or ".." segments.
        var pathPrefix = endpoint.PathPrefix ?? string.Empty;
        if (pathPrefix.Length > 0)
        {
            if (!pathPrefix.StartsWith('/'))
            {
                error = "补丁下载源路径前缀必须以 / 开头：" + pathPrefix;
                return false;
            }
            if (pathPrefix.EndsWith('/'))
            {
                error = "补丁下载源路径前缀不能以 / 结尾：" + pathPrefix;
                return false;
            }
            if (pathPrefix.Contains("//") ||
                pathPrefix.Contains('\\') ||
                pathPrefix.Contains('?') ||
                pathPrefix.Contains('#') ||
                pathPrefix.Any(char.IsWhiteSpace) ||
                pathPrefix.Split('/').Any(part => part is "." or ".."))
            {
                error = "补丁下载源路径前缀无效：" + pathPrefix;
                return false;
            }
        }
        return true;
    }

    /// <summary>按网络解析前规范化远端返回的主机、路径和可选 IPv4 字面量。</summary>
    public static PatchMirrorEndpoint Validate(PatchMirrorEndpoint endpoint)
    {
        if (endpoint == null)
        {
            throw new InvalidDataException("补丁下载源不能为空。");
        }
        if (!TryValidate(endpoint, out var error))
        {
            throw new InvalidDataException(error);
        }
        // Blank addresses become null, and host and address lose surrounding whitespace.
        return endpoint with
        {
            Host = endpoint.Host.Trim(),
            Address = string.IsNullOrWhiteSpace(endpoint.Address)
                ? null
                : endpoint.Address.Trim(),
            PathPrefix = endpoint.PathPrefix ?? string.Empty
        };
    }

    /// <summary>
    /// Blank paths are rejected. So is any path that parses as an absolute URI, unless it starts
    /// with exactly one slash. Paths containing '?' or '#' are rejected too.
    /// </summary>
    public Uri ResolveDownloadUri(string downloadPath)
    {
        // Unix 上以单个 / 开头的路径会被 Uri 当作绝对文件地址，这类站内路径不在拒绝之列。
        if (string.IsNullOrWhiteSpace(downloadPath) ||
            (!downloadPath.StartsWith('/') || downloadPath.StartsWith("//")) &&
            Uri.TryCreate(downloadPath, UriKind.Absolute, out _) ||
            downloadPath.Contains('?') ||
            downloadPath.Contains('#'))
        {
            throw new InvalidDataException("补丁下载路径无效。");
        }
        // With prefix "/patch", "files/a.bin" becomes "/files/a.bin" and then
        // "/patch/files/a.bin".
        var path = downloadPath.StartsWith('/') ? downloadPath : "/" + downloadPath;
        var combined = (PathPrefix ?? string.Empty) + path;
        // Empty segments are dropped, so only "." and ".." segments in the joined path fail here.
        if (combined.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(part =>
                part is "." or ".."))
        {
            throw new InvalidDataException("补丁下载路径越界：" + downloadPath);
        }
        if (!Uri.TryCreate($"https://{Host}:{Port}{combined}", UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.IdnHost, Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"补丁下载源地址无效：{Host}:{Port}{combined}");
        }
        return uri;
    }
}
