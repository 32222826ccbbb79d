/*
 * A WinForms wizard that drives either a setup or an uninstall. Each page is rebuilt from scratch
 * by Show, which reads shared state such as the page number, the license held and the ticked uses
 * and hires. NextPage and PreviousPage chain the pages together, skipping the license, uses and
 * staff pages when they don't apply. The license page signs this PC in through the exchequer
 * client and saves the grant before the wizard moves on. The final Next packs the choices into
 * Options and hands them to the run delegate on a pool thread, and the IUiSink methods post each
 * step's line back to the UI thread until the Done page shows the exit code.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Manor.Setup;

/// <summary>
/// Castellan's setup and uninstall, as a window: the flow runs underneath, on a thread of its
/// own, and every step's line arrives here by way of Ui.ForWindow.
/// </summary>
internal sealed partial class SetupWindow : Form, IUiSink
{
    private readonly Places places;
    private readonly Bundle? bundle;
    private readonly string version;
    private readonly Func<Ui, Options, Task<int>> run;
    private readonly bool uninstall;

    private readonly Label heading, subheading;
    private readonly Panel body;
    private readonly Button back, next, cancel;
    private readonly TextBox termsText;
    private readonly CheckBox acceptTerms;
    private readonly bool offerOpen;
    private readonly CheckBox again;
    private readonly TextBox plan;
    private readonly RadioButton paceGentle, paceFull;
    private readonly TextBox nameBox;
    private readonly CheckBox keepData, keepTalvevo;
    /// <summary>
    /// Cached answer for TalvevoGoes: null means it hasn't been asked yet, so the UninstallCommand
    /// call runs at most once for the window's lifetime.
    /// </summary>
    private bool? talvevoGoes;

    // Talvevo is free and works on its own, without Castellan's license: the uninstall may keep it.
    private bool TalvevoGoes => talvevoGoes ??= UninstallCommand.TalvevoGoes(places, bundle!);

    /// <summary>
    /// Cache behind guide. It is set back to null after a license is saved (SignInWith,
    /// LicenseChanged), so the next read builds the guide again against the new license.
    /// </summary>
    private HiringGuide? guideNow;
    /// <summary>
    /// Without a bundle, or during an uninstall, the guide is empty. Otherwise it is built from the
    /// bundle with predicates for what is installed already: one path for the IsTalvevo release, an
    /// AgentCli file check for the others, plus the held license.
    /// </summary>
    private HiringGuide guide => guideNow ??= bundle == null || uninstall
        ? new HiringGuide()
        : HiringGuide.From(bundle,
            r => r.IsTalvevo ? TalvevoHere.Find(places).Installed : File.Exists(places.AgentCli(r.Id)),
            Held, id => File.Exists(places.AgentCli(id)));
    /// <summary>
    /// Calls LicenseFiles.Read on every access rather than caching, so a license saved moments ago
    /// is seen by the next read (for example by LicenseButtons' Next check).
    /// </summary>
    private HeldLicense? Held => LicenseFiles.Read(places);
    private readonly TextBox progress;
    private readonly Label stepNow;
    private readonly ProgressBar bar;
    private readonly ExchequerClient? exchequer;
    private readonly Architecture os;
    private string? installToken;
    private readonly bool licensedAtStart;
    private bool signingIn;
    private readonly TextBox emailBox;
    private readonly Button sendCode;
    private readonly TextBox codeBox;
    private readonly Button signIn;
    private readonly TextBox keyBox;
    private readonly Button enterKey;
    private readonly Label licenseSaid;
    private bool codeSent;
    /// <summary>
    /// The email a code was last asked for, and when a new one may be asked. It only holds the send
    /// button while the email box still holds this email, compared ignoring case.
    /// </summary>
    private (string Email, DateTimeOffset RetryAt)? codeWait;
    private readonly System.Windows.Forms.Timer codeTimer;
    private bool keyShown;
    /// <summary>
    /// Built lazily on the uses page and kept across page rebuilds, so ticks survive Back and Next;
    /// ids compare ignoring case.
    /// </summary>
    private readonly Dictionary<string, CheckBox> useBoxes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Use ids in the order they were ticked; unticking removes one and ticking appends it again.
    /// </summary>
    private readonly List<string> usesTicked = [];
    private readonly Dictionary<string, CheckBox> hireBoxes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The comma-joined uses the staff ticks were last set from. It starts empty, so the first
    /// staff visit with any use chosen differs from it and applies the suggestions.
    /// </summary>
    private string ticksFor = "";

    /// <summary>
    /// The numbers are not the order the wizard runs in: NextPage and PreviousPage map most moves
    /// explicitly, and only their default arms step by one (ChoosePage 1 to RunningPage 2,
    /// RunningPage 2 to DonePage 3).
    /// </summary>
    internal const int WelcomePage = 0, ChoosePage = 1, RunningPage = 2, DonePage = 3,
        UsesPage = 4, StaffPage = 5, TermsPage = 6, LicensePage = 7;
    private int page;
    private bool running;
    private int? exitCode;

    /// <summary>
    /// Asked (temporarily replaced by the tests) before signing in starts a trial for an email
    /// with no license yet.
    /// </summary>
    internal Func<bool> ConfirmTrial = () => true;

    /// <summary>
    /// True only for a setup that has a bundle, on a PC where the manor isn't installed yet;
    /// AsksUse and Hiring each narrow it further.
    /// </summary>
    internal bool NewManor => !uninstall && bundle != null && !places.ManorInstalled;
    internal bool AsksUse => NewManor && guide.Uses.Count > 0;
    internal bool Hiring => AsksUse && guide.Any;

    /// <summary>
    /// Keeps tick order but drops ids the current guide no longer lists, since the guide can be
    /// rebuilt after a sign-in.
    /// </summary>
    private List<string> ChosenUses => usesTicked.Where(id => guide.Uses.Any(u => u.Id == id)).ToList();

    /// <summary>
    /// Hire boxes exist only once the staff page has been shown, so before that, or when not
    /// Hiring, this is empty. A box left ticked for staff no longer offered for the chosen uses
    /// doesn't count.
    /// </summary>
    private List<string> ChosenHires => Hiring
        ? guide.Offered(ChosenUses).Where(h => hireBoxes.TryGetValue(h.Id, out var box) && box.Checked).Select(h => h.Id).ToList()
        : [];

    /// <summary>
    /// Uses licensedAtStart rather than the current license, so signing in on the license page
    /// keeps that page in the route both ways.
    /// </summary>
    internal bool AsksLicense => NewManor && exchequer != null && !licensedAtStart;

    /// <summary>
    /// Example: a new manor with an exchequer, no license at start, uses and staff on offer runs
    /// Welcome, Terms, License, Uses, Staff, Choose; with no exchequer and no uses it runs Welcome,
    /// Terms, Choose.
    /// </summary>
    internal int NextPage(int from) => from switch
    {
        WelcomePage => TermsPage,
        TermsPage => AsksLicense ? LicensePage : AsksUse ? UsesPage : ChoosePage,
        LicensePage => AsksUse ? UsesPage : ChoosePage,
        UsesPage => Hiring ? StaffPage : ChoosePage,
        StaffPage => ChoosePage,
        _ => from + 1,
    };

    /// <summary>
    /// Mirrors NextPage, so Back from Choose lands on the last page actually asked. The default arm
    /// is never reached by the Back button, which Show hides on Welcome, Running and Done.
    /// </summary>
    internal int PreviousPage(int from) => from switch
    {
        ChoosePage => Hiring ? StaffPage : AsksUse ? UsesPage : AsksLicense ? LicensePage : TermsPage,
        StaffPage => UsesPage,
        UsesPage => AsksLicense ? LicensePage : TermsPage,
        LicensePage => TermsPage,
        TermsPage => WelcomePage,
        _ => from - 1,
    };

    /// <summary>
    /// 1 when no run has finished, for example when the window was closed before Set up.
    /// </summary>
    public int ExitCode => exitCode ?? 1;

    public SetupWindow(Places places, Bundle? bundle, string version, bool uninstall,
        Func<Ui, Options, Task<int>> run, ExchequerClient? exchequer = null,
        Architecture os = Architecture.X64, string? installToken = null, bool noBrowser = false)
    {
        this.places = places;
        this.bundle = bundle;
        this.version = version;
        this.uninstall = uninstall;
        this.run = run;
        this.exchequer = exchequer;
        this.os = os;
        this.installToken = installToken;
        // Read once here. AsksLicense depends on it, and would otherwise flip to false the moment
        // a sign-in succeeds.
        licensedAtStart = Held?.CoversStaff == true;
        offerOpen = !noBrowser;
        Text = uninstall ? "Uninstall Castellan" : "Castellan setup";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10);
        ClientSize = new Size(860, 620);
        MinimumSize = new Size(600, 480);
        StartPosition = FormStartPosition.CenterScreen;
        // The icon comes from an embedded resource; if the stream isn't found the form keeps its
        // default icon.
        using (var icon = typeof(SetupWindow).Assembly.GetManifestResourceStream("manor.ico"))
            if (icon != null) Icon = new Icon(icon);

        heading = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 15F), Margin = new Padding(0, 0, 0, 4) };
        subheading = new Label { AutoSize = true, Font = new Font("Segoe UI", 9.5F), ForeColor = SystemColors.GrayText };
        var head = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(24, 20, 24, 4), WrapContents = false,
        };
        head.Controls.AddRange([heading, subheading]);

        body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 24, 12) };

        back = new Button { Text = "Back", AutoSize = true, MinimumSize = new Size(88, 30) };
        next = new Button { Text = "Next", AutoSize = true, MinimumSize = new Size(88, 30) };
        cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(88, 30) };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 10, 16, 14),
        };
        // A right-to-left flow shows these as Back, Next, Cancel from the left, with Cancel at the
        // right edge.
        buttons.Controls.AddRange([cancel, next, back]);
        var line = new Label { Dock = DockStyle.Bottom, Height = 1, BackColor = SystemColors.ControlDark };

        termsText = ReadOnlyBox();
        acceptTerms = new CheckBox
        {
            Text = "I accept the license terms", AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 10, 0, 0),
        };

        again = new CheckBox { Text = "Install again what's installed already (to repair it)", AutoSize = true };
        plan = ReadOnlyBox();
        paceGentle = new RadioButton
        {
            Text = "Go easy on this PC (recommended)", Checked = true, AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 4, 0, 0),
        };
        paceFull = new RadioButton
        {
            Text = "Full speed", AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 4, 0, 0),
        };
        nameBox = new TextBox { Width = 320, Font = new Font("Segoe UI", 10F), MaxLength = ManorName.Longest,
            Margin = new Padding(0, 2, 0, 8) };
        nameBox.Text = ManorName.Suggested(ManorName.ForThisUser());
        keepData = new CheckBox
        {
            Text = "Keep the settings and data of Castellan and its staff, for a later install",
            Checked = true, AutoSize = true,
        };
        keepTalvevo = new CheckBox
        {
            Text = "Keep Talvevo: it's free, and works on its own", Checked = true,
            AutoSize = true, Margin = new Padding(0, 14, 0, 0),
        };

        progress = ReadOnlyBox();
        stepNow = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 10F) };
        bar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Dock = DockStyle.Top, Height = 6 };

        // Each label's wrap width is fixed from TextWidth when a page is built, so a width change
        // rebuilds the current page. Height-only changes, and changes before the handle exists,
        // are skipped: the constructor's own Show builds the first page.
        int shownWidth = 0;
        body.SizeChanged += (_, _) =>
        {
            if (body.ClientSize.Width == shownWidth || !IsHandleCreated) return;
            shownWidth = body.ClientSize.Width;
            Show(page);
        };

        // WinForms docks controls in reverse of the order they are added, so head and buttons take
        // their edges first, the line sits just above the buttons, and body fills what is left.
        Controls.Add(body);
        Controls.Add(line);
        Controls.Add(buttons);
        Controls.Add(head);
        AcceptButton = next;

        back.Click += (_, _) => Show(PreviousPage(page));
        next.Click += async (_, _) => await NextAsync();
        cancel.Click += (_, _) => Close();
        // While the flow runs, the Cancel button is disabled by Show; this also stops the title
        // bar's close and Alt+F4, explaining why with a message box.
        FormClosing += (_, e) =>
        {
            if (!running) return;
            e.Cancel = true;
            MessageBox.Show(this, uninstall
                    ? "Castellan is being uninstalled: wait for it to finish."
                    : "Castellan is being set up: wait for it to finish.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        again.CheckedChanged += (_, _) => ShowPlan();
        // Only the terms page lets the box drive Next; elsewhere its state is read later, by Show
        // and Chosen.
        acceptTerms.CheckedChanged += (_, _) => { if (page == TermsPage) next.Enabled = acceptTerms.Checked; };

        emailBox = new TextBox { Width = 300, Font = new Font("Segoe UI", 10F), PlaceholderText = "you@example.com" };
        sendCode = new Button { Text = "Send the code", AutoSize = true, MinimumSize = new Size(120, 30) };
        codeBox = new TextBox { Width = 140, Font = new Font("Segoe UI", 10F), PlaceholderText = "123456", MaxLength = 12 };
        signIn = new Button { Text = "Sign in", AutoSize = true, MinimumSize = new Size(120, 30) };
        keyBox = new TextBox { Width = 360, Font = new Font("Consolas", 10F), MaxLength = 64, PlaceholderText = "CASTELLAN-XXXXX-XXXXX-XXXXX-XXXXX" };
        enterKey = new Button { Text = "Enter", AutoSize = true, MinimumSize = new Size(88, 30) };
        licenseSaid = new Label { AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
        codeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        sendCode.Click += async (_, _) => await SendCodeAsync();
        signIn.Click += async (_, _) => await SignInAsync();
        enterKey.Click += async (_, _) => await EnterKeyAsync();
        // These handlers recompute the license buttons only on the license page, since
        // LicenseButtons also sets Next and Back, which other pages manage themselves.
        emailBox.TextChanged += (_, _) => { if (page == LicensePage) LicenseButtons(); };
        // The timer runs only while a send wait is pending; LicenseButtons switches it off once
        // the countdown reaches zero, and each tick refreshes the "in N s" text.
        codeTimer.Tick += (_, _) => { if (page == LicensePage) LicenseButtons(); };
        Disposed += (_, _) => codeTimer.Dispose();
        codeBox.TextChanged += (_, _) => { if (page == LicensePage) LicenseButtons(); };
        keyBox.TextChanged += (_, _) => { if (page == LicensePage) LicenseButtons(); };
        // Replaces the always-yes default with a Yes/No box whose default button is Yes.
        ConfirmTrial = () => MessageBox.Show(this,
            "If this email has no Castellan license yet, signing in starts your 7-day free trial now: " +
            "its 7 days start today, whether or not you use them.\n\nAn email that has a license just signs this PC in to it.\n\nSign in?",
            "Start the trial?", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1)
            == DialogResult.Yes;
        // Builds the first page before the handle exists; the SizeChanged handler rebuilds it once
        // the real width is known.
        Show(WelcomePage);
    }

    private static TextBox ReadOnlyBox() => new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9.5F), WordWrap = true, TabStop = false,
    };

    /// <summary>The width to word-wrap body text to.</summary>
    private int TextWidth => Math.Max(Px(320), body.ClientSize.Width - body.Padding.Horizontal
        - SystemInformation.VerticalScrollBarWidth - Px(8));
    /// <summary>
    /// Scales a 96-DPI length to this window's DPI: at 144 DPI, Px(320) is 480.
    /// </summary>
    private int Px(int at96) => (int)Math.Round(at96 * DeviceDpi / 96.0);

    /// <summary>
    /// Rebuilds the body for a page. It clears the body and resets the shared button state first,
    /// so each branch only sets what differs. The terms, license and running branches dock straight
    /// into the body and return early; the others fill the scrolling flow panel that is added at
    /// the end.
    /// </summary>
    private void Show(int to)
    {
        page = to;
        body.SuspendLayout();
        // These two labels are reused across rebuilds, so their wrap width is refreshed on every
        // call.
        stepNow.MaximumSize = licenseSaid.MaximumSize = new Size(TextWidth, 0);
        body.Controls.Clear();
        var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        // Back never shows during an uninstall, and never on the welcome, running or done pages.
        back.Visible = !uninstall && page is ChoosePage or UsesPage or StaffPage or TermsPage or LicensePage;
        cancel.Text = page == DonePage ? "Close" : "Cancel";
        cancel.Enabled = !running;
        next.Visible = true; next.Enabled = true; back.Enabled = true;

        if (uninstall && page == WelcomePage)
        {
            heading.Text = "Uninstall Castellan";
            subheading.Text = "Castellan " + version + ", for " + Environment.UserName;
            content.Controls.Add(Body("This removes Castellan, and the staff it installed, from this PC: each one's program, its sign-in task and its page, the Start menu and desktop shortcuts, and Castellan's entry in Settings > Apps. An employee you had before Castellan stays installed.", 16));
            content.Controls.Add(keepData);
            content.Controls.Add(Body("Kept, a later setup picks up where these leave off: each employee's settings, and what they've learned and saved. Not kept, they're deleted too.", 0));
            // The keep box and its note only appear when TalvevoGoes is true; otherwise Chosen
            // sends KeepTalvevo as null.
            if (TalvevoGoes)
            {
                content.Controls.Add(keepTalvevo);
                content.Controls.Add(Body("Talvevo, which finds duplicate photos and videos, is free: kept, it stays installed with its settings, and keeps working without a Castellan subscription. The rest of Castellan's staff go.", 0));
            }
            next.Text = "Uninstall";
        }
        else if (page == WelcomePage)
        {
            heading.Text = "Set up Castellan";
            subheading.Text = "Castellan " + (bundle?.Manor.Version ?? version) + ", for " + Environment.UserName;
            content.Controls.Add(Body("Castellan keeps your manor: the home page of your staff on this PC: who's at work, starting and stopping them, and each one's own page. They work here, on this machine, and keep their work here."));
            if (bundle == null)
            {
                content.Controls.Add(Body("This setup carries no releases (it was built without Manor's release tool), so it has nothing to set up."));
                // With nothing carried there is nothing to run, so only Cancel is left.
                next.Visible = false;
            }
            else
            {
                content.Controls.Add(Body("It sets up Castellan for " + Environment.UserName + ". Your manor's employees are hired from its page, and the first of them here."));
                content.Controls.Add(Body("No administrator rights are needed: everything goes in " + places.Profile +
                    ". Downloaded: Node, which Castellan and its staff run on (from nodejs.org, checked twice), and the staff you hire, with this PC's license."));
                if (places.ManorInstalled) content.Controls.Add(Body("Castellan is set up here already: this updates it, and repairs what's missing. Its settings and each employee's data stay as they are."));
                content.Controls.Add(Body(AsksLicense
                    ? "Next come Castellan's license terms, to read and accept, and then this PC signs in with your email: " +
                      "the one you used on hallkeeper.example."
                    : "Next come Castellan's license terms, to read and accept."));
                if (AsksUse) content.Controls.Add(Body(Hiring
                    ? "Then it asks what you use this PC for, and suggests its first staff from that: each with what it does, and whether " +
                      "it works on its own or with you. You choose who to hire now."
                    : "Then it asks what you use this PC for: Castellan suggests its staff from that."));
                if (NewManor) content.Controls.Add(Body("Last, how hard your staff may work while you use this PC."));
                next.Text = "Next";
            }
        }
        else if (page == TermsPage)
        {
            heading.Text = "License terms";
            subheading.Text = "Castellan's EULA. " + Setup.Terms.Effective + "; also at " + Setup.Terms.Url + ".";
            termsText.Font = new Font("Segoe UI", 9.5F);
            // Filled only while empty, so later visits don't load the text again.
            if (termsText.TextLength == 0) termsText.Text = Setup.Terms.Text;
            // Docked straight into the body rather than the flow panel, so the text box takes all
            // the height left above the bottom-docked accept box.
            termsText.Dock = DockStyle.Fill;
            acceptTerms.Dock = DockStyle.Bottom;
            body.Controls.Add(termsText);
            body.Controls.Add(acceptTerms);
            next.Text = "Next";
            // Follows the box, so a tick kept from an earlier visit lets Next through at once.
            next.Enabled = acceptTerms.Checked;
            body.ResumeLayout();
            return;
        }
        else if (page == LicensePage)
        {
            heading.Text = "Your license";
            subheading.Text = "Castellan's staff come with a license: this PC signs in with your email.";
            var held = Held;
            if (held != null)
            {
                content.Controls.Add(Body("This PC holds " + held.Describe() + "." + (held.Ended
                    ? " Its staff wait for a license: subscribe on hallkeeper.example, then sign in from Castellan's Settings."
                    : " Your manor's first staff come next.")));
            }
            else
            {
                content.Controls.Add(Body("Enter the email you used on hallkeeper.example. A 6-digit code comes in an email from Castellan. " +
                    "An email with no license yet starts the 7-day trial: everything, no card."));
                content.Controls.Add(Row(emailBox, sendCode));
                // The code row only appears once a code has been sent, or once the server's
                // refusal shows one was sent recently.
                if (codeSent) content.Controls.Add(Row(codeBox, signIn));
                var lk = Link(keyShown ? "Or enter a license key:" : "I have a license key", new Padding(0, 14, 0, 4));
                // The link rebuilds the page to show the key row; keyShown is never cleared, so
                // the row stays on later visits.
                lk.LinkClicked += (_, _) => { keyShown = true; Show(LicensePage); };
                content.Controls.Add(lk);
                if (keyShown) content.Controls.Add(Row(keyBox, enterKey));
            }
            content.Controls.Add(licenseSaid);
            next.Text = "Next";
            // Runs after the shared reset at the top of Show, so the license state decides Next
            // and Back on this page.
            LicenseButtons();
            body.Controls.Add(content);
            body.ResumeLayout();
            // The install token is tried at most once. It is cleared before the call, and
            // signingIn is checked, because SignInWith itself calls Show(LicensePage) and would
            // otherwise start again.
            if (held == null && installToken != null && exchequer != null && !signingIn)
            {
                var token = installToken; installToken = null;
                _ = SignInWith("Signing in with your account page's install token...",
                    d => exchequer.ActivateInstallTokenAsync(token, d));
            }
            return;
        }
        else if (page == UsesPage)
        {
            heading.Text = "What do you use this PC for?";
            subheading.Text = "Check every one that fits. It's only a starting point: Castellan checks your manor's " +
                "first staff for each, and you choose who to hire.";
            foreach (var u in guide.Uses)
            {
                // Each use gets one box, made on first display. Its handler removes the id and
                // appends it again if checked, so the order follows the last tick. Example: tick
                // a, tick b, untick a, tick a gives b then a.
                if (!useBoxes.TryGetValue(u.Id, out var box))
                {
                    string id = u.Id;
                    useBoxes[id] = box = new CheckBox { Text = u.Label, AutoSize = true, Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 6, 0, 0) };
                    box.CheckedChanged += (_, _) =>
                    {
                        // The uses stay in the order they were checked: the one checked first holds an office.
                        usesTicked.Remove(id);
                        if (useBoxes[id].Checked) usesTicked.Add(id);
                        if (page == UsesPage) next.Enabled = ChosenUses.Count > 0;
                    };
                }
                content.Controls.Add(box);
                var hint = Body(u.Hint, 4);
                hint.ForeColor = SystemColors.GrayText;
                hint.Margin = new Padding(20, 0, 0, 4);
                content.Controls.Add(hint);
            }
            // At least one use must be ticked to move on.
            next.Text = "Next"; next.Enabled = ChosenUses.Count > 0;
        }
        else if (page == StaffPage)
        {
            var chosen = ChosenUses;
            var offered = guide.Offered(chosen);
            var key = string.Join(',', chosen);
            // Suggestions overwrite the ticks only when the chosen uses, in tick order, differ
            // from last time. Going Back to the uses page and returning unchanged keeps hand-made
            // ticks; reordering the same uses counts as a change.
            bool fromUses = key != ticksFor;
            ticksFor = key;
            var suggested = guide.Suggested(chosen).ToHashSet(StringComparer.OrdinalIgnoreCase);
            heading.Text = "Your first staff";
            subheading.Text = chosen.Count > 1
                ? "Checked: the ones for what you use this PC for. Where two can work one office, both are checked: the one " +
                  "for the use you checked first holds it. Change any."
                : chosen.Count > 0 ? "Checked: the ones for what you use this PC for. Change any."
                : "Check any you'd like now; the rest are hired from Castellan's page.";
            if (offered.Count == 0) content.Controls.Add(Body("Everyone this setup carries is installed here already."));
            foreach (var m in offered)
            {
                if (!hireBoxes.TryGetValue(m.Id, out var box))
                    hireBoxes[m.Id] = box = new CheckBox { AutoSize = true, Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 6, 0, 0) };
                // Shows the name alone when it equals the role title ignoring case, and otherwise
                // "Name, the Role".
                box.Text = m.Name.Equals(m.RoleTitle, StringComparison.OrdinalIgnoreCase)
                    ? m.Name : m.Name + ", the " + m.RoleTitle;
                if (fromUses) box.Checked = suggested.Contains(m.Id);
                content.Controls.Add(box);
                var hint = Body(m.Marks.Length > 0 ? m.Marks + ". " + m.Summary : m.Summary, 4);
                hint.ForeColor = SystemColors.GrayText;
                hint.Margin = new Padding(20, 0, 0, 4);
                content.Controls.Add(hint);
            }
            // The "developer" id is matched exactly, since List.Contains is case-sensitive here.
            if (chosen.Contains("developer"))
                content.Controls.Add(Body("Software development suggests the staff made for code: once one is hired, Castellan shows its developer features.", 0));
            next.Text = "Next";
        }
        else if (page == ChoosePage)
        {
            heading.Text = "What to set up";
            subheading.Text = NewManor
                ? "How your staff work, and what the setup does."
                : "Castellan, on a Node of its own. Your manor's employees are hired from its page.";
            // Name, pace and local-AI notes only appear for a new manor; an update offers the
            // repair box instead, and Chosen sends Name and Pace only in the new-manor case.
            if (NewManor)
            {
                content.Controls.Add(Heading2("Your manor's name"));
                content.Controls.Add(nameBox);
                content.Controls.Add(Hint("Castellan's page goes by it, and your browser's bookmark for it."));
                content.Controls.Add(Heading2("While you use this PC"));
                content.Controls.Add(paceGentle);
                content.Controls.Add(Hint("Your staff's scheduled work runs at low priority and gives way to whatever you're doing; " +
                    "their heavy first work (a first scan of every drive) goes one employee at a time."));
                content.Controls.Add(paceFull);
                content.Controls.Add(Hint("Everything runs at once, as fast as this PC can. Best on a PC that's often left on and idle. " +
                    "You can change it any time in Castellan's Settings."));
                content.Controls.Add(Heading2("Local AI"));
                content.Controls.Add(Hint(SetupFlow.LocalAiNoteFor(os) + " Its welcome shows how it goes."));
            }
            if (!NewManor)
                content.Controls.Add(again);
            var details = Body("What the setup does with each release it carries:", 4);
            details.Margin = new Padding(0, 14, 0, 4);
            content.Controls.Add(details);
            plan.Dock = DockStyle.None;
            // Inside the flow panel the plan box can't fill, so it gets a fixed size: full text
            // width, and a height of 110 or 150 px scaled.
            plan.Size = new Size(TextWidth, Px(NewManor ? 110 : 150));
            content.Controls.Add(plan);
            ShowPlan();
            next.Text = "Set up";
        }
        else if (page == RunningPage)
        {
            heading.Text = uninstall ? "Uninstalling Castellan" : "Setting up Castellan";
            subheading.Text = "Each step, as it goes. This takes a minute or two.";
            // The progress box is added before the Top-docked panel so that, docked in reverse
            // order, the bar and current step sit on top and the log fills the rest.
            var now = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(0, 0, 0, 8) };
            stepNow.Dock = DockStyle.Top;
            now.Controls.Add(bar);
            now.Controls.Add(stepNow);
            progress.Dock = DockStyle.Fill;
            body.Controls.Add(progress);
            body.Controls.Add(now);
            next.Visible = false;
            body.ResumeLayout();
            return;
        }
        else // Done
        {
            // Only an exit code of 0 counts as clean; a null code, with no run finished, reads as
            // not clean.
            bool clean = exitCode == 0;
            heading.Text = clean ? (uninstall ? "Castellan is uninstalled" : "Castellan is set up")
                : (uninstall ? "Uninstall didn't finish" : "Setup didn't finish");
            subheading.Text = clean ? "" : "What went wrong is in the steps below, and in the log.";
            if (clean && !uninstall) content.Controls.Add(Body((offerOpen
                ? "Open Castellan opens it when you're ready. Later, open it"
                : "Open it") + " from the Start menu or the desktop: Castellan, and hire your manor's employees from its page. " +
                "To remove it: Settings > Apps > Installed apps > Castellan > Uninstall."));
            if (clean && uninstall)
            {
                content.Controls.Add(Body(keepData.Checked
                    ? "Their settings and data are kept in " + places.Home + " and each employee's folder, for a later setup."
                    : "Their settings and data are gone too."));
            }
            if (clean && uninstall && TalvevoGoes && keepTalvevo.Checked)
                content.Controls.Add(Body("Talvevo stays installed, free and on its own: open it from the Start menu."));
            if (!clean)
                content.Controls.Add(Body(uninstall ? "Running the uninstall again tries again." : "Running the setup again picks up where it stopped."));
            var openLog = new Button { Text = "Open the log", AutoSize = true, MinimumSize = new Size(120, 30), Margin = new Padding(0, 4, 0, 10) };
            openLog.Click += (_, _) => OpenFile(uninstall ? places.UninstallLog : places.SetupLog);
            content.Controls.Add(openLog);
            progress.Dock = DockStyle.None;
            progress.Size = new Size(TextWidth, Px(230));
            content.Controls.Add(progress);
            next.Text = "Open Castellan";
            // The done page's Next becomes Open only after a clean setup with the browser allowed;
            // NextAsync then opens the page and closes the window.
            next.Visible = clean && !uninstall && offerOpen;
        }
        body.Controls.Add(content);
        body.ResumeLayout();
    }

    private Label Body(string text, int below = 10) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(TextWidth, 0), Margin = new Padding(0, 0, 0, below),
    };
    private static Label Heading2(string text) => new()
    {
        Text = text, AutoSize = true, Font = new Font("Segoe UI Semibold", 11F), Margin = new Padding(0, 10, 0, 2),
    };
    // Greyed text wraps like any other, so the body column doesn't sprout a sideways scrollbar.
    private Label Hint(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(TextWidth - Px(20), 0),
        ForeColor = SystemColors.GrayText, Margin = new Padding(20, 0, 0, 6),
    };
    private static LinkLabel Link(string text, Padding margin)
    {
        var l = new LinkLabel { Text = text, AutoSize = true, Margin = margin };
        if (Dark) { l.LinkColor = Color.FromArgb(0x99, 0xEB, 0xFF); l.ActiveLinkColor = Color.White; l.VisitedLinkColor = Color.FromArgb(0x99, 0xEB, 0xFF); }
        return l;
    }
    private static bool Dark => Application.IsDarkModeEnabled;

    /// <summary>
    /// Lists the manor first, then the agents, then any staff to download, in a column padded to
    /// the longest name. Example: names of 9 and 6 characters are both padded to 9, followed by two
    /// spaces and the text.
    /// </summary>
    private void ShowPlan()
    {
        if (bundle == null) return;
        var p = SetupPlan.Make(bundle, places, again.Checked, ChosenHires, fetchable: Fetchable);
        // DefaultIfEmpty(0) keeps Max from throwing when nothing is fetched.
        int width = Math.Max(bundle.All.Max(r => r.ShownName.Length),
            p.Fetched.Select(f => f.Name.Length).DefaultIfEmpty(0).Max());
        var lines = p.Agents.Prepend(p.Manor).Select(part => part.Release.ShownName.PadRight(width)
            + "  " + part.Text(again.Checked, false)).ToList();
        lines.AddRange(p.Fetched.Select(f => f.Name.PadRight(width) + "  " + SetupFlow.FetchedText));
        if (p.Fetched.Count > 0) lines.Add(SetupFlow.FetchedNote);
        plan.Text = string.Join(Environment.NewLine, lines);
    }

    /// <summary>The staff with none in hand: what the plan asks to have downloaded.</summary>
    private Dictionary<string, string> Fetchable =>
        guide.Staff.Where(h => !h.Carried).ToDictionary(h => h.Id, h => h.Name, StringComparer.OrdinalIgnoreCase);

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        // Controls such as the email box are reused on every rebuild, so each call sets their
        // margin to an 8 px gap on the right.
        foreach (var c in controls) c.Margin = new Padding(0, 0, 8, 0);
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>The email's button holds off while a code already sent is still young: two taps a second apart shouldn't mint two codes.</summary>
    private void LicenseButtons()
    {
        // Seconds left, rounded up: a RetryAt 2.3 s away gives 3. When the email box holds a
        // different email there is no wait.
        int wait = codeWait is { } w && string.Equals(w.Email, emailBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            ? (int)Math.Ceiling((w.RetryAt - DateTimeOffset.UtcNow).TotalSeconds) : 0;
        codeTimer.Enabled = wait > 0;
        // The only email check is the presence of an '@'; the server judges the rest.
        sendCode.Enabled = !signingIn && emailBox.Text.Contains('@') && wait <= 0;
        sendCode.Text = (codeSent ? "Send a new code" : "Send the code") + (wait > 0 ? $" in {wait} s" : "");
        // The code box needs at least 6 characters after trimming, and the key box more than 10.
        signIn.Enabled = !signingIn && codeBox.Text.Trim().Length >= 6;
        enterKey.Enabled = !signingIn && keyBox.Text.Trim().Length > 10;
        // Next needs a held license that covers staff, and every button holds while a request is
        // out.
        next.Enabled = !signingIn && Held?.CoversStaff == true;
        back.Enabled = !signingIn;
    }

    /// <summary>
    /// Sends a sign-in code. signingIn holds the buttons while the request is out. On success,
    /// codeWait starts a CodeGap countdown for this email and any old code is cleared. A refusal is
    /// shown as its message; the page is rebuilt at the end so the code row and buttons match the
    /// new state.
    /// </summary>
    private async Task SendCodeAsync()
    {
        if (exchequer == null) return;
        var email = emailBox.Text.Trim();
        signingIn = true;
        licenseSaid.Text = "Sending the code...";
        LicenseButtons();
        try
        {
            licenseSaid.Text = await exchequer.SendCodeAsync(email, LicenseFiles.Device(places, os));
            codeSent = true;
            codeWait = (email, DateTimeOffset.UtcNow + ExchequerClient.CodeGap);
            codeBox.Text = "";
        }
        catch (ExchequerRefusal x)
        {
            licenseSaid.Text = x.Message;
            // A resend this close to the last code is refused without sending: hold the button and say when.
            if (x is { Code: "too-many-codes", RetryAt: { } at })
            {
                codeWait = (email, at);
                // A retry time within one CodeGap means a code went out recently, so the code row
                // is shown for it.
                if (at - DateTimeOffset.UtcNow <= ExchequerClient.CodeGap) codeSent = true;
            }
        }
        signingIn = false;
        Show(LicensePage);
        // Focus goes to the code box only after the rebuild, since the rebuild adds the code row.
        if (codeSent) codeBox.Focus();
    }

    private Task SignInAsync()
    {
        var email = emailBox.Text.Trim();
        // Spaces and dashes are stripped, so "123 456" and "123-456" both send "123456"; the box's
        // 12-character limit leaves room for such separators.
        var code = codeBox.Text.Replace(" ", "").Replace("-", "");
        // Asked before every code sign-in; a No leaves the page as it is, with no request sent.
        if (!ConfirmTrial()) return Task.CompletedTask;
        return SignInWith("Signing in...", d => exchequer!.SignInAsync(email, code, d));
    }

    private Task EnterKeyAsync()
    {
        var key = keyBox.Text.Trim();
        return SignInWith("Entering the key...", d => exchequer!.ActivateKeyAsync(key, d));
    }

    /// <summary>
    /// Shared by code sign-in, key entry and the install token. The grant is saved and the guide
    /// cache dropped, so staff and install checks are worked out again against the new license.
    /// Server refusals and file errors are shown in licenseSaid. Each outcome ends by rebuilding
    /// the page, which checks Held again for Next.
    /// </summary>
    private async Task SignInWith(string doing, Func<DeviceInfo, Task<Granted>> how)
    {
        if (exchequer == null) return;
        signingIn = true;
        licenseSaid.Text = doing;
        LicenseButtons();
        try
        {
            var granted = await how(LicenseFiles.Device(places, os));
            LicenseFiles.Save(places, granted);
            guideNow = null; // the guide is made again, with the new license
            licenseSaid.Text = "";
        }
        catch (ExchequerRefusal x)
        {
            licenseSaid.Text = x.Message;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            licenseSaid.Text = "The license couldn't be kept in " + places.Home + ": " + x.Message;
        }
        signingIn = false;
        Show(LicensePage);
    }

    private async Task NextAsync()
    {
        // On the done page, Next means Open: the page is opened, then the window closes.
        if (page == DonePage) { OpenManor(); Close(); return; }
        // An uninstall runs straight from its single welcome page, and a setup from the choose
        // page; every other Next only moves through the pages.
        if (uninstall || page == ChoosePage) { await RunAsync(Chosen()); return; }
        Show(NextPage(page));
    }

    internal Options Chosen()
    {
        // NoBrowser is always true here; the window offers opening the page itself, on its done
        // page.
        if (!uninstall) return new Options
        {
            Verb = Verb.Setup, Force = again.Checked, NoBrowser = true,
            Hire = ChosenHires, AcceptTerms = acceptTerms.Checked,
            Use = AsksUse && ChosenUses.Count > 0 ? string.Join(',', ChosenUses) : null,
            // On a manor's first setup only: the name Castellan's page goes by, and how hard its staff may work
            Name = NewManor && ManorName.Valid(nameBox.Text) ? nameBox.Text.Trim() : null,
            Pace = NewManor ? (paceFull.Checked ? "full" : "gentle") : null,
        };
        // KeepTalvevo is null when the option wasn't offered.
        return new Options
        {
            Verb = Verb.Uninstall, KeepData = keepData.Checked,
            KeepTalvevo = TalvevoGoes ? keepTalvevo.Checked : null,
        };
    }

    /// <summary>Checks this use alone: the others are cleared.</summary>
    internal void ChooseUse(string id)
    {
        foreach (var (i, box) in useBoxes) if (i != id) box.Checked = false;
        useBoxes[id].Checked = true;
    }

    internal void TickUse(string id, bool on) => useBoxes[id].Checked = on;
    /// <summary>
    /// Only the use boxes now in the body count, that is, those on the page shown.
    /// </summary>
    internal List<string> UseChoices => Within(body).OfType<CheckBox>().Where(b => useBoxes.ContainsValue(b)).Select(b => b.Text).ToList();

    internal void Check(string id, bool on) => hireBoxes[id].Checked = on;

    /// <summary>The license has changed: the guide is made again, and the license page shown again.</summary>
    internal void LicenseChanged()
    {
        guideNow = null;
        Show(LicensePage);
    }

    internal int Page => page;
    internal void GoTo(int to) => Show(to);
    internal string PlanText => plan.Text;
    /// <summary>
    /// Depth-first, each control before its children, down through the flow panels and rows.
    /// </summary>
    private static IEnumerable<Control> Within(Control c) => c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Within(child)));
    internal List<string> Checkboxes => Within(body).OfType<CheckBox>().Select(b => b.Text).ToList();
    internal List<string> Choices => Within(body).OfType<RadioButton>().Select(b => b.Text).ToList();
    internal string PageText => string.Join(Environment.NewLine, Within(body)
        .Where(c => c is Label or CheckBox or RadioButton).Select(c => c.Text));
    internal void Accept(bool on) => acceptTerms.Checked = on;
    internal bool NextEnabled => next.Enabled;
    internal string TermsShown => termsText.Text;
    internal void ChoosePace(bool full) => (full ? paceFull : paceGentle).Checked = true;
    internal void Choose(bool again, bool keepData, bool keepTalvevo = true)
    {
        this.again.Checked = again;
        this.keepData.Checked = keepData;
        this.keepTalvevo.Checked = keepTalvevo;
    }
    /// <summary>
    /// Sets the exit code and replaces the progress text with the given lines in one go, then shows
    /// the done page.
    /// </summary>
    internal void Finished(int code, System.Collections.Generic.IEnumerable<string> lines)
    {
        exitCode = code;
        progress.Text = string.Join(Environment.NewLine, lines);
        Show(DonePage);
    }

    internal string Heading => heading.Text;
    internal string Subheading => subheading.Text;
    internal bool NextShown => next.Visible;
    internal string NextText => next.Text;

    /// <summary>
    /// running is set before the page change, so Cancel is disabled and closing is refused. The
    /// flow runs on a pool thread so the window keeps pumping messages while sink calls post back
    /// through OnUi. A thrown exception is logged, the log stopped and the message appended, with
    /// exit code 1. running is cleared before the done page so Close works there.
    /// </summary>
    private async Task RunAsync(Options o)
    {
        running = true;
        progress.Clear();
        stepNow.Text = "Starting...";
        Show(RunningPage);
        var ui = Ui.ForWindow(this);
        try
        {
            exitCode = await Task.Run(() => run(ui, o));
        }
        catch (Exception x)
        {
            ui.Log($"failed: {x}");
            ui.StopLog();
            Append(Environment.NewLine + (uninstall ? "The uninstall" : "The setup") + " couldn't finish: " + x.Message);
            exitCode = 1;
        }
        running = false;
        Show(DonePage);
    }

    private void OpenManor()
    {
        // Opens the page's URL with the shell, so the default browser handles it; a failure to
        // start is ignored and the window closes anyway.
        try { Process.Start(new ProcessStartInfo(Setup.Page.Url(Setup.Page.Port(places))) { UseShellExecute = true }); }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    private static void OpenFile(string file)
    {
        try
        {
            // Opens the log with its associated program only when the file exists; otherwise the
            // click does nothing.
            if (File.Exists(file)) Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Moving the caret to the end and scrolling keeps the newest line in view.
    /// </summary>
    private void Append(string text) => OnUi(() =>
    {
        progress.AppendText(text + Environment.NewLine);
        progress.SelectionStart = progress.TextLength;
        progress.ScrollToCaret();
    });

    /// <summary>
    /// Calls arriving after disposal are dropped. From another thread the action is posted with
    /// BeginInvoke, without waiting, so the worker never blocks on a line.
    /// </summary>
    private void OnUi(Action a)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(a); else a();
    }

    void IUiSink.Step(int number, string text)
    {
        // The box's length is read on the UI thread, after the lines posted before this one.
        OnUi(() =>
        {
            stepNow.Text = text;
            // Every step but the first starts with an extra newline, leaving a blank line between
            // steps: "1. a", blank, "2. b".
            Append((progress.TextLength > 0 ? Environment.NewLine : "") + $"{number}. {text}");
        });
    }

    /// <summary>
    /// Details are indented three spaces under their step.
    /// </summary>
    void IUiSink.Detail(string text) => Append("   " + text);
    void IUiSink.Line(string text) => Append(text);

    /// <summary>
    /// Invoke blocks the calling flow thread until the question is answered; yes picks which button
    /// is the default.
    /// </summary>
    bool IUiSink.Ask(string question, bool yes) => Invoke(() => MessageBox.Show(this, question, Text,
        MessageBoxButtons.YesNo, MessageBoxIcon.Question, yes ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2)) == DialogResult.Yes;

    /// <summary>Shows the window and runs the flow in it. Returns Castellan's exit code.</summary>
    public static int Run(Places places, Bundle? bundle, string version, bool uninstall,
        Func<Ui, Options, Task<int>> run, ExchequerClient? exchequer = null,
        Architecture os = Architecture.X64, string? installToken = null, bool noBrowser = false)
    {
        // These settings apply to the whole application and are made before the window is created.
        Ui.LetGoOfConsole(); // a console left over would be the window's taskbar button, a second copy of it
        Application.SetColorMode(SystemColorMode.System); // dark and light, as Windows is set
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        // SetCompatibleTextRenderingDefault throws InvalidOperationException once a window has
        // been created in the process; that case is ignored.
        try { Application.SetCompatibleTextRenderingDefault(false); }
        catch (InvalidOperationException) { }
        using var window = new SetupWindow(places, bundle, version, uninstall, run, exchequer, os, installToken, noBrowser);
        Application.Run(window);
        // 1 when the window closed without a run finishing.
        return window.exitCode ?? 1;
    }
}
