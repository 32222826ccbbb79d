#pragma warning disable CA1416
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelroLor;
using Microsoft.Win32;

namespace MIREBEX.Agent;

/// <summary>Expandable virtual disks (Dev Drives among them) whose files hold more than
/// their volumes use: offered to the user, and once turned on, compacted at the next
/// restart by a scheduled job running <c>compact.ps1</c>.</summary>
internal static class DevDrives
{
    /// <summary>What it needs to be worth one restart between them.</summary>
    public const long WorthBytes = 10L * 1024 * 1024 * 1024;

    /// <summary>What's worth the same on a host that's running low on space.</summary>
    public const long LowHostWorthBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>Below this share of its host still free, <see cref="LowHostWorthBytes"/>
    /// is what counts.</summary>
    public const double LowHostPercent = 15;

    /// <summary>What one disk needs to hold unused to be taken at all.</summary>
    public const long MinDiskBytes = 1L << 30;

    /// <summary>How often it runs, given the chance.</summary>
    public const int EveryDays = 3;

    public const int MaxTries = 3;

    // The scheduled tasks the job's setup creates.
    public const string ReadyTask = @"\Talvevo\Dev Drives\Get ready";
    public const string RestartTask = @"\Talvevo\Dev Drives\At the next restart";

    /// <summary>What Windows looked like at the last measurement, kept for a minute:
    /// opening every disk again within seconds isn't worth it.</summary>
    private static (DateTime When, IReadOnlyList<VirtualDisk> Disks)? measured;
    private static readonly TimeSpan KeepMeasure = TimeSpan.FromSeconds(60);

    // Reads come from the page and the hourly tending at once.
    private static readonly object measureLock = new();

    /// <summary>What every warning sentence starts with.</summary>
    public const string WarningPrefix = "Dev Drives: ";

    /// <summary>Where the job's scripts, plan, state and log live, under Program Files:
    /// the files behind <see cref="Plan"/> and <see cref="State"/>.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Talvevo", "Dev Drives");

    /// <summary>The attached expandable, non-system virtual disks that could be measured,
    /// with their sizes and the drive each sits on; none when Windows can't be asked.
    /// Kept for a minute (<see cref="KeepMeasure"/>).</summary>
    public static IReadOnlyList<VirtualDisk> Measure()
    {
        // The whole measurement holds the lock. A second caller waits, then reuses the fresh
        // result instead of opening every disk again.
        lock (measureLock)
        {
            // A cached read counts only while its stamp isn't in the future. After the clock moves
            // back, now minus the stamp goes negative, and without this check stale disks would be
            // kept well past the minute.
            if (measured is { } kept && DateTime.UtcNow - kept.When < KeepMeasure
                && DateTime.UtcNow >= kept.When) return kept.Disks;
            IReadOnlyList<VirtualDisk> disks;
            try
            {
                // The spread runs the whole query here, so a failure while enumerating the disks
                // lands in the catch below instead of in a caller.
                disks = [.. MelroLor.Disks.Attached()
                    .Where(d => d.Expandable && !d.System && d.Measured)
                    .Select(Of)];
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                or System.ComponentModel.Win32Exception or IOException
                or UnauthorizedAccessException)
            {
                // A failed read is cached too, so callers within the next minute get no disks
                // rather than trying again.
                disks = [];
            }
            // The stamp is taken after the measurement ends, so the minute counts from when the
            // result was ready.
            measured = (DateTime.UtcNow, disks);
            return disks;
        }
    }

    internal static VirtualDisk Of(Disk d)
    {
        // Only paths three characters long, drive roots such as D:\, count as letters. Folder
        // mount points are left out.
        var letters = d.Volumes.SelectMany(v => v.Paths).Where(p => p.Length == 3).ToList();
        var label = d.Volumes.Select(v => v.Label).FirstOrDefault(l => !string.IsNullOrEmpty(l)) ?? "";
        return new(d.File, letters, label, d.Volumes.Any(v => v.DevDrive),
            d.FileBytes, d.MaxBytes, d.UsedBytes, d.SlackBytes, d.GrowBytes,
            d.Host, d.HostTotalBytes, d.HostFreeBytes, d.BeyondHostBytes);
    }

