using System.Text.RegularExpressions;

namespace Manor.Setup;

/// <summary>The Lamplighter's part in letting go of a machine.</summary>
/// <remarks>
/// The Lamplighter keeps a watch of its own while it's on, which rolls a graphics driver back
/// by itself. While that watch is on, the software is not removed. It is turned off through
/// the guard's own CLI where its version has an off switch, else through the installation's
/// own uninstaller, run as administrator, so Windows asks for the administrator's consent.
/// Declined, the software is not removed either, and <see cref="StillOnDeclinedOf"/> says so.
/// </remarks>
internal static class LamplighterGuard
{
    /// <summary>The Lamplighter's guard: its id, its name, the version whose CLI can turn it off, and what it does.</summary>
    public static readonly Guarded Lamplighter = new("lamplighter", "Lamplighter", "0.4.0"
        , "rolls graphics drivers back by itself");

    /// <summary>The Watchman's guard.</summary>
    public static readonly Guarded Watchman = new("watchman", "Watchman", "0.1.0"
        , "makes restore points and puts graphics drivers back by itself");

    /// <summary>What the Setup says when the prompt to turn the guard off was declined, worded for whichever of the two it is.</summary>
    public static string StillOnDeclinedOf(Guarded g)
        => $"{g.Name}'s guard is still on. Run Uninstall again and approve Windows' prompt to turn it off.";

    /// <summary><see cref="LamplighterGuard.StillOnDeclinedOf(LamplighterGuard.Guarded)"/>, of the Lamplighter.</summary>
    public static readonly string StillOnDeclined = StillOnDeclinedOf(Lamplighter);

    /// <summary>The exit code of a declined administrator's prompt.</summary>
    public const int Declined = 1223;

    /// <summary>The guard whose id is <paramref name="id"/>, or null when it's none of them.</summary>
    public static Guarded? Of(string id)
        => id == Lamplighter.Id
            ? Lamplighter
            : id == Watchman.Id
                ? Watchman : null;

    /// <summary>Where <paramref name="g"/>'s uninstaller is, under that installation's root (<c>bin\install-guard.ps1</c>).</summary>
    public static string Script(Places p, Guarded? g = null)
        => ScriptIn((g ?? Lamplighter).Root(p));

    /// <summary>The same, under a given root rather than the machine's own.</summary>
    public static string ScriptIn(string root) => Path.Combine(root, "bin", "install-guard.ps1");

    /// <summary>Whether any file of the guard's installation is in its root.</summary>
    public static bool Present(Places p, Guarded? g = null)
        => new[] { @"bin\guard.ps1", @"bin\install-guard.ps1", "state.json", "config.json" }
            .Any(f => File.Exists(Path.Combine((g ?? Lamplighter).Root(p), f)));

