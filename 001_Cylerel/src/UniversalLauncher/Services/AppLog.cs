namespace Cylerel.UniversalLauncher.Services;

public static class AppLog
{
    public static void Info(string message) { throw new NotImplementedException(); /* SKELETON */ }
    public static void Error(string message, Exception? exception = null) { throw new NotImplementedException(); /* SKELETON */ }
}
