/*
 * Tests DevDrives' pure rules on VirtualDisk values built in place by Disk, with no shared state
 * between tests. Worth picks the disks whose unused space makes a restart worth it, Warnings turns
 * a Look into summary lines, and Told turns one run's record into a title and a body, or null when
 * the run isn't worth telling.
 */
using MIREBEX.Agent;

namespace Agent.Tests;

/// <summary>The rules the Dev Drives tending and turning on rest on: what's worth a restart, what
/// a tool run's summary says, and what a run is worth telling.</summary>
public sealed class DevDrivesTests
{
    /// <summary>
    /// 2^30 bytes; the sizes below are whole or half multiples of it.
    /// </summary>
    private const long GiB = 1L << 30;

    /// <summary>
    /// Only the slack and the host's figures vary: each disk is D:\&lt;letter&gt;.vhdx mounted at
    /// &lt;letter&gt;:\, on a host that is by default half free (500 of 1000 GiB), and the other
    /// numeric fields stay zero.
    /// </summary>
    private static VirtualDisk Disk(string letter, long slack, long hostFree = 500 * GiB, long hostTotal = 1000 * GiB, string host = @"D:\")
        => new(@"D:\" + letter + ".vhdx", [letter + @":\"], "Dev", true, 0, 0, 0, slack, 0, host, hostTotal, hostFree, 0);

    [Fact]
    public void WorthAddsUpAHostsDisksAndTakesTheLowerThresholdOnlyOnAHostShortOfSpace()
    {
        var plan = new DevDrivesPlan();
        // 3 + 2 GiB unused on one host: past 4 GiB when 12% of it is free, short of 10 GiB when half is.
        var low = DevDrives.Worth([Disk("E", 2 * GiB, hostFree: 120 * GiB), Disk("F", 3 * GiB, hostFree: 120 * GiB)], plan);
        // The asserted order puts F's 3 GiB ahead of E's 2 GiB.
        Assert.Equal(["F", "E"], low.Select(d => d.Letters[0][..1]));
        // The same 5 GiB on a half-free host is under the 10 GiB threshold.
        Assert.Empty(DevDrives.Worth([Disk("E", 2 * GiB), Disk("F", 3 * GiB)], plan));
        // A host whose size isn't known counts as roomy.
        Assert.Empty(DevDrives.Worth([Disk("E", 5 * GiB, hostFree: 0, hostTotal: 0)], plan));
    }

    [Fact]
    public void WorthCountsNoDiskUnderTheFloorAndOnlyApprovedOnesWhenAListIsGiven()
    {
        var plan = new DevDrivesPlan();
        // 9.5 GiB and half a GiB: the half is under the 1 GiB floor, so the host falls short of 10.
        Assert.Empty(DevDrives.Worth([Disk("E", 9 * GiB + GiB / 2), Disk("F", GiB / 2)], plan));
        var e = Disk("E", 12 * GiB);
        var g = Disk("G", 12 * GiB, host: @"G:\");
        // The approved path matches G's D:\G.vhdx though its case differs, and E is left out even
        // with 12 GiB unused.
        Assert.Equal([g], DevDrives.Worth([e, g], plan, [@"d:\g.VHDX"]));
    }

    [Fact]
    public void WithoutAPlanTheSummaryOffersWhatTurningItOnWinsBack()
    {
        // No plan and no state: the three 12 GiB disks add up to the 36 GB the message offers.
        var look = new DevDrives.Look([Disk("E", 12 * GiB), Disk("F", 12 * GiB), Disk("G", 12 * GiB)], null, null, false, new(), DateTime.UtcNow);
        Assert.Equal(["Dev Drives: 36 GB could come back from E: Dev, F: Dev and G: Dev, whose files hold more than they use. "
            + "Turn it on in Talvevo to win it back at the next restart."], DevDrives.Warnings(look));
    }

    [Fact]
    public void WithAPlanTheSummaryTellsARunGoingAndAFailureForEveryDaysAndOneMore()
    {
        // A fixed clock, so that a failure's age in days is exact.
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        var plan = new DevDrivesPlan { Disks = [@"D:\E.vhdx"] };
        DevDrivesState Failed(int daysAgo) => new()
        {
            Runs = [new() { Outcome = "waited" }, new() { Outcome = "failed", EndedUtc = now.AddDays(-daysAgo), Why = "It was in use." }],
        };
        // Running, with a failure three days back, gives both warnings; the same look not running,
        // with the failure four days back, gives none.
        var going = new DevDrives.Look([Disk("E", 0)], plan, Failed(3), true, new(), now);
        var warnings = DevDrives.Warnings(going);
        Assert.Equal(2, warnings.Count);
        Assert.StartsWith("Dev Drives: a drive Talvevo compacts isn't attached as it was.", warnings[0]);
        Assert.EndsWith("didn't work: It was in use.", warnings[1]);
        Assert.Empty(DevDrives.Warnings(going with { Running = false, State = Failed(4) }));
    }

    [Fact]
    public void ARunIsToldWhenItWonSomethingFailedOrStoppedEmptyHanded()
    {
        // 12.6 seconds is told as 13, and 0.3 seconds as 1, so a short run never says zero.
        Assert.Equal(("Won back 3 GB from your Dev Drives", "At the restart, in 13 seconds. Your drives are where they were."),
            DevDrives.Told(new() { Outcome = "done", WonBytes = 3 * GiB, Seconds = 12.6 }));
        Assert.Equal("At the restart, in 1 seconds. Your drives are where they were.",
            DevDrives.Told(new() { Outcome = "done", WonBytes = 1, Seconds = 0.3 })!.Value.Item2);
        // A run is told only when it won bytes, failed, or stopped with nothing won; the rest give
        // null.
        Assert.Null(DevDrives.Told(new() { Outcome = "done", WonBytes = 0 }));
        Assert.Equal(("Couldn't win back space from your Dev Drives", "It was in use. Your drives are as they were."),
            DevDrives.Told(new() { Outcome = "failed", Why = "It was in use." }));
        Assert.Equal(("Dev Drives: tried again at the next restart", "Busy."), DevDrives.Told(new() { Outcome = "stopped", Why = "Busy." }));
        Assert.Null(DevDrives.Told(new() { Outcome = "stopped", WonBytes = 1 }));
        Assert.Null(DevDrives.Told(new() { Outcome = "waited" }));
    }
}
