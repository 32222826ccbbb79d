/*
 * Checks the uninstall verb's pieces against in-memory fakes, with no real registry or process
 * involved. Split cuts an uninstall command into a full exe path and its arguments, and
 * RunsQuietly spots silent switches. Find picks a plan for each launcher from the uninstall lists
 * it reads through IGameRegistry. GameUninstaller.Open turns that plan and the opener's outcome
 * into the message shown. FakeRegistry serves entries from a tuple list and counts list reads, and
 * FakeOpener records what it was asked to open or throws the exception it was given.
 */
using System.ComponentModel;
using MIREBEX.Agent;

namespace Agent.Tests;

/// <summary>How the uninstall verb finds a game's way out, through the registry seam, and what its screen says.</summary>
public sealed class GameUninstallTests
{
    private const string Machine = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string User = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>A registry of uninstall entries: a list's keys, and each key's two values.</summary>
    private sealed class FakeRegistry(params (string View, string Key, string? Location, string? Command)[] entries) : IGameRegistry
    {
        /// <summary>
        /// Counts only SubKeys calls, so the Find test can tell how many lists were read; Value
        /// lookups are not counted.
        /// </summary>
        public int Reads { get; private set; }

        public IReadOnlyList<string> SubKeys(string key)
        {
            Reads++;
            // A list's keys are those entries whose View equals the list path asked for, in the
            // order they were given.
            return [.. entries.Where(e => e.View == key).Select(e => e.Key)];
        }

        public string? Value(string key, string name)
        {
            // Keys arrive as list path, backslash, subkey; Single throws unless exactly one entry
            // matches, so every Value call must name a listed entry.
            var e = entries.Single(e => e.View + "\\" + e.Key == key);
            // Any name other than InstallLocation gets the command, so the fake serves one command
            // whatever value name the code asks for.
            return name == "InstallLocation" ? e.Location : e.Command;
        }
    }

    /// <summary>
    /// Records each link or command, or throws the given exception before recording anything, which
    /// lets the screen test reach its failure messages.
    /// </summary>
    private sealed class FakeOpener(Exception? fails = null) : IUninstallOpener
    {
        public List<string> Opened { get; } = [];
        public void OpenLink(string link) { if (fails is not null) throw fails; Opened.Add(link); }
        public void Run(string uninstallString) { if (fails is not null) throw fails; Opened.Add(uninstallString); }
    }

    /// <summary>
    /// The install's id is launcher-appId and its name is always Foo; Find and Open read the
    /// launcher, appId and folder from it.
    /// </summary>
    private static GameInstall Game(string launcher, string appId, string folder) =>
        new(launcher + "-" + appId, launcher, appId, "Foo", folder, "/games", 1, null, null);

    [Fact]
    public void SplitTakesAQuotedOrUnquotedFullExeAndRefusesTheRest()
    {
        // Surrounding spaces are trimmed and a quoted path may hold spaces; the arguments come
        // back without their outer spaces.
        Assert.Equal(("/games/My Game/unins000.exe", "/x"), GameUninstall.Split("  \"/games/My Game/unins000.exe\" /x "));
        Assert.Equal(("/games/x/setup.exe", "--uninstall a.exe"), GameUninstall.Split("/games/x/setup.exe --uninstall a.exe"));
        // Refused: an extension that only starts with .exe, an unclosed quote, a quoted file that
        // isn't an exe, a bare file name with no folder, and blank input.
        Assert.Null(GameUninstall.Split("/games/x/setup.exe2 /x"));
        Assert.Null(GameUninstall.Split("\"/games/x/setup.exe /x"));
        Assert.Null(GameUninstall.Split("\"/games/x/readme.txt\""));
        Assert.Null(GameUninstall.Split("unins000.exe /x"));
        Assert.Null(GameUninstall.Split("   "));
    }

