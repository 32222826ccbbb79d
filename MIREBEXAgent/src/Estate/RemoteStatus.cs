using System.Text.Json;

namespace MIREBEX.Agent.Estate;

/// <summary>
/// What the scan on the other end is doing <i>right now</i> - its stage and position, written to a file
/// so a scan that produces nothing else can still be watched.
/// </summary>
/// <param name="Pid">Its pid - how a missing file is told from a live process that has not written one yet.</param>
/// <param name="Finished">The walk is over.</param>
internal sealed record RemoteStatus(
    int Pid, DateTime StartedUtc, string Stage, int Done, int Total, long FetchedBytes,
    string Waiting, bool Finished = false, int? Code = null, string? Error = null)
{
    /// <summary>Where it lives under the given home - one definition of the name everyone reads.</summary>
    public static string FilePath(string home) => Path.Combine(home, "remote-status.json");

    /// <summary>
    /// Null means no file, an unreadable one or bad JSON, never an exception for those three
    /// failures.
    /// </summary>
    public static RemoteStatus? Load(string home)
    {
        try
        {
            var p = FilePath(home);
            // There is no version check here, so any file that parses is returned whatever it came
            // from.
            return File.Exists(p) ? JsonSerializer.Deserialize<RemoteStatus>(File.ReadAllText(p), AgentConfig.Json) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
