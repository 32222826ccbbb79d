using System.Text.RegularExpressions;

namespace Manor.Setup;

// What this account already has of Talvevo. The evidence is the entry Talvevo writes in Programs & Features, where its exe is, and the store alias.
internal sealed record TalvevoHere(
    bool Installed,
    string? Exe,
    ReleaseInfo? Version,
    bool Store = false)
{
    /// <summary>
    /// Order matters: a real exe beats the store alias, which is reported only when no exe is
    /// found, and then without a version.
    /// </summary>
    public static TalvevoHere Find(Places places)
    {
        bool entry = AppsEntry.Exists(places.TalvevoAppsKey);
        // Where the entry says the files went is where they are looked for next.
        string? home = entry ? AppsEntry.Read(places.TalvevoAppsKey, "InstallLocation") as string : null;
        // The fixed path is tried before the one the entry names; a blank or missing
        // InstallLocation leaves only the fixed path.
        string? exe = File.Exists(places.TalvevoExe) ? places.TalvevoExe
            : !string.IsNullOrWhiteSpace(home) && File.Exists(Path.Combine(home, "mirebex.exe")) ? Path.Combine(home, "mirebex.exe")
            : null;
        if (exe is null && File.Exists(places.TalvevoStoreAlias))
            return new TalvevoHere(true, places.TalvevoStoreAlias, null, Store: true);
        string? declared = entry ? AppsEntry.Read(places.TalvevoAppsKey, "DisplayVersion") as string : null;
        // The entry's DisplayVersion wins; the file's own version is read only when the entry
        // gives none.
        if (string.IsNullOrWhiteSpace(declared) && exe is not null) declared = ExeVersion(exe);
        ReleaseInfo? version = string.IsNullOrWhiteSpace(declared) ? null
            : new ReleaseInfo("talvevo", "Talvevo", declared.Trim(), "", false, "");
        // Installed if either the entry or the exe is there, so an entry with no files still
        // counts, with a null Exe.
        return new TalvevoHere(entry || exe is not null, exe, version);
    }

    // Talvevo states its version where it is easiest to read, which is the file itself. A version of 0.0.0 reads as none.
    internal static string? ExeVersion(string exe)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            return VersionFrom(info.ProductVersion) ?? VersionFrom(info.FileVersion);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static string? VersionFrom(string? text)
    {
        Match m = Regex.Match(text ?? "", @"^\s*(\d+)\.(\d+)\.(\d+)");
        return m.Success && m.Value.Trim() != "0.0.0" ? m.Value.Trim() : null;
    }
}
