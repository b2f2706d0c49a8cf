namespace Cylerel.UniversalLauncher.Services;

public static class AppLog
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CylerelUniversalLauncher", "logs");
            Directory.CreateDirectory(directory);
            var line = $"{DateTimeOffset.Now:O} [{level}] {message}";
            if (exception is not null)
                line += " | " + exception;
            lock (Gate)
                File.AppendAllText(Path.Combine(directory, "launcher.log"), line + Environment.NewLine);
        }
        catch
        {
            // 日志失败不得影响启动流程。
        }
    }
}
