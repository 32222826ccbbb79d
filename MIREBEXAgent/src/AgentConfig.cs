using System.Text.Json;

namespace MIREBEX.Agent;

/// <summary>The agent's settings, kept in config.json under <see cref="AgentPaths.Home"/>.</summary>
internal sealed class AgentConfig
{
    /// <summary>How every file of the agent's is written and read: camelCase names, read in any case,
    /// since the page's answers and compact.ps1's state.json come the same way.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Whether the agent may tell things with a Windows notification.</summary>
    public bool Toast { get; set; } = true;

    /// <summary>The port of the agent's own page on this PC.</summary>
    public int Port { get; set; } = 5170;

    public static string FilePath => Path.Combine(AgentPaths.Home, "config.json");

    /// <summary>The settings on disk; the defaults when there are none or they can't be read.</summary>
    public static AgentConfig Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath), Json) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }
}
