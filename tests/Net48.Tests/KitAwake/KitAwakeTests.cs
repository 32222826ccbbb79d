/*
 * Runs KitAwake.exe under Mono with libkernel32stub.so preloaded, and the tests read the Hold and
 * Release lines from the child's standard error. Start builds the child and End waits for it while
 * gathering its standard error. A hold ends after --for seconds, when a watched pid exits, or when
 * standard input closes. A pid that is already gone means no hold at all.
 */
using System.Diagnostics;
using Xunit;

namespace Net48.Tests.KitAwake;

/// <summary>KitAwake.exe run as its users run it: under Mono, with the kernel32 stand-in preloaded.</summary>
public class KitAwakeTests
{
    /// <summary>
    /// The exact lines that mark the hold being set and being dropped; tests check their order.
    /// </summary>
    private const string Hold = "now 0x80000001", Release = "now 0x80000000";

    private static Process Start(string args, bool fail = false)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KitAwake.exe")}\" {args}")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true,
        };
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Checkout.Root, "stubs", "bin", "libkernel32stub.so");
        // Makes setting the state fail, which the last test expects to end in exit code 2.
        if (fail) info.EnvironmentVariables["STUB_EXECUTION_STATE_FAIL"] = "1";
        return Process.Start(info)!;
    }

    private static (int Code, string Said) End(Process p, int seconds = 20)
    {
        // Standard error is read before waiting, so a full pipe can't keep the child from exiting.
        var said = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(seconds * 1000), "KitAwake did not end");
        return (p.ExitCode, said.Result);
    }

    [Fact]
    public void ForHoldsThatLongThenReleases()
    {
        var clock = Stopwatch.StartNew();
        var (code, said) = End(Start("--for 2"));
        Assert.Equal(0, code);
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2));
        // The release must come after the hold; the whole output is the failure message.
        Assert.True(said.IndexOf(Hold) >= 0 && said.IndexOf(Release) > said.IndexOf(Hold), said);
    }

    [Fact]
    public void PidHoldsUntilThatProcessEnds()
    {
        // A sleeping process whose pid KitAwake watches.
        using var agent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        var awake = Start(agent.Id.ToString());
        Thread.Sleep(2000);
        Assert.False(awake.HasExited);
        agent.Kill();
        agent.WaitForExit();
        var (code, said) = End(awake, 10);
        Assert.Equal(0, code);
        Assert.True(said.IndexOf(Hold) >= 0 && said.IndexOf(Release) > said.IndexOf(Hold), said);
    }

    [Fact]
    public void HoldEndsWhenStandardInputCloses()
    {
        var awake = Start("");
        Thread.Sleep(1500);
        Assert.False(awake.HasExited);
        awake.StandardInput.Close();
        var (code, said) = End(awake, 10);
        Assert.Equal(0, code);
        Assert.Contains(Release, said);
    }

    [Fact]
    public void PidThatIsGoneExitsAtOnceWithoutAHold()
    {
        // Already exited by the time KitAwake starts, so its pid names no running process.
        var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit();
        var (code, said) = End(Start(gone.Id.ToString()));
        Assert.Equal(0, code);
        Assert.DoesNotContain(Hold, said);
    }

    [Fact]
    public void HoldThatCannotBeSetExitsTwo()
    {
        Assert.Equal(2, End(Start("--for 1", fail: true)).Code);
        Assert.Equal(2, End(Start("", fail: true)).Code);
    }
}
