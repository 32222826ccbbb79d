/*
 * Runs the agent's verbs through Program.Main in-process, with XDG_DATA_HOME pointed at a fresh
 * temp folder for each test and standard output captured. Each test therefore sees the exit code
 * and exactly what was printed. The devdrives and uninstall checks run off Windows and pass when
 * the expected Windows-only method shows up in the thrown exception's stack trace. The last test
 * starts the built agent as a child process and stops it with a signal.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using MIREBEX.Agent;

namespace Agent.Tests;

/// <summary>Each verb through the start, as its callers run it. Home is a folder of the test's own.</summary>
public sealed class VerbTests : IDisposable
{
    private readonly string home = Directory.CreateTempSubdirectory("mirebex-").FullName;
    /// <summary>
    /// Kept so Dispose can put it back; a null here removes the variable again.
    /// </summary>
    private readonly string? before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public VerbTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        // Recursive, because reports saved by the verbs land inside this folder.
        Directory.Delete(home, true);
    }

    private static (int Code, string Out) Run(params string[] args)
    {
        var was = Console.Out;
        var said = new StringWriter();
        Console.SetOut(said);
        // Output is restored in finally, so a throwing verb doesn't leave later code writing to
        // this writer.
        try { return (Program.Main(args), said.ToString()); }
        finally { Console.SetOut(was); }
    }

    // Both first ask Windows whether this run is elevated, which only Windows can answer.
    [Fact]
    public void DevdrivesOnGoesToTurnOn()
    {
        var on = Record.Exception(() => Run("devdrives", "--on", "--user", "S-1-5-21-1-2-3-1001", "--disk", @"D:\dev.vhdx"));
        Assert.IsType<PlatformNotSupportedException>(on);
        Assert.Contains("DevDrives.TurnOn", on.StackTrace);
    }

    [Fact]
    public void DevdrivesOffGoesToTurnOff()
    {
        var off = Record.Exception(() => Run("devdrives", "--off"));
        Assert.IsType<PlatformNotSupportedException>(off);
        Assert.Contains("DevDrives.TurnOff", off.StackTrace);
    }

    [Fact]
    public void UninstallFindsTheGameInTheGamesReportAndHandsItToTheUninstaller()
    {
        // With no saved report the verb exits 1 before looking for any game.
        Assert.Equal((1, "Talvevo has no games check of this build's to find Foo in: check the games first.\n"), Run("uninstall", "Foo"));
        new GameReport
        {
            // The report carries the current build, which the first message shows is required
            // before it can be searched.
            Build = AppBuild.Current,
            Games = [new GameInstall("steam-7", "steam", "7", "Foo", home, home, 1, null, null)],
        }.Save();
        // An unknown name exits 1 before any Windows call is made.
        Assert.Equal((1, "Bar isn't among the games Talvevo found.\n"), Run("uninstall", "Bar"));
        // Found by its name in any case: GameUninstaller.Windows() asks Windows about its package first.
        var e = Record.Exception(() => Run("uninstall", "foo"));
        Assert.Contains("GameUninstaller.Windows", e!.StackTrace);
    }

    [Fact]
    public void AnUnknownVerbOrAHalfOptionGivesTheUsage()
    {
        var was = Console.Error;
        var said = new StringWriter();
        Console.SetError(said);
        try
        {
            Assert.Equal(2, Run("scan").Code);
            // A trailing --disk with no value is enough to get usage and exit code 2.
            Assert.Equal(2, Run("devdrives", "--on", "--disk").Code);
        }
        finally { Console.SetError(was); }
        // Usage goes to standard error, which Run leaves alone, so it is captured separately here.
        Assert.StartsWith("usage: mirebex", said.ToString());
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    [Fact]
    public void WithNoVerbTheAgentRunsUntilCtrlC()
    {
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "mirebex.dll")])
            { RedirectStandardOutput = true, UseShellExecute = false };
        // The child reads its data folder from this test's own folder, not the host's.
        info.Environment["XDG_DATA_HOME"] = home;
        using var agent = Process.Start(info)!;
        Assert.StartsWith("Talvevo's agent is running", agent.StandardOutput.ReadLine());
        // Half a second for the agent to settle into its wait, so HasExited being false means it
        // keeps running.
        Thread.Sleep(500);
        Assert.False(agent.HasExited);
        Assert.Equal(0, kill(agent.Id, 2)); // SIGINT: what Ctrl+C sends
        Assert.True(agent.WaitForExit(10_000));
        // Exit code 0 shows the signal is handled as a normal stop.
        Assert.Equal(0, agent.ExitCode);
    }
}
