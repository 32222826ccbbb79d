using System.Text.Json;

namespace MIREBEX.Agent.Estate;

/// <summary>
/// What the remote measured, and where. Written by the remote, fetched once, read with no network.
/// </summary>
/// <param name="FinishedUtc">
/// When the walk ended, which no duration can tell you once it is running. Everything else says when a scan
/// <i>began</i>; only this says how long it holds the other PC. Null reads as a file from before it existed.
/// </param>
/// <param name="Cost">
/// What the scan took of the other machine - fetched, asked, held, failed. Null reads as a file
/// from before the agent could count those.
/// </param>
internal sealed record RemoteFindings(
    int V, string Build, string Stamp, DateTime ScannedAtUtc, double DurationSec, int FilesScanned,
    string Device, List<ReportGroup> Groups, RemoteCost? Cost = null, DateTime? FinishedUtc = null)
{
    /// <summary>
    /// Files whose V differs are dropped by Load, so raising this makes every saved findings file
    /// read as absent.
    /// </summary>
    public const int Version = 1;

    /// <summary>When the walk ended - the finish time where there is one, else the start plus the duration.</summary>
    public DateTime EndedUtc => FinishedUtc ?? ScannedAtUtc.AddSeconds(Math.Max(0, DurationSec));

    /// <summary>
    /// One fixed name under the agent home; a new fetch replaces the last findings.
    /// </summary>
    public static string FilePath => Path.Combine(AgentPaths.Home, "findings.json");

    public static RemoteFindings? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Unreadable, locked or malformed files return null rather than throw, so callers
            // treat them as no findings.
            var f = JsonSerializer.Deserialize<RemoteFindings>(File.ReadAllText(path), AgentConfig.Json);
            // A missing V deserializes as zero and fails this match, as does a null from a file
            // holding only "null".
            return f is { V: Version } ? f : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
