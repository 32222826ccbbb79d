using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Manor.Setup;
using Xunit;

namespace Net48.Tests.ManorSetup;

/// <summary>
/// SetupWindow on the embedded bundle, shown under Xvfb (DISPLAY), driven through its own buttons, with
/// what the start hands it: SetupCommand's run on the real machine, in a sandbox, and the licence client.
/// </summary>
public class WindowTests
{
    /// <summary>The window as the start builds it, with the start's run (Program.Run's Command and Uninstall).</summary>
    private static SetupWindow Window(Places places, Bundle bundle, ExchequerClient exchequer, bool uninstall = false)
    {
        var machine = new RealMachine();
        var self = typeof(Program).Assembly.Location;
        var window = new SetupWindow(places, bundle, Program.Version, uninstall,
            (ui, chosen) => chosen.Verb == Verb.Uninstall ? new UninstallCommand(places, machine, ui, bundle, Program.Version, self).RunAsync(chosen)
                : new SetupCommand(places, machine, ui, bundle, Program.Version, self, RuntimeInformation.OSArchitecture,
                    RuntimeInformation.ProcessArchitecture, ManorName.ForThisUser()).RunAsync(chosen),
            exchequer, RuntimeInformation.OSArchitecture);
        window.Show();
        Pump(() => window.IsHandleCreated);
        return window;
    }

    /// <summary>Runs the window's messages until the condition holds (the flow's lines come back through them).</summary>
    private static void Pump(Func<bool> until, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            Assert.True(DateTime.UtcNow < deadline, "the window never got there");
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Application.DoEvents();
    }

