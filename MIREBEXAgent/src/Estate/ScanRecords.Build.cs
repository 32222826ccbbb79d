namespace MIREBEX.Agent.Estate;

internal static partial class ScanRecords
{
    /// <summary>The build that wrote a findings.json; null when there's none it reads.</summary>
    internal static string? BuildOf(string path) => RemoteFindings.Load(path)?.Build;
}
