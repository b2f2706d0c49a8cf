/*
 * Reads a positive generation number from a JSON release file in the given or application
 * directory. It returns 0 when the file is missing, unreadable or malformed, or when the value is
 * not positive. RequireAtLeast uses it to block entry below a minimum.
 */
using System.Text.Json;
namespace Cylerel.CommunityCore;
public static class CommunityBuildGeneration
{
    public const string MetadataFileName="gamehub-release.json";
    public static long Read(string? baseDirectory=null){var path=Path.Combine(baseDirectory??AppContext.BaseDirectory,MetadataFileName);
        try{if(!File.Exists(path))return 0;using var document=JsonDocument.Parse(File.ReadAllBytes(path));
            return document.RootElement.TryGetProperty("generation",out var value)&&value.TryGetInt64(out var generation)&&generation>0?generation:0;}
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException or JsonException){return 0;}
    }
    public static void RequireAtLeast(long minimum,string? baseDirectory=null)
    {
        // A minimum of 0 or less turns the check off. Otherwise an unknown generation (0) always
        // fails, for example when the minimum is 3.
        if(minimum<=0)return;long current=Read(baseDirectory);
        if(current<minimum)throw new InvalidOperationException($"社区中心版本过低，请先更新社区中心再进入游戏（当前 {(current<=0?"未知":current.ToString())}，需要 {minimum}）。");
    }
}
