/*
 * Watches a launched process and its client UI log files and turns a startup failure into a
 * user-facing notice. Capture records where today's and tomorrow's log files end before launch.
 * ObserveAsync then polls the process every 200 ms, and on each pass ReadNewFailure reads only the
 * bytes appended since each cursor, decodes them and looks for an exit marker whose nearby clock
 * time falls inside the process lifetime. The first accepted marker is kept in _firstFailure and
 * returned. If the process exits with no marker found, ClassifyUnmarkedExit builds the notice from
 * the lifetime and exit code instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Cylerel.UniversalLauncher.Services
{
    public sealed record PrinolorStartupNotice(
        string Message,
        bool IsFailure);

    public sealed record DynamicServerState(
        string? LauncherProfileId,
        string Name,
        string Status,
        string MaintenanceMessage,
        string Subtitle,
        string PingText,
        bool Enabled,
        int ZoneId,
        bool AccessGranted)
    {
        public string? Reachability { get; init; }
        public bool HasFreshData { get; init; }
    }

    public sealed class PrinolorStartupFailureMonitor
    {
        /// <summary>
        /// Matches a stage, a signed code of up to ten digits and an upper-case reason. The
        /// lookahead rejects a reason cut out of a longer token, so a 49-character reason never
        /// matches. The 100 ms timeout bounds each scan.
        /// </summary>
        private static readonly Regex Marker = new(
            @"D_AUTH002_EXIT stage=(material|connect|login) code=(-?[0-9]{1,10}) reason=([A-Z][A-Z0-9_]{0,47})(?![A-Z0-9_])",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
        /// <summary>
        /// Finds an HH:mm:ss time that is not part of a longer digit run. The pattern allows hours
        /// up to 29, and TryParseExact later rejects those.
        /// </summary>
        private static readonly Regex Clock = new(
            @"(?<![0-9])([0-2][0-9]:[0-5][0-9]:[0-5][0-9])(?![0-9])",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
        /// <summary>
        /// Caps one read per file per pass, so a larger backlog is consumed over later passes.
        /// </summary>
        private const int MaxBytesPerRead = 64 * 1024;
        private readonly List<LogCursor> _logs;
        /// <summary>
        /// Set by the first accepted marker. Once set, ReadNewFailure returns it without reading
        /// the files again.
        /// </summary>
        private PrinolorStartupNotice? _firstFailure;

        private PrinolorStartupFailureMonitor(List<LogCursor> logs) => _logs = logs;

        public static PrinolorStartupFailureMonitor Capture(string gameRoot) =>
            Capture(gameRoot, DateTimeOffset.Now);

        /// <summary>
        /// Tracks tomorrow's file as well as today's so a session that crosses midnight is still
        /// watched. Each cursor starts at the current length rounded down to even, so only content
        /// written after capture is scanned. For example, 1001 bytes gives offset 1000, and a
        /// missing file starts at 0.
        /// </summary>
        internal static PrinolorStartupFailureMonitor Capture(string gameRoot, DateTimeOffset now)
        {
            var logRoot = Path.GetFullPath(Path.Combine(gameRoot, "game", "log", "client"));
            var logs = new List<LogCursor>();
            foreach (var date in new[] { now.LocalDateTime.Date, now.LocalDateTime.Date.AddDays(1) })
            {
                var path = Path.Combine(logRoot, "ui-" + date.ToString("yyMMdd", CultureInfo.InvariantCulture) + ".txt");
                long length = 0;
                var known = true;
                // If the length can't be read, the cursor is flagged unknown, and ReadNewFailure
                // later moves it to end of file.
                try { if (File.Exists(path)) length = new FileInfo(path).Length; }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { known = false; }
                logs.Add(new LogCursor(path, date, length - (length % 2), known));
            }
            return new PrinolorStartupFailureMonitor(logs);
        }

        public async System.Threading.Tasks.Task<PrinolorStartupNotice?> ObserveAsync(
            System.Diagnostics.Process process,
            System.Threading.CancellationToken cancellationToken)
        {
            DateTimeOffset processStartedAt;
            // Without a readable start time, markers can't be checked against the launch, so
            // observation stops and returns null.
            try { processStartedAt = new DateTimeOffset(process.StartTime.ToUniversalTime()); }
            catch (Exception exception) when (exception is InvalidOperationException || exception is System.ComponentModel.Win32Exception)
            { return null; }
            return await ObserveAsync(
                () => ReadNativeProcessState(process),
                processStartedAt,
                () => DateTimeOffset.UtcNow,
                (delay, token) => System.Threading.Tasks.Task.Delay(delay, token),
                TimeSpan.FromMinutes(2),
                cancellationToken).ConfigureAwait(false);
        }

        internal async System.Threading.Tasks.Task<PrinolorStartupNotice?> ObserveAsync(
            Func<NativeProcessState> readProcess,
            DateTimeOffset processStartedAt,
            Func<DateTimeOffset> now,
            Func<TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task> delay,
            TimeSpan observationWindow,
            System.Threading.CancellationToken cancellationToken)
        {
            // Polls until the window ends and returns null on timeout. Cancellation throws either
            // here or from delay.
            var deadline = now() + observationWindow;
            while (now() < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The process state is sampled before the log read, so when it reports an exit,
                // the log has been read after that exit was seen.
                var state = readProcess();
                ReadNewFailure(processStartedAt, now());
                if (state.HasExited)
                {
                    // After exit, give the log a few more reads for a final marker.
                    for (var attempt = 0; attempt < 4 && _firstFailure is null; attempt++)
                    {
                        await delay(TimeSpan.FromMilliseconds(150), cancellationToken)
                            .ConfigureAwait(false);
                        ReadNewFailure(processStartedAt, now());
                    }
                    // With no marker, the time elapsed since start and the exit code decide the
                    // notice.
                    return _firstFailure ?? ClassifyUnmarkedExit(now() - processStartedAt, state.ExitCode);
                }
                if (_firstFailure is not null) return _firstFailure;
                await delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
            }
            return null;
        }

        internal PrinolorStartupNotice? ReadNewFailure(DateTimeOffset processStartedAt, DateTimeOffset observedAt)
        {
            if (_firstFailure is not null)
                return _firstFailure;
            foreach (var log in _logs)
            {
                try
                {
                    // Files not written since two seconds before the process start are skipped,
                    // and their cursor stays unchanged.
                    if (!File.Exists(log.Path) || File.GetLastWriteTimeUtc(log.Path) < processStartedAt.UtcDateTime.AddSeconds(-2))
                        continue;
                    // These share flags let other writers keep appending to, replacing or deleting
                    // the file while it is open here.
                    using var stream = new FileStream(
                        log.Path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    if (!log.KnownAtCapture)
                    {
                        // Length was unknown at capture, so existing content is skipped and reading starts at EOF.
                        log.Offset = stream.Length - (stream.Length % 2);
                        log.KnownAtCapture = true;
                        continue;
                    }
                    // A file shorter than the cursor counts as truncated or replaced, so it is
                    // read from the start with no carried tail.
                    if (stream.Length < log.Offset)
                        { log.Offset = 0; log.Tail = string.Empty; }
                    var unread = stream.Length - log.Offset;
                    // Reads an even count capped at 64 KiB. For example, 7 unread bytes give 6,
                    // and 70000 give 65536. An odd trailing byte waits for its pair.
                    var count = (int)Math.Min(MaxBytesPerRead, unread - (unread % 2));
                if (count <= 0) continue;
                    var buffer = new byte[count];
                    stream.Position = log.Offset;
                    var read = 0;
                    while (read < count)
                    {
                        var got = stream.Read(buffer, read, count - read);
                        if (got == 0) break;
                        read += got;
                    }
                    // A short read is trimmed to even so the offset stays on a 2-byte boundary.
                    read -= read % 2;
                    log.Offset += read;
                    // Prepending the previous tail lets a marker split across two reads still
                    // match.
                    var scan = log.Tail + Decode(buffer.AsSpan(0, read));
                    foreach (Match match in Marker.Matches(scan))
                    {
                        if (!int.TryParse(match.Groups[2].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var code))
                            continue;
                        // Takes up to 256 chars before the marker: index 100 gives chars 0 to 99,
                        // and index 500 gives chars 244 to 499. The last clock found there sets
                        // the marker's time.
                        var before = scan.Substring(Math.Max(0, match.Index - 256), Math.Min(match.Index, 256));
                        var clocks = Clock.Matches(before);
                        if (clocks.Count == 0 ||
                            !DateTime.TryParseExact(
                                clocks[^1].Groups[1].Value,
                                "HH:mm:ss", CultureInfo.InvariantCulture,
                                DateTimeStyles.NoCurrentDateDefault, out var time))
                            continue;
                        // Log times carry no date, so the cursor's file date supplies one, and
                        // local time is assumed.
                        var markedAt = new DateTimeOffset(DateTime.SpecifyKind(
                            log.Date.Add(time.TimeOfDay), DateTimeKind.Local));
                        // Accepts only markers from one second before the process start to two
                        // seconds after this observation. This excludes earlier sessions logged in
                        // the same file.
                        if (markedAt < processStartedAt.AddSeconds(-1) ||
                            markedAt > observedAt.AddSeconds(2))
                            continue;
                        _firstFailure = FailureNotice(match.Groups[1].Value, code, match.Groups[3].Value);
                        break;
                    }
                    // Keeps at most the last 1024 chars as overlap for the next pass.
                    log.Tail = scan.Length <= 1024 ? scan : scan[^1024..];
                    if (_firstFailure is not null) return _firstFailure;
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is RegexMatchTimeoutException)
                { }
            }
            return null;
        }

        /// <summary>
        /// Rotates each little-endian 16-bit unit right by 5 bits to form one char. A trailing odd
        /// byte is dropped, and callers pass even lengths.
        /// </summary>
        internal static string Decode(ReadOnlySpan<byte> bytes)
        {
            var chars = new char[bytes.Length / 2];
            for (var index = 0; index < chars.Length; index++)
            {
                var value = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(index * 2, 2));
                chars[index] = (char)((value >> 5) | (value << 11));
            }
            return new string(chars);
        }

        internal readonly record struct NativeProcessState(bool HasExited, int? ExitCode);

        /// <summary>
        /// If the state can't be queried, the process is treated as exited with an unknown code,
        /// which ends observation.
        /// </summary>
        private static NativeProcessState ReadNativeProcessState(System.Diagnostics.Process process)
        {
            try
            {
                return process.HasExited
                    ? new NativeProcessState(true, process.ExitCode)
                    : new NativeProcessState(false, null);
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is System.ComponentModel.Win32Exception)
            { return new NativeProcessState(true, null); }
        }

        /// <summary>
        /// A negative lifetime, where the clock is before the recorded start, gives a failure. So
        /// does a non-zero exit code. A zero or unknown code gives a non-failure notice, for
        /// example exit code 0 after 30 seconds.
        /// </summary>
        internal static PrinolorStartupNotice ClassifyUnmarkedExit(TimeSpan lifetime, int? exitCode)
        {
            if (lifetime < TimeSpan.Zero)
                return new PrinolorStartupNotice("无法确认游戏进程状态，请返回社区重新登录。", IsFailure: true);
            return exitCode is not null && exitCode.Value != 0
                ? new PrinolorStartupNotice("游戏启动后异常退出，请重新点击登录；无需在游戏内输入账号。", IsFailure: true)
                : new PrinolorStartupNotice("游戏已退出，尚未确认进入游戏。需要继续时，请在这里重新点击登录。", IsFailure: false);
        }
        /// <summary>
        /// Two reasons get their own messages whatever the stage. Otherwise the stage picks the
        /// phase wording, with connect as the fallback, and the message shows the code.
        /// </summary>
        private static PrinolorStartupNotice FailureNotice(string stage, int code, string reason)
        {
            if (reason == "E_EXPIRED")
                return new PrinolorStartupNotice("本次游戏登录凭据已过期，请重新点击登录获取新凭据；无需在游戏内输入账号。", IsFailure: true);
            if (reason == "E_REAUTH_REQUIRED")
                return new PrinolorStartupNotice("本次启动未能完成，请重新点击登录；无需在游戏内输入账号。", IsFailure: true);
            var phase = stage == "material" ? "启动校验" : stage == "login" ? "游戏登录" : "连接服务器";
            return new PrinolorStartupNotice(
                $"{phase}未完成（错误码 {code}）。游戏已停止本次登录，请重新点击登录；无需在游戏内输入账号。",
                IsFailure: true);
        }
        /// <summary>
        /// Per-file read state that ReadNewFailure changes: the byte offset, whether the length was
        /// known at capture, and the decoded tail kept for overlap.
        /// </summary>
        private sealed class LogCursor
        {
            public LogCursor(string path, DateTime date, long offset, bool known)
            { Path = path; Date = date; Offset = offset; KnownAtCapture = known; Tail = string.Empty; }
            public string Path { get; }
            public DateTime Date { get; }
            public long Offset { get; set; }
            public bool KnownAtCapture { get; set; }
            public string Tail { get; set; }
        }
    }
}