    /// <summary>This account's security identifier, or null when it can't be read.</summary>
    public static string? Account()
    {
        // Without a SID, LetGo is always false and the script is never scoped to an account.
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; }
        catch (System.Security.SecurityException) { return null; }
    }

    /// <summary>Whether <paramref name="sid"/> is a security identifier at all.</summary>
    private static bool IsSid(string? sid) => sid is not null && Regex.IsMatch(sid, "^S-1-[0-9-]+$", RegexOptions.IgnoreCase);

    /// <summary>Whether this account is out of the guard: <c>let-go\&lt;SID&gt;</c> exists under <paramref name="root"/>.</summary>
    public static bool LetGo(string root, string? sid) => IsSid(sid) && Path.Exists(Path.Combine(root, "let-go", sid!));

    /// <summary>Whether <paramref name="script"/> takes a parameter the given way (matched as its own word, not as a longer parameter's beginning).</summary>
    public static bool Takes(string script, string parameter)
    {
        // Without the word boundary, asking for "Account" would also match a parameter such as
        // "$AccountName".
        try { return Regex.IsMatch(File.ReadAllText(script), "\\$" + parameter + "\\b"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>How the guard is taken off, and with what: <paramref name="node"/> runs the guard's own CLI, null to run the installation's uninstaller through PowerShell as administrator.</summary>
    /// <remarks>
    /// The CLI's <c>guard off</c> when the CLI is here and its version is at least
    /// <see cref="Guarded.GuardOffSince"/>; else the installation's own
    /// <c>install-guard.ps1 -Action uninstall</c>, scoped with <c>-Account</c> where the script takes it.
    /// </remarks>
    public static (How How, string Tool, List<string> Args) Plan(Places p, string? node, string? sid = null, Guarded? g = null)
    {
        g ??= Lamplighter;
        // With no file of the guard on disk there is nothing to turn off, checked before any CLI
        // or version lookup.
        if (!Present(p, g)) return (How.None, "", []);
        var agentCli = p.AgentCli(g.Id);
        var installed = ReleaseInfo.ReadFrom(p.AgentApp(g.Id));
        // The CLI is used only with a node to run it, the CLI on disk, a readable release, and a
        // version at or above GuardOffSince; e.g. 0.3.9 for the Lamplighter falls through to the
        // script.
        if (node != null && File.Exists(agentCli) && installed != null
            && Versions.Compare(installed.Version, g.GuardOffSince) >= 0)
            return (How.Cli, node, [agentCli, "guard", "off"]);
        var script = Script(p, g);
        // Present but without its uninstaller: Stuck, so the caller stops instead of removing the
        // software under a live guard.
        if (!File.Exists(script)) return (How.Stuck, "", []);
        var args = new List<string> { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script, "-Action", "uninstall" };
        // The SID goes in only when it looks like one and the script declares an Account
        // parameter, so an older script isn't handed an argument it doesn't take.
        if (IsSid(sid) && Takes(script, "Account")) args.AddRange(["-Account", sid!]);
        return (How.Script, RealMachine.PowerShell, args);
    }

    public enum How
    {
        /// <summary>Nothing of the guard is here to remove.</summary>
        None,
        /// <summary>Through the guard's own CLI (see <see cref="Plan"/>).</summary>
        Cli,
        /// <summary>Through the installation's own uninstaller, as administrator (see <see cref="Plan"/>).</summary>
        Script,
        /// <summary>It's here, but neither its CLI's off switch nor <c>install-guard.ps1</c> is.</summary>
        Stuck,
    }

    /// <summary>Turns the standing watch <paramref name="g"/> keeps off, through its own off switch where its version carries it and its CLI is here, else through the installation's own uninstaller (an administrator's prompt).</summary>
    /// <remarks>
    /// <c>true</c> is to go on with the removal (also for a guard that isn't here, an account
    /// that has let go of it already, a sandbox, or a dry run); <c>false</c> is to stop: the
    /// prompt was declined, or turning it off failed and <paramref name="ui"/> has been told
    /// what's still on.
    /// </remarks>
    public static async Task<bool> OffAsync(Places p, IMachine machine, Ui ui, string? node, bool dry, Guarded? g = null)
    {
        g ??= Lamplighter;
        var root = g.Root(p);
        var sid = Account();
        // An account that has let go is done: the guard stays for the others and the removal goes
        // on without a prompt.
        if (Present(p, g) && LetGo(root, sid))
        {
            ui.Detail($"This account has let go of its guard already: it stays on for the other accounts on this PC that have the {g.Name}.");
            return true;
        }
        var (how, tool, args) = Plan(p, node, sid, g);
        if (how == How.None) return true;
        // The sandbox check comes after Plan so that "nothing here" still returns before it, but
        // before any prompt or process is run.
        if (p.Sandbox)
        {
            ui.Detail($"Sandbox: its guard ({root}) is left alone.");
            return true;
        }
        if (how == How.Stuck)
        {
            ui.Detail($"Its guard is on ({root}), but neither the {g.Name}'s own guard off nor the guard's {Script(p, g)} is here to turn it off.");
            StillOn(ui, g);
            return false;
        }
        var show = CommandLine.Of(tool, args);
        // A dry run reports the command it would run and lets the removal go on.
        if (dry) { ui.Detail("Its guard is on: it's turned off first (Windows asks for an administrator): " + show); return true; }
        ui.Detail("Its guard is on: turning it off first (Windows asks for an administrator).");
        ui.Log("   guard off: " + show);
        // The CLI runs unelevated with the profile's environment and streams its output; the
        // script goes through the elevated path that raises Windows' prompt.
        var code = how == How.Cli ? await machine.RunAsync(tool, args, p.Profile, p.ChildEnvironment(), line => ui.Detail("  " + line))
            : await machine.RunElevatedAsync(tool, args);
        // A declined prompt gets its own message and stops the removal without the generic failure
        // report.
        if (code == Declined) { ui.Detail(StillOnDeclinedOf(g)); return false; }
        if (code != 0) ui.Failed($"Turning the guard off ended with exit code {code}.");
        else
        {
            // Exit code 0 alone isn't trusted: success is a let-go marker for this account or the
            // guard's files gone from its root.
            if (LetGo(root, sid)) { ui.Detail($"The guard stays on for the other accounts on this PC that have the {g.Name}: this account has let go of it."); return true; }
            if (Present(p, g)) ui.Detail($"The guard is still in {root}.");
            else return true;
        }
        StillOn(ui, g);
        return false;
    }

    private static void StillOn(Ui ui, Guarded g)
        => ui.Detail($"{g.Name}'s guard is still on, so the {g.Name} stays installed: the guard runs with administrator rights and {g.Does}, so it isn't left running without the {g.Name}. Run Uninstall again to try once more.");

    /// <summary>One guard this class removes the watch of, and what turning it off is asked as.</summary>
    /// <remarks>
    /// <see cref="LamplighterGuard.Guarded.GuardOffSince"/> is the version from which the guard's own CLI
    /// can turn it off (<see cref="LamplighterGuard.Plan"/>): below it, the installation's own
    /// uninstaller, under an administrator's prompt.
    /// </remarks>
    public sealed record Guarded(string Id, string Name, string GuardOffSince, string Does)
    {
        /// <summary>Where the installation lives: its name under ProgramData.</summary>
        public string Root(Places p) => Path.Combine(p.ProgramData, Name);
    }
}
