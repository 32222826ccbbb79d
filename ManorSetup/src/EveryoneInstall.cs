using System.Security;
using System.Text.Json;
using Microsoft.Win32;

namespace Manor.Setup;

/// <summary>
///  Setup <b>for everyone</b>: one setup on a PC, for every account.
///
///  The machine-wide part writes setup's own copy, the folder the accounts share and its
///  permissions, <c>everyone.json</c> with the choices, the Settings entry, a sign-in entry that
///  runs <c>manor-setup account</c> for each account, and the shortcuts every account sees.
/// </summary>
internal static class EveryoneInstall
{
    public const string RunValue = "Castellan for each account";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>
    ///  The choices setup for everyone was run with, as written to everyone.json: what each
    ///  account's first sign-in is set up with, and what a later setup keeps where it's given nothing.
    /// </summary>
    public sealed record Choices
    {
        public string Setup { get; init; } = "";

        public string At { get; init; } = "";

        public string? Use { get; init; }

        public string? Pace { get; init; }

        public IReadOnlyList<string> Hire { get; init; } = [];

        /// <summary>The terms this was set up under, agreed to once for the PC.</summary>
        public string? TermsAccepted { get; init; }
    }

    /// <summary>
    ///  everyone.json as setup wrote it: null where there's none, or it can't be read or parsed.
    /// </summary>
    public static Choices? Read(Places p)
    {
        try
        {
            // A byte order mark is trimmed first because System.Text.Json rejects one at the start
            // of the text.
            return File.Exists(p.EveryoneFile)
                ? JsonSerializer.Deserialize<Choices>(File.ReadAllText(p.EveryoneFile).TrimStart('\uFEFF'), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, locked or malformed everyone.json counts as none, so a later setup starts
            // from what it is given.
            return null;
        }
    }

    /// <summary>
    ///  The choices for everyone.json: what this run was given, and, where it was given nothing,
    ///  what the setup before wrote.
    /// </summary>
    public static Choices ChoicesFrom(Options o, string version, DateTime now, Choices? before = null) =>
        new()
        {
            Setup = version,
            At = now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),

            // What isn't given this time keeps the answer the setup before wrote.
            Use = o.Use ?? before?.Use,
            Pace = o.Pace ?? before?.Pace,

            Hire = o.Hire.Count > 0 || before is null ? o.Hire : before.Hire,

            // Terms agreed to now are the current ones; otherwise those agreed to before stand.
            TermsAccepted = o.AcceptTerms ? Terms.Effective : before?.TermsAccepted,
        };

    /// <summary>
    ///  <c>machine-setup</c> exactly as run this time: what an update re-runs from everyone.json.
    /// </summary>
    public static List<string> MachineSetupArgs(Options o)
    {
        // Only options given this time are added, so an update re-run leaves the rest to
        // ChoicesFrom's fallback to everyone.json.
        List<string> args = ["machine-setup"];

        if (o.AcceptTerms)
        {
            args.Add("--accept-terms");
        }

        if (o.Use is not null)
        {
            args.Add($"--use={o.Use}");
        }

        if (o.Pace is not null)
        {
            args.Add($"--pace={o.Pace}");
        }

        if (o.Hire.Count > 0)
        {
            args.Add($"--hire={string.Join(',', o.Hire)}");
        }

        return args;
    }

    /// <summary>
    ///  What an account's own first sign-in is run as (<c>manor-setup account</c>): null where
    ///  this isn't a setup for everyone or the account is already set up and marked; otherwise
    ///  the choices everyone.json holds.
    /// </summary>
    public static Options? AccountOptions(Places p, Options given)
    {
        // Not a setup for everyone, or an account already set up and marked: nothing is done.
        if (!p.ForEveryone || (p.SetUp && File.Exists(p.EveryoneAccount)))
        {
            return null;
        }

        // An account set up but without its mark is repaired: nothing is chosen again for it.
        Choices choices = Read(p) ?? new();
        // SetUp without the mark means the account was set up before; its choices aren't applied
        // again over what it has.
        bool broken = p.SetUp;

        return new()
        {
            Verb = Verb.Account,
            Yes = true,
            DryRun = given.DryRun,
            NoBrowser = given.NoBrowser,
            AcceptTerms = choices.TermsAccepted is not null,

            Use = broken ? null : choices.Use,
            Pace = broken ? null : choices.Pace,
            Hire = broken ? [] : choices.Hire,
        };
    }

