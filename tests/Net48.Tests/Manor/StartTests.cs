/*
 * Tests the setup program's start through its console entry points and its argument parser. Caught
 * swaps Console.Out and Console.Error for string writers around one call and puts them back in a
 * finally block, so a test can read the exit code and both streams; UninstallTests uses it too.
 * Parsed wraps Program.Parse and fails the test with the parser's own reason when no options come
 * back. The tests cover help, version, terms, notices, refusals with exit code 2, and whether
 * command lines the program writes for itself (machine setup, Apps & features values, shortcuts)
 * parse back into the options they came from.
 */
using Manor.Setup;
using Xunit;

namespace Net48.Tests.ManorSetup;

/// <summary>Manor.exe's start: its console verbs through Main (or the dispatch Main hands to), and its parser's rules.</summary>
public class StartTests
{
    /// <summary>Runs the start with the console caught: the exit code, what went to standard output and to standard error.</summary>
    internal static (int Code, string Out, string Err) Caught(Func<int> start)
    {
        // The current writers are saved first so the finally block can restore them even when
        // start throws; without that, later tests would write into a discarded StringWriter.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o); Console.SetError(e);
        // start() runs before either ToString in the tuple, so both strings hold everything the
        // run wrote.
        try { return (start(), o.ToString(), e.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    private static Options Parsed(params string[] args)
    {
        var (o, error) = Program.Parse(args);
        // The parser's error is the assertion message, so a refused line fails the test and shows
        // why.
        Assert.True(o is not null, error);
        return o!;
    }

    [Fact]
    public void HelpListsEveryVerbAndOption()
    {
        var help = Caught(() => Program.Main(["help"]));
        Assert.Equal(0, help.Code);
        foreach (var said in new[] { "setup", "open", "uninstall", "terms", "notices", "version", "account", "machine-setup", "machine-uninstall",
            "--yes", "--dry-run", "--force", "--accept-terms", "--hire", "--name", "--use", "--pace", "--developer-options", "--import",
            "--key", "--install-token", "--for-everyone", "--no-browser", "--keep-data", "--delete", "--after" })
            Assert.Contains(said, help.Out);
        // Tuple equality compares code, standard output and standard error, so --help must match
        // the help verb exactly, including an empty standard error.
        Assert.Equal(help, Caught(() => Program.Main(["--help"])));
    }

    [Fact]
    public void VersionSaysTheSetupsVersionAndTheReleasesItCarries()
    {
        var (code, said, _) = Caught(() => Program.Main(["version"]));
        Assert.Equal(0, code);
        Assert.StartsWith("Castellan setup 1.0.0" + Environment.NewLine, said);
        // The build carries the plain bundle where stubs/bundle/make-bundle.py wrote it (.cache/bundle).
        Assert.Contains(Bundle.Embedded() is null ? "It carries no releases." : "  Castellan 1.0.0" + Environment.NewLine + "  Quill 0.4.0", said);
    }

    [Fact]
    public void TermsShowsTheCarriedTermsWithTheirDateAndAddress()
    {
        var (code, said, _) = Caught(() => Program.Main(["terms"]));
        Assert.Equal(0, code);
        Assert.Equal(Terms.Text, said);
        // Effective must be exactly the word Effective, a space and a four-two-two digit date,
        // with nothing around it.
        Assert.Matches(@"^Effective \d{4}-\d{2}-\d{2}$", Terms.Effective);
        Assert.Contains(Terms.Url, said);
    }

    [Fact]
    public void NoticesShowsTheThirdPartyNotices()
    {
        var (code, said, _) = Caught(() => Program.Main(["notices"]));
        Assert.Equal(0, code);
        Assert.Contains("System.Text.Json", said);
        Assert.Contains("MIT License", said);
    }

    [Fact]
    public void SetupWithoutABundleSaysItCarriesNoReleasesAndExits2()
    {
        var sandbox = Path.Combine(Path.GetTempPath(), "manor-start-" + Guid.NewGuid().ToString("N"));
        // A null bundle is what Run gets when the build embeds none; the sandbox path is only
        // named here, so its absence afterwards shows the refusal created nothing.
        var (code, said, _) = Caught(() => Program.Run(Parsed("setup", "--yes"), Places.InSandbox(sandbox), null, Console.Out));
        Assert.Equal(2, code);
        Assert.Contains("This setup carries no releases", said);
        Assert.False(Directory.Exists(sandbox)); // nothing was written
    }

    [Fact]
    public void AnUnknownOptionOrVerbIsOneLineAndTheUsageWithExit2()
    {
        foreach (var (args, line) in new[] { (new[] { "setup", "--bogus" }, "Unknown option: --bogus"), (new[] { "bogus" }, "Unknown verb: bogus") })
        {
            var (code, said, err) = Caught(() => Program.Main(args));
            Assert.Equal(2, code);
            Assert.Equal("", said);
            // The refusal line, a blank line and the usage all go to standard error, and standard
            // output stays empty.
            Assert.StartsWith(line + Environment.NewLine + Environment.NewLine + Program.Usage, err);
        }
    }

    [Theory]
    [InlineData("--name")]                       // a value missing at the end
    [InlineData("--name", "--yes")]              // an option where the value should be
    [InlineData("--yes=1")]                      // a value on a flag
    [InlineData("--pace", "fast")]
    [InlineData("--developer-options", "maybe")]
    [InlineData("--after", "soon")]
    [InlineData("setup", "open")]                // two verbs
    public void AMalformedLineIsRefusedWithWhy(params string[] args)
    {
        // A malformed line yields null options and a non-empty reason instead of throwing.
        var (o, error) = Program.Parse(args);
        Assert.Null(o);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void EverySpellingOfAnOptionReadsTheSame()
    {
        // Both spellings below must equal this one object, so Assert.Equal passing here depends on
        // Options comparing by value.
        var expected = new Options
        {
            Verb = Verb.Setup, Yes = true, Everyone = true, Name = "Ann", Hire = ["a", "b", "c"],
            DeveloperOptions = false, KeepData = false, After = 42, Use = "gaming,developer",
        };
        // Repeated --hire values and comma lists add up to a, b, c; "off" and --delete both come
        // out false, and --everyone reads the same as --for-everyone.
        Assert.Equal(expected, Parsed("setup", "--name", "Ann", "--yes", "--everyone", "--hire", "a", "--hire=b,c",
            "--developer-options", "off", "--delete", "--after", "42", "--use", "gaming,developer"));
        // The verb may come after the options, a single dash and the name=value form both work,
        // and the hire list is split differently but ends the same.
        Assert.Equal(expected, Parsed("--for-everyone", "-name=Ann", "--yes", "--hire", "a,b", "--hire", "c", "setup",
            "--developer-options=off", "--delete", "--after=42", "--use=gaming,developer"));
        // An empty line is not refused; it parses with no verb.
        Assert.Null(Parsed().Verb);
    }

    [Fact]
    public void MachineSetupsCommandLineReadsBackIntoTheSameOptions()
    {
        var given = new Options { Verb = Verb.MachineSetup, AcceptTerms = true, Use = "gaming,developer", Pace = "gentle", Hire = ["scribe", "talvevo"] };
        // Round trip: MachineSetupArgs turns options into arguments, and parsing them must restore
        // every field; default options must give back only the verb.
        Assert.Equal(given, Parsed([.. EveryoneInstall.MachineSetupArgs(given)]));
        Assert.Equal(new Options { Verb = Verb.MachineSetup }, Parsed([.. EveryoneInstall.MachineSetupArgs(new Options())]));
    }

    [Fact]
    public void TheLinesWindowsRunsReadBackIntoTheirVerbs()
    {
        var places = Places.InSandbox(Path.Combine(Path.GetTempPath(), "manor-lines"));
        // What follows the quoted exe in an Apps & features line, or conhost's own --headless in a shortcut's.
        string[] After(string line, string exe) => line[(line.IndexOf(exe, StringComparison.Ordinal) + exe.Length + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var values = AppsEntry.Values(places, "1.0.0", 0, DateTime.Now).ToDictionary(v => v.Name, v => (string)v.Data.ToString()!);
        Assert.Equal(new Options { Verb = Verb.Uninstall }, Parsed(After(values["UninstallString"], places.SetupExe + "\"")));
        // The quiet line must also carry keep-data and yes, so it removes without asking and keeps
        // the data.
        Assert.Equal(new Options { Verb = Verb.Uninstall, KeepData = true, Yes = true }, Parsed(After(values["QuietUninstallString"], places.SetupExe + "\"")));
        Assert.Equal(new Options { Verb = Verb.Open }, Parsed(After(Shortcuts.For(places, "Castellan.lnk").Arguments, places.SetupExe + "\"")));
    }
}
