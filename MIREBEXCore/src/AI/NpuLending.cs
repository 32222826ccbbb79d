using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace MIREBEX.Core.AI;

/// <summary>
///     Who is asking for the NPU, in order. The file name starts with the rank, so an alphabetical
///     listing of the lending folder is already the order in which the NPU should be given away.
/// </summary>
public static partial class NpuLending
{
    public const int Live = 0, Waited = 1, Background = 2;
    private static readonly string[] RankNames = { "live", "waited", "background" };

    /// <summary>How long a waiter waits before it looks at the tickets again.</summary>
    internal const int LookMs = 250;

    private static Lending? current;

    /// <summary>The lending folder two levels above <paramref name="lockDir" />.</summary>
    public static string? FolderFor(string lockDir)
    {
        // Two levels up from the lock folder; for a root or a short path there is no parent and
        // locking gives no lending folder.
        var logs = Path.GetDirectoryName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(lockDir)));
        return string.IsNullOrEmpty(logs) ? null : Path.Combine(logs, "lending");
    }

    /// <summary>The lending folder of the locks that are in effect. Null when locking is off.</summary>
    public static string? Folder
    {
        get
        {
            var lockDir = NpuLock.LockDirectory;
            return lockDir == null ? null : FolderFor(lockDir);
        }
    }

    /// <summary>
    ///     The name of one ticket: rank, time in microseconds, process id and a nonce.
    /// </summary>
    [GeneratedRegex(@"^([012])-([0-9]{17})-([0-9]+)-([0-9a-z]+)\.lend\z", RegexOptions.CultureInvariant)]
    private static partial Regex EntryName();

    public static Entry? Read(string name)
    {
        var match = EntryName().Match(name);
        if (!match.Success || !long.TryParse(match.Groups[2].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var time)
            || !int.TryParse(match.Groups[3].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
        {
            return null;
        }

        return new Entry(match.Groups[1].ValueSpan[0] - '0', time, pid, match.Groups[4].Value);
    }

    /// <summary>
    ///     Whether a ticket of the given age is dead, given whether its owner is alive.
    /// </summary>
    public static bool IsDead(TimeSpan age, bool alive)
    {
        return NpuLock.IsDeadTicket(age, () => alive);
    }

    /// <summary>Does anyone of the <paramref name="others" /> hold a more urgent rank than <paramref name="mine" />?</summary>
    public static bool GivesWay(int mine, IEnumerable<int> others)
    {
        // Lower numbers are more urgent, so only strictly smaller ranks win; equal ranks never
        // make each other wait.
        return others.Any(other => other < mine);
    }

    /// <summary>The tickets of the others. Tickets that died since the last scan are deleted.</summary>
    internal static List<int> Others(string folder, string own)
    {
        var ranks = new List<int>();
        List<string> names;
        DateTime now;
        try
        {
            names = new List<string>(Directory.EnumerateFiles(folder, "*.lend"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable folder means no tickets, so the caller goes ahead.
            return ranks; // nobody can be asking for the NPU yet
        }

        now = DateTime.UtcNow;
        foreach (var path in names)
        {
            var name = Path.GetFileName(path);
            // Our own ticket is skipped so that a request never waits on itself.
            if (name == own)
            {
                continue;
            }

            var entry = Read(name);
            if (entry == null)
            {
                continue;
            }

            DateTime touched;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    // The file can vanish between listing and reading because other processes
                    // delete dead tickets too.
                    continue; // gone since EnumerateFiles looked at it
                }

                touched = info.LastWriteTimeUtc;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // A ticket counts as dead from its age since the last heartbeat and whether its
            // process still runs; dead ones are deleted here so no separate cleaner is needed.
            if (NpuLock.IsDeadTicket(now - touched, () => NpuLock.PidAlive(entry.Pid)))
            {
                try
                {
                    File.Delete(path);
                    continue;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
            }

            ranks.Add(entry.Rank);
        }

        return ranks;
    }

    /// <summary>
    ///     Registers a request for the NPU at <paramref name="rank" /> and makes it the current one.
    /// </summary>
    public static Lending Join(int rank, string who, string? to, string? doing, CancellationToken ct,
        Action<bool>? givingWay = null)
    {
        if (rank is < Live or > Background)
        {
            throw new ArgumentOutOfRangeException(nameof(rank));
        }

        var lending = new Lending(Folder, rank, who, to, doing, ct, givingWay);
        // Only the latest request is current; an earlier one that is still open is no longer
        // consulted by WaitTurn or MustGiveWay.
        Volatile.Write(ref current, lending);
        return lending;
    }

    /// <summary>
    ///     Waits while a more urgent request is pending. Does nothing without a current request.
    /// </summary>
    public static void WaitTurn()
    {
        Volatile.Read(ref current)?.WaitTurn();
    }

    /// <summary>Is someone more urgent asking for the NPU while we are running?</summary>
    internal static bool MustGiveWay()
    {
        return Volatile.Read(ref current)?.MustGiveWay() ?? false;
    }

    internal static void Left(Lending lending)
    {
        // The compare-exchange clears current only if it is still this request, so leaving an
        // older one cannot unset a newer one.
        Interlocked.CompareExchange(ref current, null, lending);
    }

    public sealed record Entry(int Rank, long Time, int Pid, string Nonce);

    /// <summary>
    ///     A request for the NPU that is being made right now. Dispose when finished.
    /// </summary>
    public sealed partial class Lending : IDisposable
    {
        private readonly CancellationToken ct;
        private readonly string? folder;
        private readonly Action<bool>? givingWay;
        private readonly string name = "";
        private readonly object gate = new();
        private readonly string body = "";
        private readonly string path;
        private readonly int rank;

        /// <summary>Touches the ticket every second so that waiters see it is alive.</summary>
        private readonly Timer beat;
        private bool giving;
        private bool left;
        private long wentAt;

        internal Lending(string? folder, int rank, string who, string? to, string? doing,
            CancellationToken ct, Action<bool>? givingWay)
        {
            static string Str(string s) => "\"" + JsonEncodedText.Encode(s).ToString() + "\"";

            this.folder = folder;
            this.rank = rank;
            this.ct = ct;
            this.givingWay = givingWay;
            // Without a folder no ticket is written and no heartbeat runs, so path stays null and
            // the request never has to give way.
            if (folder == null)
            {
                return;
            }

            var now = NpuLock.NowUs();
            // Rank comes first and the time is padded to 17 digits, so an ordinal sort of names
            // puts the most urgent rank first and, within a rank, the oldest request first.
            name = $@"{rank}-{now:D17}-{Environment.ProcessId}-"
                   + $@"{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}.lend";
            path = Path.Combine(folder, name);
            // "since" is in milliseconds because NowUs gives microseconds; 1,700,000,000,123,456
            // µs becomes 1,700,000,000,123.
            body = $@"{{""pid"":{Environment.ProcessId},""since"":{now / 1000}"
                   + $@",""rank"":{Str(RankNames[rank])},""who"":{Str(who)}"
                   + (to != null ? $@",""to"":{Str(to)}" : "")
                   + (doing != null ? $@",""doing"":{Str(doing.Length > 80 ? doing[..80] : doing)}" : "")
                   + "}";
            Write();
            beat = new Timer(_ => Beat(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        internal string Name => name;

        private void Write()
        {
            try
            {
                Directory.CreateDirectory(folder!);
                // Writing to a side file and moving it over the ticket means a reader never sees a
                // half-written body.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, body);
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        private void Beat()
        {
            // The gate keeps a late heartbeat from recreating the ticket once the request has
            // left.
            lock (gate)
            {
                if (left)
                {
                    return;
                }

                try
                {
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                }
                catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
                {
                    // A ticket deleted by someone else, for example as dead, is written again so
                    // the request stays visible.
                    Write();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        ///     Is a more urgent rank waiting? The folder is looked at no more often than every
        ///     <see cref="LookMs" /> after a check that found nobody.
        /// </summary>
        internal bool MustGiveWay()
        {
            if (folder == null)
            {
                return false;
            }

            // wentAt is only set after a scan that found nobody more urgent, so once someone is
            // found every call scans again until they are gone.
            if (Stopwatch.GetElapsedTime(Interlocked.Read(ref wentAt)) < TimeSpan.FromMilliseconds(LookMs))
            {
                return false;
            }

            if (GivesWay(rank, Others(folder, name)))
            {
                return true;
            }

            // Stopwatch timestamps are used for the throttle because they do not jump when the
            // wall clock is changed.
            Interlocked.Exchange(ref wentAt, Stopwatch.GetTimestamp());
            return false;
        }

        internal void WaitTurn()
        {
            while (MustGiveWay())
            {
                Giving(true);
                // WaitOne returns true only when the token is cancelled; the callback hears false
                // before the throw so it is never left in the giving-way state.
                if (ct.WaitHandle.WaitOne(LookMs))
                {
                    Giving(false);
                    ct.ThrowIfCancellationRequested();
                }
            }

            // Reported once when the wait ends, and only if giving way had been reported before.
            Giving(false);
        }

        private void Giving(bool now)
        {
            bool changed;
            lock (gate)
            {
                changed = giving != now;
                giving = now;
            }

            // The callback runs outside the lock and only on a change, so repeated loop turns
            // report each state once.
            if (changed)
            {
                givingWay?.Invoke(now);
            }
        }
    }
}
