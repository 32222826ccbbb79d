namespace Manor.Setup;

// How you reach Castellan. Start Menu and Desktop, same icon as everywhere else,
// with the AppId on the shortcuts. Old() below names where ours used to go.
/// <summary>
/// A shortcut to Castellan, and the one question we keep asking of other people's:
/// is it ours.
/// </summary>
internal static class Shortcuts
{
    /// <summary>
    /// This is the tooltip shared by every shortcut built here, both per-user and machine.
    /// </summary>
    private const string Description = "Open Castellan: your manor, the home page of this PC's staff";

    /// <returns>
    /// The desktop/start-menu launcher: out of our folder and through the launcher.
    /// If the launcher isn't there, through conhost instead.
    /// </returns>
    public static Shortcut For(Places p, string lnk) =>
        File.Exists(p.Launcher)
            ? new Shortcut(lnk, p.Launcher, "--open", $"{p.Icon},0", p.Home, Description) { AppId = "JalbeVex.Castellan" }
            : new Shortcut(lnk, RealMachine.Conhost, $"--headless \"{p.SetupExe}\" open", $"{p.Icon},0", p.Home, Description) { AppId = "JalbeVex.Castellan" };

    /// <summary>
    /// The machine shortcut always goes through conhost and never checks for the per-user launcher,
    /// since that launcher lives in one account's folder.
    /// </summary>
    public static Shortcut ForMachine(Places p, string lnk) =>
        new(lnk, RealMachine.Conhost, $"--headless \"{p.MachineSetupExe}\" open", $"{p.MachineIcon},0", p.MachineDir, Description) { AppId = "JalbeVex.Castellan" };

    // Is this one of the shortcuts we put there - ours by where it points.
    public static bool Ours((string Target, string Arguments)? link, Places p) =>
        link is { } l && ($"{l.Target} {l.Arguments}".Contains(p.SetupDir, StringComparison.OrdinalIgnoreCase)
            || string.Equals(l.Target.Trim('"'), p.Launcher, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Where ours used to go, where what sits there is still ours
    /// (<see cref="Ours"/>): someone's own Castellan shortcut is theirs.
    /// </summary>
    public static IEnumerable<string> Old(Places p, IMachine m) =>
        new[] { p.OldStartMenuLink, p.OldDesktopLink }.Where(lnk =>
            File.Exists(lnk) && Ours(m.ReadShortcut(lnk), p));
}