    /// <summary>
    ///  Marks the account as set up by this version, which is what stops a sign-in setting it up
    ///  twice.
    /// </summary>
    public static void MarkAccount(Places p, string version) =>
        File.WriteAllText(p.EveryoneAccount,
            JsonSerializer.Serialize(new { version, at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) }, Json)
                + "\n");

    /// <summary>
    ///  Taken around setting an account up: an exclusive lock file in the account's home, deleted
    ///  when it's closed. Null when another run holds it.
    /// </summary>
    public static FileStream? Lock(Places p)
    {
        try
        {
            Directory.CreateDirectory(p.Home);

            // FileShare.None makes a second run's open throw IOException, which returns null.
            // DeleteOnClose removes the file when the stream is disposed.
            return new(Path.Combine(p.Home, "account-setup.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    ///  The PC's license folder: inside the shared folder.
    /// </summary>
    public static string LicenseFolder(Places p) => Path.Combine(p.Shared, "license");

    /// <summary>
    ///  What the shared folder's permissions are made of, in order: the accounts' grants removed,
    ///  the administrators made its owner, inheritance removed with the system and the
    ///  administrators kept to full control and every account to read and run. The accounts' list
    ///  lets every account add its own entry, and the license folder lets every account change it.
    /// </summary>
    public static List<AccessRun> SharedAccess(Places p)
    {
        // Order matters: the owner is set before inheritance is removed, and the grants on the
        // accounts' list and license folder come after the shared folder's own grants are
        // replaced, so they aren't overwritten.
        string accounts = OtherAccounts.Dir(p);

        string license = LicenseFolder(p);

        return
        [
            new([p.Shared, "/remove:g", Users, "/T", "/C", "/Q"], null),

            new([p.Shared, "/setowner", Administrators, "/C", "/Q"],
                "Windows didn't make the administrators the shared folder's owner"),

            new(
            [
                p.Shared, "/inheritance:r",

                "/grant:r",
                $"{LocalSystem}:(OI)(CI)F",
                $"{Administrators}:(OI)(CI)F",
                $"{Users}:(OI)(CI)RX",
                "/C", "/Q",
            ],
            "Windows didn't keep the shared folder to the administrators"),

            new([accounts, "/setowner", Administrators, "/C", "/Q"],
                "Windows didn't make the administrators the owner of the accounts' list"),

            // Every account may add files to the accounts' list, and CREATOR OWNER has full control
            // of what each one makes there.
            new([accounts, "/grant", $"{Users}:(CI)(WD,AD,WEA,WA)",
                $"{CreatorOwner}:(OI)(CI)(IO)F", "/C", "/Q"],
            "Windows didn't let every account add itself to the accounts' list"),

            new([license, "/setowner", Administrators, "/C", "/Q"],
                "Windows didn't make the administrators the license folder's owner"),

            new([license, "/grant", $"{Users}:(OI)(CI)M", "/T", "/C", "/Q"],
                "Windows didn't let every account change the PC's license folder"),
        ];
    }

    /// <summary>
    ///  Setup <b>for everyone</b>'s part of the run: setup's own copy and icon at its machine-wide
    ///  place, what's shared between accounts and its permissions, everyone.json (the choices each
    ///  account is set up with), the Settings entry, each account's sign-in running its own first
    ///  run, and the shortcuts on every account's Start menu and desktop.
    /// </summary>
    public static int SetUpMachine(Places p, IMachine m, Ui ui, Options o, string version, string self)
    {
        try
        {
            ui.Step($"Castellan's own copy, for every account: {p.MachineSetupExe}");
            Directory.CreateDirectory(Path.GetDirectoryName(p.MachineSetupExe)!);

            // Already running as the machine-wide copy: there's nothing to copy.
            if (!p.IsMachineCopy(self))
            {
                try
                {
                    // A sign-in that is running the machine-wide copy holds it open; the old copy
                    // is kept and setup goes on.
                    File.Copy(self, p.MachineSetupExe, overwrite: true);
                }
                catch (IOException ex)
                {
                    ui.Detail($"It's in use (an account's sign-in is running it), so it stays as it is: {ex.Message}");
                }
            }

            using Stream? icon = typeof(EveryoneInstall).Assembly.GetManifestResourceStream("manor.ico");

            if (icon is not null)
            {
                using FileStream destination = File.Create(p.MachineIcon);
                icon.CopyTo(destination);
            }

            ui.Step($"What the accounts share: {p.Shared}, where each one may change only the PC's license and its own entry");
            Directory.CreateDirectory(p.Shared);
            Directory.CreateDirectory(LicenseFolder(p));
            Directory.CreateDirectory(OtherAccounts.Dir(p));

            // Not for a sandbox: its setups run back to back, and ACLs aren't undone by removing
            // a folder, so running these against a real one's would strand the next sandbox's.
            if (!p.Sandbox)
            {
                string icacls = Path.Combine(Environment.SystemDirectory, "icacls.exe");

                foreach (AccessRun step in SharedAccess(p))
                {
                    (int exit, string output) = m.Query(icacls, step.Args);

                    if (exit != 0)
                    {
                        if (step.Fails is null)
                        {
                            // A step that may fail: it's reported and setup goes on.
                            ui.Detail($"Windows kept every account's right to change some of what's there: {output.Trim()}");
                        }
                        else
                        {
                            throw new IOException($"{step.Fails}: {output.Trim()}");
                        }
                    }
                }
            }

            Choices choices = ChoicesFrom(o, version, DateTime.Now, Read(p));

            // Deleting first makes the write start from a new file rather than an existing one.
            File.Delete(p.EveryoneFile);
            File.WriteAllText(p.EveryoneFile, JsonSerializer.Serialize(choices, Json) + "\n");
            // Any RemovedFile is deleted, since this run sets the PC up again.
            File.Delete(p.RemovedFile);
            ui.Detail($"{Path.GetFileName(p.EveryoneFile)}: the choices each account is set up with, at its first sign-in.");

            ui.Step($"Settings > Apps: Castellan, for everyone on this PC ({(p.Sandbox ? "HKCU" : @"HKLM")}\\{p.MachineAppsKey})");
            AppsEntry.Write(p.MachineAppsKey, AppsEntry.MachineValues(p, version, DateTime.Now), p.MachineRegistry);

            ui.Step($"Each account's sign-in: \"{RunValue}\" sets up an account with no manor yet");
            using (RegistryKey run = p.MachineRegistry.CreateSubKey(p.MachineRunKey)!)
            {
                // The path is quoted because it may contain spaces.
                run.SetValue(RunValue, $"\"{p.MachineSetupExe}\" account");
            }

            ui.Step($"Every account's Start menu and desktop: Castellan ({p.MachineStartMenuLink}, {p.MachineDesktopLink})");

            foreach (string link in new[] { p.MachineStartMenuLink, p.MachineDesktopLink })
            {
                m.CreateShortcut(Shortcuts.ForMachine(p, link));
            }

            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Any of these failures ends the whole machine-wide part with exit code 1, including
            // an icacls step that has a Fails message.
            ui.Failed($"Castellan couldn't be set up for everyone on this PC: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    ///  Stops the local AI's model servers running from <paramref name="folder"/>, so what they
    ///  hold open can be taken away. A sandbox's are left alone.
    /// </summary>
    internal static void StopServersIn(string folder, Places p, IMachine m, Ui ui)
    {
        if (p.Sandbox)
        {
            ui.Detail("Sandbox: the model servers running from it are left alone.");
            return;
        }

        // The trailing backslash stops a sibling folder whose name starts the same way from
        // matching.
        string prefix = folder.TrimEnd('\\') + "\\";

        // Single quotes are doubled so a quote in the path stays inside the PowerShell string
        // literal. Each stopped process prints one "name (id)" line, which is parsed below.
        string script = "$d = '" + prefix.Replace("'", "''") + "'; Get-CimInstance Win32_Process | Where-Object { $_.ExecutablePath -and $_.ExecutablePath.StartsWith($d, [StringComparison]::OrdinalIgnoreCase) } | ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue; Wait-Process -Id $_.ProcessId -Timeout 10 -ErrorAction SilentlyContinue; \"$($_.Name) ($($_.ProcessId))\" }";

        (int exit, string output) = m.Query(RealMachine.PowerShell, ["-NoProfile", "-NonInteractive", "-Command", script]);

        string[] stopped = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

        if (exit == 0 && stopped.Length != 0)
        {
            ui.Detail($"Stopped the local AI's model servers running from it: {string.Join(", ", stopped)}.");
        }
    }

    /// <summary>
    ///  Each guard installed for every account under the PC's program data is turned off with its
    ///  own script; a sandbox's are left alone.
    /// </summary>
    public static async Task GuardsOffForEveryoneAsync(Places p, IMachine m, Ui ui)
    {
        foreach (string id in Guards)
        {
            string folder = Path.Combine(p.ProgramData, id);
            string script = LamplighterGuard.ScriptIn(folder);

            if (File.Exists(script))
            {
                ui.Step($"The {id}'s guard, for every account: {folder}");

                if (p.Sandbox)
                {
                    ui.Detail("Sandbox: the guard is left alone.");
                    continue;
                }

                List<string> args = ["-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script, "-Action", "uninstall"];

                // -Everyone is passed only to a script that declares it, so a script without it
                // still runs.
                if (LamplighterGuard.Takes(script, "Everyone"))
                {
                    args.Add("-Everyone");
                }

                ui.Log($"   guard off: {CommandLine.Of(RealMachine.PowerShell, args)}");

                int exit = await m.RunAsync(RealMachine.PowerShell, args, p.Profile, p.ChildEnvironment(),
                    line => ui.Detail($"  {line}"));

                if (exit != 0)
                {
                    // A failure here is reported and the other guards still run.
                    ui.Detail($"Turning it off ended with exit code {exit}: each account's own uninstall turns it off, or lets go of it.");
                }
            }
        }
    }

    public static readonly string[] Guards = ["Lamplighter", "Watchman"];

    /// <summary>
    /// The leading * makes icacls read each name as a SID, so it doesn't depend on the language of
    /// the account names.
    /// </summary>
    private const string Users = "*S-1-5-32-545";

    private const string Administrators = "*S-1-5-32-544";

    private const string LocalSystem = "*S-1-5-18";

    private const string CreatorOwner = "*S-1-3-0";

    /// <summary>One step of SharedAccess: what to run, and what it means when it can't.</summary>
    public sealed record AccessRun(string[] Args, string? Fails);
}