    [Fact]
    public void RunsQuietlyKnowsEachSilentSwitchInAnySpellingButNotABareWord()
    {
        // Upper or lower case, a slash or dashes, an =value suffix, a trailing + and surrounding
        // quotes are all accepted.
        Assert.True(GameUninstall.RunsQuietly("/S"));
        Assert.True(GameUninstall.RunsQuietly("--silent=1"));
        Assert.True(GameUninstall.RunsQuietly("/x{1} /qn+"));
        Assert.True(GameUninstall.RunsQuietly("\"/VERYSILENT\""));
        // Bare s and quiet carry no switch mark, so nothing in this line counts as silent.
        Assert.False(GameUninstall.RunsQuietly("s quiet /norestart"));
    }

    [Fact]
    public void FindPrefersTheLaunchersOwnEntryAndLeavesEpicAndXboxToTheirOwnScreens()
    {
        var registry = new FakeRegistry(
            (Machine, "Steam App 70", null, "\"/steam/steam.exe\" uninstall 70"),
            (User, "Steam App 71", "/games/Other", "/steam/steam.exe /S"));
        // App 70's entry runs the launcher's own uninstall command, so the plan is that launcher's
        // uninstall link for the app rather than the command itself.
        Assert.Equal(new GameUninstall.Plan("steam", "steam://uninstall/70"), GameUninstall.Find(Game("steam", "70", "/games/A"), registry));
        // Its own entry only runs quietly: no way is offered.
        Assert.Null(GameUninstall.Find(Game("steam", "71", "/games/Other"), registry));
        // One launcher gets no plan at all, and the other always gets the system's apps page;
        // neither reads a list.
        Assert.Null(GameUninstall.Find(Game("epic", "70", "/games/A"), registry));
        Assert.Equal(new GameUninstall.Plan("settings", "ms-settings:appsfeatures"), GameUninstall.Find(Game("xbox", "1", "/games/A"), registry));
        // Three lists for each Steam game; none for Epic and Xbox.
        Assert.Equal(6, registry.Reads);
    }

    [Fact]
    public void TheScreenOpensTheWayOrSaysWhyNot()
    {
        // A real folder, because Open checks that the game's folder still exists; the same path
        // with -gone appended does not exist.
        var folder = Directory.CreateTempSubdirectory("game-").FullName;
        var registry = new FakeRegistry((Machine, "Foo_is1", null, "\"/games/Foo/unins000.exe\""));
        var opener = new FakeOpener();
        var opened = new GameUninstaller(registry, opener, false).Open(Game("gog", "Foo", folder));
        Assert.True(opened.Opened);
        // The registry command is passed to Run exactly as stored, quotes included.
        Assert.Equal(["\"/games/Foo/unins000.exe\""], opener.Opened);
        Assert.StartsWith("Foo's uninstaller is open", opened.Message);

        Assert.Equal("Foo isn't in its folder any more: check again to see what's installed.",
            new GameUninstaller(registry, opener, false).Open(Game("gog", "Foo", folder + "-gone")).Message);
        // No entry matches this game, so the message points to the launcher's own app instead.
        Assert.Equal("Windows lists no uninstaller for it: uninstall it from Ubisoft Connect.",
            new GameUninstaller(registry, opener, false).Open(Game("ubisoft", "9", folder)).Message);
        // Error 1223 from the opener is reported as a no at the Windows prompt, with Opened false.
        var declined = new GameUninstaller(registry, new FakeOpener(new Win32Exception(1223)), true).Open(Game("gog", "Foo", folder));
        Assert.False(declined.Opened);
        Assert.StartsWith("Windows asked whether to let Foo's uninstaller make changes, and was told no", declined.Message);
        var failed = new GameUninstaller(registry, new FakeOpener(new InvalidOperationException("gone")), true).Open(Game("gog", "Foo", folder));
        // Any other exception puts its message in parentheses and points both to the launcher's
        // app and to the system's app settings.
        Assert.Equal("The Microsoft Store version of Talvevo couldn't open Foo's uninstaller (gone). Uninstall it from GOG Galaxy, or in Settings > Apps > Installed apps.", failed.Message);
        // A non-recursive delete, which only succeeds while the folder is still empty.
        Directory.Delete(folder);
    }
}
