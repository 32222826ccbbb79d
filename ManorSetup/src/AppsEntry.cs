using Microsoft.Win32;

namespace Manor.Setup;

// One row in Settings -> Installed apps: the key under Uninstall and the values
// beneath it. Write assumes nothing about where it's told to write; the root
// defaults to the current user's hive.
//
// NoModify/NoRepair keep "Change" and "Repair" out of Installed apps, because the
// uninstaller can uninstall and nothing more. The quiet uninstall runs with
// --keep-data --yes.
/// <summary>
/// The key and its values: one shape, whichever root it is written under.
/// </summary>
internal static class AppsEntry
{
    /// <summary>
    /// These are the names shown in Installed apps. Both the per-user and the machine value lists
    /// use them.
    /// </summary>
    public const string DisplayName = "Castellan";
    public const string Publisher = "Larkspur Works";

    /// <summary>
    /// Kind is carried with each value so that Write stores DWORDs as DWORDs. SetValue without a
    /// kind would pick one from the runtime type of Data.
    /// </summary>
    public sealed record Value(string Name, object Data, RegistryValueKind Kind);

    /// <summary>
    /// The values an install writes, whoever is reading them.
    /// EstimatedSize is in KB, as Windows counts it.
    /// </summary>
    public static IReadOnlyList<Value> Values(Places p, string version, long sizeKb, DateTime today) => [
        new Value("DisplayName", DisplayName, RegistryValueKind.String),
        new Value("DisplayIcon", p.Icon, RegistryValueKind.String),
        new Value("DisplayVersion", version, RegistryValueKind.String),
        new Value("Publisher", Publisher, RegistryValueKind.String),
        new Value("Comments", "Castellan keeps your manor: the home page of this PC's staff.", RegistryValueKind.String),
        new Value("InstallLocation", p.Home, RegistryValueKind.String),
        new Value("InstallDate", today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String),
        new Value("UninstallString", $"\"{p.SetupExe}\" uninstall", RegistryValueKind.String),
        new Value("QuietUninstallString", $"\"{p.SetupExe}\" uninstall --keep-data --yes", RegistryValueKind.String),
        new Value("EstimatedSize", (int)Math.Clamp(sizeKb, 0, int.MaxValue), RegistryValueKind.DWord),
        new Value("NoModify", 1, RegistryValueKind.DWord),
        new Value("NoRepair", 1, RegistryValueKind.DWord),
    ];

    /// <returns>
    /// What the machine install's key says. It omits EstimatedSize and
    /// QuietUninstallString.
    /// </returns>
    public static IReadOnlyList<Value> MachineValues(Places p, string version, DateTime today) => [
        new Value("DisplayName", DisplayName, RegistryValueKind.String),
        new Value("DisplayIcon", p.MachineIcon, RegistryValueKind.String),
        new Value("DisplayVersion", version, RegistryValueKind.String),
        new Value("Publisher", Publisher, RegistryValueKind.String),
        new Value("Comments", "Castellan keeps a manor for each account on this PC: the home page of its staff.", RegistryValueKind.String),
        new Value("InstallLocation", p.MachineDir, RegistryValueKind.String),
        new Value("InstallDate", today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String),
        new Value("UninstallString", $"\"{p.MachineSetupExe}\" uninstall", RegistryValueKind.String),
        new Value("NoModify", 1, RegistryValueKind.DWord),
        new Value("NoRepair", 1, RegistryValueKind.DWord),
    ];

    // The root defaults to the user's own hive.
    public static void Write(string key, IEnumerable<Value> values, RegistryKey? root = null)
    {
        // CreateSubKey opens the key if it is already there, so writing over an existing install
        // replaces these values in place. Any value that is not in the list is left as it was.
        using var k = (root ?? Registry.CurrentUser).CreateSubKey(key)!;
        foreach (var (name, data, kind) in values)
            k.SetValue(name, data, kind);
    }

    /// <summary>
    /// This asks only whether the key is there. A key with no values, or with only some of them,
    /// still counts as present.
    /// </summary>
    public static bool Exists(string key, RegistryKey? root = null)
    {
        using var k = (root ?? Registry.CurrentUser).OpenSubKey(key);
        return k is not null;
    }

    /// <summary>
    /// This returns null both when the key is missing and when the value is missing, so a caller
    /// can't tell the two apart.
    /// </summary>
    public static object? Read(string key, string name, RegistryKey? root = null)
    {
        using var k = (root ?? Registry.CurrentUser).OpenSubKey(key);
        return k?.GetValue(name);
    }

    /// <summary>
    /// A missing key is not an error, so uninstalling twice, or uninstalling after a failed
    /// install, still succeeds.
    /// </summary>
    public static void Delete(string key, RegistryKey? root = null) =>
        (root ?? Registry.CurrentUser).DeleteSubKeyTree(key, throwOnMissingSubKey: false);

    /// <returns>The kilobytes of the given directories; a directory that
    /// can't be read counts as nothing.</returns>
    public static long SizeKb(IEnumerable<string> folders) =>
        folders.Where(Directory.Exists).Sum(f =>
        {
            // Files that vanish or can't be read partway through drop the whole folder to zero
            // rather than failing the install. The byte total is divided by 1024 only once, after
            // summing, so 1536 bytes in one folder and 512 in another come to 2 KB, not 1.
            try { return new DirectoryInfo(f).EnumerateFiles("*", SearchOption.AllDirectories).Sum(i => i.Length); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0L; }
        }) / 1024;
}
