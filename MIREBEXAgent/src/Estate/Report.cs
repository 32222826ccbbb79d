using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MIREBEX.Agent.Estate;

/// <summary>One file of a duplicate set.</summary>
internal sealed record ReportItem(string Path, long Size, string Name, string Folder, bool Synced = false);

/// <summary>A set of copies of one file: the one to keep, all of them, and the PC that found it when it wasn't this one.</summary>
internal sealed record ReportGroup(string Key, string KeepPath, List<ReportItem> Items, string? FoundOn = null);

/// <summary>This PC's own duplicates, as its last scan saved them in report.json.</summary>
internal sealed record Report(List<ReportGroup> Groups)
{
    public static string FilePath => Path.Combine(AgentPaths.Home, "report.json");

    /// <summary>Null when there's none, or it can't be read.</summary>
    public static Report? Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Report>(File.ReadAllText(FilePath), AgentConfig.Json) : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
}

internal static class ReportBuilder
{
    /// <summary>A set's key: the same files give the same key, in any order and any case.</summary>
    public static string GroupKey(IEnumerable<string> paths) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        string.Join('\n', paths.Select(p => p.ToLowerInvariant()).Order(StringComparer.Ordinal)))))[..16];
}
