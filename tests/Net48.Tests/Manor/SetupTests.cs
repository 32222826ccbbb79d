/*
 * Runs Manor.exe as a child process under Mono, with the tools in stubs/tools and the libraries in
 * stubs/bin found first, in a sandbox or a fake user profile. Each test then checks the exit code,
 * the output and the files and registry values left behind. The Manor helper clears the host's own
 * setup variables before applying a test's, so a test sees only what it sets. Later tests call
 * SetupPlan, Bundle and SetupCommand in-process to pin how carried and installed versions are
 * weighed, how a wrong checksum is refused, and how a refusing license service is reported.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Manor.Setup;
using Xunit;

namespace Net48.Tests.ManorSetup;

/// <summary>
/// Manor.exe's console setup, run as a user runs it: the exe carrying the plain bundle (.cache/bundle), started under Mono
/// with the stand-ins' environment (stubs/tools, stubs/bin), in a sandbox or a test folder of its own; then the rules it rests on.
/// </summary>
public class SetupTests
{
    private static readonly string Repo = Checkout.Root;

    /// <summary>
    /// Only a path; the setup or the test creates the folder.
    /// </summary>
    private static string NewFolder(string what) => Path.Combine(Path.GetTempPath(), $"manor-{what}-{Guid.NewGuid():N}");

    /// <summary>
    /// The sandbox variable confines the setup's places to box; HOME points there too, so Mono's
    /// registry files land inside it.
    /// </summary>
    private static Dictionary<string, string?> Sandbox(string box) => new() { ["MANOR_SETUP_SANDBOX"] = box, ["HOME"] = box };

    /// <summary>Manor.exe with these arguments, its standard input closed: the exit code, and all it said.</summary>
    private static (int Code, string Said) Manor(Dictionary<string, string?> env, params string[] args)
    {
        // Each argument, starting with the exe's own path, is quoted by CommandLine.Quote and
        // joined into one command line.
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { typeof(Program).Assembly.Location }.Concat(args).Select(CommandLine.Quote)))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "tools") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Repo, "stubs", "bin");
        // Lets Mono resolve Windows-style paths case-insensitively and with either slash.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        // Variables that would point the setup at the host's real places are dropped first; a null
        // value in env removes a variable as well.
        foreach (var name in new[] { "MANOR_SETUP_SANDBOX", "MANOR_HOME", "MANOR_EXCHEQUER_URL", "USERPROFILE", "LOCALAPPDATA", "ProgramData" }) info.EnvironmentVariables.Remove(name);
        foreach (var pair in env) if (pair.Value is null) info.EnvironmentVariables.Remove(pair.Key); else info.EnvironmentVariables[pair.Key] = pair.Value;
        using var p = Process.Start(info)!;
        // Closed at once, so any prompt reads end of input instead of waiting.
        p.StandardInput.Close();
        // Standard error drains in the background while standard output is read to its end, so
        // neither pipe fills and stalls the child.
        var err = p.StandardError.ReadToEndAsync();
        var said = p.StandardOutput.ReadToEnd();
        // Up to three minutes; the output so far becomes the failure message.
        Assert.True(p.WaitForExit(180_000), said);
        // Standard error is appended after standard output, so their interleaving is lost.
        return (p.ExitCode, said + err.Result);
    }

    [Fact]
    public void AdminHandsTheRestOfTheLineToPowerShellAndGivesBackItsExitCode()
    {
        // Everything after --admin is passed on to PowerShell, and its exit 3 must come back as
        // the exit code.
        var (code, said) = Manor(new(), "--admin", "-NoProfile", "-Command", "exit 3");
        Assert.True(code == 3, said);
    }

    [Fact]
    public void SetupInASandboxTakesEveryStepToItsLastLine()
    {
        var box = NewFolder("setup");
        // Made beforehand so setup finds a browser profile and writes a bookmark there, checked
        // near the end.
        var chrome = Directory.CreateDirectory(Path.Combine(box, "AppData", "Local", "Google", "Chrome", "User Data", "Default")).FullName;
        // --yes and --accept-terms answer every prompt; the remaining options are choices passed
        // on to the installer.
        var (code, said) = Manor(Sandbox(box), "setup", "--yes", "--accept-terms", "--hire", "quill", "--name", "Elm", "--use", "home,office", "--pace", "gentle");
        Assert.True(code == 0, said);
        var places = Places.InSandbox(box);
        Assert.True(File.Exists(Path.Combine(places.Home, "terms.json")), said);
        // The Node zip pinned for this machine's architecture is recorded in node-pin.txt.
        Assert.Equal(NodeRuntime.PinFor(RuntimeInformation.OSArchitecture)!.Zip, File.ReadAllText(Path.Combine(places.NodeDir, "node-pin.txt")).Trim());
        Assert.True(File.Exists(places.SetupExe));
        // Mono keeps the registry as XML files under HOME, and in a sandbox the uninstall entry
        // sits under its own key.
        var entry = File.ReadAllText(Path.Combine(box, ".mono", "registry", "CurrentUser", "software", "manor-setup-sandbox", "uninstall", "manor", "values.xml"));
        // Quotes appear as &quot; because the stored value is XML-escaped.
        Assert.Contains($"&quot;{places.SetupExe}&quot; uninstall --keep-data --yes", entry);
        // Castellan's installer ran on the placed Node, as a dry run in a sandbox, with the choices given.
        Assert.Contains("src/cli.ts install manor --name Elm --use home,office --pace gentle --local-ai --no-browser --dry-run", said);
        // {0} is swapped for the sandbox home before comparing, since the literal holds JSON
        // braces.
        Assert.Contains("""write {0}/settings.json as {"name":"Elm","port":18585,"use":["home","office"],"pace":"gentle"}""".Replace("{0}", places.Home), said);
        // The hire named with --hire is left in a pending file as a JSON list.
        Assert.Equal("""["quill"]""", File.ReadAllText(PendingHires.File(places)).Trim());
        // Carried releases are copied out alongside a manifest that names each file.
        Assert.Contains("\"file\": \"ledger-0.2.1.zip\"", File.ReadAllText(Path.Combine(places.Carried, Carried.Manifest)));
        Assert.True(File.Exists(Path.Combine(places.Carried, "quill-0.4.0.zip")));
        foreach (var link in new[] { places.StartMenuLink, places.DesktopLink })
            Assert.Contains($"Arguments=--headless \"{places.SetupExe}\" open", File.ReadAllText(link));
        Assert.Contains($"Started through {Page.Task(places)} if it doesn't answer", said);
        Assert.Contains("\"name\": \"Elm\"", File.ReadAllText(Path.Combine(chrome, "Bookmarks")));
        // The closing line must be the very last thing printed.
        Assert.EndsWith("Castellan is set up. Open it from the Start menu or the desktop: Castellan. Hire your manor's employees from its page. To remove it: Settings > Apps > Installed apps > Castellan > Uninstall.", said.TrimEnd());
    }

    [Fact]
    public void SetupInATestFolderInstallsCastellanAndBringsItsPageUp()
    {
        var folder = NewFolder("folder");
        var env = new Dictionary<string, string?>
        {
            ["HOME"] = folder, ["USERPROFILE"] = folder, ["LOCALAPPDATA"] = Path.Combine(folder, "AppData", "Local"),
            ["ProgramData"] = Path.Combine(folder, "ProgramData"), ["MANOR_HOME"] = Path.Combine(folder, "manor"), ["SCHTASKS_DIR"] = Path.Combine(folder, "tasks"),
        };
        // Places resolved from the same variables the child gets, so the checks look where it
        // installed.
        var places = Places.ForThisUser(name => env.TryGetValue(name, out var value) ? value : null);
        try
        {
            var (code, said) = Manor(env, "setup", "--yes", "--accept-terms", "--no-browser");
            Assert.True(code == 0, said);
            Assert.True(places.ManorInstalled, said);
            Assert.Equal("1.0.0", ReleaseInfo.ReadFrom(places.App)?.Version);
            Assert.True(File.Exists(places.StartMenuLink));
            Assert.Contains("Up (not opened: --no-browser).", said);
            // Again with --force: installed already, and installed again over itself.
            (code, said) = Manor(env, "setup", "--yes", "--accept-terms", "--no-browser", "--force");
            Assert.True(code == 0, said);
            Assert.Contains("1.0.0: installed already, and installed again (--force)", said);
        }
        finally
        {
            // The page the installer's task started: ended.
            var end = new ProcessStartInfo("python3", $"\"{Path.Combine(Repo, "stubs", "tools", "schtasks.exe")}\" /End /TN \"{Page.Task(places)}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            end.EnvironmentVariables["SCHTASKS_DIR"] = env["SCHTASKS_DIR"];
            using var p = Process.Start(end)!;
            p.WaitForExit();
        }
    }

    [Fact]
    public void TheLicenceServiceRefusesAKeyAndALicenceHeldHereAndHiresThatNeedALicenceWait()
    {
        // The body runs against a license service at the given URL that refuses everything; its
        // second argument is unused here.
        UninstallTests.AgainstTheRefusingExchequer((url, _) =>
        {
            var box = NewFolder("licence");
            var env = Sandbox(box);
            env["MANOR_EXCHEQUER_URL"] = url;
            // A refused key stops setup with exit 1 before any Node folder is made.
            var (code, said) = Manor(env, "setup", "--yes", "--accept-terms", "--key", "K-1");
            Assert.True(code == 1, said);
            Assert.Contains("This PC couldn't sign in with the license key given: This licence service grants nothing", said);
            Assert.EndsWith("Nothing was installed.", said.TrimEnd());
            Assert.False(Directory.Exists(Places.InSandbox(box).NodeDir));

            // A licence kept here that the service doesn't know is forgotten; the setup goes on without it.
            var held = NewFolder("held");
            // A license saved beforehand that the service doesn't recognize.
            LicenseFiles.Save(Places.InSandbox(held), new Granted("t-1", "h.eyJ0aWVyIjoid29ya3Nob3AifQ.s"));
            env = Sandbox(held);
            env["MANOR_EXCHEQUER_URL"] = url;
            (code, said) = Manor(env, "setup", "--yes", "--accept-terms");
            Assert.True(code == 0, said);
            Assert.Contains("This PC's earlier sign-in no longer works: its place on the license was given back.", said);
            Assert.Null(LicenseFiles.Read(Places.InSandbox(held)));

            // Without a key, Forge (a Workshop hire) waits for a licence; a dry run says so and changes nothing.
            (code, said) = Manor(Sandbox(NewFolder("waits")), "setup", "--yes", "--accept-terms", "--hire", "forge", "--dry-run");
            Assert.True(code == 0, said);
            Assert.Contains("Forge comes with a license, and this PC holds none yet", said);
            Assert.EndsWith("--dry-run: nothing was changed.", said.TrimEnd());
        });
    }

    [Fact]
    public void ForEveryoneSetsThePcUpThenEachAccountAtItsFirstSignIn()
    {
        var box = NewFolder("everyone");
        // --for-everyone sets up the machine and this account, and leaves an account step for the
        // others.
        var (code, said) = Manor(Sandbox(box), "setup", "--for-everyone", "--yes", "--accept-terms", "--use", "home", "--hire", "quill");
        Assert.True(code == 0, said);
        var places = Places.InSandbox(box);
        Assert.Equal(new[] { "quill" }, EveryoneInstall.Read(places)!.Hire);
        // The run entry starts the machine-wide setup exe with the account verb.
        Assert.Contains($"&quot;{places.MachineSetupExe}&quot; account", File.ReadAllText(Path.Combine(box, ".mono", "registry", "CurrentUser", "software", "manor-setup-sandbox", "uninstall", "run", "values.xml")));
        Assert.True(File.Exists(places.MachineStartMenuLink) && File.Exists(places.EveryoneAccount));
        Assert.Contains("Castellan is set up for this account, and every other account on this PC gets its own manor at its first sign-in.", said);

        // The machine part alone (what the administrator's prompt runs), then the account's sign-in with its choices.
        var pc = NewFolder("machine");
        // Also shows that the --name=value form of an option is accepted.
        Assert.Equal(0, Manor(Sandbox(pc), "machine-setup", "--accept-terms", "--use=office").Code);
        (code, said) = Manor(Sandbox(pc), "account");
        Assert.True(code == 0, said);
        var log = File.ReadAllText(Places.InSandbox(pc).SetupLog);
        Assert.Contains("for: this account, by the Everyone install", log);
        Assert.Contains("install manor --use office --local-ai --no-browser --dry-run", log);
        Assert.True(File.Exists(Places.InSandbox(pc).EveryoneAccount), log);
    }

    [Fact]
    public void WithoutTheTermsAcceptedNothingIsInstalled()
    {
        var box = NewFolder("terms");
        // No --accept-terms and a closed standard input: the terms can't be accepted, so setup
        // exits 1.
        var (code, said) = Manor(Sandbox(box), "setup");
        Assert.Equal(1, code);
        Assert.EndsWith("Nothing was installed: Castellan is set up once its license terms are accepted. Read them (setup.exe terms), then run the setup again; --accept-terms accepts them without asking.", said.TrimEnd());
        // Neither the terms record nor the Node folder may exist.
        Assert.False(File.Exists(Path.Combine(Places.InSandbox(box).Home, "terms.json")) || Directory.Exists(Places.InSandbox(box).NodeDir));
    }

    /// <summary>
    /// $$ keeps single braces literal while {{...}} interpolates.
    /// </summary>
    private static string Card(string id, string version) => $$"""{"id":"{{id}}","name":"{{id}}","version":"{{version}}"}""";

    [Fact]
    public void ThePlanWeighsWhatIsCarriedAgainstWhatIsInstalledAndSaysItToTheInstaller()
    {
        // Relies on the bundle carrying quill 0.4.0 and ledger 0.2.1, with manor at 1.0.0.
        var bundle = Bundle.FromFolder(Path.Combine(Repo, ".cache", "bundle"))!;
        var places = Places.InSandbox(NewFolder("plan"));
        var fetchable = new Dictionary<string, string> { ["forge"] = "Forge" };
        // Nothing here: Castellan to install; a carried hire named now is hired, the other carried; a fetchable one not named isn't fetched.
        var plan = SetupPlan.Make(bundle, places, false, ["quill"], fetchable: fetchable, importName: "Ann");
        Assert.Equal(Decision.Install, plan.Manor.Decision);
        Assert.Equal("Hire Carry", string.Join(" ", plan.Agents.Select(a => a.Decision)));
        Assert.Empty(plan.Fetched);
        Assert.Null(plan.ImportName);
        // With no release files given, only manor is listed; false leaves off --dry-run.
        Assert.Equal(new[] { "cli.ts", "install", "manor", "--local-ai", "--no-browser" }, plan.InstallerArgs("cli.ts", new Dictionary<string, string>(), false));

        // A newer Castellan stays; an older Ledger is updated from its file; a fetchable hire named is downloaded.
        Directory.CreateDirectory(places.App);
        File.WriteAllText(Path.Combine(places.App, "release.json"), Card("manor", "2.0.0"));
        Directory.CreateDirectory(places.AgentApp("ledger"));
        File.WriteAllText(Path.Combine(places.AgentApp("ledger"), "release.json"), Card("ledger", "0.1.0"));
        // developerOptions false later shows up as --developer-options off.
        plan = SetupPlan.Make(bundle, places, false, ["forge"], developerOptions: false, fetchable: fetchable);
        Assert.Equal(Decision.Keep, plan.Manor.Decision);
        Assert.Equal("Carry Update", string.Join(" ", plan.Agents.Select(a => a.Decision)));
        Assert.Equal(new[] { ("forge", "Forge") }, plan.Fetched);
        // Ledger's mapped file follows --from, and forge is named because it was fetched; true
        // adds --dry-run at the end.
        Assert.Equal(new[] { "cli.ts", "install", "ledger", "forge", "--from", "l.zip", "--developer-options", "off", "--rehire-later", "--local-ai", "--no-browser", "--dry-run" },
            plan.InstallerArgs("cli.ts", new Dictionary<string, string> { ["ledger"] = "l.zip" }, true));

        // A newer Ledger stays: its older file isn't sent, and with Castellan newer too there is nothing to install.
        File.WriteAllText(Path.Combine(places.AgentApp("ledger"), "release.json"), Card("ledger", "9.0.0"));
        plan = SetupPlan.Make(bundle, places, false);
        Assert.Equal("Carry Keep", string.Join(" ", plan.Agents.Select(a => a.Decision)));
        // Keep for both means nothing remains to install.
        Assert.False(plan.AnythingToInstall);
    }

    [Fact]
    public void AReleaseWhoseSha256IsNotItsOwnIsRefusedAndNotLeftBehind()
    {
        // q.zip is listed with the good bytes' hash, so its own bytes fail the check.
        byte[] good = Encoding.UTF8.GetBytes("castellan"), bad = Encoding.UTF8.GetBytes("quill");
        // Lowercase hex, the form used in the sums text.
        string Sha(byte[] b) { using var sha = SHA256.Create(); return string.Concat(sha.ComputeHash(b).Select(x => x.ToString("x2"))); }
        var files = new Dictionary<string, byte[]> { ["c.zip"] = good, ["q.zip"] = bad };
        // Parse takes the manifest, the sums text, and a way to open each carried file by name.
        var bundle = Bundle.Parse($$"""{"manor":{"id":"manor","version":"1.0.0","file":"c.zip"},"agents":[{"id":"quill","version":"0.4.0","file":"q.zip"}]}""",
            $"{Sha(good)}  c.zip\n{Sha(good)}  q.zip\n", name => new MemoryStream(files[name]));
        bundle.Verify(bundle.Manor);
        var refused = Assert.Throws<InvalidDataException>(() => bundle.Verify(bundle.Agents[0]));
        // The refusal names both the actual hash and the listed one.
        Assert.Contains($"q.zip in this setup doesn't match its SHA-256 (it is {Sha(bad)}, and SHA256SUMS.txt says {Sha(good)})", refused.Message);
        var folder = NewFolder("verify");
        Assert.Throws<InvalidDataException>(() => bundle.WriteOut(bundle.Agents[0], folder));
        // No q.zip may be left after a refused write.
        Assert.False(File.Exists(Path.Combine(folder, "q.zip")));
    }

    /// <summary>
    /// Answers every request with 403 and the given JSON body, so no network is used.
    /// </summary>
    private sealed class Refusing(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task ARefusedKeySaysWhyAndWhoHoldsTheLicenceAndStops()
    {
        async Task<(int Code, string Said, Places Places)> SetUpWith(string refusal)
        {
            var places = Places.InSandbox(NewFolder("refused"));
            var said = new StringWriter();
            // Built directly so the license client can be replaced; input is empty and the Ui
            // writes to a StringWriter.
            var command = new SetupCommand(places, new RealMachine(), new Ui(said, TextReader.Null, false), Bundle.FromFolder(Path.Combine(Repo, ".cache", "bundle")),
                "1.0.0", "Manor.exe", Architecture.X64, Architecture.X64, "Ann")
            { Exchequer = new ExchequerClient(new HttpClient(new Refusing(refusal)), "http://exchequer.invalid") { Hardware = () => null } };
            int code = await command.RunAsync(new Options { Verb = Verb.Setup, Yes = true, AcceptTerms = true, Key = "K-1" });
            return (code, said.ToString(), places);
        }

        // The refusal's message and the device names both reach the output.
        var (code, said, places) = await SetUpWith("""{"error":"full","message":"Every place on this license is taken.","devices":[{"id":"1","name":"Den"},{"id":"2","name":"Study"}]}""");
        Assert.Equal(1, code);
        Assert.Contains("This PC couldn't sign in with the license key given: Every place on this license is taken.", said);
        Assert.Contains("The license is on Den and Study. Uninstall Castellan from one of them", said);
        // The log records the refusal's error code.
        Assert.Contains("license: full", File.ReadAllText(places.SetupLog));
        Assert.False(Directory.Exists(places.NodeDir));
        // A message that isn't text: the plain one.
        (_, said, _) = await SetUpWith("""{"error":"full","message":5}""");
        Assert.Contains("The license service answered HTTP 403. Try again in a minute.", said);
    }
}
