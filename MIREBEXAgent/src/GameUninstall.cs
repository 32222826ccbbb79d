using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MIREBEX.Agent;

/// <summary>How to ask Windows to remove a game Talvevo found, and the screen that does the work.</summary>
/// <remarks>
/// The game's own launcher is the way in (Steam takes a <c>steam://uninstall/{appId}</c> link), and only a game with a
/// usable uninstall entry in the registry is offered. The registry is only read here, never changed.
/// </remarks>
internal static class GameUninstall
{
    /// <summary>Steam removes the game through its own screen.</summary>
    public const string Steam = "steam";

    /// <summary>The uninstaller that game wrote at install time.</summary>
    public const string Entry = "entry";

    /// <summary>Windows' own Installed apps screen, for Xbox games.</summary>
    public const string Settings = "settings";

    /// <summary>The address leading to Windows' Installed apps screen.</summary>
    public const string SettingsLink = "ms-settings:appsfeatures";

    /// <summary>
    /// Every uninstall entry there is: the machine's 64-bit and 32-bit lists and the current user's own list.
    /// </summary>
    internal static List<UninstallEntry> Entries(IGameRegistry registry)
    {
        var entries = new List<UninstallEntry>();
        // Entries keep the order of Views: machine 64-bit, then 32-bit, then the current user's.
        // FirstOrDefault in Find therefore prefers the machine's lists when two entries match.
        foreach (string view in Views)
        {
            foreach (string key in registry.SubKeys(view))
            {
                entries.Add(new(view, key, registry.Value($"{view}\\{key}", "InstallLocation"),
                    registry.Value($"{view}\\{key}", "UninstallString")));
            }
        }
        return entries;
    }

    /// <summary>The entry names a launcher writes for its own games.</summary>
    internal static IEnumerable<string> OwnKeys(GameInstall game) => game.Launcher switch
    {
        Steam => new[] { "Steam App " + game.AppId },
        "gog" => new[] { game.AppId + "_is1" },
        "ubisoft" => new[] { "Uplay Install " + game.AppId },
        "battlenet" => new[] { game.AppId },
        _ => Array.Empty<string>(),
    };

    /// <summary>How this game would be removed, or nothing when there is no safe way.</summary>
    public static Plan? Find(GameInstall game, IGameRegistry registry) => Find(game, new Lazy<List<UninstallEntry>>(() => Entries(registry)));

    /// <summary>Decides the way from entries that are only read when the answer needs them.</summary>
    internal static Plan? Find(GameInstall game, Lazy<List<UninstallEntry>> entries)
    {
        // An Epic game is left to the Epic Games Launcher, which doesn't let other apps uninstall its games.
        if (game.Launcher == "epic") { return null; }
        // An Xbox game is removed from Windows' own Installed apps screen.
        if (game.Launcher == "xbox") { return new(Settings, SettingsLink); }

        UninstallEntry? entry = null;
        foreach (string key in OwnKeys(game))
        {
            // The first own key with a usable entry wins, in the order OwnKeys gives. An entry
            // under an own key whose uninstaller is unusable is skipped here, not returned, so the
            // search goes on to the folder match below.
            entry = entries.Value.FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && Usable(e.UninstallString));
            if (entry is not null) { break; }
        }
        // Matching by folder is tried only when no own key matched. It is the only route for
        // launchers whose OwnKeys is empty.
        entry ??= entries.Value.FirstOrDefault(e => SameFolder(e.InstallLocation, game.Folder) && Usable(e.UninstallString));
        if (entry is null) { return null; }

