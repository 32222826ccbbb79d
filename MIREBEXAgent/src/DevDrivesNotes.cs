using System.Text.Json;

namespace MIREBEX.Agent;

/// <summary>
/// What the agent last learned about the Windows Dev Drive's trusted status,
/// persisted to devdrives.json in the agent's home folder.
/// </summary>
internal sealed class DevDrivesNotes
{
    /// <summary>When a trust decision was last asked for.</summary>
    public DateTime? AskedUtc { get; set; }

    /// <summary>When the machine was last offered a system scan.</summary>
    public DateTime? OfferedUtc { get; set; }

    public DateTime? ToldRunUtc { get; set; }

    /// <summary>Why the volume was last found untrusted, when a failed act was the reason.</summary>
    public string? Error { get; set; }

    public DateTime? ErrorUtc { get; set; }

    private static string FilePath => Path.Combine(AgentPaths.Home, "devdrives.json");

    /// <summary>
    /// Never returns null. A missing, damaged or unreadable file gives empty notes.
    /// </summary>
    public static DevDrivesNotes Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so it also gives empty
            // notes. Exceptions other than the three caught below still reach the caller.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<DevDrivesNotes>(File.ReadAllText(FilePath), AgentConfig.Json) ?? new()
                : new DevDrivesNotes();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Not understood is the same as not kept, and nothing here is worth failing a report for.
            return new DevDrivesNotes();
        }
    }

    /// <summary>
    /// Only IO and access failures are swallowed; serialization errors still throw.
    /// </summary>
    public void Save()
    {
        try
        {
            AgentPaths.WriteAtomic(FilePath, JsonSerializer.Serialize(this, AgentConfig.Json));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not saving the notes is not worth failing for.
        }
    }
}
