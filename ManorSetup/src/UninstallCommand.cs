using System.Text.Json;

namespace Manor.Setup;

/// <summary>Castellan's uninstall: what it takes away with it.</summary>
/// <remarks>
/// <see cref="RunAsync"/> is this account's (Settings > Apps' "uninstall", the window's uninstall page):
/// the staff, Castellan's own folders, Node, the shortcuts, the entry and the setup's own copy; the data
/// stays unless told otherwise. <see cref="MachineAsync"/> is <c>machine-uninstall</c>, an administrator's:
/// what setup for everyone put on the PC.
/// </remarks>
internal sealed class UninstallCommand(Places places, IMachine machine, Ui ui, Bundle? bundle, string version, string self)
{
    /// <summary>
    /// The staff this uninstall takes away: those the installed staff.json and this setup's bundle know
    /// that are installed here. A Talvevo from the Microsoft Store is the Store's to remove, not ours.
    /// </summary>
    public static IReadOnlyList<StaffMember> Going(Places places, Bundle? bundle) =>
        Staff.Known(Staff.Installed(places), bundle)
            .Where(m => Staff.IsInstalled(m, places) && !(m.IsTalvevo && TalvevoHere.Find(places).Store))
            .ToList();

    /// <summary>Whether Talvevo is among what goes, so the uninstall asks whether to keep it.</summary>
    public static bool TalvevoGoes(Places places, Bundle? bundle) => Going(places, bundle).Any(m => m.IsTalvevo);

