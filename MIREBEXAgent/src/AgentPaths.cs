namespace MIREBEX.Agent;

/// <summary>Where the agent keeps its files, and the two ways it writes there.</summary>
internal static class AgentPaths
{
    /// <summary>%LOCALAPPDATA%\Talvevo: the reports, notes and log of this account's agent.</summary>
    public static string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Talvevo");

    public static string LogFile => Path.Combine(Home, "talvevo.log");

    private static readonly object logGate = new();

    /// <summary>Writes the whole file beside itself first, then moves it in place, so a reader
    /// never sees half of it.</summary>
    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var part = path + ".part";
        File.WriteAllText(part, text);
        File.Move(part, path, overwrite: true);
    }

    /// <summary>One stamped line at the end of the agent's log; a log that can't be written loses the line.</summary>
    public static void AppendLog(string line)
    {
        lock (logGate)
        {
            try
            {
                Directory.CreateDirectory(Home);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