    private static IEnumerable<Control> Within(Control c) => c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Within(child)));

    private static T Shown<T>(Control window, string text) where T : Control =>
        Within(window).OfType<T>().Single(c => c.Visible && c.Text == text);

    private static void Click(Control window, string button) => Shown<Button>(window, button).PerformClick();

    /// <summary>The box in the button's row.</summary>
    private static TextBox Beside(Control window, string button) => Shown<Button>(window, button).Parent.Controls.OfType<TextBox>().Single();

    private static string Texts(Control window) => string.Join("\n", Within(window).OfType<TextBox>().Select(b => b.Text));

    /// <summary>Runs the test on the embedded bundle in a sandbox of its own, removed after; installed: with Castellan as an earlier setup left it.</summary>
    private static void InSandbox(bool installed, Action<Places, Bundle> test)
    {
        var bundle = Bundle.Embedded();
        Assert.NotNull(bundle);
        var folder = Path.Combine(Path.GetTempPath(), "manor-window-" + Guid.NewGuid().ToString("N"));
        var places = Places.InSandbox(folder);
        try
        {
            if (installed) using (var zip = new ZipArchive(bundle!.OpenRelease(bundle.Manor))) zip.ExtractToDirectory(places.App);
            test(places, bundle!);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public void AnUpdateWalksFromWelcomeThroughTheTermsAndTheChoiceToTheRunItsStepsAndDone() => InSandbox(true, (places, bundle) =>
    {
        // This run updates Castellan, so it has no license, uses or staff pages.
        using var window = Window(places, bundle, ExchequerClient.For(new HttpClient()));
        Assert.Equal(SetupWindow.WelcomePage, window.Page);
        Assert.Contains("Castellan is set up here already", window.PageText);
        Assert.False(Within(window).OfType<Button>().Single(b => b.Text == "Back").Visible);
        Click(window, "Next");
        Assert.Equal(SetupWindow.TermsPage, window.Page);
        Assert.Equal(Manor.Setup.Terms.Text, window.TermsShown);
        Click(window, "Next"); // not until the terms are accepted
        Assert.Equal(SetupWindow.TermsPage, window.Page);
        Shown<CheckBox>(window, "I accept the license terms").Checked = true;
        Click(window, "Next");
        Assert.Equal(SetupWindow.ChoosePage, window.Page);
        Click(window, "Back");
        Assert.Equal(SetupWindow.TermsPage, window.Page);
        Click(window, "Next");
        Assert.Equal("What to set up", window.Heading);
        Assert.Contains("Install again what's installed already (to repair it)", window.Checkboxes);
        Assert.Contains("Castellan", window.PlanText);

        Click(window, "Set up");
        Assert.Equal(SetupWindow.RunningPage, window.Page);
        Assert.False(Shown<Button>(window, "Cancel").Enabled);
        // The flow's steps arrive through the window's IUiSink, numbered there.
        Pump(() => Texts(window).Contains("1. This PC: Windows on"));
        Pump(() => window.Page == SetupWindow.DonePage, 300);
        Assert.True(window.ExitCode == 0, Texts(window));
        Assert.Equal("Castellan is set up", window.Heading);
        Assert.Contains("2. Your license, which brings the staff:", Texts(window));
        Assert.Contains("Castellan is set up.", File.ReadAllText(places.SetupLog));
        Click(window, "Close");
        Pump(() => window.IsDisposed || !window.Visible);
    });

    [Fact]
    public void TheUninstallWindowsOnePageHandsItsChoiceToTheUninstall() => InSandbox(true, (places, bundle) =>
    {
        using var window = Window(places, bundle, ExchequerClient.For(new HttpClient()), uninstall: true);
        Assert.Equal("Uninstall Castellan", window.Heading);
        Assert.False(Within(window).OfType<Button>().Single(b => b.Text == "Back").Visible);
        Shown<CheckBox>(window, "Keep the settings and data of Castellan and its staff, for a later install").Checked = false;
        Click(window, "Uninstall");
        Pump(() => window.Page == SetupWindow.DonePage, 120);
        Assert.True(window.ExitCode == 0, Texts(window));
        Assert.Equal("Castellan is uninstalled", window.Heading);
        Assert.Contains("Their settings and data are gone too.", window.PageText);
        Assert.False(Directory.Exists(places.Home));
    });

    [Fact]
    public void TheLicensePageSaysWhyTheLicenceServiceRefusedAndLetsNothingPast()
    {
        const string refused = "This licence service grants nothing: it refuses every sign-in, code, key and token.";
        UninstallTests.AgainstTheRefusingExchequer((url, asked) => InSandbox(false, (places, bundle) =>
        {
            using var window = Window(places, bundle, new ExchequerClient(new HttpClient(), url));
            Click(window, "Next");
            window.Accept(true);
            Click(window, "Next");
            Assert.Equal(SetupWindow.LicensePage, window.Page);
            Assert.False(window.NextEnabled);

            var email = Beside(window, "Send the code");
            email.Text = "someone.example.com";
            Assert.False(Shown<Button>(window, "Send the code").Enabled); // no @, no code
            email.Text = "someone@example.com";
            Click(window, "Send the code");
            Pump(() => window.PageText.Contains(refused));
            Assert.True(asked("POST /api/v1/signin/start"));

            // The stand-in never sends a code: the code row is shown as it is once one has gone.
            typeof(SetupWindow).GetField("codeSent", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, true);
            window.LicenseChanged();
            Beside(window, "Sign in").Text = "123 456";
            int trials = 0;
            window.ConfirmTrial = () => ++trials > 1; // no at first: nothing is asked of the service
            Click(window, "Sign in");
            Assert.False(asked("POST /api/v1/signin/verify"));
            Click(window, "Sign in");
            Pump(() => asked("POST /api/v1/signin/verify") && window.PageText.Contains(refused) && Shown<Button>(window, "Sign in").Enabled);
            Assert.Equal(2, trials);

            var link = Shown<LinkLabel>(window, "I have a license key");
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
            Beside(window, "Enter").Text = "CASTELLAN-AAAAA-BBBBB-CCCCC-DDDDD";
            Click(window, "Enter");
            Pump(() => asked("POST /api/v1/activate") && Shown<Button>(window, "Enter").Enabled);
            Assert.Contains(refused, window.PageText);

            // No license, so Next stays off: nothing that needs one is chosen past this page.
            Assert.False(window.NextEnabled);
            Click(window, "Next");
            Assert.Equal(SetupWindow.LicensePage, window.Page);
            Assert.Null(LicenseFiles.Read(places));
        }));
    }
}
