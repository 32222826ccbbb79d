/*
 * Runs uninstall and machine-uninstall end to end against a sandbox laid out like a finished
 * setup. xUnit builds a new instance per test, so each test gets its own GUID-named HKCU subtree
 * and temp folder, and Dispose deletes both. SetUp writes empty files at the paths Places names,
 * plus the Apps & features entry and an other-accounts note; Run parses a line, passes it to
 * Program.Run with the embedded bundle, and reads the console through StartTests.Caught.
 * AgainstTheRefusingExchequer runs the Python licence server in a child process for the length of
 * one job. At builds Places that differ only in Home, so PurgeRefusal's rules can be tried one by
 * one.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Manor.Setup;
using Microsoft.Win32;
using Xunit;

namespace Net48.Tests.ManorSetup;

/// <summary>
/// Manor.exe's uninstall and machine-uninstall through the start (Program.Run), in a sandbox laid out as a setup leaves it,
/// each with its own throwaway registry subtree; then the rules they rest on (PurgeRefusal, KeepsPlace).
/// </summary>
public class UninstallTests : IDisposable
{
    /// <summary>
    /// The checkout root is used to find the licence server's script.
    /// </summary>
    private static readonly string Repo = Checkout.Root;

    private readonly string subtree = $@"Software\Manor-Tests-{Guid.NewGuid():N}";
    private readonly string box = Path.Combine(Path.GetTempPath(), $"manor-uninstall-{Guid.NewGuid():N}");
    private readonly Places places;

    /// <summary>
    /// The registry path given to InSandbox lies inside the throwaway subtree, so whatever the run
    /// writes there is removed by Dispose.
    /// </summary>
    public UninstallTests() => places = Places.InSandbox(box, subtree + @"\Uninstall\Manor");

    public void Dispose()
    {
        // throwOnMissingSubKey is false because some tests never write to the registry.
        Registry.CurrentUser.DeleteSubKeyTree(subtree, throwOnMissingSubKey: false);
        if (Directory.Exists(box)) Directory.Delete(box, recursive: true);
    }

    /// <summary>
    /// Creates the parent folders first, so any path Places names can be written; the content is
    /// empty unless given.
    /// </summary>
    private static void Put(string file, string text = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    /// <summary>The sandbox as a setup leaves it: Castellan, Node, the carried releases, the setup's copy, its entry and note, and Quill hired.</summary>
    private void SetUp(string staff = """{"agents":[{"id":"quill","name":"Quill","release":{"kind":"node"}}]}""")
    {
        Put(places.ManorCli);
        Put(Path.Combine(places.App, "staff.json"), staff);
        Put(places.NodeExe);
        Put(Path.Combine(places.Carried, "carried.json"), "{}");
        Put(Path.Combine(places.Unpacked, "x"));
        Put(places.SetupExe);
        Put(places.Settings, """{"port":18585}""");
        Put(places.AgentCli("quill"));
        Put(Path.Combine(places.AgentHome("quill"), "notes.json"), "{}");
        // The Apps entry is written as setup writes it, so uninstall has a real entry to remove
        // and AppsEntry.Exists can check that it is gone.
        AppsEntry.Write(places.AppsKey, AppsEntry.Values(places, "1.0.0", 0, DateTime.Now));
        // Leaves a note in the other-accounts folder; after uninstall that folder must be empty.
        OtherAccounts.Write(places, false, "Ann");
    }

    private (int Code, string Said) Run(Options o)
    {
        var (code, said, _) = StartTests.Caught(() => Program.Run(o, places, Bundle.Embedded(), Console.Out));
        return (code, said);
    }

    /// <summary>Places in this sandbox with their home elsewhere, to be refused or not.</summary>
    private Places At(string home) => new() { Profile = box, Home = home, LocalAppData = places.LocalAppData, AppsKey = places.AppsKey,
        StartMenu = places.StartMenu, Desktop = places.Desktop, ProgramData = places.ProgramData, Temp = places.Temp, Sandbox = true };

    /// <summary>
    /// Only for lines that parse: Options is used without looking at the parser's error.
    /// </summary>
    private (int Code, string Said) Run(params string[] args) => Run(Program.Parse(args).Options!);

    [Fact]
    public void UninstallTakesCastellanItsStaffAndItsCopyAndKeepsTheData()
    {
        SetUp();
        var (code, said) = Run("uninstall", "--yes");
        Assert.True(code == 0, said);
        // The parent of Unpacked must go, not just the unpack folder itself; the message prints
        // the run's output when a folder is left.
        foreach (var gone in new[] { places.App, places.NodeDir, places.Carried, Path.GetDirectoryName(places.Unpacked)!, places.SetupDir, places.AgentApp("quill") })
            Assert.False(Directory.Exists(gone), gone + " is still there:\n" + said);
        Assert.False(AppsEntry.Exists(places.AppsKey));
        Assert.Empty(Directory.EnumerateFiles(OtherAccounts.Dir(places)));
        // Without --delete, settings and the agent's own notes stay in Home.
        Assert.True(File.Exists(places.Settings));
        Assert.True(File.Exists(Path.Combine(places.AgentHome("quill"), "notes.json")));
        Assert.Contains("uninstall done", File.ReadAllText(places.UninstallLog));
        Assert.Contains("Quill: its own uninstall", said);
        Assert.Contains("Your manor's settings and data are kept in " + places.Home, said);
    }

    [Fact]
    public void DeleteTakesTheDataTooUnlessPurgeRefusalRefusesIt()
    {
        SetUp();
        var (code, said) = Run("uninstall", "--delete", "--yes");
        Assert.True(code == 0, said);
        Assert.False(Directory.Exists(places.Home), said);
        Assert.False(Directory.Exists(places.AgentHome("quill")), said);

        // A home that isn't verifiably Castellan's: nothing at all is removed.
        var mine = At(Path.Combine(box, "Documents"));
        // This is the file checked at the end to show the refusal removed nothing, not even the
        // app's sources.
        Put(Path.Combine(mine.App, "src", "cli.ts"));
        (code, said, _) = StartTests.Caught(() => Program.Run(Program.Parse(["uninstall", "--delete", "--yes"]).Options!, mine, null, Console.Out));
        Assert.Equal(1, code);
        Assert.Contains("Nothing was removed: " + mine.Home + " is one of Windows' own folders.", said);
        Assert.True(File.Exists(mine.ManorCli));
    }

    [Fact]
    public void TalvevoStaysUnlessTheChoiceSaysItGoes()
    {
        SetUp("""{"agents":[{"id":"talvevo","name":"Talvevo","release":{"kind":"talvevo"}}]}""");
        Put(places.TalvevoExe);
        // With Talvevo's exe present and no choice given, TalvevoGoes answers true; after it is
        // removed below, it answers false.
        Assert.True(UninstallCommand.TalvevoGoes(places, null));
        // --yes answers the question with its default: Talvevo, free and on its own, stays.
        var (code, said) = Run("uninstall", "--yes");
        Assert.True(code == 0, said);
        Assert.True(File.Exists(places.TalvevoExe), said);
        // As the window hands it on, with Keep Talvevo unticked.
        SetUp("""{"agents":[{"id":"talvevo","name":"Talvevo","release":{"kind":"talvevo"}}]}""");
        (code, said) = Run(new Options { Verb = Verb.Uninstall, KeepData = true, KeepTalvevo = false });
        Assert.True(code == 0, said);
        Assert.False(Directory.Exists(Path.GetDirectoryName(places.TalvevoExe)), said);
        Assert.False(UninstallCommand.TalvevoGoes(places, null));
    }

    /// <summary>
    /// Runs the job with the licence stand-in (stubs/exchequer), which refuses everything, at the address it is handed and
    /// MANOR_EXCHEQUER_URL points at; the job's second argument says whether a request (as "POST /api/v1/activate") reached it.
    /// </summary>
    internal static void AgainstTheRefusingExchequer(Action<string, Func<string, bool>> job)
    {
        // The port was free when FreePort checked it; the server binds it once it starts.
        var port = FreePort();
        var said = new List<string>();
        using var exchequer = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(Repo, "stubs", "exchequer", "server.py")} {port}") { UseShellExecute = false, RedirectStandardError = true })!;
        // The lock is needed because ErrorDataReceived fires on another thread while Asked reads
        // the same list.
        exchequer.ErrorDataReceived += (_, e) => { if (e.Data is { } line) lock (said) said.Add(line); };
        exchequer.BeginErrorReadLine();
        bool Asked(string request) { lock (said) return said.Any(l => l.Contains(request)); }
        // The previous value is kept so the finally block can restore it; restoring null leaves
        // the variable unset again.
        var before = Environment.GetEnvironmentVariable("MANOR_EXCHEQUER_URL");
        var url = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("MANOR_EXCHEQUER_URL", url);
        try
        {
            // The job waits until the server accepts connections, so its first request does not
            // race the server's start.
            WaitForPort(port);
            job(url, Asked);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MANOR_EXCHEQUER_URL", before);
            // The server is killed even when an assertion in the job throws, so it never outlives
            // the test.
            exchequer.Kill();
        }
    }

    [Fact]
    public void TheLicensesPlaceIsAskedBackAndKeptWhenTheExchequerRefuses()
    {
        SetUp();
        // A held token in Home makes uninstall try to give the place back, which this server
        // refuses with 403.
        Put(Path.Combine(places.Home, "licence.json"), """{"token":"held-0123456789abcdef"}""");
        AgainstTheRefusingExchequer((_, _) =>
        {
            var (code, said) = Run("uninstall", "--yes");
            Assert.True(code == 0, said);
            Assert.Contains("The Exchequer answered HTTP 403, so this PC's place on its license wasn't given back", said);
            Assert.True(File.Exists(Path.Combine(places.Home, "licence.json")));
        });
    }

    [Fact]
    public void MachineUninstallTakesWhatSetupForEveryonePutOnThePcAndLeavesRemovedJson()
    {
        SetUp();
        Put(places.MachineSetupExe);
        Put(places.EveryoneFile, "{}");
        Put(Path.Combine(OtherAccounts.Dir(places), "ann.json"), "{}");
        AppsEntry.Write(places.MachineAppsKey, AppsEntry.MachineValues(places, "1.0.0", DateTime.Now), places.MachineRegistry);
        // A value under the machine Run key, which machine-uninstall must remove.
        using (var run = places.MachineRegistry.CreateSubKey(places.MachineRunKey)) run.SetValue(EveryoneInstall.RunValue, "x");
        var licence = Path.Combine(EveryoneInstall.LicenseFolder(places), "licence.json");
        Put(licence, """{"token":"held-0123456789abcdef"}""");
        var (code, said) = (0, "");
        // The lambda assigns the outer tuple, so the results can be checked after the server is
        // stopped.
        AgainstTheRefusingExchequer((_, _) => (code, said) = Run("machine-uninstall"));
        Assert.True(code == 0, said);
        foreach (var gone in new[] { places.MachineDir, OtherAccounts.Dir(places) }) Assert.False(Directory.Exists(gone), gone);
        // The place wasn't given back, so its record stays for a later uninstall to try again.
        Assert.Contains("wasn't given back", said);
        Assert.True(File.Exists(licence), said);
        Assert.False(places.ForEveryone);
        // machine-uninstall leaves its removed marker behind.
        Assert.True(File.Exists(places.RemovedFile));
        Assert.False(AppsEntry.Exists(places.MachineAppsKey, places.MachineRegistry));
        Assert.Null(AppsEntry.Read(places.MachineRunKey, EveryoneInstall.RunValue, places.MachineRegistry));
        // Each account's own manor is its own uninstall's.
        Assert.True(places.SetUp);
    }

    [Fact]
    public void PurgeRefusalRefusesWhatIsntVerifiablyCastellansHome()
    {
        // The profile with a trailing slash still counts as the user folder.
        Assert.EndsWith("is a drive's root.", At("/").PurgeRefusal());
        Assert.EndsWith("is your user folder.", At(box + "/").PurgeRefusal());
        Assert.EndsWith("is one of Windows' own folders.", At(Path.Combine(box, "AppData", "Local")).PurgeRefusal());
        var other = Path.Combine(box, "mine");
        // An empty folder is refused; a release.json whose id isn't manor is still refused, and
        // only id manor is accepted.
        Assert.EndsWith("holds none of Manor's files (settings.json, app\\release.json).", At(other).PurgeRefusal());
        Put(Path.Combine(other, "app", "release.json"), """{"id":"quill","version":"1.0.0"}""");
        Assert.NotNull(At(other).PurgeRefusal());
        Put(Path.Combine(other, "app", "release.json"), """{"id":"manor","version":"1.0.0"}""");
        Assert.Null(At(other).PurgeRefusal());
        Put(Path.Combine(box, "kept", "settings.json"), "{}");
        // settings.json alone is enough, and a .Manor folder under the profile is accepted even
        // when it holds nothing.
        Assert.Null(At(Path.Combine(box, "kept")).PurgeRefusal());
        Assert.Null(At(Path.Combine(box, ".Manor")).PurgeRefusal());
    }

    [Fact]
    public void KeepsPlaceSaysWhatStaysAndHowToGiveThePlaceBack()
    {
        // Nothing installed and nothing failed gives no message at all.
        Assert.Null(LicensePlace.KeepsPlace([], []));
        var one = LicensePlace.KeepsPlace(["Quill"], []);
        Assert.StartsWith("This PC keeps its place on the license: Quill is still installed here, and the license covers it.", one);
        Assert.EndsWith("Run the uninstall again from Settings > Apps: once the staff are gone, it gives the place back.", one);
        // A failure decides the advice even beside the caller's own.
        Assert.Contains("Quill, Ledger and Forge are still installed here, and the license covers them. Run the uninstall again", LicensePlace.KeepsPlace(["Quill"], ["Ledger", "Forge"]));
        Assert.EndsWith("Once they're uninstalled, install Castellan again and uninstall it, which gives the place back, or write to support@licensing.example.", LicensePlace.KeepsPlace([], ["Ledger", "Forge"]));
    }

    internal static int FreePort()
    {
        // Port 0 lets the OS choose the port; stopping the listener frees it for the server.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        try { return ((System.Net.IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    internal static void WaitForPort(int port)
    {
        // Tries to connect every 100 ms for up to 20 seconds; a refused connection throws
        // SocketException and leads to another try.
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(100))
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { }
        }
        throw new TimeoutException($"nothing listens on {port}");
    }
}