    /// <summary>This account's uninstall, step by step; from the machine-wide copy, the PC's part after it.</summary>
    public async Task<int> RunAsync(Options o)
    {
        bool dry = o.DryRun;
        ui.Line($"Castellan uninstall {version}");
        if (dry) ui.Line("--dry-run: this says every step, and changes nothing.");
        if (places.Sandbox) ui.Line($"Sandbox (MANOR_SETUP_SANDBOX): everything it removes is in {places.Profile}, and Task Scheduler is left alone.");
        bool keep = o.KeepData ?? ui.Ask($"Keep your manor's settings and data ({places.Home}), and each employee's, for a later setup?", yes: true);
        // --delete takes Home whole: only where it's Castellan's, checked before anything is removed.
        if (!keep && places.PurgeRefusal() is { } refused)
        {
            ui.Line($"Nothing was removed: {refused} Its data can't be deleted with it; uninstall with --keep-data, or delete what's yours by hand.");
            return 1;
        }
        if (!dry && Directory.Exists(places.Home)) ui.LogTo(places.UninstallLog);
        ui.Log($"uninstall {version} started, from {self}; data {(keep ? "kept" : "deleted")}");

        var going = Going(places, bundle).ToList();
        if (going.Any(m => m.IsTalvevo) && (o.KeepTalvevo ?? ui.Ask("Keep Talvevo? It's free, and works on its own without Castellan.", yes: true)))
            going.RemoveAll(m => m.IsTalvevo);
        var node = Staff.FindNode(places, Staff.Installed(places), Environment.GetEnvironmentVariable("PATH"));
        var failed = new List<string>();
        foreach (var m in going)
        {
            ui.Step($"{m.Name}: its own uninstall{(m.IsTalvevo ? "" : $", from {places.AgentHome(m.Id)}")}");
            // A guard that stays on keeps its software installed (LamplighterGuard).
            if (LamplighterGuard.Of(m.Id) is { } guard && !await LamplighterGuard.OffAsync(places, machine, ui, node, dry, guard)) { failed.Add(m.Name); continue; }
            try
            {
                if (m.IsTalvevo) await TalvevoAsync(dry);
                else
                {
                    Unregister(m.Task(places), m.OldTask, dry);
                    Remove(keep ? places.AgentApp(m.Id) : places.AgentHome(m.Id), dry);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ui.Failed($"{m.Name} couldn't be removed: {e.Message}");
                // Talvevo is free: the license doesn't cover it.
                if (!m.IsTalvevo) failed.Add(m.Name);
            }
        }

        ui.Step($"Castellan: its own uninstall, from {places.Home}");
        try
        {
            Unregister(Page.Task(places), Page.OldTask, dry);
            if (!dry && Directory.Exists(places.Home)) EveryoneInstall.StopServersIn(places.Home, places, machine, ui);
            foreach (var folder in new[] { places.App, places.NodeDir, places.Carried, Path.GetDirectoryName(places.Unpacked)! }) Remove(folder, dry);
            foreach (var link in new[] { places.StartMenuLink, places.DesktopLink, places.OldStartMenuLink, places.OldDesktopLink })
                if (File.Exists(link) && Shortcuts.Ours(machine.ReadShortcut(link), places)) Remove(link, dry);
            if (AppsEntry.Exists(places.AppsKey))
            {
                if (!dry) AppsEntry.Delete(places.AppsKey);
                ui.Detail($"Settings > Apps: its entry (HKCU\\{places.AppsKey}).");
            }
            if (!dry) OtherAccounts.Remove(places);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ui.Failed($"Castellan couldn't be removed: {e.Message}");
            failed.Add("Castellan");
        }
        bool ok = failed.Count == 0;

        if (LicensePlace.Token(places.LicenseHome) is not null)
        {
            ui.Step("This PC's place on your license");
            // On a PC set up for everyone the license is the PC's, given back by machine-uninstall.
            if (places.LicenseHome != places.Home) ui.Detail("It's the PC's, for every account on it: it stays until Castellan is removed for everyone.");
            else if (LicensePlace.KeepsPlace(failed, []) is { } keeps) ui.Detail(keeps);
            else if (dry) ui.Detail("It's given back, for another PC to use.");
            else if (await LicensePlace.GiveBackAsync(places.Home, machine.Http, LicensePlace.ExchequerBase()) is { } said) ui.Detail(said);
        }

        ui.Step($"Last, the setup's own copy{(keep ? "" : ", with your manor's settings and data")}: {(keep ? places.SetupDir : places.Home)}");
        ui.Log($"uninstall done{(ok ? "" : ", with failures")}");
        ui.StopLog();
        IReadOnlyList<string> last = keep ? [places.SetupDir] : [places.Home];
        if (dry) ui.Detail("Removed once this uninstall has ended.");
        // A copy that runs now is removed once it has ended (and the process --after names).
        else if (InFolder(self, places.SetupDir)) { machine.RemoveAfterExit(last, keep ? places.Home : null, o.After); ui.Detail("Removed once this uninstall has ended."); }
        else foreach (var folder in last) Remove(folder, dry);

        int code = ok ? 0 : 1;
        if (!dry && places.IsMachineCopy(self))
        {
            // Settings > Apps' entry for everyone runs this copy: the PC's part follows, as an administrator.
            ui.Step("Castellan for everyone on this PC, removed by an administrator");
            int machinePart = places.Sandbox ? await MachineAsync(o)
                : await machine.RunElevatedAsync(self, ["machine-uninstall", "--after", Environment.ProcessId.ToString()]);
            if (machinePart != 0) { ui.Failed(machinePart == LamplighterGuard.Declined ? "Windows' administrator prompt was turned down: it stays for everyone." : $"It ended with exit code {machinePart}."); code = 1; }
        }
        ui.Line("");
        ui.Line(dry ? "--dry-run: nothing was changed."
            : code != 0 ? "Castellan's uninstall didn't finish: see above. Running the uninstall again tries again."
            : keep ? $"Castellan is uninstalled. Your manor's settings and data are kept in {places.Home}, and each employee's in their folder, for a later setup."
            : "Castellan is uninstalled, with its settings and data.");
        return code;
    }

    /// <summary>
    /// machine-uninstall (an administrator's): the guards for every account off, the machine-wide copy,
    /// the shared folder, the PC's place on its license (its record kept unless given back), its Settings > Apps entry, the sign-in entry and every
    /// account's shortcuts; removed.json is what's left, so each account's Castellan finds it gone.
    /// </summary>
    public async Task<int> MachineAsync(Options o)
    {
        bool dry = o.DryRun;
        ui.Step($"Castellan for everyone on this PC: {places.MachineDir}, {places.Shared}, its entry in Settings > Apps, and every account's sign-in and shortcuts");
        if (dry) { ui.Detail("--dry-run: nothing was changed."); return 0; }
        try
        {
            await EveryoneInstall.GuardsOffForEveryoneAsync(places, machine, ui);
            EveryoneInstall.StopServersIn(places.MachineDir, places, machine, ui);
            if (await LicensePlace.GiveBackAsync(EveryoneInstall.LicenseFolder(places), machine.Http, LicensePlace.ExchequerBase()) is { } said) ui.Detail(said);
            AppsEntry.Delete(places.MachineAppsKey, places.MachineRegistry);
            using (var run = places.MachineRegistry.OpenSubKey(places.MachineRunKey, writable: true)) run?.DeleteValue(EveryoneInstall.RunValue, throwOnMissingValue: false);
            foreach (var path in new[] { places.MachineStartMenuLink, places.MachineDesktopLink, places.EveryoneFile, OtherAccounts.Dir(places) }) Remove(path, false);
            if (Directory.Exists(places.Shared))
            {
                File.WriteAllText(places.RemovedFile, JsonSerializer.Serialize(new { setup = version, at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) }) + "\n");
                ui.Detail($"{Path.GetFileName(places.RemovedFile)}: Castellan is removed for everyone on this PC.");
            }
            if (places.IsMachineCopy(self)) { machine.RemoveAfterExit([places.MachineDir], null, o.After); ui.Detail($"{places.MachineDir}: removed once this has ended."); }
            else Remove(places.MachineDir, false);
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            ui.Failed($"Castellan couldn't be removed for everyone on this PC: {e.Message}");
            return 1;
        }
    }

    /// <summary>Talvevo's own uninstall, as its entry in Settings > Apps names it; without one, its folder.</summary>
    private async Task TalvevoAsync(bool dry)
    {
        var line = AppsEntry.Read(places.TalvevoAppsKey, "QuietUninstallString") as string ?? AppsEntry.Read(places.TalvevoAppsKey, "UninstallString") as string;
        if (string.IsNullOrWhiteSpace(line))
        {
            if (TalvevoHere.Find(places).Exe is { } exe) Remove(Path.GetDirectoryName(exe)!, dry);
            return;
        }
        // "C:\path\uninstall.exe" /S: the program, then its words.
        var t = line!.Trim();
        int end = t.StartsWith("\"") ? t.IndexOf('"', 1) : t.IndexOf(' ');
        var file = end < 0 ? t.Trim('"') : t[..end].Trim('"');
        string[] args = end < 0 ? [] : t[(end + 1)..].Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (dry) { ui.Detail("Would run " + CommandLine.Of(file, args)); return; }
        int code = await machine.RunAsync(file, args, places.Profile, places.ChildEnvironment(), l => ui.Detail("  " + l));
        if (code != 0) throw new IOException($"{CommandLine.Of(file, args)} ended with exit code {code}");
    }

    /// <summary>A sign-in task stopped and deleted, and the older shared name's where that one is this account's.</summary>
    private void Unregister(string task, string old, bool dry)
    {
        if (places.Sandbox) { ui.Detail($"Sandbox: Task Scheduler's {task} is left alone."); return; }
        foreach (var name in TaskNames.IsOwn(old, machine) ? new[] { task, old } : [task])
        {
            if (dry) { ui.Detail($"{name}: stopped, and taken out of Task Scheduler."); continue; }
            machine.Query(RealMachine.Schtasks, ["/End", "/TN", name]);
            var (code, said) = machine.Query(RealMachine.Schtasks, ["/Delete", "/TN", name, "/F"]);
            ui.Detail(code == 0 ? $"{name}: stopped, and taken out of Task Scheduler." : $"{name}: {said}");
        }
    }

    /// <summary>A folder or file removed, where it's there.</summary>
    private void Remove(string path, bool dry)
    {
        if (!Directory.Exists(path) && !File.Exists(path)) return;
        if (!dry && Directory.Exists(path)) Directory.Delete(path, recursive: true);
        else if (!dry) File.Delete(path);
        ui.Detail((dry ? "To remove: " : "Removed: ") + path);
    }

    private static bool InFolder(string file, string folder) =>
        string.Equals(Places.Norm(Path.GetDirectoryName(Path.GetFullPath(file))!), Places.Norm(folder), StringComparison.Ordinal);
}