        // A Steam link is only built from an app id made of digits.
        if (game.Launcher == Steam) { return SteamApp.IsMatch(game.AppId) ? new Plan(Steam, SteamLink(game.AppId)) : null; }
        return new(Entry, entry.UninstallString);
    }

    /// <summary>The address Steam's own Uninstall button follows.</summary>
    public static string SteamLink(string appId) => "steam://uninstall/" + appId;

    /// <summary>Whether an address is the one Talvevo would have offered itself.</summary>
    internal static bool IsOwnLink(string link) => link == SettingsLink || link.StartsWith("steam://uninstall/", StringComparison.Ordinal)
                                              && SteamApp.IsMatch(link["steam://uninstall/".Length..]);

    /// <summary>A copy of the list in which each installed game records how it would be removed.</summary>
    /// <remarks>The registry is read once whatever the list's length.</remarks>
    public static List<GameInstall> Mark(List<GameInstall> games, IGameRegistry registry)
    {
        var entries = new Lazy<List<UninstallEntry>>(() => Entries(registry));
        // One Lazy is shared by every game, so the registry is read at most once, and not at all
        // when every game is Epic or Xbox. The with expression leaves the caller's records
        // unchanged.
        return games.Select(g => g with { Uninstall = Find(g, entries)?.Way }).ToList();
    }

    /// <summary>What the screen says when there is no uninstaller to offer, and why.</summary>
    public static string? Note(string launcher, string? way) => way is not null ? null
        : launcher == "epic" ? "The Epic Games Launcher doesn't let other apps uninstall its games: uninstall it from its library."
        : "Windows lists no uninstaller for it: uninstall it from " + GameLaunchers.Name(launcher) + ".";

    /// <summary>
    /// Whether an entry is this game's own copy, told by where it put itself. Equal folders only: nesting is not,
    /// because an entry for a parent folder would offer another game's uninstaller.
    /// </summary>
    private static bool SameFolder(string? location, string folder)
    {
        if (string.IsNullOrWhiteSpace(location)) { return false; }
        // Surrounding quotes and forward slashes are normalised before comparing. The length check
        // rejects a root such as "C:\", which is 3 characters long.
        string where = location.Trim().Trim('"').Replace('/', '\\');
        // A drive root is no folder to claim: it would match any game on that drive.
        return where.Length > 3 && Path.IsPathFullyQualified(where) && GameLibraries.Full(where).Equals(GameLibraries.Full(folder), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits an uninstall command into its program and its arguments: a quoted program up to its closing quote,
    /// otherwise everything up to the first ".exe". Only a fully qualified .exe is accepted.
    /// </summary>
    internal static (string Program, string Arguments)? Split(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) { return null; }
        string s = command.Trim();

        string program, arguments;
        if (s.StartsWith('"'))
        {
            // Searching from index 1 skips the opening quote. An unclosed quote gives no split
            // rather than a guess.
            int close = s.IndexOf('"', 1);
            if (close < 0) { return null; }
            program = s[1..close];
            arguments = s[(close + 1)..];
        }
        else
        {
            // The lazy match stops at the first ".exe" followed by whitespace or the end. For
            // example, "C:\Games\x.exe /S" gives the program "C:\Games\x.exe" and the arguments "
            // /S".
            Match exe = UnquotedExe.Match(s);
            if (!exe.Success) { return null; }
            program = exe.Value;
            arguments = s[exe.Length..];
        }

        // The program must be followed by whitespace or nothing: ".exe2" is no separator.
        if (arguments.Length > 0 && !char.IsWhiteSpace(arguments[0])) { return null; }
        program = program.Trim();
        // A bare msiexec is pinned to Windows' own copy rather than left to a PATH search.
        if (program.Equals("msiexec", StringComparison.OrdinalIgnoreCase) || program.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            // For example, a command of "MsiExec.exe /X{…}" becomes the msiexec.exe in the system
            // directory, with "/X{…}" as its arguments.
            program = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        }
        // Relative or bare program names are refused, so no search path decides which file runs. A
        // quoted program that doesn't end in ".exe" is refused too.
        return Path.IsPathFullyQualified(program) && program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? (program, arguments.Trim()) : null;
    }

    // An uninstaller carrying one of these switches removes the game without asking, so it is never offered.
    private static readonly HashSet<string> Quiet = new(StringComparer.OrdinalIgnoreCase)
    {
        "s", "silent", "verysilent", "quiet", "q", "qn", "qn+", "qn-", "qb", "qb+", "qb-", "qb!", "qr",
        "passive", "unattended", "unattendedmode",
    };

    /// <summary>Whether an entry's uninstaller asks before it removes anything, so helping the user with it is safe.</summary>
    internal static bool Usable(string? command) => Split(command) is (_, var arguments) && !RunsQuietly(arguments);

    /// <summary>Whether the arguments carry a switch that makes the uninstaller run without asking.</summary>
    internal static bool RunsQuietly(string arguments) => arguments.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Any(a =>
    {
        string token = a.Trim('"');
        // Only tokens that look like switches count, so a bare word "s" or "quiet" among the
        // arguments doesn't block an uninstaller.
        if (!token.StartsWith('/') && !token.StartsWith('-')) { return false; }
        // Leading slashes and dashes are all stripped, and anything after '=' or ':' is dropped.
        // For example, "--silent=1" checks "silent", "/qn+" checks "qn+", and "\"/S\"" checks "s".
        token = token.TrimStart('/', '-');
        int stop = token.IndexOfAny(new[] { '=', ':' });
        return Quiet.Contains(stop < 0 ? token : token[..stop]);
    });

    /// <summary>The registry lists uninstall entries are read from.</summary>
    internal static readonly string[] Views =
    [
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    private static readonly Regex SteamApp = new(@"^\d{1,10}$", RegexOptions.CultureInvariant);
    private static readonly Regex UnquotedExe = new(@"^.+?\.exe(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>One uninstall entry as the registry records it.</summary>
    internal sealed record UninstallEntry(string View, string Key, string? InstallLocation, string? UninstallString);

    /// <summary>How a game would be removed: the way, and where the user is sent to press the button.</summary>
    internal sealed record Plan(string Way, string Target);
}

/// <summary>The real way: <see cref="Process.Start(ProcessStartInfo)"/> through the Windows shell.</summary>
/// <remarks>
/// Only links Talvevo builds itself are opened, and only uninstallers that ask before removing anything are run.
/// This process never elevates to help with one.
/// </remarks>
internal sealed class ShellOpener : IUninstallOpener
{
    public void OpenLink(string link)
    {
        // The link is checked again here, so only a Settings link or a digit-only Steam link is
        // ever handed to the shell, whoever calls this.
        if (!GameUninstall.IsOwnLink(link)) { throw new InvalidOperationException("Not a link Talvevo opens."); }
        // Disposing releases only this process's handle to the started process. Process.Start may
        // return null through the shell, and using tolerates that.
        using var _ = Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
    }

    public void Run(string uninstallString)
    {
        // The command is validated again at run time with the same Split and quiet-switch rules
        // that Find applied.
        if (GameUninstall.Split(uninstallString) is not { } parts || GameUninstall.RunsQuietly(parts.Arguments))
        {
            throw new InvalidOperationException("Not an uninstaller Talvevo runs.");
        }

        // An uninstaller runs in its own folder, where it expects the files it names.
        using var child = Process.Start(new ProcessStartInfo(parts.Program, parts.Arguments)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(parts.Program) ?? "",
        });
    }
}

/// <summary>
/// The uninstall screen's behaviour: Steam's own screen, Windows' Installed apps screen, or the uninstaller the game
/// recorded, else nothing but a sentence saying why.
/// </summary>
internal sealed record GameUninstaller(IGameRegistry Registry, IUninstallOpener Opener, bool Packaged)
{
    public static GameUninstaller Windows() => new(new WindowsRegistry(), new ShellOpener(), StorePackage.IsPackaged);

    /// <summary>Opens the way this game is removed, or says why there is none.</summary>
    public Answer Open(GameInstall game)
    {
        // A game whose folder is gone is not offered for removal.
        if (!Directory.Exists(game.Folder))
        {
            return new(false, game.Name + " isn't in its folder any more: check again to see what's installed.");
        }
        if (GameUninstall.Find(game, Registry) is not { } plan)
        {
            // Note only returns null when a way is given, so with null it always returns a
            // sentence.
            return new(false, GameUninstall.Note(game.Launcher, null)!);
        }

        string via = GameLaunchers.Name(game.Launcher);
        // The place names what the user is sent to, for both the error and the success messages.
        string place = plan.Way switch
        {
            GameUninstall.Steam => "Steam",
            GameUninstall.Settings => "Windows' Installed apps",
            _ => game.Name + "'s uninstaller",
        };
        try
        {
            if (plan.Way == GameUninstall.Entry) { Opener.Run(plan.Target); }
            else { Opener.OpenLink(plan.Target); }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
                                  or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // For the Settings way the fallback doesn't send the user back to the screen that just
            // failed through the launcher, only to Settings itself.
            string fallback = plan.Way == GameUninstall.Settings ? "Uninstall it in Settings > Apps > Installed apps."
                : "Uninstall it from " + via + ", or in Settings > Apps > Installed apps.";
            // 1223 is ERROR_CANCELLED: the user declined the consent prompt.
            if (e is System.ComponentModel.Win32Exception { NativeErrorCode: 1223 })
            {
                // The plan is still returned, so the caller knows which way was tried even though
                // nothing opened.
                return new(false, "Windows asked whether to let " + place + " make changes, and was told no: nothing was opened. " + fallback, plan);
            }
            // The exception's own message is kept in the sentence so the cause stays visible. The
            // wording differs for the packaged build only.
            return new(false, (Packaged ? "The Microsoft Store version of Talvevo couldn't open " + place : place + " didn't open") + " (" + e.Message + "). " + fallback, plan);
        }

        string done = plan.Way == GameUninstall.Steam
            ? "Steam is asking whether to uninstall " + game.Name + ": answer it in Steam's window. The next games check shows whether it's gone."
            : plan.Way == GameUninstall.Settings
            ? "Windows' Installed apps is open: find " + game.Name + " there to uninstall it. The next games check shows whether it's gone."
            : game.Name + "'s uninstaller is open: it asks before it removes anything (if you don't see it, look on the taskbar). The next games check shows whether it's gone.";
        // Opened means a window was started, not that the game was removed. Removal is only seen
        // on the next check.
        return new(true, done, plan);
    }

    /// <summary>The outcome of one request: whether a window was opened, the screen's own message, and the way tried.</summary>
    public sealed record Answer(bool Opened, string Message, GameUninstall.Plan? Plan = null);
}
