using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Cylerel.UniversalLauncher.Services;

// Talks to the native auth bridge over a named pipe (a Unix socket at <temp>/CoreFxPipe_<name> on Linux).
// Bridge command line: <pipe name> <slot id> <scope digest hex or -> <shared 1|0>.
// One JSON object per line, UTF-8:
//   bridge -> launcher  {"type":"ready","slot":1,"pid":123}        the bridge holds the slot lock
//   launcher -> bridge  {"type":"commit","account":"..","session":"..","expires":<unix seconds>}
//   bridge -> launcher  {"type":"started","gamePid":456}            the game started
//                       {"type":"failed","reason":".."}             refused; the bridge exits non-zero
public sealed class PrinolorElevatedBridgeSession : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);

    private readonly NamedPipeServerStream _pipe;
    private readonly Process _process;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;

    private PrinolorElevatedBridgeSession(NamedPipeServerStream pipe, Process process)
    {
        _pipe = pipe;
        _process = process;
        _reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
    }

    public bool CommitAcknowledged { get; private set; }

    public static async Task<PrinolorElevatedBridgeSession> PrepareAsync(string bridgePath, string workingDirectory, Func<ProcessStartInfo, Process?> start, CancellationToken token, int slotId, VerifiedCommunityScope? scope = null, bool sharedDirectory = false)
    {
        var name = "cylerel-" + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        Process? process = null;
        try
        {
            var info = new ProcessStartInfo(bridgePath) { UseShellExecute = true, WorkingDirectory = workingDirectory };
            info.ArgumentList.Add(name);
            info.ArgumentList.Add(slotId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            info.ArgumentList.Add(scope is null ? "-" : Convert.ToHexString(scope.Digest).ToLowerInvariant());
            info.ArgumentList.Add(sharedDirectory ? "1" : "0");
            process = start(info) ?? throw new InvalidOperationException("无法启动游戏启动桥。");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(ConnectTimeout);
            var connect = pipe.WaitForConnectionAsync(timeout.Token);
            var exited = process.WaitForExitAsync(timeout.Token);
            if (await Task.WhenAny(connect, exited).ConfigureAwait(false) != connect || !connect.IsCompletedSuccessfully)
            {
                token.ThrowIfCancellationRequested();
                throw new InvalidOperationException(process.HasExited
                    ? $"游戏启动桥在准备完成前已退出（代码 {process.ExitCode}）。"
                    : "等待游戏启动桥超时，请重试。");
            }
            var session = new PrinolorElevatedBridgeSession(pipe, process);
            var ready = await session.ReceiveAsync(ConnectTimeout, token).ConfigureAwait(false);
            if (ready?.Type != "ready" || ready.Slot != slotId)
                throw new InvalidOperationException("游戏启动桥未能持有本次游戏窗口名额" + (ready?.Reason is { } reason ? "（" + reason + "）。" : "。"));
            return session;
        }
        catch
        {
            pipe.Dispose();
            process?.Dispose();
            throw;
        }
    }

    public async Task<Process> CommitAsync(string account, string session, DateTimeOffset expiresAtUtc, Func<DateTimeOffset> now, CancellationToken token, Action? beforeCommit = null)
    {
        if (expiresAtUtc <= now()) throw new InvalidDataException("进服票据已过期，请重新登录。");
        beforeCommit?.Invoke();
        token.ThrowIfCancellationRequested();
        var commit = new BridgeMessage("commit") { Account = account, Session = session, Expires = expiresAtUtc.ToUnixTimeSeconds() };
        try
        {
            await _writer.WriteLineAsync(JsonSerializer.Serialize(commit, Json).AsMemory(), token).ConfigureAwait(false);
            CommitAcknowledged = (await ReceiveAsync(AnswerTimeout, token).ConfigureAwait(false))?.Type == "started";
        }
        catch (IOException) { } // the bridge is gone; its exit code tells the result
        return _process;
    }

    public void Dispose()
    {
        // The reader and writer are left open over the pipe; flushing them here could throw on a closed pipe.
        _pipe.Dispose();
        _process.Dispose();
    }

    // null when the bridge closed the pipe or did not answer in time.
    private async Task<BridgeMessage?> ReceiveAsync(TimeSpan timeout, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(timeout);
        string? line;
        try { line = await _reader.ReadLineAsync(limit.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
        try
        {
            return line is null ? null : JsonSerializer.Deserialize<BridgeMessage>(line, Json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("游戏启动桥应答无效。", exception);
        }
    }

    private sealed record BridgeMessage(string Type)
    {
        public int? Slot { get; init; }
        public string? Account { get; init; }
        public string? Session { get; init; }
        public long? Expires { get; init; }
        public string? Reason { get; init; }
    }
}
