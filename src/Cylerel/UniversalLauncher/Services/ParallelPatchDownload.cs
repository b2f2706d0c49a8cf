/*
 * Downloads a patch file into a staging path over four concurrent HTTP byte-range connections and
 * falls back to ResumablePatchDownload for a single connection when the file is small, the probe
 * finds no range support, or the merged file fails MatchesAsync. DownloadAsync probes the size,
 * splits it into lanes and resumes each lane from its own part file. It also seeds the part files
 * from any existing staging prefix, runs LaneAsync for every lane, then concatenates the parts in
 * lane order into staging and checks the result. Lanes share the received array under progressGate
 * and a linked token source; the first lane failure is kept and cancels the other lanes.
 */
namespace Cylerel.UniversalLauncher.Services;

public sealed class ParallelPatchDownload(HttpClient client)
{
    private sealed class RangeUnsupportedException : Exception;
    private const int LaneCount = 4;
    /// <summary>
    /// Files smaller than 4 MiB (4 × 2^20 bytes) skip the parallel path entirely.
    /// </summary>
    private const long MinimumBytes = 4L << 20;
    /// <summary>
    /// Each lane requests at most 1 MiB per HTTP request, so a retry repeats at most one chunk.
    /// </summary>
    private const int ChunkBytes = 1 << 20;
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    public async Task DownloadAsync(
        Uri uri,
        string staging,
        string? expectedMd5,
        Action<HttpRequestMessage> configure,
        Action<long, long?> progress,
        CancellationToken token,
        Action<string>? status = null,
        bool fallbackOnProbeFailure = true)
    {
        async Task Single() => await new ResumablePatchDownload(client)
            .DownloadAsync(uri, staging, expectedMd5, configure, progress, token, status);
        // A staging file that already passes MatchesAsync is left to the single-connection
        // downloader instead of being split again.
        ResumablePatchDownload.EnsureRegularPath(staging);
        if (File.Exists(staging) &&
            await ResumablePatchDownload.MatchesAsync(staging, expectedMd5, token))
        {
            await Single();
            return;
        }
        long? nullableTotal;
        try
        {
            nullableTotal = await ProbeAsync(uri, configure, token);
        }
        catch (Exception probeFailure) when (fallbackOnProbeFailure &&
                                        !token.IsCancellationRequested &&
                                        ResumablePatchDownload.IsTransient(probeFailure))
        {
            // 瞬时 GET 失败无权判断服务器是否支持分段；
            // 保留已验证的单连接进度到 ResumablePatchDownload 的重试预算耗尽。
            AppLog.Info($"Patch range probe fallback reason={probeFailure.GetType().Name}");
            nullableTotal = null;
        }
        // A null size means the probe saw 200 OK (no range support) or failed transiently; either
        // case goes to the single-connection path.
        if (nullableTotal is not { } total || total < MinimumBytes)
        {
            await Single();
            return;
        }
        var paths = Enumerable.Range(0, LaneCount)
            .Select(i => $"{staging}.range-{total}-{i}").ToArray();
        var received = new long[LaneCount];
        var progressGate = new object();
        var lanes = CancellationTokenSource.CreateLinkedTokenSource(token);
        Exception? failure = null;
        // Lane bounds split the file contiguously with integer division. For total = 10 the lanes
        // cover 0–1, 2–4, 5–6 and 7–9, and the four lengths sum to total.
        long Start(int i) => total * i / LaneCount;
        long End(int i) => total * (i + 1) / LaneCount - 1;
        try
        {
            for (var i = 0; i < LaneCount; i++)
            {
                ResumablePatchDownload.EnsureRegularPath(paths[i]);
                var expected = End(i) - Start(i) + 1;
                received[i] = File.Exists(paths[i])
                    ? new FileInfo(paths[i]).Length : 0;
                // A part file longer than its lane cannot be valid progress, so it is discarded
                // and that lane restarts at zero.
                if (received[i] > expected)
                {
                    File.Delete(paths[i]);
                    received[i] = 0;
                }
            }
            // 兼容上一版单文件已下载前缀，避免 800MB 客户端重复下载。
            if (File.Exists(staging))
            {
                await using var prefix = new FileStream(
                    staging, FileMode.Open, FileAccess.Read, FileShare.Read,
                    64 * 1024, true);
                var buffer = new byte[64 * 1024];
                for (var i = 0; i < LaneCount; i++)
                {
                    // Only the bytes of the staging prefix that fall inside a lane are copied. For
                    // total = 10 and a 6-byte prefix, the lanes get 2, 3, 1 and 0 bytes; a lane
                    // already holding at least that much is skipped.
                    var available = Math.Clamp(
                        prefix.Length - Start(i), 0, End(i) - Start(i) + 1);
                    if (available <= received[i])
                        continue;
                    await using var part = new FileStream(
                        paths[i], FileMode.OpenOrCreate, FileAccess.Write,
                        FileShare.None, 64 * 1024, true);
                    // Appending continues after the bytes the part already has. The prefix is read
                    // from the matching offset so both files stay aligned byte for byte.
                    part.Position = received[i];
                    prefix.Position = Start(i) + received[i];
                    while (part.Length < available)
                    {
                        var count = await prefix.ReadAsync(
                            buffer.AsMemory(0, (int)Math.Min(
                                buffer.Length, available - part.Length)),
                            token);
                        if (count == 0) throw new IOException("已有下载进度读取不完整。");
                        await part.WriteAsync(buffer.AsMemory(0, count), token);
                    }
                    await part.FlushAsync(token);
                    // Flushing to disk before updating received means the recorded progress never
                    // counts bytes still held only in the OS cache.
                    part.Flush(true);
                    received[i] = part.Length;
                }
            }
            progress(received.Sum(), total);
            AppLog.Info($"Patch parallel start bytes={total} resumed={received.Sum()} lanes={LaneCount} chunk={ChunkBytes}");
            // Lane catches its own exceptions, so WhenAll completes normally and the outcome is
            // read from failure afterwards.
            await Task.WhenAll(Enumerable.Range(0, LaneCount).Select(Lane));
            // When the caller cancelled, cancellation is reported instead of whatever failure the
            // cancelled lanes recorded.
            token.ThrowIfCancellationRequested();
            if (failure is RangeUnsupportedException)
            {
                status?.Invoke("服务器不支持分段，切换普通续传");
                // 分段临时文件保留；单连接 Range 覆盖和进度恢复实测有效。
                await Single();
                return;
            }
            if (failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(failure).Throw();
            status?.Invoke("下载完成，正在合并校验");
            ResumablePatchDownload.EnsureRegularPath(staging);
            // FileMode.Create truncates staging, so the old prefix is replaced by the parts
            // concatenated strictly in lane order.
            await using (var output = new FileStream(
                staging, FileMode.Create, FileAccess.Write, FileShare.None,
                128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                foreach (var part in paths)
                {
                    ResumablePatchDownload.EnsureRegularPath(part);
                    await using var input = new FileStream(
                        part, FileMode.Open, FileAccess.Read, FileShare.Read,
                        128 * 1024, FileOptions.Asynchronous);
                    await input.CopyToAsync(output, token);
                }
                await output.FlushAsync(token);
                output.Flush(true);
            }
            if (!await ResumablePatchDownload.MatchesAsync(staging, expectedMd5, token))
            {
                // On a failed check, staging and every part file are deleted, so the
                // single-connection retry starts from nothing.
                File.Delete(staging);
                foreach (var part in paths) File.Delete(part);
                status?.Invoke("校验未通过，重新获取补丁");
                await Single();
                return;
            }
            foreach (var part in paths) File.Delete(part);
            AppLog.Info($"Patch parallel verified bytes={total}");
            return;
        }
        finally
        {
            // Disposal happens only after WhenAll has returned or an earlier step threw, so no
            // lane still uses lanes.Token at that point.
            lanes.Dispose();
        }
        async Task Lane(int lane)
        {
            try
            {
                await LaneAsync(
                    uri, paths[lane], Start(lane), End(lane), total,
                    configure, value =>
                    {
                        // Lanes report concurrently. The lock keeps each lane's slot write and the
                        // summed total consistent, and it also serialises calls to the caller's
                        // progress callback.
                        lock (progressGate)
                        {
                            received[lane] = value;
                            progress(received.Sum(), total);
                        }
                    }, status, lanes.Token);
            }
            catch (Exception exception)
            {
                // Only the first exception is stored. Cancelling siblings makes them throw too,
                // but their exceptions lose the compare-exchange and are dropped.
                Interlocked.CompareExchange(ref failure, exception, null);
                await lanes.CancelAsync();
            }
        }
    }

    // Range 探测只读取服务器声明的第 1 字节，不能下载完整补丁。
    private async Task<long?> ProbeAsync(
        Uri uri, Action<HttpRequestMessage> configure, CancellationToken token)
    {
        // The probe gets its own 10-second limit, linked to the caller's token, so a stalled
        // server cannot hold up the fallback decision.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var request = Request(uri, 0, 0, configure);
        using var response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        ResumablePatchDownload.EnsureNoTransportDowngrade(uri, response);
        // A 200 response to a bytes=0-0 request means the server ignored Range, which is signalled
        // to the caller as null.
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
            return null;
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentRange?.Length;
        if (total is null or <= 0)
            throw new InvalidDataException("补丁服务器未提供有效的文件大小。");
        ValidateRange(response, 0, 0, total.Value);
        await using var stream = await response.Content.ReadAsStreamAsync(
            timeout.Token);
        var buffer = new byte[2];
        // Exactly one body byte must arrive, followed by end of stream. A longer body would mean
        // the server sent more than the requested range.
        if (await stream.ReadAsync(buffer.AsMemory(0, 1), timeout.Token) != 1 ||
            await stream.ReadAsync(buffer.AsMemory(0, 1), timeout.Token) != 0)
            throw new IOException("补丁分段探测内容不完整。");
        return total;
    }

    /// <summary>
    /// Downloads one lane's inclusive range [start, end] into its part file, treating the file
    /// length as the count of bytes done. It works in chunks of up to ChunkBytes and allows five
    /// attempts per chunk.
    /// </summary>
    private async Task LaneAsync(
        Uri uri, string path, long start, long end, long total,
        Action<HttpRequestMessage> configure, Action<long> progress,
        Action<string>? status, CancellationToken token)
    {
        ResumablePatchDownload.EnsureRegularPath(path);
        // 仅刷新字节且不刷新文件元数据：单文件大小（最大约 806MB）的逐块 Flush
        // 每轮都会冲刷整段缓存脏页，导致进度记账前停顿数秒（实测）；单连接下载器
        // 本就不逐块刷新，进度只记账到已刷新前缀，正确性不受影响。
        await using var output = new FileStream(
            path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None,
            64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Writing resumes at the end of the existing part, so the next request offset is always
        // start + output.Length.
        output.Position = output.Length;
        while (start + output.Length <= end)
        {
            // For example, with start = 0 and 3 MiB already written, the chunk is 3,145,728
            // through 4,194,303, or end if that comes sooner.
            var chunkEnd = Math.Min(end, start + output.Length + ChunkBytes - 1);
            // The attempt counter resets for each chunk, so the five-attempt limit applies per 1
            // MiB chunk rather than per lane.
            var attempt = 1;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var from = start + output.Length;
                // After a retry, the bytes already written for this chunk are not requested again;
                // only the rest of the chunk is fetched.
                if (from > chunkEnd) break;
                try
                {
                    using var idle = CancellationTokenSource
                        .CreateLinkedTokenSource(token);
                    idle.CancelAfter(IdleTimeout);
                    using var request = Request(uri, from, chunkEnd, configure);
                    using var response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead,
                        idle.Token);
                    ResumablePatchDownload.EnsureNoTransportDowngrade(
                        uri, response);
                    // A 200 here means the server dropped range support mid-download. The outer
                    // method turns this into a switch to the single-connection path.
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        throw new RangeUnsupportedException();
                    response.EnsureSuccessStatusCode();
                    ValidateRange(response, from, chunkEnd, total);
                    await using var input = await response.Content
                        .ReadAsStreamAsync(idle.Token);
                    var buffer = new byte[64 * 1024];
                    var remaining = chunkEnd - from + 1;
                    while (remaining > 0)
                    {
                        // 已连接连接也必须持续推进；没有数据 30 秒即超时并重试同一区间。
                        idle.CancelAfter(IdleTimeout);
                        var count = await input.ReadAsync(
                            buffer.AsMemory(0, (int)Math.Min(
                                buffer.Length, remaining)), idle.Token);
                        // 代理/驱动器/磁盘配额异常可返回短读并长时间不再补齐；
                        // 单次读取完成后立即解除 30 秒空闲计时，把慢速盘交给 token。
                        idle.CancelAfter(Timeout.InfiniteTimeSpan);
                        if (count == 0)
                            throw new IOException("分段传输提前结束。");
                        await output.WriteAsync(buffer.AsMemory(0, count), token);
                        remaining -= count;
                        progress(output.Length);
                    }
                    idle.CancelAfter(IdleTimeout);
                    var extra = new byte[1];
                    // One more read must hit end of stream, so a body longer than the validated
                    // range is rejected rather than silently truncated.
                    if (await input.ReadAsync(extra, idle.Token) != 0)
                        throw new InvalidDataException("补丁分段超过声明大小。");
                    await output.FlushAsync(token);
                    break;
                }
                catch (Exception failure) when (
                    !token.IsCancellationRequested &&
                    ResumablePatchDownload.IsTransient(failure))
                {
                    await output.FlushAsync(token);
                    AppLog.Info($"Patch lane retry offset={start + output.Length} attempt={attempt} reason={failure.GetType().Name}");
                    // Delays between attempts are 1, 2, 3 and 3 seconds. The fifth failure throws,
                    // with bytes already written kept on disk.
                    if (attempt >= 5)
                        throw new IOException(
                            "补丁连接多次中断，进度已保存；重新打开登录器可继续下载。",
                            failure);
                    status?.Invoke($"网络重连 {attempt}/5，进度已保留");
                    // 已验证区间永久保留；当前 1MB 临时保留，待连接恢复原地覆盖续传。
                    await Task.Delay(
                        TimeSpan.FromSeconds(Math.Min(attempt, 3)), token);
                }
                attempt++;
            }
        }
        await output.FlushAsync(token);
        // 单连接续传器按字节流持久化；分段合并前强制落盘，保证重启后可续传。
        output.Flush(true);
    }

    private static HttpRequestMessage Request(
        Uri uri, long from, long to, Action<HttpRequestMessage> configure)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // Range and Accept-Encoding are applied after configure, so the caller's callback cannot
        // change which bytes are requested.
        configure(request);
        // 分段偏移必须对应磁盘上的原始补丁；禁止客户端自动 gzip/br 解压。
        // 服务器若仍返回编码内容，ValidateRange 会拒绝而不是写入错误合并结果。
        request.Headers.AcceptEncoding.ParseAdd("identity");
        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(from, to);
        return request;
    }

    /// <summary>
    /// Accepts only a 206 reply whose Content-Range is in bytes and matches the requested from, to
    /// and total exactly. Any Content-Length must equal the span, for example 1,048,576 for
    /// 0–1,048,575, and any Content-Encoding must be identity.
    /// </summary>
    private static void ValidateRange(
        HttpResponseMessage response, long from, long to, long total)
    {
        var content = response.Content.Headers.ContentRange;
        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent ||
            content is null ||
            content.Unit != "bytes" ||
            content.From != from ||
            content.To != to ||
            content.Length != total ||
            response.Content.Headers.ContentLength is { } length &&
            length != to - from + 1 ||
            response.Content.Headers.ContentEncoding.Any(value =>
                !value.Equals("identity",
                    StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("补丁服务器返回的分段位置或大小不正确，原游戏文件未更改。");
        }
    }
}
