using System.Linq;
using Microsoft.Win32;

namespace Manor.Setup;

/// <summary>
/// Where one account keeps Castellan, mirrored from src\paths.ts, src\setup.ts and src\cli.ts. The
/// running account's folders are the real ones; the sandbox moves every one of these into one folder so
/// Setup can run on this PC - or in the lab (TestLab.cs) - without touching the real install.
/// </summary>
internal sealed class Places
{
    public const string AppsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Manor";
    public const string SandboxAppsKeyPath = @"Software\Manor-Setup-Sandbox\Uninstall\Manor";
    public const string SandboxVariable = "MANOR_SETUP_SANDBOX";
    public const string LinkName = "Castellan.lnk"; // the Desktop and Start Menu shortcut (setup.ts's linkName)
    /// <summary>
    /// Only the removal paths below use this name. Nothing creates a link with it.
    /// </summary>
    public const string OldLinkName = "Manor.lnk";  // what this install put down before the rename; removed, never recreated

    /// <summary>This user's profile folder (USERPROFILE / C:\Users\name).</summary>
    public required string Profile { get; init; }
    /// <summary>Castellan's home: settings, state, license... (MANOR_HOME, default profile\.manor).</summary>
    public required string Home { get; init; }
    /// <summary>Local app data (LOCALAPPDATA; real default is Profile\AppData\Local).</summary>
    public required string LocalAppData { get; init; }
    /// <summary>The registry subtree Castellan's uninstall entry sits in, under HKEY_CURRENT_USER.</summary>
    public required string AppsKey { get; init; }
    /// <summary>This account's Programs folder under the Start Menu.</summary>
    public required string StartMenu { get; init; }
    /// <summary>This account's Desktop.</summary>
    public required string Desktop { get; init; }