    /// <summary>The ones worth taking, most unused space first: each disk must hold at
    /// least the plan's floor unused (and be approved, when a list is given), and the
    /// disks on one host must between them reach the plan's threshold, the lower one
    /// when the host is short of free space.</summary>
    internal static List<VirtualDisk> Worth(IReadOnlyList<VirtualDisk> disks,
        DevDrivesPlan rules, IReadOnlyCollection<string>? approved = null) =>
        [.. disks
            // The rules are the plan's, not the constants' defaults.
            .Where(d => d.SlackBytes >= rules.MinDiskBytes && (approved is null
                || approved.Contains(d.File, StringComparer.OrdinalIgnoreCase)))
            // A host's disks add up: the worth is judged per host.
            .GroupBy(d => d.HostRoot, StringComparer.OrdinalIgnoreCase)
            .Where(g =>
            {
                var d = g.First();
                // The first disk stands for its whole group, since all of them share one host
                // root. A zero total means the size is unknown: the full threshold applies and no
                // division by zero happens. Example: 60 GB free of 500 GB is 12%, under 15, so the
                // lower threshold applies.
                var lowhost = d.HostTotalBytes > 0 && 100.0 * d.HostFreeBytes / d.HostTotalBytes < rules.LowHostPercent;
                // Only disks past the floor count toward the sum. With 10 GiB and 4 GiB
                // thresholds, two disks holding 3 GiB and 2 GiB unused on one host make 5 GiB.
                // They are taken when that host is low on space and left otherwise.
                return g.Sum(d => d.SlackBytes) >= (lowhost ? rules.LowHostWorthBytes
                                                            : rules.WorthBytes);
            })
            .SelectMany(g => g)
            .OrderByDescending(d => d.SlackBytes)];

    /// <summary>What's written under <see cref="Folder"/>; null when there's nothing
    /// there, it names no disks, or it can't be read.</summary>
    public static DevDrivesPlan? Plan() => Read<DevDrivesPlan>("plan.json") is { Disks.Count: > 0 } p ? p : null;
    public static DevDrivesState? State() => Read<DevDrivesState>("state.json");

