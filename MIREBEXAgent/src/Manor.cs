namespace MIREBEX.Agent;

/// <summary>Castellan on this account: Talvevo runs as one of its agents, or standalone when it isn't here.</summary>
internal static class Manor
{
    /// <summary>Castellan's home, which holds its server.json: MANOR_HOME, else the profile's .manor;
    /// null when there's no such folder.</summary>
    public static string? Folder
    {
        get
        {
            var chosen = Environment.GetEnvironmentVariable("MANOR_HOME");
            var home = string.IsNullOrWhiteSpace(chosen)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".manor")
                : Path.GetFullPath(chosen);
            return Directory.Exists(home) ? home : null;
        }
    }

    /// <summary>Castellan's folder when Castellan is set up here; null when Talvevo stands alone.</summary>
    public static string? Load() => Folder;
}