    /// <summary>The temporary folder.</summary>
    public string Temp { get; init; } = Path.GetTempPath();
    /// <summary>The common application data folder (ProgramData).</summary>
    public string ProgramData { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    /// <summary>The Program Files folder.</summary>
    public string ProgramFiles { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    /// <summary>Every account's Programs folder under the Start Menu.</summary>
    public string CommonStartMenu { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
    /// <summary>Every account's Desktop.</summary>
    public string CommonDesktop { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

    /// <summary>
    /// Whether this account keeps Castellan in a folder it chose for it (MANOR_HOME).
    /// </summary>
    public bool OwnHome { get; init; }

    /// <summary>True when the lab redirected this account's folders (the lab sets this with the fake Profile, TestLab.cs).</summary>
    public bool Sandbox { get; init; }

    // Derived paths, mirroring src\paths.ts.
    public string App => Path.Combine(Home, "app");                         // the installed code (setup.ts's appDir)
    /// <summary>
    /// ManorInstalled, and through it SetUp and the open command, rests only on this file existing.
    /// </summary>
    public string ManorCli => Path.Combine(App, "src", "cli.ts");           // whether Castellan is installed at all
    public string SetupDir => Path.Combine(Home, "setup");
    public string SetupExe => Path.Combine(SetupDir, "Manor.exe");          // where Install put this program
    public string Icon => Path.Combine(SetupDir, "manor.ico");              // the shortcuts' icon (Install writes it beside the program)
    public string Launcher => Path.Combine(App, "bin", "Castellan.exe");    // the shortcuts' target (setup.ts's launcherFile), written by build\rcedit.ts
    // the Node.exe Install put here (node.ts's nodeExe).
    public string NodeDir => Path.Combine(Home, "node");
    public string NodeExe => Path.Combine(NodeDir, "node.exe");
    /// <summary>
    /// This is under Home, so an uninstall that deletes Home takes this scratch folder with it.
    /// </summary>
    public string Unpacked => Path.Combine(Home, "unpacked", "setup");      // Movements' scratch (NodeHarbour.cs)
    public string Carried => Path.Combine(Home, "carried");                 // the sandbox's copy of where machine.ts's carried() looks, beside the code it is
    public string SetupLog => Path.Combine(Home, "setup.log");              // setup.ts's log: install and uninstall runs/results (setupLog is its own name for this path)
    public string UninstallLog => Path.Combine(Home, "uninstall.log");      // the Apps & features uninstall line's own log (src\logs.ts's uninstallLogFile)
    public string Settings => Path.Combine(Home, "settings.json");          // the page's port lives in settings.port (paths.ts's settingsFile)
    public string StartMenuLink => Path.Combine(StartMenu, LinkName);
    public string DesktopLink => Path.Combine(Desktop, LinkName);
    public string OldStartMenuLink => Path.Combine(StartMenu, OldLinkName); // Manor.lnk, before the rename
    public string OldDesktopLink => Path.Combine(Desktop, OldLinkName);
    public string InstalledBy => Path.Combine(Home, "installed-by.json");   // who set this manor up (src\setup.ts's markInstallUser)
    /// <summary>
    /// This is derived from ProgramData, so in the sandbox it lands under the sandbox folder along
    /// with the rest.
    /// </summary>
    public string LamplighterGuard => Path.Combine(ProgramData, "Lamplighter"); // the lamplighter registry's folder (src\teams.ts's LAMPLIGHTER_DIR, under ProgramData like the shared folder)
    // src\agents.ts's agentHome/agentApp/agentCli: a named team member keeps its own home, and the manor's install inside it.
    public string AgentHome(string id) => Path.Combine(Profile, "." + id);
    /// <summary>
    /// A team member's install mirrors the account's own layout under its own home: app, then
    /// src\cli.ts.
    /// </summary>
    public string AgentApp(string id) => Path.Combine(AgentHome(id), "app");
    public string AgentCli(string id) => Path.Combine(AgentApp(id), "src", "cli.ts");
    /// <summary>Talvevo's launcher at its real home (src\machine.ts's talvevoExe).</summary>
    public string TalvevoExe => Path.Combine(LocalAppData, "Programs", "Talvevo", "mirebex.exe");
    /// <summary>Talvevo's Microsoft Store install: a per-user app execution alias under WindowsApps, so File.Exists on it is the check.</summary>
    public string TalvevoStoreAlias => Path.Combine(LocalAppData, "Microsoft", "WindowsApps", "mirebex.exe");
    /// <summary>The uninstall entry Talvevo's own installer writes under the same user (src\talvevo.ts's publisher, src\setup.ts's talvevoNow).</summary>
    public string TalvevoAppsKey => AppsKey[..AppsKey.LastIndexOf('\\')] + @"\Talvevo";
    /// <summary>
    /// This lives in Home, so each account or chosen home has its own agents list.
    /// </summary>
    public string Registry => Path.Combine(Home, "agents.json");

    // Setup for everyone: a PC set up for everyone keeps one manor under Program Files and
    // one shown-to-everyone uninstall entry under HKEY_LOCAL_MACHINE, and one admin's setup marks the
    // PC for every account (src\shared.ts, src\setup.ts). A copy setup.ts has marked reads
    // everyone-account.json for which account's manor to work on (setupHome).
    public string Shared => Path.Combine(ProgramData, "Castellan");                                 // src\shared.ts's castellanShared
    /// <summary>
    /// The shared folder is under ProgramData, so in the sandbox these markers land in the
    /// sandbox's ProgramData, not the real one.
    /// </summary>
    public string EveryoneFile => Path.Combine(Shared, "everyone.json");                            // shared.ts's everyoneMarker
    public string RemovedFile => Path.Combine(Shared, "removed.json");                              // shared.ts's removedMarker (src\setup.ts's uninstall)
    /// <summary>
    /// This reads the disk on every access, so a marker written or removed during a run takes
    /// effect at once. LicenseHome follows it too.
    /// </summary>
    public bool ForEveryone => File.Exists(EveryoneFile);
    public string EveryoneAccount => Path.Combine(Home, "everyone-account.json");                   // shared.ts's everyoneAccount: whose manor a copy that's marked works on (setup.ts's setupHome)
    /// <summary>
    /// An account that chose its own home keeps its licence there even on a PC set up for everyone.
    /// Only the default-home accounts share the one under Shared.
    /// </summary>
    public string LicenseHome => ForEveryone && !OwnHome ? Path.Combine(Shared, "license") : Home;  // where the license lives: the shared folder on a PC set up for everyone, unless this account keeps its own home
    public string MachineDir => Path.Combine(ProgramFiles, "Castellan");                            // shared.ts's machineDir
    public string MachineSetupExe => Path.Combine(MachineDir, "setup", "Manor.exe");                // where a machine-wide Install puts this program
    public string MachineIcon => Path.Combine(MachineDir, "setup", "manor.ico");                    // the machine-wide shortcuts' icon (src\machine.ts's launchLinks)
    public string MachineStartMenuLink => Path.Combine(CommonStartMenu, LinkName);                  // the common (every account's) Start Menu folder and Desktop, which a machine-wide setup writes
    public string MachineDesktopLink => Path.Combine(CommonDesktop, LinkName);
    /// <summary>
    /// In the sandbox, machine-wide registry writes go to HKEY_CURRENT_USER, so the lab never needs
    /// admin rights or touches the real HKEY_LOCAL_MACHINE.
    /// </summary>
    public RegistryKey MachineRegistry => Sandbox ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine; // HKEY_LOCAL_MACHINE, except the lab's
    /// <summary>
    /// Take the parent of AppsKey and add a sibling. With the default sandbox key this gives
    /// Software\Manor-Setup-Sandbox\Uninstall\Manor (everyone). AppsKey must contain a backslash,
    /// or the slice throws.
    /// </summary>
    public string MachineAppsKey => Sandbox ? AppsKey[..AppsKey.LastIndexOf('\\')] + @"\Manor (everyone)" : AppsKeyPath; // the machine-wide uninstall entry, the lab's a sibling of its own
    /// <summary>
    /// In the sandbox this is Software\Manor-Setup-Sandbox\Uninstall\Run under HKEY_CURRENT_USER, a
    /// key Windows never runs from.
    /// </summary>
    public string MachineRunKey => Sandbox ? AppsKey[..AppsKey.LastIndexOf('\\')] + @"\Run" : @"Software\Microsoft\Windows\CurrentVersion\Run";   // the machine-wide Run key (src\launch.ts's Run entry), the lab's a key under its own subtree

    /// <summary>True when this running copy is the one a machine-wide Install put at MachineSetupExe (case is ignored, as on NTFS).</summary>
    public bool IsMachineCopy(string self) => string.Equals(Path.GetFullPath(self), Path.GetFullPath(MachineSetupExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when Castellan's code is already there.</summary>
    public bool ManorInstalled => File.Exists(ManorCli);
    /// <summary>
    /// Both files must exist. A program copied in without the code, or code without this program,
    /// is not set up.
    /// </summary>
    public bool SetUp => File.Exists(SetupExe) && ManorInstalled; // the page and the supporting apps are the rest of "installed"

    /// <summary>
    /// This user's real home folder: their own user's, or the sandbox if MANOR_SETUP_SANDBOX is set.
    /// </summary>
    public static Places ForThisUser(Func<string, string?> env)
    {
        // The sandbox variable wins over every other variable. Its folder is made absolute here,
        // so a relative value resolves against the current directory once, before any child
        // process inherits it.
        if (env(SandboxVariable) is { Length: > 0 } sandbox) return InSandbox(Path.GetFullPath(sandbox));
        // An empty USERPROFILE counts as unset, the same as a missing one, and falls back to the
        // shell's profile folder.
        var profile = env("USERPROFILE") is { Length: > 0 } p ? p : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // MANOR_HOME decides OwnHome as well as Home. Whitespace counts as unset for both, so the
        // two can never disagree.
        var home = env("MANOR_HOME");
        // LOCALAPPDATA and ProgramData come from the environment when it names them; an environment
        // that says neither reads from the real ones, the way every tool reads them.
        return new Places { Profile = profile,
            Home = string.IsNullOrWhiteSpace(home) ? Path.Combine(profile, ".manor") : Path.GetFullPath(home),
            LocalAppData = env("LOCALAPPDATA") is { Length: > 0 } localAppData ? localAppData : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppsKey = AppsKeyPath,
            // Mono has no Programs folder (""): the profile's, laid out as the sandbox's.
            StartMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs) is { Length: > 0 } programs ? programs : Path.Combine(profile, "Start Menu", "Programs"),
            Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ProgramData = env("ProgramData") is { Length: > 0 } programData ? programData : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            OwnHome = !string.IsNullOrWhiteSpace(home) };
    }

    /// <summary>This user's isolated copy of all of this in a folder (the lab's home): same shape as ForThisUser, nothing shared with the real account.</summary>
    public static Places InSandbox(string folder, string appsKey = SandboxAppsKeyPath) => new()
    {
        Profile = folder, Home = Path.Combine(folder, ".manor"),
        LocalAppData = Path.Combine(folder, "AppData", "Local"),
        Temp = folder, // the sandbox's own temporary folder
        AppsKey = appsKey, // the lab's own throwaway subtree, so the real uninstall line's never in danger
        StartMenu = Path.Combine(folder, "Start Menu", "Programs"),
        Desktop = Path.Combine(folder, "Desktop"),
        ProgramData = Path.Combine(folder, "ProgramData"),
        ProgramFiles = Path.Combine(folder, "Program Files"),
        CommonStartMenu = Path.Combine(folder, "Common Start Menu", "Programs"), // the lab's own roots; its machine-wide registrations are under CurrentUser (MachineRegistry)
        CommonDesktop = Path.Combine(folder, "Public Desktop"),
        Sandbox = true,
    };

    /// <summary>Why a purge must not delete <see cref="Home"/> (the folder --delete names): dangerous, or not verifiably Castellan's.</summary>
    public string? PurgeRefusal()
    {
        // Every check below compares Norm forms, so case and trailing separators never decide a
        // refusal. The checks run from the most dangerous target down to the least.
        var folder = Path.GetFullPath(Home);
        var here = Norm(folder);
        var root = Path.GetPathRoot(folder);
        // Norm trims the root's separator too. "C:\" and "C:" both become "c:", so a Home at a
        // drive's root is caught whichever way it was written.
        if (root != null && Norm(root) == here) return folder + " is a drive's root.";
        if (Norm(Profile) == here) return folder + " is your user folder.";
        if (Norm(Profile).StartsWith(here + @"\", StringComparison.Ordinal)) return folder + " holds your user folder.";
        // These are only the default places under Profile. On the real account, KnownFolders adds
        // where Windows actually keeps them.
        var known = new[] { "Desktop", "Documents", "Downloads", "Music", "Pictures", "Videos", "OneDrive",
            "Favorites", "Links", "Contacts", "Searches", "Saved Games", "3D Objects", "AppData",
            @"AppData\Local", @"AppData\Roaming", @"AppData\LocalLow" }.Select(f => Path.Combine(Profile, f))
            .Concat([LocalAppData, StartMenu, Desktop, ProgramData, Temp])
            .Concat(Sandbox ? [] : KnownFolders()); // the sandbox's fake profile is the only one the lab ever passes here
        // Blank entries are skipped, because Path.GetFullPath throws on an empty or whitespace
        // path. An unset OneDrive or PUBLIC variable gives "" here.
        if (known.Any(k => !string.IsNullOrWhiteSpace(k) && Norm(k) == here)) return folder + " is one of Windows' own folders.";
        // A folder named like Castellan's home is taken as Castellan's.
        var name = Path.GetFileName(folder.TrimEnd('\\', '/')).ToLowerInvariant();
        // The name is lowercased, so ".Manor" is accepted too. Only these two exact names pass on
        // the name alone.
        if (name == ".manor" || name == ".manor-dev") return null;
        // Otherwise a Manor folder is recognizable by what's inside it.
        if (File.Exists(Path.Combine(folder, "settings.json"))) return null;
        // The folder passes only when app's release info reads with the id "manor". A null from
        // ReadFrom falls through to the refusal.
        if (ReleaseInfo.ReadFrom(Path.Combine(folder, "app"))?.Id == "manor") return null;
        return folder + @" isn't named .manor and holds none of Manor's files (settings.json, app\release.json).";
    }

    /// <summary>
    /// Path.GetFullPath throws on an empty or whitespace path, so callers must skip those first, as
    /// the known-folder check does.
    /// </summary>
    internal static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant();

    /// <summary>
    /// Where Windows actually keeps its own folders, which can be somewhere other than under Profile.
    /// </summary>
    private static IEnumerable<string> KnownFolders() =>
        new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyMusic,
                Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.System, Environment.SpecialFolder.Programs,
                Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.Favorites }
            .Select(Environment.GetFolderPath)
            .Concat([Environment.GetEnvironmentVariable("OneDrive") ?? "", Environment.GetEnvironmentVariable("PUBLIC") ?? ""]);

    /// <summary>
    /// The variables a child process gets on top of our own: MANOR_SETUP, and in the sandbox this
    /// account's folders.
    /// </summary>
    public Dictionary<string, string> ChildEnvironment()
    {
        // Windows variable names are case-insensitive. The comparer keeps a later "manor_home"
        // from sitting beside "MANOR_HOME" as a second entry.
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["MANOR_SETUP"] = "1" };
        if (Sandbox)
        {
            // Outside the sandbox, children inherit the real variables unchanged. Only the sandbox
            // needs to redirect them.
            vars["USERPROFILE"] = Profile;
            // A child given MANOR_HOME treats this as a chosen home, matching the sandbox's own
            // Home.
            vars["MANOR_HOME"] = Home;
            vars["LOCALAPPDATA"] = LocalAppData;
            // Shared is derived from the sandbox's ProgramData. Without this, a child would read
            // and write the real ProgramData\Castellan.
            vars["CASTELLAN_SHARED"] = Shared; // src\shared.ts's override: a sandboxed child writes its file at this folder's own Shared, not the real ProgramData's
        }
        return vars;
    }
}