    private static T? Read<T>(string name) where T : class
    {
        try
        {
            var f = Path.Combine(Folder, name);
            // A leading byte-order mark, which a file written by another tool may carry, is
            // dropped before parsing. A missing file gives null without throwing.
            return File.Exists(f) ? JsonSerializer.Deserialize<T>(File.ReadAllText(f).TrimStart('\uFEFF'), AgentConfig.Json) : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private static bool RunningFile()
    {
        // Any failure to look reads as no run going.
        try { return File.Exists(Path.Combine(Folder, "running.json")); }
        catch { return false; }
    }

    /// <summary>Everything known right now: the measured disks, the plan, the job's
    /// state, whether a run is going, and the notes.</summary>
    public static Look Now(DateTime? nowUtc = null)
    {
        IReadOnlyList<VirtualDisk> disks = Measure();
        var plan = Plan();
        var state = State();
        var running = RunningFile();
        var notes = DevDrivesNotes.Load();
        // One instant serves the whole look, so everything judged from it uses the same now. A
        // given time replaces the clock.
        return new(disks, plan, state, running, notes, nowUtc ?? DateTime.UtcNow);
    }

    /// <summary>Whether Windows is set to attach <paramref name="file"/> by itself.</summary>
    private static bool AutoAttached(string file)
    {
        try
        {
            using var autoAttach = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\AutoAttachVirtualDisks");
            if (autoAttach is null) return false;
            foreach (var name in autoAttach.GetSubKeyNames())
            {
                using var k = autoAttach.OpenSubKey(name);
                // A Path value that isn't a string is passed over.
                if (k?.GetValue("Path") is string p && p.Equals(file, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // This is also reached when the key can't be read; the file then counts as not set to
        // attach.
        return false;
    }

    /// <summary>The page's view: null when there's nothing to speak of.</summary>
    /// <param name="pending">Whether turning it on or off is still going
    /// (what <see cref="Pending"/> has).</param>
    /// <param name="look">Computed once by its caller.</param>
    /// <param name="paths">Whether to show each disk's file path.</param>
    internal static object? View(string? pending, Func<Look> look, bool paths, bool manor)
        => View(look(), paths, manor, pending);

    internal static object? View(Look look, bool paths, bool manor, string? pending)
    {
        // With a plan, the view is still built when no disk is measured.
        if (look.Disks.Count == 0 && look.Plan is null) return null;
        // With a plan, "chosen" means the plan's disks that are worth taking; without one, it
        // means what would be offered.
        var worth = look.Plan is null ? look.Offer : look.Worth;
        var run = look.LastRun;
        return new
        {
            on = look.Plan is not null,
            pending,
            manor,
            disks = look.Disks.Select(d => new
            {
                name = d.Name,
                letters = d.Letters,
                label = d.Label,
                devDrive = d.DevDrive,
                file = paths ? d.File : null,
                host = d.HostRoot.Length == 3 ? d.HostRoot : null,
                fileBytes = d.FileBytes,
                maxBytes = d.MaxBytes,
                usedBytes = d.UsedBytes,
                slackBytes = d.SlackBytes,
                growBytes = d.GrowBytes,
                hostFreeBytes = d.HostFreeBytes,
                beyondHostBytes = d.BeyondHostBytes,
                approved = look.Plan?.Disks.Contains(d.File, StringComparer.OrdinalIgnoreCase) == true,
                chosen = worth.Contains(d),
            }),
            slackBytes = look.Disks.Sum(d => d.SlackBytes),
            worthBytes = worth.Sum(d => d.SlackBytes),
            thresholds = new
            {
                worthBytes = look.Rules.WorthBytes,
                lowHostWorthBytes = look.Rules.LowHostWorthBytes,
                lowHostPercent = look.Rules.LowHostPercent,
                everyDays = look.Rules.EveryDays,
            },
            armed = look.Armed,
            armedBytes = look.Armed ? look.State?.ArmedBytes : null,
            waitsUntilUtc = look.Plan is { } && !look.Armed ? look.WaitsUntilUtc : null,
            running = look.Running,
            lastRun = run is null ? null : new
            {
                startedUtc = run.StartedUtc,
                endedUtc = run.EndedUtc,
                seconds = run.Seconds,
                outcome = run.Outcome,
                why = run.Why,
                wonBytes = run.WonBytes,
                disks = run.Disks.Select(d => new
                {
                    name = new VirtualDisk(d.File, d.Letters, d.Label, true, 0, 0, 0, 0, 0, "", 0, 0, 0).Name,
                    file = paths ? d.File : null,
                    beforeBytes = d.BeforeBytes,
                    afterBytes = d.AfterBytes,
                    wonBytes = d.WonBytes,
                    seconds = d.Seconds,
                    outcome = d.Outcome,
                    why = d.Why,
                }),
            },
            wonBytes = look.State?.Runs.Sum(r => r.WonBytes) ?? 0,
            error = look.Notes.ErrorUtc is { } t && look.NowUtc - t < TimeSpan.FromDays(1) ? look.Notes.Error : null,
        };
    }

    /// <summary>The measured disks as they are, with nothing judged.</summary>
    internal static object? Disks(Look look) => look.Disks.Select(d => new
    {
        file = d.File,
        name = d.Name,
        letters = d.Letters,
        label = d.Label,
        devDrive = d.DevDrive,
        host = d.HostRoot,
        fileBytes = d.FileBytes,
        maxBytes = d.MaxBytes,
        usedBytes = d.UsedBytes,
        slackBytes = d.SlackBytes,
        growBytes = d.GrowBytes,
        hostFreeBytes = d.HostFreeBytes,
        beyondHostBytes = d.BeyondHostBytes,
    }).ToList();

    /// <summary>The short view: what's worth taking now, with the last result.</summary>
    internal static object? WinBack(Look look)
    {
        var run = look.LastRun;
        return new
        {
            on = look.Plan is not null,
            worthBytes = (look.Plan is not null ? look.Worth : look.Offer).Sum(d => d.SlackBytes),
            armed = look.Armed,
            armedBytes = look.Armed ? look.State?.ArmedBytes : null,
            waitsUntilUtc = look.Plan is { } && !look.Armed ? look.WaitsUntilUtc : null,
            lastRun = run is null ? null : new
            {
                endedUtc = run.EndedUtc,
                outcome = run.Outcome,
                why = run.Why,
                wonBytes = run.WonBytes,
                seconds = run.Seconds,
            },
        };
    }

    /// <summary>The sentences a tool run's summary grows by, when there are any to say.</summary>
    internal static List<string> Warnings(Look look)
    {
        var w = new List<string>();
        if (look.Plan is null)
        {
            // Nothing turned on: say what turning it on would win back.
            var slack = look.Offer.Sum(d => d.SlackBytes);
            // Names joins several disks as "A, B and C"; a single disk gives its name alone.
            if (slack > 0) w.Add($"{WarningPrefix}{Format.Bytes(slack)} could come back from " +
                $"{Names(look.Offer)}, whose files hold more than they use. Turn it on in " +
                $"Talvevo to win it back at the next restart.");
            // Without a plan, a missing drive or a failed run is never reported here.
            return w;
        }
        // Missing also holds while running.json exists, so this shows during a run as well.
        if (look.Missing) w.Add("Dev Drives: a drive Talvevo compacts isn't attached as it was. Talvevo puts it back within the hour; else restart the PC.");
        // A failure stays in the summary for EveryDays plus one days after it ended: four days
        // with a 3-day cycle. Its time is shown in local time.
        if (look.LastRun is { Outcome: "failed" } lost && lost.EndedUtc is { } at &&
            look.NowUtc - at < TimeSpan.FromDays(look.Rules.EveryDays + 1))
            w.Add($"{WarningPrefix}winning back space at the restart of {at.ToLocalTime():d MMM HH:mm} didn't work: {lost.Why}");
        return w;
    }

    /// <summary>The drives' names in one sentence.</summary>
    private static string Names(IReadOnlyList<VirtualDisk> disks) => disks.Count == 1 ? disks[0].Name
        : string.Join(", ", disks.Take(disks.Count - 1).Select(d => d.Name)) + " and " + disks[^1].Name;

    /// <summary>How often it asks the job to get ready at most while nothing has happened.</summary>
    private static readonly TimeSpan AskEvery = TimeSpan.FromHours(6);

    /// <summary>The agent's hourly tending, starting two minutes in.</summary>
    public static async Task RunAsync(AgentConfig cfg, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2), ct);
            while (!ct.IsCancellationRequested)
            {
                // A failing round is logged and tried again an hour later. Cancellation is
                // rethrown, so the outer catch ends the loop quietly.
                try { await TendAsync(cfg, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { AgentPaths.AppendLog("Dev Drives: tending failed: " + e.Message); }
                // The hour counts from the end of a round, not from its start.
                await Task.Delay(TimeSpan.FromHours(1), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>One round of tending: without a plan, offer what's found (once, when
    /// standalone); with one, ask the job to get ready when it's due, and when
    /// standalone, tell what the last run brought.</summary>
    public static async Task TendAsync(AgentConfig cfg, CancellationToken ct)
    {
        var look = Now();
        var notes = look.Notes;
        // Standalone only when Manor.Load() returns null and toasts are on in the config.
        var standalone = Manor.Load() is null && cfg.Toast;

        if (look.Plan is null)
        {
            var w = look.Offer.Sum(d => d.SlackBytes);
            // No offer is made again while OfferedUtc stays set, and none is made from a
            // development build.
            if (standalone && w > 0 && notes.OfferedUtc is null && !DevBuild.Current)
            {
                // This is saved before the toast. Should showing the toast throw, the offer still
                // counts as made and isn't repeated next hour.
                notes.OfferedUtc = look.NowUtc;
                notes.Save();
                await Toast.ShowAsync("Your Dev Drives hold " + Format.Bytes(w) + " they don't use",
                    "Windows never gives it back by itself. Talvevo can, at your next restart: turn it on "
                    + "from its Drives tab.", ReviewServer.PageUrl(cfg.Port));
            }
            return;
        }

        // Ask when a drive is missing, when there's something worth taking and no wait
        // is running, or when the job is armed with nothing left to take.
        var ask = look.Missing
            || (!look.Armed && look.Worth.Count > 0 && look.WaitsUntilUtc is null)
            || (look.Armed && look.Worth.Count == 0);
        if (ask)
        {
            // At most every AskEvery, unless a drive is missing.
            if (look.Missing || notes.AskedUtc is not { } last
                || look.NowUtc - last >= AskEvery || last > look.NowUtc)
            {
                // The stamp is saved before asking, so a failed ask also waits out AskEvery. A
                // stamp later than now, as after the clock went back, doesn't hold asks off.
                notes.AskedUtc = look.NowUtc;
                notes.Save();
                var err = await AskReadyAsync(look.Plan, ct);
                AgentPaths.AppendLog(err is null
                    ? "Dev Drives: asked the job to get ready"
                    : "Dev Drives: couldn't ask the job to get ready: " + err);
            }
        }

        // The standalone part's own report: what its last run brought, once per run.
        if (standalone && look.LastRun is { } run && run.EndedUtc is { } ended
            && run.Outcome != "waited" && (notes.ToldRunUtc is not { } told || ended > told))
        {
            // The mark moves to this run's end even when no toast follows, so each run is weighed
            // once. "waited" runs never move it.
            notes.ToldRunUtc = ended;
            notes.Save();
            // A run that ended two days ago or more is only marked, not shown, as when the agent
            // has been off for a while.
            if (look.NowUtc - ended < TimeSpan.FromDays(2) && Told(run) is var (title, body))
                await Toast.ShowAsync(title, body, ReviewServer.PageUrl(cfg.Port));
        }
    }

    /// <summary>The title and text a run is worth telling about; null when it isn't.</summary>
    internal static (string, string)? Told(DevDrivesRun run)
    {
        switch (run.Outcome)
        {
            // A finished run that won nothing isn't told.
            case "done" when run.WonBytes > 0:
                // Seconds are rounded to even at midpoints and shown as at least 1: 0.3 gives 1,
                // 12.6 gives 13.
                return ("Won back " + Format.Bytes(run.WonBytes) + " from your Dev Drives",
                    $"At the restart, in {Math.Max(1, Math.Round(run.Seconds))} seconds. Your drives are where they were.");
            case "failed":
                return ("Couldn't win back space from your Dev Drives", run.Why + " Your drives are as they were.");
            // A stopped run is told only when it won nothing.
            case "stopped" when run.WonBytes == 0:
                return ("Dev Drives: tried again at the next restart", run.Why);
            default: return null;
        }
    }

    /// <summary>Starts the plan's "get ready" task; null on success, else why not.</summary>
    private static async Task<string?> AskReadyAsync(DevDrivesPlan plan, CancellationToken ct)
    {
        try
        {
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
                { UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList passes the task name, spaces and all, as one argument without hand
            // quoting.
            info.ArgumentList.Add("/Run"); info.ArgumentList.Add("/TN"); info.ArgumentList.Add(plan.Tasks.Ready);
            using var p = Process.Start(info)!;
            // Standard error is read to its end before waiting for exit, so a full pipe can't
            // stall schtasks.
            var err = await p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            // The error text is preferred; when it is empty, the exit code is reported instead.
            return p.ExitCode == 0 ? null : err.Trim() is { Length: > 0 } t ? t : "exit " + p.ExitCode;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return e.Message;
        }
    }

    private static readonly object pendingLock = new();

    /// <summary>"on" or "off" while a turning on or off is still running; null once
    /// there's none, noting a failure when it has just ended in one.</summary>
    public static string? Pending()
    {
        lock (pendingLock)
        {
            if (pending is not { } p) return null;
            int code;
            bool done;
            try
            {
                // A process that can no longer be asked counts as ended with code 0, so no failure
                // is noted for it.
                done = p.Process.HasExited;
                code = done ? p.Process.ExitCode : 0;
            }
            catch (InvalidOperationException) { done = true; code = 0; }
            if (!done) return p.Way;
            pending = null;
            // The cached measurement is dropped, so the next read measures what the elevated run
            // left behind and not what was seen before it.
            lock (measureLock) measured = null;
            p.Process.Dispose();
            // A clean end clears any earlier error the page shows.
            Noted(code == 0 ? null : "Turning it " + p.Way + " didn't work. Nothing else changed.");
            AgentPaths.AppendLog("Dev Drives: turning it " + p.Way + " " + (code == 0 ? "done" : "failed: exit " + code));
            return null;
        }
    }

    private static (string Way, Process Process)? pending;

    /// <summary>Turns it on or off in an elevated run of this program: on takes what's
    /// offered now, or else every disk over the floor, for the current user.</summary>
    /// <returns>null once it was started (<see cref="Pending"/> names its end), else the
    /// words the page shows.</returns>
    public static string? Start(bool on)
    {
        lock (pendingLock)
        {
            // Pending takes this same lock. The lock is re-entrant, so this nested call doesn't
            // block. Pending also settles a run that has ended, which lets a new one start.
            if (pending is not null && Pending() is not null)
                return "Talvevo is turning it " + pending.Value.Way + " already.";
            var args = new List<string> { "devdrives", on ? "--on" : "--off" };
            if (on)
            {
                var look = Now();
                // With nothing offered, every disk over the floor is taken, even when its host's
                // total falls short of the threshold.
                var worth = look.Offer.Count > 0 ? look.Offer
                    : [.. look.Disks.Where(d => d.SlackBytes >= look.Rules.MinDiskBytes)];
                if (worth.Count == 0)
                    return "No Dev Drive holds enough it doesn't use to be worth it now.";
                // Who for: the elevated run may be another account.
                using var me = WindowsIdentity.GetCurrent();
                if (me.User?.Value is { } sid)
                {
                    args.Add("--user");
                    args.Add(sid);
                }
                foreach (var w in worth) { args.Add("--disk"); args.Add(w.File); }
            }
            try
            {
                // The runas verb needs shell execution; that is what brings up the elevation
                // prompt.
                var info = new ProcessStartInfo(Environment.ProcessPath ?? "mirebex.exe")
                    { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                foreach (var a in args) info.ArgumentList.Add(a);
                // With shell execution, Start may return null without throwing.
                var p = Process.Start(info);
                if (p is null) return "Windows didn't start it.";
                pending = (on ? "on" : "off", p);
                return null;
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                // 1223 is the Win32 code for an operation the user cancelled, which is what
                // declining the elevation prompt gives.
                return "Windows asked for permission, and it wasn't given: nothing changed.";
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return e.Message;
            }
        }
    }

    private static bool Elevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        // Under UAC, the Administrator role holds only in an elevated process.
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The shape of a Windows user account's SID.</summary>
    private static readonly Regex UserSid = new(@"^S-1-5-21-\d+(-\d+)+$", RegexOptions.CultureInvariant);

    /// <summary>Turns it on: writes the scripts and the plan for <paramref name="files"/>,
    /// or for the worth-it ones found now when there are none, adds
    /// <paramref name="users"/> (the valid SIDs among them) and runs the setup.
    /// 0 on success, 2 without administrator rights, else 1 or the setup's exit code.</summary>
    public static int TurnOn(IReadOnlyList<string> files, IReadOnlyList<string> users, Action<string> say)
    {
        if (!Elevated())
        {
            say("Turning it on needs administrator rights: Talvevo's page asks Windows for them.");
            return 2;
        }
        // What's chosen is measured now: a disk Windows no longer has attached isn't
        // one to set up for.
        var attached = Measure();
        // Given files keep only those measured now as attached, expandable, non-system disks. They
        // are matched ignoring case and spelled as Windows reports them. With no files given, a
        // new plan's default rules choose, not the rules of a plan already written.
        var disks = files.Count > 0
            ? files.Select(f => attached.FirstOrDefault(d => d.File.Equals(f, StringComparison.OrdinalIgnoreCase)))
                .OfType<VirtualDisk>().Select(d => d.File).Distinct().ToList()
            : Worth(attached, new(), null).Select(d => d.File).ToList();
        // When fewer disks matched than files were given, nothing is written and 1 is returned.
        if (files.Count > 0 && disks.Count < files.Count)
        {
            say("Not attached now as an expandable virtual disk: " + string.Join(", ", files.Where(f => !disks.Contains(f, StringComparer.OrdinalIgnoreCase))));
            return 1;
        }
        if (disks.Count == 0)
        {
            say("No expandable virtual disk is attached that holds enough it doesn't use.");
            return 1;
        }
        int n;
        try
        {
            // The job's files are run elevated: refuse to write them through a link.
            var root = Path.GetDirectoryName(Folder)!;
            // The parent is checked first, so a link there is caught before anything is created or
            // written beneath it.
            foreach (var f in new[] { root, Folder })
            {
                // Only a folder that already exists can be a link; a missing one is created as a
                // plain folder.
                if (Directory.Exists(f) && (File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0)
                {
                    say(f + " is a link: Talvevo won't put the job there.");
                    return 1;
                }
                Directory.CreateDirectory(f);
            }
            // Both files are rewritten every time, so what's on disk matches this build's embedded
            // copies.
            foreach (var r in new[] { "VhdNative.cs", "compact.ps1" })
                File.WriteAllBytes(Path.Combine(Folder, r), Resource(r));
            // A missing or unreadable plan.json starts over from a fresh plan.
            var plan = Read<DevDrivesPlan>("plan.json") ?? new DevDrivesPlan();
            // Added to what an earlier turning on left, not replacing it.
            plan.Disks = [.. plan.Disks.Concat(disks).Distinct(StringComparer.OrdinalIgnoreCase)];
            // SIDs not shaped like a user account's are dropped without a word: S-1-5-18 lacks the
            // 21 part and doesn't match.
            plan.Users = [.. plan.Users.Concat(users.Where(u => UserSid.IsMatch(u))).Distinct(StringComparer.OrdinalIgnoreCase)];
            var talvevo = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Talvevo", "mirebex.exe") };
            // This program's own path is added too, except in a development build. Entries
            // repeated from earlier turnings on collapse, ignoring case.
            if (Environment.ProcessPath is { } self && !DevBuild.Current) talvevo.Add(self);
            plan.Talvevo = [.. plan.Talvevo.Concat(talvevo).Distinct(StringComparer.OrdinalIgnoreCase)];
            plan.SetUpUtc = DateTime.UtcNow;
            File.WriteAllText(Path.Combine(Folder, "plan.json"), JsonSerializer.Serialize(plan, AgentConfig.Json));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            say("Couldn't write the job's files: " + e.Message);
            return 1;
        }
        n = RunScript("SetUp", say);
        if (n != 0) return n;
        say("Turned on for " + string.Join(", ", disks) + ".");
        return 0;
    }

    /// <summary>Takes it off: the job's tasks go with its files. 0 on success, 2 without
    /// administrator rights, else the removal's exit code.</summary>
    public static int TurnOff(Action<string> say)
    {
        if (!Elevated())
        {
            say("Turning it off needs administrator rights: Talvevo's page asks Windows for them.");
            return 2;
        }
        // Without the script there's nothing to remove but any tasks left behind.
        if (!File.Exists(Path.Combine(Folder, "compact.ps1")))
        {
            // Failures are ignored, since a task that isn't there has nothing to remove. /F skips
            // the confirmation.
            foreach (var t in new[] { RestartTask, ReadyTask }) Schtasks("/Delete", "/TN", t, "/F");
            say("It was off.");
            return 0;
        }
        var n = RunScript("Remove", say);
        if (n != 0) return n;
        say("Turned off.");
        return 0;
    }

    private static int RunScript(string mode, Action<string> say)
    {
        try
        {
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"))
                { UseShellExecute = false, CreateNoWindow = true };
            // Bypass lets the script run whatever execution policy the machine sets.
            // NonInteractive keeps it from waiting on a prompt no one sees.
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(Folder, "compact.ps1"), "-Mode", mode })
                info.ArgumentList.Add(a);
            using var p = Process.Start(info)!;
            if (!p.WaitForExit(TimeSpan.FromMinutes(10))) { p.Kill(); say("The job's setup took over 10 minutes: stopped."); return 1; }
            if (p.ExitCode != 0) say("The job's setup failed: see " + Path.Combine(Folder, "log.txt"));
            return p.ExitCode;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            say("Couldn't run the job's setup: " + e.Message);
            return 1;
        }
    }

    private static void Schtasks(params string[] args)
    {
        try
        {
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) info.ArgumentList.Add(a);
            using var p = Process.Start(info)!;
            p.WaitForExit(30000);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    internal static byte[] Resource(string name)
    {
        using var s = System.Reflection.Assembly.GetExecutingAssembly()
                          .GetManifestResourceStream("DevDrives/" + name)
                      ?? throw new InvalidOperationException("This build of Talvevo has no " + name + ".");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Notes the error the page shows (null: none).</summary>
    public static void Noted(string? error)
    {
        var n = DevDrivesNotes.Load();
        n.Error = error;
        // The stamp lets the page show the error for one day only.
        n.ErrorUtc = error is null ? null : DateTime.UtcNow;
        n.Save();
    }

    /// <summary>One read of everything: the measured disks, the plan, the job's state,
    /// whether a run is going, the notes, and the time it was taken.</summary>
    internal sealed record Look(
        IReadOnlyList<VirtualDisk> Disks,
        DevDrivesPlan? Plan, DevDrivesState? State, bool Running, DevDrivesNotes Notes,
        DateTime NowUtc)
    {
        /// <summary>
        /// With no plan, a new plan's defaults serve as the rules.
        /// </summary>
        public DevDrivesPlan Rules => Plan ?? new();
        /// <summary>
        /// This is limited to the plan's disks; without a plan it equals Offer.
        /// </summary>
        public List<VirtualDisk> Worth => DevDrives.Worth(Disks, Rules, Plan?.Disks);
        /// <summary>What it could compact now, the plan's own list aside.</summary>
        public List<VirtualDisk> Offer => DevDrives.Worth(Disks, Rules);
        public bool Armed => State?.ArmedUtc is not null;
        /// <summary>The newest run that wasn't a wait, else the newest run.</summary>
        public DevDrivesRun? LastRun => State?.Runs.FirstOrDefault(r => r.Outcome != "waited")
                                        ?? State?.Runs.FirstOrDefault();
        /// <summary>
        /// Example: a last run on day 0 at 08:00 with EveryDays 3 waits until day 3 at 08:00. From
        /// then on this is null.
        /// </summary>
        public DateTime? WaitsUntilUtc => State?.LastRunUtc is { } last && last.AddDays(Rules.EveryDays) > NowUtc
            ? last.AddDays(Rules.EveryDays) : null;
        /// <summary>With a plan: a run is going, or one of the plan's drives isn't
        /// attached though Windows is set to attach it by itself.</summary>
        public bool Missing => Plan is not null &&
            (Running || Plan.Disks.Any(f => !Disks.Any(d => d.File.Equals(f, StringComparison.OrdinalIgnoreCase))
                && AutoAttached(f)));
    }
}
