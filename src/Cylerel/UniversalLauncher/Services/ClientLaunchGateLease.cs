/*
 * Serializes launches of one client path across processes by holding an exclusive handle on a lock
 * file named from that path. The lease lasts until Dispose closes the handle. AcquireAsync retries
 * every 100 ms until the open succeeds, the timeout passes or cancellation fires.
 */
using System.IO;

namespace Cylerel.UniversalLauncher.Services;

internal sealed class ClientLaunchGateLease : IDisposable
{
    private FileStream? _stream;

    private ClientLaunchGateLease(FileStream stream)
    {
        _stream = stream;
    }

    public static async Task<ClientLaunchGateLease> AcquireAsync(
        string clientPath,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Upper-casing the full path makes different casings or relative spellings of one path
        // hash to the same lock file.
        var normalized = Path.GetFullPath(clientPath).ToUpperInvariant();
        var clientHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(normalized)));
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CylerelUniversalLauncher", "launch-locks");
        Directory.CreateDirectory(directory);
        var lockPath = Path.Combine(directory, clientHash + ".lock");

        // A zero or negative timeout skips the loop and throws at once.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var stream = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                return new ClientLaunchGateLease(stream);
            }
            catch (IOException exception) when (IsSharingViolation(exception))
            {
                // Only sharing errors are retried; other IO failures propagate to the caller.
                await Task.Delay(100, cancellationToken);
            }
        }

        throw new TimeoutException("另一个登录器正在启动同一客户端，请稍候再试。");
    }

    public void Dispose()
    {
        // Exchanging in null closes the stream only once, even on repeated or concurrent calls.
        Interlocked.Exchange(ref _stream, null)?.Dispose();
    }

    private static bool IsSharingViolation(IOException exception)
    {
        // Only the low 16 bits of HResult are compared against the listed codes.
        var error = exception.HResult & 0xffff;
        return error is 32 or 33 or 11;
    }
}
