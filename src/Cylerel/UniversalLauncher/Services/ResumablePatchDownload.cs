/*
 * Fetches a patch into a staging file, resuming from the bytes already on disk with an HTTP Range
 * request and retrying transient failures, for at most five transfers in all. DownloadAsync
 * returns at once when the staged file already matches the expected MD5. Otherwise it loops
 * TransferAsync and then checks the MD5 again, deleting the file on a mismatch. TransferAsync
 * takes its resume offset from the staged file's length on every attempt, so the file on disk is
 * the only state carried between attempts and calls.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Cylerel.UniversalLauncher.Services;

public sealed class ResumablePatchDownload(HttpClient client)
{
    private const int MaximumAttempts = 5;

    public async Task DownloadAsync(
        Uri uri,
        string staging,
        string? expectedMd5,
        Action<HttpRequestMessage> configure,
        Action<long, long?> progress,
        CancellationToken token,
        Action<string>? status = null)
    {
        EnsureRegularPath(staging);
        // With no expected MD5 this shortcut is skipped and a transfer is always attempted, and
        // the final check below then only needs the file to exist.
        if (!string.IsNullOrEmpty(expectedMd5) && await MatchesAsync(staging, expectedMd5, token))
        {
            var length = new FileInfo(staging).Length;
            progress(length, length);
            return;
        }
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await TransferAsync(uri, staging, configure, progress, token);
                break;
            }
            catch (Exception failure) when (
                !token.IsCancellationRequested && attempt < MaximumAttempts && IsTransient(failure))
            {
                AppLog.Info($"Patch resume retry attempt={attempt} reason={failure.GetType().Name}");
                status?.Invoke($"网络重连 {attempt}/{MaximumAttempts}，进度已保留");
                // The wait is 1 s, then 2 s, then stays at 3 s; a cancelled token ends the wait by
                // throwing, and the filter above lets cancellation pass without a retry.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(attempt, 3)), token);
            }
        }
        if (!await MatchesAsync(staging, expectedMd5, token))
        {
            // Deleting makes the next call start from zero instead of resuming bytes that fail the
            // hash.
            File.Delete(staging);
            throw new InvalidDataException("补丁文件校验失败，已删除下载内容，请重试。");
        }
    }

    private async Task TransferAsync(
        Uri uri, string staging, Action<HttpRequestMessage> configure,
        Action<long, long?> progress, CancellationToken token)
    {
        EnsureRegularPath(staging);
        // Bytes written by a failed attempt are kept, and the next attempt continues right after
        // them.
        var offset = File.Exists(staging) ? new FileInfo(staging).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        configure(request);
        // 续传偏移必须对应原始字节，禁止自动解压。
        request.Headers.AcceptEncoding.ParseAdd("identity");
        if (offset > 0)
            request.Headers.Range = new RangeHeaderValue(offset, null);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        EnsureNoTransportDowngrade(uri, response);
        if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            if (response.Content.Headers.ContentRange?.Length == offset)
            {
                progress(offset, offset);
                return;
            }
            File.Delete(staging);
            throw new IOException("已有下载进度与服务器文件不符，重新下载。");
        }
        response.EnsureSuccessStatusCode();
        long? total;
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            var range = response.Content.Headers.ContentRange;
            // A 206 must start exactly at the requested offset; this InvalidDataException is not
            // transient, so it ends the download without retry. A "*" total leaves total null.
            if (offset == 0 || range is null || range.Unit != "bytes" || range.From != offset)
                throw new InvalidDataException("补丁服务器返回的续传位置不正确。");
            total = range.Length;
        }
        else
        {
            // 200 表示服务器忽略 Range：从头写入。
            offset = 0;
            total = response.Content.Headers.ContentLength;
        }
        if (response.Content.Headers.ContentEncoding.Any(value =>
                !value.Equals("identity", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("补丁服务器返回了压缩编码内容。");
        // Append keeps the resumed prefix; Create truncates, so a 200 answer after 100 stored
        // bytes overwrites them.
        await using var output = new FileStream(
            staging, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write,
            FileShare.None, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using var input = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[64 * 1024];
        progress(offset, total);
        int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, count), token);
            offset += count;
            progress(offset, total);
        }
        await output.FlushAsync(token);
        // When the server sent no length this check is skipped; a short body throws IOException,
        // which is retried from the new, longer file.
        if (total is { } expected && offset != expected)
            throw new IOException("补丁传输提前结束。");
    }

    public static void EnsureRegularPath(string path)
    {
        CommunityRuntimeLease.CheckPath(path);
        if (Directory.Exists(path))
            throw new InvalidDataException("补丁下载位置是目录：" + path);
    }

    /// <summary>
    /// Returns false for a missing file and true for any existing file when no MD5 is given;
    /// otherwise compares hex case-insensitively after trimming, so a lowercase or space-padded
    /// expected value still matches.
    /// </summary>
    public static async Task<bool> MatchesAsync(string path, string? expectedMd5, CancellationToken token)
    {
        if (!File.Exists(path))
            return false;
        if (string.IsNullOrEmpty(expectedMd5))
            return true;
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
        var hash = await MD5.HashDataAsync(stream, token);
        return Convert.ToHexString(hash).Equals(expectedMd5.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // 调用方负责排除自身取消；此处把超时与连接中断视为可重试。
    public static bool IsTransient(Exception exception) => exception switch
    {
        HttpRequestException http => http.StatusCode is null or >= HttpStatusCode.InternalServerError
            or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
        IOException or TimeoutException or OperationCanceledException => true,
        _ => false
    };

    /// <summary>
    /// Only https requests are checked: the response's request message, whose URI HttpClient
    /// updates when it follows redirects, must still be https, and a missing one also fails. The
    /// InvalidDataException is not retried.
    /// </summary>
    public static void EnsureNoTransportDowngrade(Uri requested, HttpResponseMessage response)
    {
        if (requested.Scheme == Uri.UriSchemeHttps &&
            response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("补丁下载被重定向到不安全的地址。");
    }
}
